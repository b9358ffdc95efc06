/*
 * Loads the Necromancer plugin under BepInEx and sets up its global state. Awake keeps the logger,
 * binds every config entry into static fields, applies the assembly's Harmony patches, calls
 * Shell.Register, and then creates a hidden World object that lasts across scene loads. The static
 * fields stay null until Bind runs, so any code that reads them, including Debug, depends on Awake
 * having bound them first. The patching, registration and world steps share one guarded block: the
 * first one that throws skips the rest, and the error is logged.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CysaVel
{
    /// <summary>
    /// BepInEx reads this metadata before Awake runs; the hard dependency on the next line means
    /// BepInEx will not load this plugin at all unless REPOLib is present.
    /// </summary>
    [BepInPlugin(Guid, "Necromancer", "1.2.1")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// A const, so the attribute can use it. It is the plugin's id and also the Harmony
        /// instance id in Awake, and patches are registered under that id.
        /// </summary>
        internal const string Guid = "41636865726f6e.Necromancer";

        /// <summary>
        /// Filled from the plugin's own Logger in Awake. It is static so that code outside this
        /// instance can log through it.
        /// </summary>
        internal static ManualLogSource Log = null!;
        /// <summary>
        /// Each field keeps the ConfigEntry rather than a copied value, so every read of Value gets
        /// the entry's current value. All the key entries default to Key.None.
        /// </summary>
        internal static ConfigEntry<Key> SpawnKey = null!;
        internal static ConfigEntry<Key> DespawnKey = null!;
        internal static ConfigEntry<Key> AttackKey = null!;
        internal static ConfigEntry<Key> RitualKey = null!;
        internal static ConfigEntry<Key> PortalKey = null!;
        internal static ConfigEntry<Key> DrainKey = null!;
        internal static ConfigEntry<Key> BoltKey = null!;
        internal static ConfigEntry<Key> SweepKey = null!;
        internal static ConfigEntry<Key> StunKey = null!;
        internal static ConfigEntry<Key> KillKey = null!;
        /// <summary>
        /// Gates Debug: when it is false, Debug writes nothing.
        /// </summary>
        internal static ConfigEntry<bool> Verbose = null!;
        /// <summary>
        /// Several declarations put two or more entries on one line, in roughly the order Bind
        /// assigns them section by section.
        /// </summary>
        internal static ConfigEntry<float> SpawnMin = null!, SpawnMax = null!;

        /// <summary>
        /// The int entries here and the float entries below must keep the type that Bind infers
        /// from each default literal, or the assignments in Bind will not compile.
        /// </summary>
        internal static ConfigEntry<int> Tier = null!, MinLevel = null!, MinRuns = null!, Health = null!;
        internal static ConfigEntry<float> Chance = null!, RoamSpeed = null!, ChaseSpeed = null!, CastMin = null!, CastMax = null!, Hover = null!;
        internal static ConfigEntry<float> VisionRange = null!, ChaseSeconds = null!, LoseSeconds = null!, SearchSeconds = null!, TipOffSeconds = null!;
        internal static ConfigEntry<float> AttackGap = null!;
        internal static ConfigEntry<float> DrainMin = null!, DrainRange = null!, DrainWindUp = null!, DrainSeconds = null!, DrainDamage = null!;
        internal static ConfigEntry<float> DrainHeal = null!, DrainSlow = null!;
        internal static ConfigEntry<float> DrainBreakRange = null!, DrainBreakBlocked = null!, DrainBreakHit = null!, DrainRelease = null!, DrainCooldown = null!;
        internal static ConfigEntry<float> BoltMin = null!, BoltMax = null!, BoltSpeed = null!, BoltTurn = null!, BoltDamage = null!, BoltTumble = null!;
        internal static ConfigEntry<float> BoltEnemyDamage = null!, BoltShove = null!, BoltCooldown = null!;
        internal static ConfigEntry<float> SweepReach = null!, SweepDamage = null!, SweepTumble = null!, SweepShove = null!, SweepEnemyDamage = null!;
        internal static ConfigEntry<float> SweepCooldown = null!;
        internal static ConfigEntry<int> MaxThralls = null!;
        internal static ConfigEntry<float> RitualSeconds = null!, CastDistance = null!, ApproachDistance = null!, RaiseGiveUp = null!;
        internal static ConfigEntry<bool> ThrallKillsRaise = null!, Interruptible = null!;
        internal static ConfigEntry<int> ThrallHealth = null!;
        internal static ConfigEntry<float> ThrallRoam = null!, ThrallChase = null!, ThrallDamage = null!, ThrallReach = null!;
        internal static ConfigEntry<float> ThrallWindUp = null!, ThrallCooldown = null!, ThrallVision = null!, ThrallShove = null!, ThrallTinge = null!;
        internal static ConfigEntry<bool> HeadRide = null!, FindHeads = null!, KnockLoose = null!;
        internal static ConfigEntry<float> HeadDelay = null!, HeadPull = null!, HeadReach = null!, HeadRipSeconds = null!, HeadRipDistance = null!;
        internal static ConfigEntry<float> HeadStuck = null!, FindRange = null!, FindCooldown = null!;
        internal static ConfigEntry<float> PortalDistance = null!;
        internal static ConfigEntry<float> VoiceVolume = null!, IdleVolume = null!, IdleSeconds = null!, HumVolume = null!, AttackVolume = null!;
        internal static ConfigEntry<float> RitualVolume = null!, ThrallVolume = null!, ThrallStepVolume = null!;
        internal static ConfigEntry<float> ThemeQuiet = null!, ThemeLoud = null!, ThemeRange = null!;
        internal static ConfigEntry<float> Glow = null!, LampDim = null!;

        /// <summary>
        /// Unity calls this once when BepInEx adds the plugin component, before any other code can
        /// use the static fields.
        /// </summary>
        private void Awake()
        {
            // Set first, because both the catch block below and Debug write through Log.
            Log = Logger;
            // Outside the try, so a failure while binding config is not caught or logged here. The
            // patched code and World can rely on every entry already being bound.
            Bind(Config);
            // The three steps run in this order: Harmony patches, then Shell.Register, then the
            // world object. If one throws, the later steps never run, and the plugin stays loaded
            // with its config bound.
            try
            {
                // PatchAll scans this assembly for Harmony patch classes and applies each one
                // under the Guid id.
                new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
                Shell.Register();
                CreateWorld();
            }
            catch (System.Exception e)
            {
                // Interpolating the exception uses its ToString, so the log keeps the type,
                // message, stack trace and any inner exceptions.
                Log.LogError($"init failed: {e}");
            }
        }

        /// <summary>
        /// Takes the ConfigFile as a parameter rather than using Config, so it can bind against any
        /// file. Every call reassigns all the static entry fields.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // BepInEx's Bind(section, key, default, description) returns the entry for that
            // section and key. It takes the saved value from the .cfg file if there is one, and
            // otherwise the default. Renaming a section or key string therefore makes a saved
            // setting fall back to its default.
            SpawnKey = config.Bind("Debug", "SpawnKey", Key.None,
                "Host only: spawn him SpawnMin to SpawnMax metres' walk from you, or bring the existing one there. None to disable.");
            DespawnKey = config.Bind("Debug", "DespawnKey", Key.None,
                "Host only: despawn him (his thralls crumble). He comes back later, as monsters do. None to disable.");
            AttackKey = config.Bind("Debug", "AttackKey", Key.None,
                "Host only: make him use his next attack on the nearest player, whatever the odds and cooldowns: drain, bolt, sweep, then round again. None to disable.");
            RitualKey = config.Bind("Debug", "RitualKey", Key.None,
                "Host only: he performs the full ritual on a spot 3 m in front of you and raises a thrall in your colour (dying in singleplayer ends the run, so this is how to see it alone). Spawns him first if he isn't in the level. None to disable.");
            PortalKey = config.Bind("Debug", "PortalKey", Key.None,
                "Host only: he casts the found-head ritual beside him now, raising a thrall in your body (headless: you're alive). Spawns him first if he isn't in the level. None to disable.");
            DrainKey = config.Bind("Debug", "DrainKey", Key.None,
                "Host only: Drain Life on the nearest player now, whatever the range and cooldown. None to disable.");
            BoltKey = config.Bind("Debug", "BoltKey", Key.None,
                "Host only: a Void Bolt at the nearest player now. None to disable.");
            SweepKey = config.Bind("Debug", "SweepKey", Key.None,
                "Host only: a staff sweep at the nearest player now (it only lands within reach). None to disable.");
            StunKey = config.Bind("Debug", "StunKey", Key.None,
                "Host only: stun him for 4 seconds (breaks a ritual under way). None to disable.");
            KillKey = config.Bind("Debug", "KillKey", Key.None,
                "Host only: kill him (death, orb, his thralls crumble). None to disable.");
            Verbose = config.Bind("Debug", "VerboseLogging", false,
                "Log what he's doing (spawns, targets, attacks, kills, rituals, thralls) and whether each level picked him.");
            // The float literal 12f is what makes this a ConfigEntry<float>. A plain 12 would
            // infer int and no longer match the SpawnMin field.
            SpawnMin = config.Bind("Debug", "SpawnMin", 12f,
                "Nearest the debug key spawns him to you, metres of walking.");
            SpawnMax = config.Bind("Debug", "SpawnMax", 30f,
                "Farthest the debug key spawns him from you, metres of walking.");

            // The Spawning entries are ints and floats read under the section name "Spawning".
            // Their descriptions say they only take effect after a restart.
            Tier = config.Bind("Spawning", "Tier", 2,
                "Which monster slots he competes for: 1 small, 2 medium (with the Mentalist, Hidden, Chef...), 3 big. Also sets his orb's size. Restart to apply.");
            Chance = config.Bind("Spawning", "Chance", 100f,
                "His roll in each slot's lottery; every vanilla monster has 100. Lower is rarer (60 almost never wins), higher beats the vanilla ones more often. Only the host's counts. Restart to apply.");
            MinLevel = config.Bind("Spawning", "MinLevel", 0,
                "Levels completed in the run before he can appear. 0 from the first. Restart to apply.");
            MinRuns = config.Bind("Spawning", "MinRuns", 0,
                "Runs the host must have played before he can appear. Restart to apply.");
            Health = config.Bind("Spawning", "Health", 200,
                "His health (the Robe has 200). He drops an orb when killed and comes back later in the level. Restart to apply.");

            // Movement entries are floats in metres per second or metres. Bind stores each one as
            // given, and the pairs such as CastMin and CastMax are two separate entries.
            RoamSpeed = config.Bind("Movement", "RoamSpeed", 0.9f,
                "How fast he glides about while he hasn't found anyone, m/s (a player walks at about 3, sprints at about 4.8).");
            ChaseSpeed = config.Bind("Movement", "ChaseSpeed", 2.0f,
                "How fast he glides toward someone he's hunting, m/s. He doesn't close in: he stops within casting range.");
            CastMin = config.Bind("Movement", "CastMinRange", 4f,
                "He likes to hunt from at least this far away, metres...");
            CastMax = config.Bind("Movement", "CastMaxRange", 10f,
                "...and no farther than this, metres; farther off he glides closer.");
            Hover = config.Bind("Movement", "Hover", 0.08f,
                "How high his robe's hem floats over the floor, metres.");

            // The Hunting section mixes one range in metres with timers in seconds. AttackGap is
            // bound here rather than with the individual attacks.
            VisionRange = config.Bind("Hunting", "VisionRange", 14f,
                "How far he can notice a player, metres (vanilla enemies: 10). Otherwise the game's rules: a cone that narrows as you crouch and crawl. He hears like any monster.");
            ChaseSeconds = config.Bind("Hunting", "ChaseSeconds", 40f,
                "The longest he hunts one player before he gives up, seconds.");
            LoseSeconds = config.Bind("Hunting", "LoseSeconds", 5f,
                "Out of his sight this long and he glides to where he last saw you, seconds.");
            SearchSeconds = config.Bind("Hunting", "SearchSeconds", 6f,
                "How long he looks round where he lost you, seconds.");
            TipOffSeconds = config.Bind("Hunting", "TipOffSeconds", 45f,
                "While roaming, how often he drifts toward the nearest player's area (not to them), seconds.");
            AttackGap = config.Bind("Hunting", "AttackGap", 1f,
                "The least time between one attack ending and the next starting, seconds. Every half second he can see you he picks one of the ready ones.");

            // The Drain keys are generic names (MinRange, Range, Seconds, Cooldown) that are
            // unique only within the "Drain" section. The Bolt and Sweep sections reuse names such
            // as Cooldown and Damage.
            DrainMin = config.Bind("Drain", "MinRange", 3f,
                "He drains life from players at least this far away, metres...");
            DrainRange = config.Bind("Drain", "Range", 12f,
                "...and no farther than this, metres, with a clear line from his hand.");
            DrainWindUp = config.Bind("Drain", "WindUpSeconds", 0.8f,
                "His left hand rises and claws, green motes gathering, this long before the beam takes hold, seconds. Step behind cover now.");
            DrainSeconds = config.Bind("Drain", "Seconds", 4f,
                "The longest the beam holds you, seconds.");
            // By its description's formula, the defaults give a full drain of 4 s × 7 per second =
            // 28 damage. That is out of the 100 health the description gives players.
            DrainDamage = config.Bind("Drain", "DamagePerSecond", 7f,
                "Damage a second while the beam holds you (players have 100). A full drain is Seconds x this.");
            DrainHeal = config.Bind("Drain", "HealShare", 1f,
                "He heals this share of what he drains (1 all of it, 0 none).");
            DrainSlow = config.Bind("Drain", "Slow", 0.75f,
                "Your speed while the beam holds you, as a share of normal.");
            DrainBreakRange = config.Bind("Drain", "BreakRange", 14f,
                "The beam breaks if you get this far from him, metres.");
            DrainBreakBlocked = config.Bind("Drain", "BreakBlockedSeconds", 0.3f,
                "The beam breaks once something solid has been between you this long, seconds.");
            DrainBreakHit = config.Bind("Drain", "BreakDamage", 15f,
                "A hit on him of at least this much damage breaks the beam (a stun always does).");
            DrainRelease = config.Bind("Drain", "ReleaseSeconds", 0.5f,
                "How long he takes to lower his hand after the beam ends, seconds.");
            DrainCooldown = config.Bind("Drain", "Cooldown", 9f,
                "The least time between drains, seconds.");

            // The Bolt section's fields use a Bolt prefix, while the file keys do not. For
            // example, BoltMin is stored as "MinRange" under "Bolt".
            BoltMin = config.Bind("Bolt", "MinRange", 4f,
                "He throws a void bolt at players at least this far away, metres...");
            BoltMax = config.Bind("Bolt", "MaxRange", 16f,
                "...and no farther than this, metres, in plain sight.");
            BoltSpeed = config.Bind("Bolt", "Speed", 9f,
                "How fast the bolt flies, m/s. A sprint sideways (about 4.8) gets you out of its way.");
            BoltTurn = config.Bind("Bolt", "TurnRate", 30f,
                "How fast it curves toward you as it flies, degrees a second. 0 flies straight.");
            BoltDamage = config.Bind("Bolt", "Damage", 15f,
                "Damage when the bolt hits you (players have 100).");
            BoltTumble = config.Bind("Bolt", "KnockdownSeconds", 1.5f,
                "How long a hit knocks you down, seconds. 0: no knockdown.");
            BoltEnemyDamage = config.Bind("Bolt", "EnemyDamage", 30f,
                "Damage to another monster the bolt hits. 0 leaves them alone.");
            BoltShove = config.Bind("Bolt", "LootShove", 3f,
                "How hard the bolt knocks loot it hits, roughly m/s.");
            BoltCooldown = config.Bind("Bolt", "Cooldown", 6f,
                "The least time between bolts, seconds.");

            // The Sweep entries follow the same pattern, with the field name prefixed and the key
            // name bare, such as SweepReach stored as "Reach" under "Sweep".
            SweepReach = config.Bind("Sweep", "Reach", 2.2f,
                "He sweeps his staff at players this close, metres.");
            SweepDamage = config.Bind("Sweep", "Damage", 12f,
                "Damage from the staff (players have 100).");
            SweepTumble = config.Bind("Sweep", "TumbleSeconds", 1f,
                "How long the sweep knocks you down, seconds. 0: no knockdown.");
            SweepShove = config.Bind("Sweep", "Shove", 6f,
                "How hard it shoves you (and loot) away, roughly m/s.");
            SweepEnemyDamage = config.Bind("Sweep", "EnemyDamage", 20f,
                "Damage to another monster caught by the staff. 0 leaves them alone.");
            SweepCooldown = config.Bind("Sweep", "Cooldown", 3f,
                "The least time between sweeps, seconds.");

            // MaxThralls, the first entry in "Resurrection", is an int. ThrallHealth below goes to
            // a separate "Thrall" section, even though it is bound in the same run of calls.
            MaxThralls = config.Bind("Resurrection", "MaxThralls", 3,
                "The most thralls he keeps at once. A kill past this just makes him gloat.");
            RitualSeconds = config.Bind("Resurrection", "RitualSeconds", 3.5f,
                "How long the ritual lasts from his staff rising, seconds. The body bursts up a little before the end, on his last word.");
            CastDistance = config.Bind("Resurrection", "CastDistance", 8f,
                "He performs the ritual from where he is if the body is this close with a clear line, metres...");
            ApproachDistance = config.Bind("Resurrection", "ApproachDistance", 2.5f,
                "...otherwise he glides to within this of it first, metres.");
            RaiseGiveUp = config.Bind("Resurrection", "GiveUpSeconds", 15f,
                "If he can't reach the body in this long, he gives up on it, seconds.");
            ThrallKillsRaise = config.Bind("Resurrection", "ThrallKillsRaise", false,
                "Players killed by his thralls are raised too, not just the ones he kills himself.");
            Interruptible = config.Bind("Resurrection", "Interruptible", true,
                "Stunning him during the ritual breaks it and the chance is lost.");
            ThrallHealth = config.Bind("Thrall", "Health", 60,
                "A thrall's health. Killed, it collapses into ash; no orb. Restart to apply.");
            ThrallRoam = config.Bind("Thrall", "RoamSpeed", 1.0f,
                "How fast a thrall shambles about, m/s.");
            ThrallChase = config.Bind("Thrall", "ChaseSpeed", 2.6f,
                "How fast a thrall lurches after someone, m/s. A walk (about 3) outpaces it.");
            ThrallDamage = config.Bind("Thrall", "Damage", 10f,
                "Damage from a thrall's swipe (players have 100).");
            ThrallReach = config.Bind("Thrall", "Reach", 1.4f,
                "How far a thrall's swipe reaches, metres.");
            ThrallWindUp = config.Bind("Thrall", "WindUpSeconds", 0.5f,
                "How long a thrall draws its arms back before it swipes, seconds.");
            ThrallCooldown = config.Bind("Thrall", "Cooldown", 1.5f,
                "The least time between a thrall's swipes, seconds.");
            ThrallVision = config.Bind("Thrall", "VisionRange", 12f,
                "How far a thrall notices players, metres (it has no head; don't ask how).");
            ThrallShove = config.Bind("Thrall", "LootShove", 2f,
                "How hard a thrall's swipe knocks loot it catches, roughly m/s.");
            ThrallTinge = config.Bind("Thrall", "Tinge", 0.4f,
                "How strongly a thrall's body is tinged dark green and purple (0 the player's own colour, 1 all tinge).");
            // Both this section and "Portal" use a key called "Enabled". They stay distinct
            // because a key is identified together with its section, so HeadRide is
            // "Head"/"Enabled" and FindHeads is "Portal"/"Enabled".
            HeadRide = config.Bind("Head", "Enabled", true,
                "After a thrall rises, the dead player's own head floats up off the floor and onto its neck. Grab the head and pull it away to rip it off: the thrall falls, and you're holding the head to revive them. Off: thralls stay headless and the head stays on the floor.");
            HeadDelay = config.Bind("Head", "DelaySeconds", 0.6f,
                "How long after a thrall has risen its head starts to float up, seconds.");
            HeadPull = config.Bind("Head", "PullSeconds", 1.2f,
                "How long the head takes to float up onto the neck, seconds.");
            HeadReach = config.Bind("Head", "Reach", 12f,
                "The head only floats over from this close, metres. If someone is holding it when it's time, it waits until they let go, and gives up if it's farther than this by then.");
            HeadRipSeconds = config.Bind("Head", "RipSeconds", 0.6f,
                "Hold on to the head this long and it rips off, seconds. Let go sooner and it snaps back on.");
            HeadRipDistance = config.Bind("Head", "RipDistance", 0.5f,
                "Pull the head this far from the neck and it rips off at once, metres.");
            HeadStuck = config.Bind("Head", "StuckSeconds", 5f,
                "A head that's due to come up but can't (a wall in the way, the thrall wandered off) is brought straight to the neck after this long, seconds. Never out of a player's hands, an extraction point or the truck.");
            // The "Portal" section holds FindHeads, FindRange, FindCooldown, PortalDistance and
            // KnockLoose. A maintainer looking for a setting in the .cfg file should go by the
            // section and key strings here, not the field names.
            FindHeads = config.Bind("Portal", "Enabled", true,
                "While he roams he raises the heads he finds lying about (any dead player's, whoever killed them): he casts the ritual on clear floor beside him, their body bursts up there, and the head floats over to it.");
            FindRange = config.Bind("Portal", "FindRange", 15f,
                "How far off he notices a dead player's head, metres, with nothing solid between.");
            FindCooldown = config.Bind("Portal", "FindCooldown", 60f,
                "After a thrall wearing (or reaching for) a head dies, crumbles or has it pulled off, or a player holds it, he leaves that head alone this long, seconds.");
            PortalDistance = config.Bind("Portal", "Distance", 2f,
                "How far from him he casts it, metres (he looks for clear floor 0.5 m either side of this).");
            KnockLoose = config.Bind("Portal", "KnockHeadsLoose", true,
                "When his drain, bolt or staff lands on a player carrying a dead player's head, it's knocked out of their hands, and he can go for it at once.");

            // The Sound entries hold volumes described as 0 to 1, with timers and a range in
            // between. Bind stores each one as given.
            VoiceVolume = config.Bind("Sound", "VoiceVolume", 0.5f,
                "His voice: spotting you, casting, gloating, pain, the ritual's last word (0-1).");
            IdleVolume = config.Bind("Sound", "IdleVolume", 0.35f,
                "His mutters while he roams (0-1).");
            IdleSeconds = config.Bind("Sound", "IdleSeconds", 45f,
                "About how often he mutters to himself, seconds.");
            HumVolume = config.Bind("Sound", "HumVolume", 0.12f,
                "The low void hum as he glides (0-1); a third of this when he's still.");
            AttackVolume = config.Bind("Sound", "AttackVolume", 0.45f,
                "His attacks: the drain, bolts, the staff (0-1).");
            RitualVolume = config.Bind("Sound", "RitualVolume", 0.5f,
                "The ritual: the circle igniting, the chant, the body bursting up (0-1).");
            ThrallVolume = config.Bind("Sound", "ThrallVolume", 0.35f,
                "Thralls' groans, swipes and crumbling (0-1).");
            ThrallStepVolume = config.Bind("Sound", "ThrallStepVolume", 0.12f,
                "Thralls' scraping, shuffling steps (0-1).");
            ThemeQuiet = config.Bind("Sound", "ThemeQuietVolume", 0.05f,
                "His choir as he starts hunting near you (0-1). 0 turns it off.");
            ThemeLoud = config.Bind("Sound", "ThemeVolume", 0.15f,
                "The choir it swells to the longer he hunts near you (0-1).");
            ThemeRange = config.Bind("Sound", "ThemeRange", 18f,
                "How near he must be for the choir to play, metres.");
            // The "Look" section holds the last two entries. After this, every static ConfigEntry
            // field declared above has been assigned.
            Glow = config.Bind("Look", "Glow", 1f,
                "Brightness of his void glow, his eyes and the light they throw (0.5 dim, 2 bright).");
            LampDim = config.Bind("Look", "RitualDim", 1f,
                "How much the room's lamps dim and flicker during his ritual (0 not at all, 1 the default: down to about a third).");
        }

        /// <summary>
        /// A helper for optional logging. Callers build the text before the call, so an
        /// interpolated message is still formatted even when Verbose is off.
        /// </summary>
        internal static void Debug(string text)
        {
            // Reading Verbose.Value before Bind has run would dereference a null entry, which is
            // why Awake binds config before anything else.
            if (Verbose.Value) Log.LogInfo(text);
        }

        /// <summary>
        /// Runs only from Awake, inside the guarded block after patching and Shell.Register. If
        /// either of those throws, no World is created.
        /// </summary>
        private static void CreateWorld()
        {
            // HideAndDontSave keeps the object out of the hierarchy view and stops it from being
            // saved with a scene.
            GameObject go = new GameObject("NecromancerWorld") { hideFlags = HideFlags.HideAndDontSave };
            // Without this, loading a new level would destroy the object and the World component
            // on it.
            Object.DontDestroyOnLoad(go);
            // World exists only as a component of this object, so its lifetime is the object's
            // lifetime: it persists across scene loads.
            go.AddComponent<World>();
        }
    }
}
