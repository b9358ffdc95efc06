/*
 * LoadEmbedded, run as a coroutine, copies each embedded .ogg to a temporary cache folder, loads
 * it back as an AudioClip through UnityWebRequest and files it under a set name; Loaded turns true
 * once the loop finishes. Pick and PickFitting choose variant indexes and share lastPicked to
 * avoid repeats, and Random joins Pick to Get. Playback goes through Source, which builds a 3D
 * linear-rolloff AudioSource. At spawns a throwaway object per sound, Attached parents one to a
 * transform, and Loop fades a looping source in and out.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace CysaVel;

// Sounds shipped as embedded .ogg resources. Variants are grouped by
// name: "vox_scream_3" plays as "vox_scream".
internal static class Sfx
{
    /// <summary>
    /// Clips in each set keep load order, which follows resource names sorted as strings, so a _10
    /// variant comes before _2.
    /// </summary>
    private static readonly Dictionary<string, List<AudioClip>> sets = new();
    internal static bool Loaded { get; private set; }

    internal static AudioClip One(string name)
        => sets.TryGetValue(name, out List<AudioClip> clips) && clips.Count > 0 ? clips[0] : null;

    // How many variants the set holds
    internal static int Count(string set) => sets.TryGetValue(set, out List<AudioClip> clips) ? clips.Count : 0;

    internal static AudioClip Get(string set, int index)
        => sets.TryGetValue(set, out List<AudioClip> clips) && index >= 0 && index < clips.Count ? clips[index] : null;

    // Avoids picking the same variant twice in a row
    private static readonly Dictionary<string, int> lastPicked = new();

    internal static int Pick(string set)
    {
        int count = Count(set);
        if (count == 0) return -1;
        int pick = UnityEngine.Random.Range(0, count);
        if (count > 1 && lastPicked.TryGetValue(set, out int last) && pick == last)
            pick = (pick + 1 + UnityEngine.Random.Range(0, count - 1)) % count;
        lastPicked[set] = pick;
        return pick;
    }

    // A variant no longer than the given length
    internal static int PickFitting(string set, float seconds)
    {
        int count = Count(set);
        if (count == 0) return -1;

        List<int> fits = Enumerable.Range(0, count).Where(i => Get(set, i).length <= seconds).ToList();
        if (fits.Count == 0)
            // Nothing short enough: the shortest recording is the nearest
            return Enumerable.Range(0, count).OrderBy(i => Get(set, i).length).First();

        // No same one twice -- otherwise a set with one short voice repeats it
        if (fits.Count > 1 && lastPicked.TryGetValue(set, out int last)) fits.Remove(last);
        // Shares lastPicked with Pick, so the two choosers avoid each other's last choice.
        int pick = fits[UnityEngine.Random.Range(0, fits.Count)];
        lastPicked[set] = pick;
        return pick;
    }

    internal static IEnumerator LoadEmbedded()
    {
        string folder = Path.Combine(Application.temporaryCachePath, "Necromancer");
        Directory.CreateDirectory(folder);

        Assembly assembly = typeof(Sfx).Assembly;
        foreach (string name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".ogg")).OrderBy(n => n))
        {
            // The resource is written out so UnityWebRequest can load it from a file URI.
            string path = Path.Combine(folder, name);
            using (Stream source = assembly.GetManifestResourceStream(name))
            using (FileStream file = File.Create(path)) source.CopyTo(file);

            // theme.ogg stays compressed in memory; everything else decodes
            // fully so playback never waits.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                ((DownloadHandlerAudioClip)request.downloadHandler).compressed = name == "theme.ogg";
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning($"couldn't load {name}: {request.error}");
                    // A failed file is skipped and loading goes on; the using block still disposes
                    // the request.
                    continue;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                string stem = Path.GetFileNameWithoutExtension(name);
                clip.name = "Necromancer " + stem;
                int underscore = stem.LastIndexOf('_');
                // Only a numeric suffix after the last underscore is stripped: vox_scream_3 joins
                // vox_scream, while fx_rise stays whole because rise is not a number.
                string set = underscore > 0 && int.TryParse(stem.Substring(underscore + 1), out _)
                    ? stem.Substring(0, underscore) : stem;
                if (!sets.TryGetValue(set, out List<AudioClip> clips)) sets[set] = clips = new();
                clips.Add(clip);
            }
        }
        // Set even when some files failed, so Loaded means the loop finished, not that every file
        // loaded.
        Loaded = true;
        Plugin.Debug($"sounds loaded: {(sets.Count == 0 ? "none" : string.Join(", ", sets.Select(s => $"{s.Key} x{s.Value.Count}")))}");
    }

    // A random variant from a set
    internal static AudioClip Random(string set)
    {
        int pick = Pick(set);
        return pick < 0 ? null : Get(set, pick);
    }

    internal static void Play(AudioSource source, string set, float volume, float pitch = 1f)
    {
        AudioClip clip = Random(set);
        // Random runs before the checks, so lastPicked moves on even when nothing is played.
        if (!source || !clip || volume <= 0f) return;
        source.pitch = pitch;
        source.PlayOneShot(clip, volume);
    }

    // How loud a source is right now, read off its output
    private static readonly float[] samples = new float[256];

    internal static float Level(AudioSource source)
    {
        if (!source || !source.isPlaying) return 0f;
        source.GetOutputData(samples, 0);
        float sum = 0f;
        foreach (float sample in samples) sum += sample * sample;
        // Root mean square of 256 samples from the first channel; a steady 0.5 signal reads 0.5.
        return Mathf.Sqrt(sum / samples.Length);
    }

    internal static AudioSource Attached(Transform parent, AudioClip clip, float volume, float range, float offset = 0f)
    {
        // Returns null instead of a source when the offset lies past the clip's end, so callers
        // must check the result.
        if (!parent || !clip || volume <= 0f || offset >= clip.length) return null;
        GameObject go = new("Necromancer sound " + clip.name);
        go.transform.SetParent(parent, false);
        AudioSource source = Source(go, range);
        source.minDistance = Mathf.Max(1f, range * 0.2f);
        source.clip = clip;
        source.volume = volume;
        source.time = Mathf.Max(0f, offset);
        source.Play();
        // Lives for the part of the clip still to play plus 0.3 s; pitch stays at its default of 1
        // here, so no scaling is needed.
        Object.Destroy(go, clip.length - source.time + 0.3f);
        return source;
    }

    // Fire and forget at a spot; dies with its clip. range <= 0 ignores 3D.
    internal static void At(Vector3 position, string set, float volume, float range, float pitch = 1f)
    {
        AudioClip clip = Random(set);
        if (!clip || volume <= 0f) return;
        GameObject go = new("Necromancer sound " + set);
        go.transform.position = position;
        AudioSource source = Source(go, Mathf.Max(1f, range));
        // Close listeners to full, and let the whole range attenuate
        source.minDistance = Mathf.Min(source.minDistance, Mathf.Max(1f, range * 0.25f));
        // A range of zero or less makes the sound 2D, heard at the same level everywhere.
        if (range <= 0) source.spatialBlend = 0f;
        source.pitch = pitch;
        source.PlayOneShot(clip, volume);
        // Lower pitch plays longer, so the lifetime is divided by it: pitch 0.5 doubles it, and
        // the 0.1 floor caps the stretch.
        Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.3f);
    }

    internal static AudioSource Source(GameObject host, float range, bool loop = false, Vector3? at = null)
    {
        // An offset puts the source on a child object at that local position.
        if (at.HasValue)
        {
            GameObject child = new("Sound");
            child.transform.SetParent(host.transform, false);
            child.transform.localPosition = at.Value;
            host = child;
        }
        AudioSource source = host.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 4f;
        source.maxDistance = range;
        source.playOnAwake = false;
        source.loop = loop;
        source.dopplerLevel = 0f;
        // Routes through the AudioManager instance's SoundMasterGroup when that instance exists.
        if (AudioManager.instance) source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        return source;
    }

    // Fades a source toward a target volume, starting or stopping it as needed
    internal static void Loop(AudioSource source, string name, float target, float rate)
    {
        if (!source) return;
        if (target > 0f && !source.isPlaying)
        {
            AudioClip clip = One(name);
            if (clip is null) return;
            source.clip = clip;
            // Starting at zero volume lets the MoveTowards below fade the sound in.
            source.volume = 0f;
            // Start somewhere inside the clip
            source.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            source.Play();
        }
        if (source.isPlaying)
        {
            source.volume = Mathf.MoveTowards(source.volume, target, rate * Time.deltaTime);
            // Once faded to zero it stops, so the next positive target restarts it at a new random
            // point.
            if (target <= 0f && source.volume <= 0f) source.Stop();
        }
    }
}
