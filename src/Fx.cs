/*
 * Generates the glow textures and picks the shaders in Init, then makes additive and alpha-blended
 * materials, quads, point lights and particle emitters that callers place in the world. Init
 * returns early once SoftTexture exists, and Additive and Blended call it before building a
 * Material, so the shader fields are set by then. Tinting depends on which additive shader was
 * found: _TintColor is always written, and the standard-particle or sprite fallback also gets
 * _Color or the material colour. Flash, Burst and Ash destroy their own GameObject soon after
 * their lifetime ends, while Flames loops and returns its system to the caller. Shake throttles
 * through one shared static timestamp, and each flash is animated by its own Fade component until
 * it is destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaVel;

/// <summary>
/// The summoner's visuals: particle systems, lights and glowing quads.
///
/// Textures are generated rather than shipped. Materials are a handful of statics created lazily
/// after the first shader load.
/// </summary>
internal static class Fx
{
    /// Spelled once so the effects share their colours.
    internal static readonly Color Void = new Color(0.62f, 0.22f, 1f);
    internal static readonly Color VoidDeep = new Color(0.28f, 0.05f, 0.5f);
    internal static readonly Color Fel = new Color(0.42f, 1f, 0.16f);

    /// <summary>
    /// Caches the property ID once, so each SetColor call skips a string lookup.
    /// </summary>
    internal static readonly int Tint = Shader.PropertyToID("_TintColor");
    /// <summary>
    /// These are null until Init runs, and SoftTexture also serves as Init's marker that it has
    /// already run.
    /// </summary>
    internal static Texture2D SoftTexture, RingTexture, RuneTexture, StrandTexture, FlameTexture, PoolTexture;

    /// <summary>
    /// standardParticles is set only when no legacy additive shader was found, so additive ==
    /// standardParticles is how the tint code detects that fallback.
    /// </summary>
    private static Shader additive, alpha, standardParticles;
    /// <summary>
    /// One cached instance per effect kind, shared by every emitter of that kind; Flash is the
    /// exception and makes a material per flash.
    /// </summary>
    private static Material sparkMaterial, ashMaterial, flameMaterial, moteMaterial, trailMaterial;
    private static Mesh quad;
    /// <summary>
    /// The Time.time before which Shake ignores requests.
    /// </summary>
    private static float nextShake;

    /// <summary>
    /// Unity's bool conversion treats a destroyed material as false, so a destroyed cache entry is
    /// rebuilt on the next read.
    /// </summary>
    internal static Material Flame => flameMaterial ? flameMaterial : (flameMaterial = Additive(FlameTexture, 0.7f));

    internal static Material Mote => moteMaterial ? moteMaterial : (moteMaterial = Additive(SoftTexture, 0.7f));

    internal static Material Trail
    {
        get
        {
            if (!trailMaterial)
            {
                trailMaterial = Additive(StrandTexture, 0.6f);
                // With brightness 1.2, Void gives a _TintColor of about (0.372, 0.132, 0.6, 0.5),
                // because SetTint halves each channel and then scales it.
                SetTint(trailMaterial, Void, 1.2f);
            }
            return trailMaterial;
        }
    }

    internal static void Init()
    {
        // SoftTexture is the first texture assigned below, so once it exists the whole setup has
        // run and later calls cost one check.
        if (SoftTexture)
            return;
        // Resolve the glow shaders by name, falling back to the shaders already loaded in memory.
        Shader[] loaded = Resources.FindObjectsOfTypeAll<Shader>();
        // Each name is tried with Shader.Find first, then matched against the shaders already in
        // memory.
        additive = Find("Legacy Shaders/Particles/Additive", loaded)
            ?? Find("Mobile/Particles/Additive", loaded);
        // The standard particle shader is only wanted when no legacy additive shader exists.
        standardParticles = additive ? null : Find("Particles/Standard Unlit", loaded);
        // If neither the legacy additive shader nor Standard Unlit exists, Sprites/Default is the
        // last resort.
        additive ??= standardParticles ?? Shader.Find("Sprites/Default");
        alpha = Find("Legacy Shaders/Particles/Alpha Blended", loaded)
            ?? Find("Mobile/Particles/Alpha Blended", loaded)
            ?? Shader.Find("Sprites/Default");
        Plugin.Debug($"glow shaders: {additive?.name}, {alpha?.name}");

        // Radial passes d, which is 0 at the centre, 1 at the edge midpoints and about 1.41 in the
        // corners. Here alpha is (1-d)^2, so d = 0.5 gives 0.25, and d ≥ 1 gives 0.
        SoftTexture = Radial("soft", 64, (d, _) => new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - d), 2f)));
        // A Gaussian band peaking at d = 0.82. At 0.11 either side the exponent is 0.99² ≈ 0.98,
        // so alpha is about 0.375.
        RingTexture = Radial("ring", 64, (d, _) => new Color(1, 1, 1, Mathf.Exp(-Mathf.Pow((d - 0.82f) * 9f, 2f))));
        // (1-d)*3 stays clamped at 1 until d = 2/3 and then falls to 0 at the edge. The sine term
        // adds a ripple between 0.7 and 1.0 that depends on both angle and radius.
        PoolTexture = Radial("pool", 64, (d, a) => new Color(1, 1, 1,
            Mathf.Clamp01((1 - d) * 3f) * (0.85f + 0.15f * Mathf.Sin(a * 7f + d * 9f))));
        // Uses 256 pixels, not 64, because the glyph strokes are much thinner than the other
        // patterns.
        RuneTexture = Radial("rune", 256, Rune);

        // Flame rises from a narrow base, so the lookup is a horizontal falloff whose width is a
        // function of height: the base tapers in and the tip thins out.
        FlameTexture = new Texture2D(32, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "Necromancer flame" };
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 32; x++)
            {
                // e is 0 at the centre column and 1 at either side, for example x = 15 gives about
                // 0.032.
                float e = Mathf.Abs(x / 31f - 0.5f) * 2f;
                float r = y / 63f;
                // The lerp narrows from 1 at the bottom to 0.15 at the top, and the square root
                // ramps from 0 to 1 over the lowest sixth. At r = 0.5 the width is 0.575.
                float width = Mathf.Lerp(1f, 0.15f, r) * Mathf.Sqrt(Mathf.Clamp01(r * 6f));
                // Max keeps the divisor at least 0.05 on the bottom row, where width is 0. The
                // factor (1-r) then fades the flame toward its tip.
                float a = Mathf.Clamp01(1f - e / Mathf.Max(0.05f, width)) * (1f - r);
                // Squaring alpha sharpens the falloff at the edges and the tip.
                FlameTexture.SetPixel(x, y, new Color(1, 1, 1, a * a));
            }
        FlameTexture.Apply();

        // A soft band with a brighter core, falling off along the texture's height.
        StrandTexture = new Texture2D(8, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "Necromancer strand" };
        // x walks the 32-pixel height, and SetPixel(y, x) swaps the pair, so each row is one
        // uniform alpha across the 8-pixel width.
        for (int x = 0; x < 32; x++)
        {
            float e = Mathf.Abs(x / 31f - 0.5f) * 2f;
            // A broad Gaussian weighted 0.7 plus a narrow core weighted 0.3. Near the centre this
            // is about 1.0, and at the edges (e = 1) it drops to about 0.005.
            float a = Mathf.Exp(-e * e * 5f) * 0.7f + Mathf.Exp(-e * e * 60f) * 0.3f;
            for (int y = 0; y < 8; y++) StrandTexture.SetPixel(y, x, new Color(1, 1, 1, a));
        }
        StrandTexture.Apply();
    }

    /// <summary>
    /// The x &amp;&amp; check skips destroyed entries in the array of loaded shaders.
    /// </summary>
    private static Shader Find(string name, Shader[] loaded) =>
        Shader.Find(name) ?? Array.Find(loaded, x => x && x.name == name);

    /// A rune circle: rings, a band of twenty-four glyph cells and five spokes.
    private static Color Rune(float d, float angle)
    {
        // g adds up independent features and is clamped to 0–1 only at the end.
        float g = 0;
        // The three rings sit at d = 0.95, 0.78 and 0.42, and the inner one has 0.6 of the weight.
        g += Mathf.Exp(-Mathf.Pow((d - 0.95f) * 40f, 2f));
        g += Mathf.Exp(-Mathf.Pow((d - 0.78f) * 45f, 2f));
        g += 0.6f * Mathf.Exp(-Mathf.Pow((d - 0.42f) * 40f, 2f));
        // The glyph band fills the space between the two outer rings.
        if (d > 0.79f && d < 0.94f)
        {
            // seg is the position across the current cell, from 0 to 1; Repeat wraps the angle so
            // it counts full turns.
            float seg = Mathf.Repeat(angle / (Mathf.PI * 2f) * 24f, 1f);
            // Repeat maps Atan2's −π..π range onto 0..1 first, so cell runs from 0 to 23.
            int cell = Mathf.FloorToInt(Mathf.Repeat(angle / (Mathf.PI * 2f), 1f) * 24f);
            // t is the radial position across the band, from 0 at its inner edge to 1 at its outer
            // edge.
            float t = (d - 0.79f) / 0.15f;
            // Because 7 ≡ 1 mod 3, this equals cell % 3, so the three shapes repeat in order
            // around the band. Shape 0 is a radial stroke trimmed at both ends, shape 1 is a
            // slanted stroke where seg equals t, and shape 2 is an arc segment at mid-band.
            float glyph = (cell * 7 % 3) switch
            {
                0 => Mathf.Exp(-Mathf.Pow((seg - 0.5f) * 14f, 2f)) * (t > 0.15f && t < 0.85f ? 1 : 0),
                1 => Mathf.Exp(-Mathf.Pow((seg - t) * 10f, 2f)),
                _ => Mathf.Exp(-Mathf.Pow((t - 0.5f) * 10f, 2f)) * (seg > 0.2f && seg < 0.8f ? 1 : 0),
            };
            g += 0.8f * glyph;
        }
        // The spokes fill the gap between the inner ring and the middle ring.
        if (d > 0.43f && d < 0.77f)
        {
            // Places five straight spokes, each at the middle of its fifth of the circle.
            float spoke = Mathf.Repeat(angle / (Mathf.PI * 2f) * 5f, 1f);
            g += 0.5f * Mathf.Exp(-Mathf.Pow((spoke - 0.5f) * 30f, 2f));
            // Adding d*2.5 turns the phase with radius, which bends this second set of spokes into
            // curves.
            float clock = Mathf.Repeat(angle / (Mathf.PI * 2f) * 5f + d * 2.5f, 1f);
            g += 0.35f * Mathf.Exp(-Mathf.Pow((clock - 0.5f) * 25f, 2f));
        }
        // A faint fill that is 0 at the centre and at d = 1. At d = 1/3 it reaches about 0.167.
        g += 0.25f * Mathf.Clamp01(1f - d) * Mathf.Clamp01(d * 3f);
        return new Color(1, 1, 1, Mathf.Clamp01(g));
    }

    private static Texture2D Radial(string name, int size, Func<float, float, Color> colour)
    {
        // Unlike the flame and strand textures, the radial ones have mipmaps.
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = $"Necromancer {name}" };
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // p runs from −0.5 to 0.5 on each axis, which is why the magnitude is doubled to
                // give d.
                Vector2 p = new Vector2(x / (size - 1f) - 0.5f, y / (size - 1f) - 0.5f);
                t.SetPixel(x, y, colour(p.magnitude * 2f, Mathf.Atan2(p.y, p.x)));
            }
        t.Apply();
        return t;
    }

    /// <summary>
    /// An additive glow material. The tint goes to _TintColor, and also to the material colour
    /// the fallback shaders read instead.
    /// </summary>
    internal static Material Additive(Texture texture, float tint = 0.5f)
    {
        Init();
        // Queue 3100 draws these after the alpha-blended materials at 3050.
        Material m = new Material(additive) { mainTexture = texture, renderQueue = 3100 };
        m.SetColor(Tint, new Color(tint, tint, tint, 0.5f));
        if (additive && additive.name == "Sprites/Default")
            m.color = new Color(tint * 2, tint * 2, tint * 2, 1);
        if (additive == standardParticles)
        {
            // Sets up Standard Unlit as an additive blend: source alpha, destination one, no depth
            // writes.
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetFloat("_Mode", 4); m.SetInt("_BlendOp", 0);
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.One);
            m.SetInt("_ZWrite", 0); m.EnableKeyword("_ALPHABLEND_ON");
            m.SetColor("_Color", new Color(tint * 2, tint * 2, tint * 2, 1));
        }
        return m;
    }

    /// <summary>Alpha-blended, for a texture that draws its own dark field.</summary>
    internal static Material Blended(Texture texture)
    {
        Init();
        Material m = new Material(alpha) { mainTexture = texture, renderQueue = 3050 };
        // Neutral grey keeps the texture's own colours under the legacy particle shaders.
        m.SetColor(Tint, new Color(0.5f, 0.5f, 0.5f, 0.5f));
        return m;
    }

    /// <summary>Sets both _TintColor and the material colour.</summary>
    internal static void SetBlend(Material m, Color c)
    {
        // Only the alpha is halved in the tint. For example, c = (1, 0, 0, 0.8) writes a tint
        // alpha of 0.4, while the material colour stays at 0.8.
        m.SetColor(Tint, new Color(c.r, c.g, c.b, c.a * 0.5f));
        m.color = c;
    }

    /// Writes the tint, and for the fallback shaders the colour they read instead.
    internal static void SetTint(Material m, Color c, float brightness = 1f)
    {
        // Alpha is fixed at 0.5 and brightness scales only the colour. Brightness 0 gives black,
        // which is what fades an additive quad to nothing.
        Color tint = new Color(c.r * 0.5f * brightness, c.g * 0.5f * brightness, c.b * 0.5f * brightness, 0.5f);
        m.SetColor(Tint, tint);
        // Doubling undoes the halving, so the fallbacks receive c times brightness.
        if (additive == standardParticles) m.SetColor("_Color", tint * 2f);
        else if (additive && additive.name == "Sprites/Default") m.color = tint * 2f;
    }

    /// <summary>
    /// A unit quad in the XY plane, built once.
    /// </summary>
    internal static GameObject Quad(string name, Transform parent, Material material)
    {
        // The mesh is built once and shared through sharedMesh by every quad.
        if (!quad)
        {
            quad = new Mesh { name = "Necromancer quad" };
            quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            // White vertex colours leave the texture unchanged under shaders that multiply by
            // vertex colour.
            quad.colors32 = new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
            quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            quad.RecalculateBounds();
        }
        GameObject go = new GameObject(name);
        // Passing false keeps the local pose, so the quad sits at the parent's origin.
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = quad;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
        return go;
    }

    internal static Light PointLight(Transform parent, Color colour, float range, string name = "Light")
    {
        Light l = new GameObject(name).AddComponent<Light>();
        l.transform.SetParent(parent, false);
        // The light starts at intensity 0 and stays dark until the caller raises it, as Fade does.
        l.type = LightType.Point; l.color = colour; l.range = range; l.intensity = 0;
        l.shadows = LightShadows.None;
        return l;
    }

    /// <summary>A billboard that expands and fades over seconds, optionally casting real light.</summary>
    internal static void Flash(Vector3 at, float size, float light, float seconds, Color colour)
    {
        Init();
        GameObject go = new GameObject("Necromancer flash");
        go.transform.position = at;
        // Each flash gets its own material because Fade rewrites its tint every frame.
        Material m = Additive(SoftTexture, 0.6f);
        GameObject g = Quad("Glow", go.transform, m);
        // The light's range is four times the flash size.
        Light l = light > 0 ? PointLight(go.transform, colour, size * 4f) : null;
        go.AddComponent<Fade>().Init(g.transform, m, l, size, light, seconds, colour);
        // Destruction comes 0.1 s after Fade reaches zero.
        UnityEngine.Object.Destroy(go, seconds + 0.1f);
    }

    /// <summary>
    /// An instant spray, oriented to <paramref name="towards"/> so it grows out of the point
    /// rather than round it.
    /// </summary>
    internal static void Burst(Vector3 at, Vector3 towards, int count, float speed, Color a, Color b, float gravity = 0, float size = 0.05f, float life = 0.8f)
    {
        Init();
        GameObject go = new GameObject("Necromancer burst");
        go.transform.position = at;
        // LookRotation needs a usable direction, so vectors shorter than about 0.1 fall back to
        // up. The cone emits along local +Z, which then points at towards.
        go.transform.rotation = Quaternion.LookRotation(towards.sqrMagnitude > 0.01f ? towards : Vector3.up);
        ParticleSystem ps = Particles(go, sparkMaterial ? sparkMaterial : (sparkMaterial = Additive(SoftTexture, 0.8f)));
        var m = ps.main;
        m.duration = 0.2f; m.loop = false;
        m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.4f, life);
        m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.3f, speed);
        m.startSize = new ParticleSystem.MinMaxCurve(size * 0.4f, size);
        m.startColor = new ParticleSystem.MinMaxGradient(a, b);
        m.gravityModifier = gravity;
        // The burst count is between 70% and 100% of count, with a minimum of 1; count = 10 gives
        // 7 to 10 particles.
        var e = ps.emission; e.rateOverTime = 0; e.SetBursts(new[] { new ParticleSystem.Burst(0, (short)Mathf.Max(1, count * 0.7f), (short)Mathf.Max(1, count)) });
        var s = ps.shape; s.shapeType = ParticleSystemShapeType.Cone; s.angle = 55; s.radius = 0.08f;
        Fading(ps);
        ps.Play();
        // Particles live at most life, so the extra 0.6 s lets the last ones finish before the
        // object goes.
        UnityEngine.Object.Destroy(go, life + 0.6f);
    }

    /// <summary>
    /// A burst of soot around a point.
    /// </summary>
    internal static void Ash(Vector3 at, float radius, int count, float seconds = 2.2f)
    {
        Init();
        GameObject go = new GameObject("Necromancer ash");
        go.transform.position = at;
        // Uses the blended material so the soot can draw darker than the scene.
        ParticleSystem ps = Particles(go, ashMaterial ? ashMaterial : (ashMaterial = Blended(SoftTexture)));
        var m = ps.main;
        m.duration = 0.4f; m.loop = false;
        m.startLifetime = new ParticleSystem.MinMaxCurve(seconds * 0.5f, seconds);
        m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
        m.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
        Gradient g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(new Color(0.08f, 0.06f, 0.1f), 0), new GradientColorKey(new Color(0.55f, 0.5f, 0.6f), 0.5f), new GradientColorKey(new Color(0.5f, 0.25f, 0.75f), 1) },
            new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) });
        // RandomColor samples each particle's colour from the gradient, which runs from near-black
        // through grey to violet.
        m.startColor = new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
        m.gravityModifier = 0.08f;
        m.maxParticles = 400;
        var e = ps.emission; e.rateOverTime = 0; e.SetBursts(new[] { new ParticleSystem.Burst(0, (short)count) });
        var s = ps.shape; s.shapeType = ParticleSystemShapeType.Sphere; s.radius = radius;
        Fading(ps);
        ps.Play();
        UnityEngine.Object.Destroy(go, seconds + 0.5f);
    }

    /// <summary>
    /// A looping flame emitter under <paramref name="parent"/>.
    /// </summary>
    internal static ParticleSystem Flames(Transform parent, Color core, Color edge, float rate, float size, float rise, ParticleSystemShapeType shapeType, float radius)
    {
        Init();
        GameObject go = new GameObject("Necromancer flames");
        go.transform.SetParent(parent, false);
        ParticleSystem ps = Particles(go, Flame);
        var m = ps.main;
        m.loop = true;
        m.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        // Start speed is almost zero; the upward motion comes from velocity over lifetime.
        m.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.08f);
        m.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
        m.startColor = new ParticleSystem.MinMaxGradient(core, edge);
        m.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
        m.maxParticles = 300;
        var e = ps.emission; e.rateOverTime = rate;
        var s = ps.shape;
        s.shapeType = shapeType; s.radius = radius;
        // Rotating −90° about X turns the cone's +Z axis to +Y, so a ConeVolume opens upward.
        s.rotation = shapeType == ParticleSystemShapeType.ConeVolume ? new Vector3(-90, 0, 0) : Vector3.zero;
        s.angle = 8f;
        // World-space velocity makes the flames rise straight up even when the parent tilts.
        var v = ps.velocityOverLifetime; v.enabled = true; v.space = ParticleSystemSimulationSpace.World;
        v.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
        v.y = new ParticleSystem.MinMaxCurve(rise * 0.6f, rise);
        v.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
        var z = ps.sizeOverLifetime; z.enabled = true;
        // Particles shrink from full size to 0.2 of it over their life, easing at both ends.
        z.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0, 1f, 1, 0.2f));
        Fading(ps);
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        ps.Play();
        // This emitter loops and has no timed destroy; it lives as long as the object the caller
        // parented it to.
        return ps;
    }

    /// <summary>Stopped and cleared, simulated in world space, with shadows off.</summary>
    internal static ParticleSystem Particles(GameObject go, Material material)
    {
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared first, since main.duration may only be set on a
        // stopped system, as Burst and Ash do next.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = ps.main; m.simulationSpace = ParticleSystemSimulationSpace.World; m.playOnAwake = false;
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = material; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
        return ps;
    }

    internal static void Fading(ParticleSystem ps)
    {
        var c = ps.colorOverLifetime; c.enabled = true;
        Gradient g = new Gradient();
        // The colour stays white so each particle's start colour shows through. Alpha fades in
        // over the first 12% of life and back out by the end.
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.12f), new GradientAlphaKey(0, 1) });
        c.color = g;
    }

    /// <summary>
    /// A distance-weighted camera shake, throttled, and softer and rarer in VR.
    /// </summary>
    internal static void Shake(Vector3 at, float strength, float range, float seconds)
    {
        // One shake per throttle window, no matter which effect asks for it.
        if (!GameDirector.instance || Time.time < nextShake) return;
        nextShake = Time.time + (Vr.InVR ? 1f : 0.25f);
        // Strength is halved when Vr.InVR is set. The falloff runs from 30% of range out to the
        // full range.
        GameDirector.instance.CameraShake.ShakeDistance(Vr.InVR ? strength * 0.5f : strength, range * 0.3f, range, at, seconds);
    }

    /// <summary>
    /// Briefly tints and desaturates the local player's view, with a camera impact outside VR.
    /// </summary>
    internal static void Struck(Color colour, float seconds)
    {
        GameObject target = PlayerAvatar.instance ? PlayerAvatar.instance.gameObject : null;
        // All three overrides target the local avatar and run for the given seconds.
        if (PostProcessing.Instance && target)
        {
            PostProcessing.Instance.VignetteOverride(colour, 0.45f, 0.8f, 20f, 4f, seconds, target);
            PostProcessing.Instance.SaturationOverride(-40f, 20f, 4f, seconds, target);
            PostProcessing.Instance.ContrastOverride(12f, 20f, 4f, seconds, target);
        }
        // The camera impact is skipped when Vr.InVR is set.
        if (GameDirector.instance && !Vr.InVR)
            GameDirector.instance.CameraImpact.Shake(4f, 0.1f);
    }

    /// <summary>
    /// Keeps the object facing the same way as the main camera.
    /// </summary>
    internal sealed class Billboard : MonoBehaviour
    {
        /// <summary>
        /// Runs in LateUpdate so it copies the camera after that frame's movement. Copying the
        /// rotation keeps the object parallel to the view plane, rather than aiming it at the
        /// camera's position.
        /// </summary>
        private void LateUpdate()
        {
            if (Camera.main) transform.rotation = Camera.main.transform.rotation;
        }
    }

    private sealed class Fade : MonoBehaviour
    {
        private Transform sprite;
        private Material material;
        private Light light;
        private float size, intensity, seconds, started;
        private Color colour;
        internal void Init(Transform s, Material m, Light l, float sz, float i, float t, Color c)
        {
            // The minimum of 0.02 s keeps the progress division in Update finite.
            sprite = s; material = m; light = l; size = sz; intensity = i; seconds = Mathf.Max(0.02f, t); colour = c;
            // Calling Update at once sets the first scale, tint and light before the flash
            // renders.
            started = Time.time; Update();
        }

        private void Update()
        {
            float p = Mathf.Clamp01((Time.time - started) / seconds), fade = 1 - p;
            if (sprite)
            {
                if (Camera.main) sprite.rotation = Camera.main.transform.rotation;
                // Scale grows from 0.6 to 1.2 times size. With size 2 at the halfway point, that
                // is 1.8.
                sprite.localScale = Vector3.one * size * (0.6f + 0.6f * p);
                SetTint(material, colour, fade);
            }
            // Intensity falls with the square of fade, so halfway through the light is at 25%.
            if (light) light.intensity = intensity * fade * fade;
        }

        /// <summary>
        /// Destroys the per-flash material made in Flash along with this component.
        /// </summary>
        private void OnDestroy() => UnityEngine.Object.Destroy(material);
    }
}
