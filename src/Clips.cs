/*
 * Holds the model's size and each clip's timing (length, loop flag, hit and top times, named
 * events), loaded lazily. Load fills the table from the built-in Plan, then overlays whatever the
 * clips.json resource gives, parsed by the small JSON reader at the end. Length and Event each
 * call Load first, so the first query does the loading. A clips.json entry replaces the built-in
 * entry for that clip outright rather than merging with it. A parse error is logged and leaves the
 * built-in values untouched, because Read only runs on a fully parsed document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CysaVel;

/// <summary>
/// Hit and Top use -1 for unset; the lookups treat any value at or below zero as missing.
/// </summary>
internal sealed class ClipInfo
{
    internal float Length;
    internal bool Loop;
    internal float Hit = -1f;
    internal float Top = -1f;
    internal readonly Dictionary<string, float> Events = new();
}

// The model's size and its animation clips' lengths and event times, read from
// clips.json where it ships, with built-in values where it doesn't.
internal static class Clips
{
    // The model's height and width.
    internal static float Height = 2.1f;
    internal static float Width = 0.9f;

    // Where the eyes sit.
    internal static float EyeHeight = 1.88f;

    private static readonly Dictionary<string, ClipInfo> clips = new();
    private static bool loaded;

    // Length, loop flag and an optional named event for each clip, used until
    // clips.json says otherwise.
    private static readonly (string name, float length, bool loop, string evt, float at)[] Plan =
    {
        ("idle",       3.0f, true,  null, 0f),
        ("glide",      1.6f, true,  null, 0f),
        ("glide_fast", 1.2f, true,  null, 0f),
        ("laugh",      2.0f, false, null, 0f),
        ("drain_start",0.8f, false, "grip", 0.8f),
        ("drain_loop", 1.0f, true,  null, 0f),
        ("drain_end",  0.5f, false, null, 0f),
        ("bolt",       1.0f, false, "release", 0.55f),
        ("sweep",      0.9f, false, "hit", 0.45f),
        ("ritual",     3.5f, false, "rise", 2.9f),
        ("hurt",       0.45f,false, null, 0f),
        ("stun",       2f, true,  null, 0f),
        ("death",      2.5f, false, "collapse", 1.6f),
        ("appear",     1.5f, false, null, 0f),
    };

    // Read the plan first so there's something to stand on, then let clips.json
    // correct it.
    internal static void Load()
    {
        // The flag is set before any filling, so the Length and Event calls in the closing debug
        // line, which call Load again, return at once instead of recursing.
        if (loaded) return;
        loaded = true;

        foreach (var (name, length, loop, evt, at) in Plan)
        {
            var info = new ClipInfo { Length = length, Loop = loop };
            if (evt != null)
            {
                info.Events[evt] = at;
                // A planned event's time doubles as the clip's Hit, so Event falls back to it for
                // any other event name: Event("bolt", "other", 0) gives 0.55.
                info.Hit = at;
            }
            clips[name] = info;
        }
        // Ritual gets a second event; its Hit stays at rise's 2.9 from the loop above.
        clips["ritual"].Events["raise"] = 0.6f;

        if (!Library.Has("clips.json"))
        {
            Plugin.Log.LogWarning("no clips.json; the plan's clip timings");
            return;
        }

        try
        {
            var raw = Encoding.UTF8.GetString(Library.Resource("clips.json"));
            if (new Json(raw).Parse() is Dictionary<string, object> top)
                Read(top);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("clips.json: " + e.Message);
        }

        Plugin.Debug($"clips.json: {Height:0.00} m high, eyes {EyeHeight:0.00}; " +
                     $"ritual {Length("ritual", 0f):0.00} s, raise {Event("ritual", "raise", 0f):0.00}, rise {Event("ritual", "rise", 0f):0.00}");
    }

    private static void Read(Dictionary<string, object> top)
    {
        if (top.TryGetValue("size", out var size) && size is Dictionary<string, object> sized)
        {
            // Num keeps the current value unless the JSON gives a positive number, so a missing or
            // zero size changes nothing.
            Height = Num(sized, "height", Height);
            Width = Num(sized, "width", Width);
            EyeHeight = Num(sized, "eyeHeight", EyeHeight);
        }

        if (!top.TryGetValue("clips", out var all) || all is not Dictionary<string, object> entries)
            return;

        foreach (var kv in entries)
        {
            if (kv.Value is not Dictionary<string, object> entry) continue;

            // This is built from scratch, so a ritual entry in clips.json without its own events
            // loses the built-in raise time.
            var info = new ClipInfo
            {
                Length = Num(entry, "length", 0f),
                Hit = Num(entry, "hit", -1f),
                Top = Num(entry, "top", -1f),
                Loop = entry.TryGetValue("loop", out var l) && l is true,
            };

            if (entry.TryGetValue("events", out var ev) && ev is Dictionary<string, object> events)
                foreach (var e in events)
                    if (e.Value is double t) info.Events[e.Key] = (float)t;

            clips[kv.Key] = info;
        }
    }

    // How long a clip is; `fallback` where there is no such clip or it has no
    // usable length.
    internal static float Length(string clip, float fallback)
    {
        Load();
        // Lengths at or below 0.01 s count as missing, which covers a clips.json entry with no
        // length (read as 0).
        return clips.TryGetValue(clip, out var c) && c.Length > 0.01f ? c.Length : fallback;
    }

    // When, within a playing of the clip, a named event lands: the event's own
    // time first, then the clip's hit time, then `fallback`.
    internal static float Event(string clip, string evt, float fallback)
    {
        Load();
        if (!clips.TryGetValue(clip, out var c)) return fallback;
        // Example: Event("ritual", "raise", 1) gives 0.6; Event("ritual", "spin", 1) finds no such
        // event and gives Hit, 2.9; a clip with neither gives 1.
        return evt != null && c.Events.TryGetValue(evt, out var at) && at > 0 ? at
             : c.Hit > 0 ? c.Hit : fallback;
    }

    /// <summary>
    /// Zero, negative and non-numeric values all count as absent, so "hit": 0 reads back as the -1
    /// fallback.
    /// </summary>
    private static float Num(Dictionary<string, object> d, string key, float fallback)
        => d.TryGetValue(key, out var v) && v is double n && n > 0 ? (float)n : fallback;

    // ---- a reader for the JSON we wrote ourselves ----------------------
    // Objects, arrays, strings, numbers, booleans and null. Values come back
    // as Dictionary<string,object>, List<object>, string, double, bool or null.

    private sealed class Json
    {
        private readonly string s;
        private int i;

        internal Json(string text) => s = text;

        internal object Parse()
        {
            // Whitespace after the top-level value is skipped, but any other trailing text is not
            // checked.
            var v = Value();
            Space();
            return v;
        }

        private void Space()
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private object Value()
        {
            Space();
            if (i >= s.Length) throw new FormatException("unexpected end");

            switch (s[i])
            {
                case '{':
                {
                    var obj = new Dictionary<string, object>();
                    i++;
                    Space();
                    if (s[i] == '}') { i++; return obj; }
                    while (true)
                    {
                        Space();
                        var key = Text();
                        Space();
                        Expect(':');
                        obj[key] = Value();
                        Space();
                        // Without a comma the object must close here, or Expect throws.
                        if (s[i] != ',') break;
                        i++;
                    }
                    Expect('}');
                    return obj;
                }
                case '[':
                {
                    var arr = new List<object>();
                    i++;
                    Space();
                    if (s[i] == ']') { i++; return arr; }
                    while (true)
                    {
                        arr.Add(Value());
                        Space();
                        if (s[i] != ',') break;
                        i++;
                    }
                    Expect(']');
                    return arr;
                }
                case '"':  return Text();
            }
            if (Word("true")) return true;
            if (Word("false")) return false;
            if (Word("null")) return null;

            // A number is the run of characters that can appear in one, parsed with the invariant
            // culture so a decimal point reads the same in every locale. Any other text yields an
            // empty or malformed run, and the FormatException reaches the catch in Load.
            var start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float,
                                CultureInfo.InvariantCulture);
        }

        private bool Word(string w)
        {
            // An ordinal match on the literal at the current position; on success the cursor moves
            // past it.
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        private void Expect(char c)
        {
            if (i >= s.Length || s[i] != c)
                throw new FormatException($"expected '{c}' at {i}");
            i++;
        }

        private string Text()
        {
            Expect('"');
            var sb = new StringBuilder();
            // Reads up to the first unescaped quote. Escapes such as \" \\ and \/ fall to the
            // default and append the character itself.
            while (s[i] != '"')
            {
                if (s[i] == '\\')
                {
                    i++;
                    switch (s[i])
                    {
                        case 'n':  sb.Append('\n');  break;
                        case 't':  sb.Append('\t');  break;
                        case 'r':  sb.Append('\r');  break;
                        case 'b':  sb.Append('\b');  break;
                        case 'f':  sb.Append('\f');  break;
                        case 'u':
                            // The four hex digits after u become one UTF-16 unit. The i += 4 plus
                            // the loop's i++ leaves the cursor just past the last digit.
                            sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber));
                            i += 4;
                            break;
                        default:   sb.Append(s[i]);  break;
                    }
                }
                else sb.Append(s[i]);
                i++;
            }
            // Steps over the closing quote.
            i++;
            return sb.ToString();
        }
    }
}
