/*
 * Checks his look and sound: the sound sets and their numbered variants, the model's sockets and
 * clip timings, the head turning toward a player, the hunting choir, and the shadow built when no
 * model is loaded. Some tests change static state by reflection, namely the Clips reader and the
 * Library model field. Others change Plugin settings. Each puts the old value back in a finally,
 * so later tests see the loaded data. LookSettingTests covers Glow and LampDim and starts a ritual
 * through RaiseTests.RaiseBob.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace CysaVel.Tests;

public class LookTests
{
    static Model ModelOf(EnemyParent p) => p.GetComponentInChildren<Model>(true);
    /// <summary>
    /// Compass angle of a direction in degrees, 0 along +z. For example, (1, 0, 0) gives atan2(1,
    /// 0) = 90.
    /// </summary>
    static float Yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    static AudioSource Choir(EnemyParent p) => p.GetComponentInChildren<Theme>(true).GetComponent<AudioSource>();

    [Fact]
    public void HisArtLoadsAndHisClipsFollowHisMoves()
    {
        var ann = Game.Level();
        // every sound set, with its variants
        foreach (var set in new[] { "fx_drain_start", "fx_bolt_cast", "hum_loop", "cloth", "theme", "thrall_groan", "gloat", "death" })
            Assert.True(Sfx.Count(set) >= 1, set);
        // "rise" must have exactly two variants, the pair that
        // VariantsJoinTheirSetAndTheFittingOneIsPicked compares.
        Assert.Equal(2, Sfx.Count("rise"));
        // the model, its sockets and clips
        var data = Library.Get();
        Assert.NotNull(data);
        // Fourteen clips in the model data, and the "ritual" clip must be 3.5 s long.
        Assert.Equal(14, data.Clips.Count);
        var model = ModelOf(Necro.Parent);
        foreach (var socket in new[] { "head", "neck", "palm.L", "palm.R", "staff_tip", "eye.L", "eye.R", "mouth", "chest_rune" })
            Assert.NotNull(model.Part(socket));
        Assert.Equal(3.5f, Clips.Length("ritual", 0f));
        // a move and its clip: the bolt leaves the staff at the clip's release time
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(ann, 24f, 6f);
        // No bolt exists 0.5 s after the cast, and one exists by 0.6 s within 1 m of the staff
        // tip. This brackets the 0.55 s release that clips.json sets for the bolt.
        Brain.DebugAttack(Attack.Bolt);
        Host.Run(0.1f);
        Assert.Equal("bolt", model.Playing);
        Host.Run(0.4f);
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "Necromancer bolt");
        Host.Run(0.1f);
        var bolt = Object.FindObjectsOfType<Transform>().First(t => t.name == "Necromancer bolt");
        Assert.True(Vector3.Distance(bolt.position, model.Part("staff_tip").position) < 1f);
    }

    [Fact]
    public void HisHeadTurnsToAPlayerOffHisAxisAndBack()
    {
        var ann = Game.Level();
        Necro.Put(16f, 6f, Vector3.right);
        var model = ModelOf(Necro.Parent);
        var head = model.Part("head");
        // Turn is the head's yaw measured from the body's, kept in -180..180 by DeltaAngle. OffHer
        // is how far the head points from her eyes.
        float Turn() => Mathf.DeltaAngle(Yaw(model.transform.forward), Yaw(head.forward));
        float OffHer() => Mathf.Abs(Mathf.DeltaAngle(Yaw(head.forward), Yaw(ann.PlayerVisionTarget.VisionTransform.position - head.position)));
        Host.Place(ann, 20f, 7f);
        Assert.True(Game.RunUntil(() => Necro.Mode == Mode.Drain, 5f));
        // she steps to his side: his head leads his slower turn, by at most 60 degrees, and settles on her
        Host.Place(ann, 16.5f, 11f);
        float most = 0f;
        // 150 frames at 1/60 s is 2.5 s. From frame 60, one second in, the head must stay within
        // 15 degrees of her. The 60.5 ceiling leaves half a degree of slack over the limit.
        for (int i = 0; i < 150; i++)
        {
            Host.Run(1f / 60f);
            most = Mathf.Max(most, Mathf.Abs(Turn()));
            Assert.True(most < 60.5f, $"turned {Turn()}");
            if (i >= 60) Assert.True(OffHer() < 15f, $"{OffHer()} off her");
        }
        // A peak above 40 degrees shows the head led the body instead of turning with it.
        Assert.True(most > 40f);
        Assert.True(OffHer() < 1f);
        // with no one to look at, it comes back to his facing
        Host.Place(ann, 20f, 8f);
        Assert.True(Game.RunUntil(() => Mathf.Abs(Turn()) > 30f, 1f));
        // A 3 s stun, and 1 s later the head must be within 1 degree of the body's facing.
        Host.Stun(3f);
        Host.Run(1f);
        Assert.True(Mathf.Abs(Turn()) < 1f);
    }

    [Fact]
    public void TheChoirSwellsWhileHeHuntsNearYouAndFades()
    {
        var ann = Game.Level();
        Necro.Put(16f, 6f, Vector3.right);
        Host.Place(ann, 21f, 6f);
        var choir = Choir(Necro.Parent);
        // The choir starts quiet, between 0 and 0.07. Eight seconds later it sits between 0.12 and
        // 0.151.
        Assert.True(Game.RunUntil(() => choir.isPlaying, 3f));
        Assert.InRange(choir.volume, 0f, 0.07f);
        Host.Run(8f);
        Assert.InRange(choir.volume, 0.12f, 0.151f);
        Host.Place(ann, 3f, 28f);                  // far off and out of sight: he stops hunting
        Assert.True(Game.RunUntil(() => !choir.isPlaying, 15f));
        // Once it stops, the volume must be exactly zero.
        Assert.Equal(0f, choir.volume);
    }

    [Fact]
    public void AQuietVolumeOfZeroTurnsTheChoirOff()
    {
        _ = Game.Plugin;
        // A quiet volume of 0 must keep the choir silent even while he hunts. The finally restores
        // 0.05.
        Plugin.ThemeQuiet.Value = 0f;
        try
        {
            var ann = Game.Level();
            Necro.Put(16f, 6f, Vector3.right);
            Host.Place(ann, 21f, 6f);
            Host.Run(5f);
            // Either signal shows he took notice of her, so the silence comes from the setting.
            Assert.True(Necro.Brain.LockedOn || Game.Logged("spotted Ann"));
            Assert.False(Choir(Necro.Parent).isPlaying);
        }
        finally { Plugin.ThemeQuiet.Value = 0.05f; }
    }

    [Fact]
    public void VariantsJoinTheirSetAndTheFittingOneIsPicked()
    {
        _ = Game.Plugin;
        // "rise_1" and "rise_2" are one set; "fx_drain_end" keeps its own name
        Assert.Equal(2, Sfx.Count("rise"));
        Assert.Equal(1, Sfx.Count("fx_drain_end"));
        // A shared prefix makes no set: "fx_drain" counts nothing, and "rise_1" is no set name of
        // its own.
        Assert.Equal(0, Sfx.Count("fx_drain"));
        Assert.Equal(0, Sfx.Count("rise_1"));
        // the rise line that fits 1.5 s is the 1 s one; none fits 0.5 s, so the shortest
        int shortest = Sfx.Get("rise", 0).length < Sfx.Get("rise", 1).length ? 0 : 1;
        Assert.Equal(shortest, Sfx.PickFitting("rise", 1.5f));
        Assert.Equal(shortest, Sfx.PickFitting("rise", 0.5f));
        // Over four tries, every pick for a 3 s window must last 3 s or less.
        for (int i = 0; i < 4; i++) Assert.True(Sfx.Get("rise", Sfx.PickFitting("rise", 3f)).length <= 3f);
    }

    [Fact]
    public void ClipsJsonOverridesThePlan()
    {
        _ = Game.Plugin;
        // Read is private and static, so it is reached by reflection. Its input is parsed JSON
        // given as nested string-keyed dictionaries with double numbers.
        var read = typeof(Clips).GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Static);
        var bolt = new Dictionary<string, object> { ["length"] = 2.0, ["events"] = new Dictionary<string, object> { ["release"] = 1.2 } };
        try
        {
            // Overrides only the bolt clip and the eye height, so sweep keeps its 0.9 s.
            read.Invoke(null, new object[] { new Dictionary<string, object> { ["size"] = new Dictionary<string, object> { ["eyeHeight"] = 1.7 }, ["clips"] = new Dictionary<string, object> { ["bolt"] = bolt } } });
            Assert.Equal(2.0f, Clips.Length("bolt", 0f));
            Assert.Equal(1.2f, Clips.Event("bolt", "release", 0f));
            Assert.Equal(1.7f, Clips.EyeHeight);
            Assert.Equal(0.9f, Clips.Length("sweep", 0f));
        }
        finally
        {
            // Restores the real data by parsing the embedded clips.json with the private Json type
            // and reading it again. Bolt's release then returns to 0.55.
            var json = (Dictionary<string, object>)typeof(Clips).GetNestedType("Json", BindingFlags.NonPublic)
                .GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(System.Activator.CreateInstance(typeof(Clips).GetNestedType("Json", BindingFlags.NonPublic), BindingFlags.NonPublic | BindingFlags.Instance, null,
                    new object[] { System.Text.Encoding.UTF8.GetString(Library.Resource("clips.json")) }, null), null);
            read.Invoke(null, new object[] { json });
        }
        Assert.Equal(0.55f, Clips.Event("bolt", "release", 0f));
    }

    [Fact]
    public void WithoutTheModelHeIsAShadowWithSockets()
    {
        _ = Game.Plugin;
        // Nulls the private static model so the next level builds him without it. The kept model
        // goes back in the finally.
        var field = typeof(Library).GetField("model", BindingFlags.NonPublic | BindingFlags.Static);
        var kept = Library.Get();
        field.SetValue(null, null);
        try
        {
            var ann = Game.Level();
            var model = ModelOf(Necro.Parent);
            Assert.NotNull(model.transform.Find("Shadow"));
            Assert.NotNull(model.Part("staff_tip"));
            Necro.Put(16f, 6f, Vector3.right);
            Host.Place(ann, 24f, 6f);
            Brain.DebugAttack(Attack.Bolt);
            // Even as a shadow he has a staff_tip socket, and his bolt still hits.
            Assert.True(Game.RunUntil(() => Game.Logged("bolt hit Ann"), 2f));
        }
        finally { field.SetValue(null, kept); }
    }
}

public class LookSettingTests
{
    [Fact]
    public void GlowScalesHisLightsAndRitualDimTheLamps()
    {
        _ = Game.Plugin;
        // Intensity of the light named "Eye light" among his lights.
        float Eyes() => Necro.Parent.GetComponentsInChildren<Light>(true).First(l => l.name == "Eye light").intensity;
        Game.Level();
        Necro.Put(40f, 6f, Vector3.right);
        Host.Run(0.1f);
        // Baseline taken at Glow's usual 1, the value the finally restores.
        float normal = Eyes();
        Plugin.Glow.Value = 2f;
        Plugin.LampDim.Value = 0f;
        try
        {
            Host.Run(0.1f);
            // Glow 2 must double the eye light, compared to three decimals.
            Assert.Equal(normal * 2f, Eyes(), 3);
            // no dimming at all during a ritual
            var thrall = RaiseTests.RaiseBob(out var bob);
            Assert.NotNull(thrall);
            // LampDim 0 must leave every prop light at its original intensity while the ritual
            // runs.
            Assert.All(LightManager.instance.propLights, l => Assert.Equal(l.originalIntensity, l.lightComponent.intensity));
        }
        finally { Plugin.Glow.Value = 1f; Plugin.LampDim.Value = 1f; }
    }
}
