/*
 * Init records the start time, position and rotation and fires a flash, a burst and a pool at the
 * neck, or 1.2 m above the start when no neck is given. Each Update then works out one progress
 * value p from 0 to 1 over 1.3 seconds and sets the position, rotation, scale, ash and overlay
 * from it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaVel
{
    // a dying body: it sinks, tilts, shrinks, darkens and sheds ash over a fixed time, then is destroyed.
    // the materials it was given are its own copies and are destroyed with it
    internal sealed class Ashes : MonoBehaviour
    {
        List<Material> materials;
        Light light;
        float started, nextAsh;
        Vector3 start;
        Quaternion startRotation;

        /// <summary>
        /// Init must run before the first Update, since Update reads the materials and the start
        /// values set here.
        /// </summary>
        internal void Init(List<Material> mats, Light l, Transform neck)
        {
            materials = mats; light = l;
            started = Time.time;
            start = transform.position;
            startRotation = transform.rotation;

            Vector3 spot = neck ? neck.position : start + Vector3.up * 1.2f;
            Fx.Flash(spot, 1.2f, 2.5f, 0.5f, Fx.Void);
            Fx.Burst(spot, Vector3.up, 30, 2.5f, Fx.Void, Fx.VoidDeep, -0.1f, 0.06f, 1f);
            Rite.Pool(start, 0.8f, 2f);
        }

        void Update()
        {
            float p = Mathf.Clamp01((Time.time - started) / 1.3f);
            // The sink is quadratic, so it starts slowly: at p = 0.5 the body is 0.325 m down, and
            // at p = 1 it is the full 1.3 m down.
            transform.position = start + Vector3.down * 1.3f * p * p;
            transform.rotation = Quaternion.AngleAxis(25f * p, transform.right) * startRotation;
            transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.85f, p);

            // Ash falls every 0.15 s until p reaches 0.9, from a height that drops as p grows: 0.9
            // m at the start and 0.18 m at p = 0.9.
            if (Time.time >= nextAsh && p < 0.9f)
            {
                nextAsh = Time.time + 0.15f;
                Fx.Ash(start + Vector3.up * (0.9f - p * 0.8f), 0.35f, 25, 1.8f);
            }

            foreach (Material m in materials)
            {
                if (m && m.HasProperty("_ColorOverlay"))
                {
                    m.SetColor("_ColorOverlay", new Color(0.06f, 0.04f, 0.08f));
                    m.SetFloat("_ColorOverlayAmount", Mathf.Lerp(0.5f, 0.95f, p));
                }
            }

            // This scales the light down by a fraction each frame, so the fade depends on frame
            // rate: at 60 fps each frame keeps about 93% of the intensity.
            if (light) light.intensity *= 1f - Time.deltaTime * 4f;

            // With a divisor of 1.3, p reaches 1 after 1.3 seconds, and OnDestroy then frees the
            // materials.
            if (p >= 1f) Destroy(gameObject);
        }

        void OnDestroy()
        {
            foreach (Material m in materials) if (m) Destroy(m);
        }
    }
}
