using UnityEngine;

namespace CysaVel;

// The Necromancer's hunting theme: one looping cue on a source parked on him, swelling while he hunts
// and fading out when he stops.
internal sealed class Theme : MonoBehaviour
{
    const float Fade = 1.5f;
    const float Swell = 8f;                // seconds of hunting before it reaches full swell
    Body? body; AudioSource? music;
    internal void Init(Body b)
    {
        body = b;
        music = Sfx.Source(gameObject, 1000, loop: true);
        music.rolloffMode = AudioRolloffMode.Custom;   // flat at unity
        music.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0, 1, 1));
        music.spatialBlend = 0;
        music.volume = 0f;
    }
    float hunted;
    void Update()
    {
        if (!AudioManager.instance || !AudioManager.instance.AudioListener || !body) { return; }
        // loudness falls off with the listener's distance over the configured range
        float dist = Mathf.Max(1f, Plugin.ThemeRange.Value);
        // Loudness is full within 0.25 of the range, and the square root shapes the falloff. With
        // a range of 20, it is full up to 5 away, about 0.5 at 20 and zero from 25.
        float near = Mathf.Sqrt(Mathf.Clamp01(1.25f - Vector3.Distance(AudioManager.instance.AudioListener.transform.position, transform.position) / dist));
        bool hunt = Plugin.ThemeQuiet.Value > 0 && body.Hunting && !body.Down && !body.Stunned && near > 0;
        // The swell builds at 1 per second and drains twice as fast, so 8s of hunting is lost in
        // 4s.
        hunted = hunt ? Mathf.Min(hunted + Time.deltaTime, Swell) : Mathf.Max(0, hunted - Time.deltaTime * 2f);
        float want = hunt ? Mathf.Lerp(Plugin.ThemeQuiet.Value, Plugin.ThemeLoud.Value, hunted / Swell) * near : 0f;
        // This is reassigned every frame, presumably because the mixer group can be missing when
        // Init runs.
        music.outputAudioMixerGroup = AudioManager.instance.MusicMasterGroup;
        if (want > 0 && !music.isPlaying) {
            var clip = Sfx.One("theme");
            if (clip != null) { music.clip = clip; music.volume = 0f; music.Play(); }
        }
        if (!music.isPlaying) { return; }
        // The fade rate scales with the target. A target of 0 still moves at 0.05 over 1.5s per
        // second, so fading out always finishes.
        music.volume = Mathf.MoveTowards(music.volume, want, Mathf.Max(want, 0.05f) / Fade * Time.deltaTime);
        if (want <= 0 && music.volume <= 0) { music.Stop(); }
    }
    void OnDisable() => music?.Stop();
}
