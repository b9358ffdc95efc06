// Stand-in for the Unity engine's audio (AudioClip, AudioSource, AudioListener, mixer groups) and
// for UnityEngine.Networking's audio download (UnityWebRequestMultimedia.GetAudioClip, which reads
// the file and decodes it with NVorbis). Nothing is heard: a source tracks what plays, for how
// long and how loud, against the engine's clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioType { UNKNOWN = 0, WAV = 20, OGGVORBIS = 14, MPEG = 13 }

    public class AudioClip : Object
    {
        public float[] Samples = new float[0];
        public int channels = 1, frequency = 44100;
        public float length => frequency > 0 ? Samples.Length / (float)channels / frequency : 0f;
        public static AudioClip Create(string name, float[] samples, int channels, int frequency) =>
            new() { name = name, Samples = samples, channels = channels, frequency = frequency };
    }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public readonly Dictionary<AudioSourceCurveType, AnimationCurve> Curves = new();
        /// <summary>One-shots still sounding: clip, volume scale, when it ends.</summary>
        public readonly List<(AudioClip clip, float volume, float until)> OneShots = new();
        bool playing;
        float startedAt, offset;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => Curves[type] = curve;
        public float time
        {
            get
            {
                if (!playing || !clip) return offset;
                float t = offset + (Time.time - startedAt) * pitch;
                return loop && clip.length > 0f ? t % clip.length : Math.Min(t, clip.length);
            }
            set { offset = value; startedAt = Time.time; }
        }
        public bool isPlaying
        {
            get
            {
                OneShots.RemoveAll(o => o.until <= Time.time);
                if (playing && clip && !loop && offset + (Time.time - startedAt) * pitch >= clip.length) playing = false;
                return (playing && clip) || OneShots.Count > 0;
            }
        }
        public void Play() { playing = true; startedAt = Time.time; }
        public void Stop() { playing = false; offset = 0f; OneShots.Clear(); }
        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c) OneShots.Add((c, volumeScale, Time.time + c.length / Math.Max(0.01f, pitch)));
        }

        // the clip's samples at the play position (the first channel), scaled by volume
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples);
            AudioClip c = playing && clip ? clip : OneShots.Select(o => o.clip).FirstOrDefault();
            if (!c || c.Samples.Length == 0) return;
            int start = (int)(time * c.frequency) * c.channels;
            for (int i = 0; i < samples.Length; i++)
            {
                int at = start + i * c.channels + Math.Min(channel, c.channels - 1);
                if (at >= 0 && at < c.Samples.Length) samples[i] = c.Samples[at] * volume;
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool compressed;
        internal AudioClip clip;
        public static AudioClip GetContent(UnityWebRequest request) => ((DownloadHandlerAudioClip)request.downloadHandler).clip;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public DownloadHandler downloadHandler;
        public Result result { get; internal set; } = Result.InProgress;
        public string error { get; internal set; }
        internal string uri;
        internal AudioType type;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            try
            {
                // Unity fetches the URI over the network and finishes in later frames; this stub
                // only reads a local file and is done before returning.
                string path = new Uri(uri).LocalPath;
                if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else if (downloadHandler is DownloadHandlerAudioClip audio) { audio.clip = Decode(path); result = Result.Success; }
                else result = Result.Success;
            }
            catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            op.isDone = true;
            return op;
        }

        static AudioClip Decode(string path)
        {
            // The request's AudioType is not used: every file is decoded as Ogg Vorbis.
            using var reader = new NVorbis.VorbisReader(path);
            var all = new List<float>();
            var buffer = new float[4096];
            int n;
            while ((n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0) all.AddRange(buffer.Take(n));
            return AudioClip.Create(Path.GetFileNameWithoutExtension(path), all.ToArray(), reader.Channels, reader.SampleRate);
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType type) =>
            new() { uri = uri, type = type, downloadHandler = new DownloadHandlerAudioClip() };
    }
}
