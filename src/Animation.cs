/*
 * Reads a skinned model, its materials and its animation clips from a binary resource embedded in
 * the assembly, then builds Unity objects from that data and animates them. Library.Get does the
 * read on its first call only, and keeps the model and materials in static fields. If that read
 * throws, the model stays null. Model.Build turns the data into a bone hierarchy with a
 * SkinnedMeshRenderer. When there is no data, it builds a capsule with named sockets instead. Play
 * selects a clip and starts a crossfade, and each LateUpdate samples the current and previous
 * clips per animated bone, blends them, writes local transforms, then invokes AfterPose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Photon.Pun;

namespace CysaVel
{
    /// <summary>
    /// A loaded animation clip: one TRS track per bone, sampled at a constant rate.
    /// </summary>
    internal sealed class Clip
    {
        internal string Name;
        /// <summary>
        /// Key frames per second of clip time, used both to turn seconds into a frame position and
        /// to compute Length.
        /// </summary>
        internal float  Fps;
        internal int    Frames;

        /// <summary>Bone index to track index; -1 where the bone is left in its bind pose.</summary>
        internal int[] TrackOfBone;

        /// <summary>Local-space key frames per track, one entry per frame.</summary>
        internal Vector3[][]     Positions;
        internal Quaternion[][]  Rotations;

        /// <summary>
        /// The last key sits exactly at Length, so 31 frames at 30 fps give a clip of 1 second.
        /// </summary>
        internal float Length => (Frames - 1) / Fps;

        /// <summary>Sample a bone's local transform, or report that the clip does not move it.</summary>
        internal bool Sample(int bone, float t, bool loop, out Vector3 position, out Quaternion rotation)
        {
            // Indexed by bone, so the array must span every bone of the model; ReadModel sizes it
            // to the bone count.
            int track = TrackOfBone[bone];
            // Returning false lets Model.Pose substitute the bone's rest transform.
            if (track < 0) { position = default; rotation = default; return false; }

            // Looping wraps into [0, Frames-1), so the last key lands back on frame 0. For
            // example, 30 fps, 31 frames and t 1.1 give 33 frames, which wraps to 3. Without
            // looping, the position is held at the first or last key.
            float frame = loop
                ? Mathf.Repeat(t * Fps, Frames - 1)
                : Mathf.Clamp(t * Fps, 0, Frames - 1);

            // The Min calls keep both indices in range when a clamped position equals Frames-1;
            // the last key then interpolates with itself. For example, a position of 12.4 gives
            // keys 12 and 13 with a mix of 0.4.
            int low  = Mathf.Min((int)frame, Frames - 1);
            int high = Mathf.Min(low + 1,    Frames - 1);
            float mix = frame - low;

            position = Vector3.Lerp(Positions[track][low], Positions[track][high], mix);
            rotation = Quaternion.Slerp(Rotations[track][low], Rotations[track][high], mix);
            return true;
        }
    }

    /// <summary>
    /// The whole model: skeleton, skinned mesh, materials and the animation bank,
    /// ready to be turned into Unity objects.
    /// </summary>
    internal sealed class ModelData
    {
        internal string Name;
        internal string[] BoneNames;
        /// <summary>
        /// A negative parent marks a root bone. A parent must have a lower index than its child,
        /// because ReadModel and Model.Build both look up the parent's already built entry.
        /// </summary>
        internal int[]    Parents;
        internal Vector3[]    RestPositions;
        internal Quaternion[] RestRotations;
        internal Mesh Mesh;
        /// <summary>
        /// One entry per submesh, each an index into the material library read before the models.
        /// </summary>
        internal int[] SubMaterials;
        /// <summary>
        /// Keyed by clip name; a later clip with the same name replaces the earlier one.
        /// </summary>
        internal readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();
    }

    /// <summary>
    /// Reads the model out of the binary packed into the assembly.
    /// </summary>
    internal static class Library
    {
        private static ModelData      model;
        private static Material[]     materials;
        private static Shader         shader;
        /// <summary>
        /// Set before the first load attempt, so a failed read is never retried and later calls
        /// keep returning the cached null.
        /// </summary>
        private static bool           tried;

        /// <summary>The model, or null if the binary could not be read (then we fall back to a shadow).</summary>
        internal static ModelData Get()
        {
            if (!tried)
            {
                tried = true;
                try   { Load(); }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("couldn't load necro.bin, he'll be a shadow: " + ex.Message);
                    // Any exception discards the whole model, including a first model that had
                    // already been read before a later one failed.
                    model = null;
                }
            }
            return model;
        }

        internal static Material Material(int index)
        {
            // A negative or out-of-range index, or a library that never loaded, yields the shadow
            // material; Model.Build asks for index -1 when drawing the placeholder.
            return materials != null && index >= 0 && index < materials.Length ? materials[index] : Fallback();
        }

        /// <summary>
        /// Used when the model can't be drawn: a dark, faintly glowing material.
        /// </summary>
        internal static Material Fallback()
        {
            // Unity's object test also treats a destroyed material as missing, so the fallback is
            // rebuilt in that case.
            if (!fallback)
            {
                fallback = new Material(FindShader()) { name = "Necromancer shadow", color = new Color(0.12f, 0.08f, 0.16f) };
                fallback.EnableKeyword("_EMISSION");
                fallback.SetColor("_EmissionColor", new Color(0.12f, 0.03f, 0.20f));
            }
            return fallback;
        }
        private static Material fallback;

        // --- reading -------------------------------------------------------------------

        private static void Load()
        {
            // Throwing here routes a missing resource through the catch in Get, like any other
            // read failure.
            if (!Has("necro.bin")) throw new FileNotFoundException("not embedded");

            using (var r = new BinaryReader(new MemoryStream(Resource("necro.bin"))))
            {
                string magic = new string(r.ReadChars(4));
                // The first four characters must match this exact marker, or nothing else is read.
                if (magic != "VNM1") throw new InvalidDataException("necro.bin has the wrong header");

                // Each material record is read field by field in a fixed order: four names, a
                // colour, smoothness, metallic, a cut-out flag, an emission map name and an
                // emission colour. The writer of the file must use the same order.
                int materialCount = r.ReadInt32();
                materials = new Material[materialCount];
                for (int i = 0; i < materialCount; i++)
                {
                    string name = Name(r), texture = Name(r), normal = Name(r), gloss = Name(r);
                    var colour    = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    float smooth  = r.ReadSingle(), metallic = r.ReadSingle();
                    bool cutout   = r.ReadByte() != 0;
                    string glow   = Name(r);
                    var glowColour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

                    materials[i] = MakeMaterial(name, texture, normal, gloss, colour, smooth, metallic,
                        cutout, glow, glowColour);
                }

                int modelCount = r.ReadInt32();
                for (int i = 0; i < modelCount; i++)
                {
                    var data = ReadModel(r);
                    // Models after the first are still parsed, so the stream advances past them,
                    // but they are only logged and not kept.
                    if (model == null) model = data;    // first model is the necromancer
                    Plugin.Debug($"model {data.Name}: {data.Mesh.vertexCount} vertices, {data.BoneNames.Length} bones, " +
                                 $"clips {string.Join(", ", data.Clips.Select(c => $"{c.Key} {c.Value.Length:0.00}s"))}");
                }
            }
        }

        private static ModelData ReadModel(BinaryReader r)
        {
            // The model record holds, in order: a name, bones, vertex attributes as separate
            // blocks, submeshes, then clips.
            var data = new ModelData { Name = Name(r) };

            int boneCount = r.ReadInt32();
            data.BoneNames     = new string[boneCount];
            data.Parents       = new int[boneCount];
            data.RestPositions = new Vector3[boneCount];
            data.RestRotations = new Quaternion[boneCount];
            for (int i = 0; i < boneCount; i++)
            {
                data.BoneNames[i]     = Name(r);
                // Parent indices refer to bones earlier in this same list.
                data.Parents[i]       = r.ReadInt32();
                data.RestPositions[i] = V3(r);
                data.RestRotations[i] = Q(r);
            }

            int vertexCount = r.ReadInt32();
            var vertices = new Vector3[vertexCount];
            var normals  = new Vector3[vertexCount];
            var uv       = new Vector2[vertexCount];
            var weights  = new BoneWeight[vertexCount];
            for (int i = 0; i < vertexCount; i++) vertices[i] = V3(r);
            for (int i = 0; i < vertexCount; i++) normals[i]  = V3(r);
            for (int i = 0; i < vertexCount; i++) uv[i]       = new Vector2(r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < vertexCount; i++)
            {
                // Bone indices are read as 16-bit values, and the four weights for each vertex
                // follow in a separate block after all the indices.
                weights[i].boneIndex0 = r.ReadUInt16();
                weights[i].boneIndex1 = r.ReadUInt16();
                weights[i].boneIndex2 = r.ReadUInt16();
                weights[i].boneIndex3 = r.ReadUInt16();
            }
            for (int i = 0; i < vertexCount; i++)
            {
                weights[i].weight0 = r.ReadSingle();
                weights[i].weight1 = r.ReadSingle();
                weights[i].weight2 = r.ReadSingle();
                weights[i].weight3 = r.ReadSingle();
            }

            int subMeshCount = r.ReadInt32();
            var mesh = new Mesh
            {
                name        = "Necromancer " + data.Name,
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
            };
            mesh.vertices = vertices;
            mesh.normals  = normals;
            mesh.uv       = uv;
            // Meshes with no bones get no weights at all, so only models with a skeleton end up
            // skinned.
            if (boneCount > 0) mesh.boneWeights = weights;      // only the body is skinned

            // The submesh count has to be set before SetTriangles can address each submesh index.
            mesh.subMeshCount  = subMeshCount;
            data.SubMaterials = new int[subMeshCount];
            for (int i = 0; i < subMeshCount; i++)
            {
                data.SubMaterials[i] = r.ReadInt32();           // index into the material library
                // This count is the number of indices read, not triangles; each run of three
                // indices forms one triangle.
                int triangleCount    = r.ReadInt32();
                var triangles = new int[triangleCount];
                for (int t = 0; t < triangleCount; t++) triangles[t] = r.ReadInt32();
                mesh.SetTriangles(triangles, i);
            }

            // Bind pose: the inverse of each bone's rest world transform.
            var rest     = new Matrix4x4[boneCount];
            var bindpose = new Matrix4x4[boneCount];
            for (int i = 0; i < boneCount; i++)
            {
                var local = Matrix4x4.TRS(data.RestPositions[i], data.RestRotations[i], Vector3.one);
                // The rest transforms accumulate from root to leaf. For example, bone 2 with
                // parent 0 gets rest[0] times its own local matrix, which is why parents must come
                // first.
                rest[i] = data.Parents[i] < 0 ? local : rest[data.Parents[i]] * local;
                bindpose[i] = rest[i].inverse;
            }
            // The bind poses follow bone index order, which matches the order of skin.bones in
            // Model.Build.
            mesh.bindposes = bindpose;
            mesh.RecalculateBounds();
            // Bounds and tangents are computed only after vertices and triangles are set. The
            // tangents are what the normal maps applied in MakeMaterial rely on.
            mesh.RecalculateTangents();
            data.Mesh = mesh;

            int clipCount = r.ReadInt32();
            for (int i = 0; i < clipCount; i++)
            {
                // Each clip header holds its name, frame rate and frame count; the frame count
                // applies to every track in the clip.
                var clip = new Clip { Name = Name(r), Fps = r.ReadSingle(), Frames = r.ReadInt32() };
                int trackCount = r.ReadInt32();
                // Every bone starts with no track, so any bone the clip never names keeps its rest
                // pose.
                clip.TrackOfBone = Enumerable.Repeat(-1, boneCount).ToArray();
                clip.Positions   = new Vector3[trackCount][];
                clip.Rotations   = new Quaternion[trackCount][];
                for (int t = 0; t < trackCount; t++)
                {
                    // The track's bone index comes from the file; if two tracks name the same
                    // bone, the later track wins.
                    clip.TrackOfBone[r.ReadInt32()] = t;
                    clip.Positions[t] = new Vector3[clip.Frames];
                    clip.Rotations[t] = new Quaternion[clip.Frames];
                    for (int f = 0; f < clip.Frames; f++)
                    {
                        // Position and rotation keys alternate for each frame, rather than coming
                        // as two separate blocks.
                        clip.Positions[t][f] = V3(r);
                        clip.Rotations[t][f] = Q(r);
                    }
                }
                data.Clips[clip.Name] = clip;
            }

            return data;
        }

        // --- materials and textures ------------------------------------------------------

        private static Material MakeMaterial(string name, string texture, string normal, string gloss,
            Color colour, float smooth, float metallic, bool cutout, string emission, Color glow)
        {
            var mat = new Material(FindShader()) { name = "Necromancer " + name, color = colour };

            // A name that is empty, or one not embedded, silently leaves the slot empty instead of
            // failing the whole load.
            if (!string.IsNullOrEmpty(texture) && Has(texture))
            {
                // Colour and emission maps are loaded as sRGB, while normal and gloss maps are
                // loaded as linear data.
                mat.mainTexture = LoadTexture(texture, linear: false);
            }
            if (!string.IsNullOrEmpty(normal) && Has(normal))
            {
                mat.EnableKeyword("_NORMALMAP");
                mat.SetTexture("_BumpMap", LoadTexture(normal, linear: true));
                mat.SetFloat("_BumpScale", 1f);
            }
            if (!string.IsNullOrEmpty(gloss) && Has(gloss))
            {
                mat.EnableKeyword("_METALLICGLOSSMAP");
                mat.SetTexture("_MetallicGlossMap", LoadTexture(gloss, linear: true));
                mat.SetFloat("_GlossMapScale", smooth);
            }
            // The glow colour's alpha only switches emission on; only its RGB channels become the
            // emission colour.
            if (glow.a > 0f)
            {
                mat.EnableKeyword("_EMISSION");
                if (!string.IsNullOrEmpty(emission) && Has(emission))
                    mat.SetTexture("_EmissionMap", LoadTexture(emission, linear: false));
                mat.SetColor("_EmissionColor", new Color(glow.r, glow.g, glow.b));
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }

            // Smoothness and metallic are set whether or not a gloss map was found.
            mat.SetFloat("_Glossiness", smooth);
            mat.SetFloat("_Metallic", metallic);

            if (cutout)
            {
                // Baked alpha becomes a cut-out edge on the mesh instead of a blend over it.
                mat.SetFloat("_Mode", 1f);                          // Cutout
                mat.SetOverrideTag("RenderType", "TransparentCutout");
                mat.EnableKeyword("_ALPHATEST_ON");
                // Texels with alpha below about a third are discarded.
                mat.SetFloat("_Cutoff", 0.333f);
                mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            }
            return mat;
        }

        private static Texture2D LoadTexture(string resource, bool linear)
        {
            // The 2×2 size is only a starting point, because LoadImage resizes the texture to the
            // decoded image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear)
            {
                name = "Necromancer " + resource, anisoLevel = 4,
            };
            tex.LoadImage(Resource(resource));
            return tex;
        }

        /// <summary>
        /// The Standard shader, looked up once; the legacy diffuse shader if it can't be found.
        /// </summary>
        internal static Shader FindShader()
        {
            if (shader) return shader;
            // Shader.Find can miss a shader that is loaded but not indexed by name, so the
            // fallback also searches every loaded shader object.
            shader = Shader.Find("Standard")
                     ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == "Standard")
                     ?? Shader.Find("Legacy Shaders/Diffuse");
            return shader;
        }

        // --- io -----------------------------------------------------------------------

        internal static bool Has(string name) => typeof(Library).Assembly.GetManifestResourceInfo(name) != null;

        internal static byte[] Resource(string name)
        {
            // Names here are full manifest resource names, and an absent resource throws instead
            // of returning empty bytes.
            using (var s = typeof(Library).Assembly.GetManifestResourceStream(name)
                           ?? throw new FileNotFoundException("missing embedded resource " + name))
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        private static string Name(BinaryReader r)
        {
            // Strings are prefixed with a single length byte, so a name holds at most 255 UTF-8
            // bytes. A zero length gives an empty string, which MakeMaterial treats as "no
            // texture".
            return Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
        }
        private static Vector3 V3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        /// <summary>
        /// Components are read in x, y, z, w order, matching the Quaternion constructor.
        /// </summary>
        private static Quaternion Q(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    /// <summary>
    /// The necromancer's body: builds the Unity objects out of <see cref="ModelData"/>
    /// and plays its clips. If the model couldn't be read it stands in as a dark
    /// silhouette, so nothing else has to care.
    /// </summary>
    internal sealed class Model : MonoBehaviour
    {
        private ModelData data;
        private Transform[] bones;
        private Dictionary<string, Transform> byName;
        /// <summary>
        /// Only bones with a track in at least one clip are written each frame. Every other bone
        /// stays where Build placed it.
        /// </summary>
        private int[] animated;

        /// <summary>
        /// The previous clip keeps its own time and loop flag so it can keep advancing while it
        /// fades out.
        /// </summary>
        private Clip current, previous;
        private bool loop, previousLoop;
        /// <summary>
        /// A blend of 1 means the current clip is shown fully; Play resets it to 0 whenever there
        /// is a clip to fade from.
        /// </summary>
        private float time, previousTime, blend = 1f;
        private float fade = 0.25f;

        /// <summary>Renderer whose visibility decides whether the necromancer is drawn at all.</summary>
        internal Renderer Skin;

        /// <summary>
        /// Called after the pose is written each frame.
        /// </summary>
        internal System.Action AfterPose;

        internal string Playing    => current?.Name;
        internal float  Time       => time;
        /// <summary>
        /// Looping clips never report finished. A one-shot clip reports finished once its time
        /// reaches Length.
        /// </summary>
        internal bool   Finished   => current != null && !loop && time >= current.Length;
        /// <summary>
        /// Scales clip time only; it does not change the crossfade's wall-clock duration relative
        /// to the clip.
        /// </summary>
        internal float  Speed      = 1f;

        internal static Model Build(Transform parent, Func<int, Material> material)
        {
            var data = Library.Get();
            var root = new GameObject("Necromancer model");
            root.transform.SetParent(parent, false);
            var model = root.AddComponent<Model>();
            // The dictionary is created before the branch, so Part works for both the skinned body
            // and the shadow.
            model.byName = new Dictionary<string, Transform>();

            if (data == null)
            {
                model.Shadow(material(-1));
                return model;
            }
            model.data  = data;
            model.bones = new Transform[data.BoneNames.Length];

            // Bones are created in index order, so each parent transform already exists when its
            // child is attached.
            for (int i = 0; i < model.bones.Length; i++)
            {
                var bone = new GameObject(data.BoneNames[i]).transform;
                bone.SetParent(data.Parents[i] < 0 ? root.transform : model.bones[data.Parents[i]], false);
                bone.localPosition = data.RestPositions[i];
                bone.localRotation = data.RestRotations[i];
                model.bones[i] = bone;
            }
            // Duplicate bone names resolve to the last bone with that name.
            foreach (var bone in model.bones) model.byName[bone.name] = bone;

            var skin = new GameObject("Mesh").AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(root.transform, false);
            skin.sharedMesh = data.Mesh;
            skin.bones      = model.bones;
            skin.rootBone   = model.bones.Length > 0 ? model.bones[0] : root.transform;
            // Each submesh's library index is passed to the callback, so material choice stays
            // with the caller.
            skin.sharedMaterials = data.SubMaterials.Select(material).ToArray();
            // Bounds keep following the animated bones, so the mesh is not culled on stale
            // rest-pose bounds.
            skin.updateWhenOffscreen = true;
            model.Skin = skin;
            model.animated = Enumerable.Range(0, model.bones.Length)
                                       .Where(b => data.Clips.Values.Any(c => c.TrackOfBone[b] >= 0))
                                       .ToArray();
            return model;
        }

        /// <summary>The placeholder: a dark capsule with empty sockets where the parts would be.</summary>
        private void Shadow(Material mat)
        {
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            Destroy(body.GetComponent<Collider>());
            body.name = "Shadow";
            body.transform.SetParent(transform, false);
            // Unity's capsule primitive is 2 units tall, so a Y scale of 1.05 makes it 2.1 units
            // tall. Centring it at 1.05 puts its base at the model's origin.
            body.transform.localPosition = Vector3.up * 1.05f;
            body.transform.localScale = new Vector3(0.7f, 1.05f, 0.6f);
            var renderer = body.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            Skin = renderer;

            // These sockets give Part the same names the skinned body provides, so props can be
            // attached either way.
            foreach (var (name, at) in new[]
            {
                ("head", new Vector3(0f, 1.85f, 0.05f)), ("eye.L", new Vector3(-0.06f, 1.88f, 0.2f)),
                ("eye.R", new Vector3(0.06f, 1.88f, 0.2f)), ("mouth", new Vector3(0f, 1.8f, 0.18f)),
                ("chest_rune", new Vector3(0f, 1.45f, 0.25f)), ("palm.L", new Vector3(-0.38f, 1.3f, 0.45f)),
                ("palm.R", new Vector3(0.38f, 1.2f, 0.3f)), ("staff_tip", new Vector3(0.45f, 2.2f, 0.25f)),
            })
            {
                var socket = new GameObject(name).transform;
                socket.SetParent(transform, false);
                socket.localPosition = at;
                byName[name] = socket;
            }
        }

        // --- sockets ------------------------------------------------------------------

        /// <summary>A bone's transform, used to parent the props he holds.</summary>
        internal Transform Part(string name)
        {
            // Returns null for a name that is neither a bone nor a shadow socket.
            return byName.TryGetValue(name, out var part) ? part : null;
        }

        internal bool Has(string clip)          => data != null && data.Clips.ContainsKey(clip);
        /// <summary>
        /// An unknown clip, or a model without data, reports a length of 0.
        /// </summary>
        internal float LengthOf(string clip)    => data != null && data.Clips.TryGetValue(clip, out var c) ? c.Length : 0f;

        // --- playback -----------------------------------------------------------------

        internal void Play(string name, bool looping = true, float crossfade = 0.25f, bool restart = false)
        {
            // Unknown clip names are ignored, and so is every request when only the shadow exists.
            if (data == null || !data.Clips.TryGetValue(name, out var clip)) return;
            // Asking for the clip already playing does nothing unless restart is set, so the clip
            // is not reset every frame.
            if (ReferenceEquals(current, clip) && !restart) return;

            previous = current; previousLoop = loop; previousTime = time;
            current = clip; loop = looping; time = 0f;
            // The minimum duration keeps dt / fade in Animate finite when a crossfade of 0 is
            // requested.
            fade = Mathf.Max(0.01f, crossfade);
            // The very first clip appears at once, since there is nothing to fade from.
            blend = previous == null ? 1f : 0f;
        }

        private void LateUpdate()
        {
            Safe.Run("model", Animate);
        }

        private void Animate()
        {
            // The step is capped before Speed is applied, so a 0.2 second frame hitch at Speed 1
            // advances clips by only 0.05 seconds.
            float dt = Mathf.Min(UnityEngine.Time.deltaTime, 0.05f) * Speed;
            time += dt;
            if (data != null)
            {
                previousTime += dt;
                // The blend rises linearly by dt / fade each frame. With the default fade of 0.25
                // and steps of 0.02, it takes 12.5 frames' worth of time to reach 1.
                blend = Mathf.MoveTowards(blend, 1f, dt / fade);
                // SmoothStep eases the fade in and out. Once mix reaches 1, the previous clip is
                // no longer sampled.
                float mix = Mathf.SmoothStep(0f, 1f, blend);

                foreach (int bone in animated)
                {
                    // Current can still be null before the first Play; Pose then yields the rest
                    // transform.
                    Pose(current, loop, time, bone, out var position, out var rotation);
                    if (mix < 1f && previous != null)
                    {
                        Pose(previous, previousLoop, previousTime, bone, out var from, out var fromRot);
                        position = Vector3.Lerp(from, position, mix);
                        rotation = Quaternion.Slerp(fromRot, rotation, mix);
                    }
                    bones[bone].localPosition = position;
                    bones[bone].localRotation = rotation;
                }
            }
            // Runs on the shadow too, after the pose has been written.
            AfterPose?.Invoke();
        }

        private void Pose(Clip clip, bool looping, float t, int bone, out Vector3 position, out Quaternion rotation)
        {
            // A missing clip, or a bone the clip does not animate, falls back to the rest pose
            // from the model data.
            if (clip == null || !clip.Sample(bone, t, looping, out position, out rotation))
            {
                position = data.RestPositions[bone];
                rotation = data.RestRotations[bone];
            }
        }
    }
}
