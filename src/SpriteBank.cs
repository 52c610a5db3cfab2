/*
 * Holds the enemy's sprite graphics: 24 frames, one for each view, pose and mouth state, loaded
 * from PNGs into a fixed array addressed by Index. BuildQuad makes the upright mesh the frames are
 * drawn on. Get builds one HDRP material per frame the first time it is called, and returns from
 * that array afterwards. If building fails once, it is not retried and Get returns null from then
 * on.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TorreMex
{
    internal static class SpriteBank
    {
        /// <summary>
        /// Width-to-height ratio of the quad: with a height of 1, BuildQuad makes it about 0.555
        /// wide.
        /// </summary>
        private const float Aspect = 0.5550661f;

        public static readonly string[] Views = { "front", "back", "left", "right" };
        public static readonly string[] Poses = { "idle", "step-a", "step-b" };
        public static readonly string[] Mouths = { "quiet", "talking" };

        /// <summary>
        /// 4 views × 3 poses × 2 mouths = 24 slots; a slot stays null when its PNG is missing or
        /// fails to decode.
        /// </summary>
        private static readonly Texture2D[] Textures = new Texture2D[24];
        private static Material[] materials;
        /// <summary>
        /// Once set, Get stops trying to build materials.
        /// </summary>
        private static bool materialsFailed;

        /// <summary>
        /// For example left (2), step-b (2), talking (1) gives 12 + 4 + 1 = 17; valid inputs give 0
        /// to 23.
        /// </summary>
        public static int Index(int view, int pose, int mouth) => view * 6 + pose * 2 + mouth;

        /// <summary>Loads the 24 PNGs from the given folder (falls back to the plugin folder tree).</summary>
        public static void LoadTextures(string dir)
        {
            int loaded = 0;
            for (int v = 0; v < Views.Length; v++)
                for (int p = 0; p < Poses.Length; p++)
                    for (int m = 0; m < Mouths.Length; m++)
                    {
                        // For example "back_step-a_talking.png".
                        string name = Views[v] + "_" + Poses[p] + "_" + Mouths[m] + ".png";
                        string path = FindAsset(dir, name);
                        if (path == null) { Plugin.Log.LogError("Missing sprite " + name + " (looked in " + dir + " and " + Plugin.PluginDir + ")"); continue; }
                        // The 2×2 size is only a placeholder; LoadImage resizes the texture to the
                        // PNG's size, and true asks for mipmaps.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), false)) { Plugin.Log.LogError("Bad PNG " + path); continue; }
                        tex.name = "Seltetro_" + Path.GetFileNameWithoutExtension(path);
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Trilinear;
                        tex.anisoLevel = 4;
                        // Compress needs a readable texture, so LoadImage keeps it readable
                        // (false) and readability is dropped only by the Apply after compressing.
                        tex.Compress(true);
                        tex.Apply(false, true); // uploaded; no longer readable
                        // HideAndDontSave keeps the texture hidden and out of
                        // Resources.UnloadUnusedAssets, so it stays valid while nothing references
                        // it.
                        Pin(tex);
                        Textures[Index(v, p, m)] = tex;
                        loaded++;
                    }
            Plugin.Log.LogInfo($"Loaded {loaded}/{Textures.Length} sprite frames.");
        }

        /// <summary>
        /// Search order: the preferred folder, then the plugin folder, then every subfolder of the
        /// plugin folder, returning the first match; any exception from the recursive search gives
        /// null.
        /// </summary>
        private static string FindAsset(string preferredDir, string name)
        {
            string p = Path.Combine(preferredDir, name);
            if (File.Exists(p)) return p;
            p = Path.Combine(Plugin.PluginDir, name);
            if (File.Exists(p)) return p;
            try { return Directory.GetFiles(Plugin.PluginDir, name, SearchOption.AllDirectories).FirstOrDefault(); }
            catch { return null; }
        }

        private static void Pin(UnityEngine.Object o) => o.hideFlags = HideFlags.HideAndDontSave;

        /// <summary>Standing quad (local Y from 0 to height, centred on X) with the sprite's aspect; normals face -Z.</summary>
        public static Mesh BuildQuad(float height)
        {
            // With height 1, x runs from about -0.278 to 0.278 and y from 0 to 1, so the root sits
            // at the bottom centre of the quad.
            float w = height * Aspect, h = height;
            var m = new Mesh { name = "SeltetroQuad" };
            m.vertices = new[]
            {
                new Vector3(-w / 2f, 0f, 0f), new Vector3(w / 2f, 0f, 0f),
                new Vector3(-w / 2f, h, 0f),  new Vector3(w / 2f, h, 0f),
            };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            // Both triangles are wound clockwise as seen from -Z, so the visible face agrees with
            // the -Z normals.
            m.triangles = new[] { 0, 2, 3, 0, 3, 1 };
            m.normals = Enumerable.Repeat(new Vector3(0f, 0f, -1f), 4).ToArray();
            // Tangents are computed from the normals and UVs, so those must be set first.
            m.RecalculateTangents();
            m.RecalculateBounds();
            Pin(m);
            return m;
        }

        /// <summary>
        /// Index must be 0 to 23. The first call builds all materials. After a failed build it
        /// returns null, and a material whose texture failed to load has no base map.
        /// </summary>
        public static Material Get(int index)
        {
            if (materials == null && !materialsFailed) BuildMaterials();
            return materials?[index];
        }

        private static void BuildMaterials()
        {
            // Any exception leaves materials null and sets the failure flag, so the error is
            // logged once instead of on every Get.
            try { BuildMaterialsInner(); }
            catch (Exception e) { materials = null; materialsFailed = true; Plugin.Log.LogError("Sprite materials failed: " + e); }
        }

        /// <summary>
        /// A candidate material is rejected if any of these keywords is enabled.
        /// </summary>
        private static readonly string[] ExtraKeywords =
        {
            "_SURFACE_TYPE_TRANSPARENT", "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP", "_EMISSIVE_COLOR_MAP",
            "_DETAIL_MAP", "_HEIGHTMAP", "_BENTNORMALMAP", "_SPECULARCOLORMAP", "_MATERIAL_FEATURE_SUBSURFACE_SCATTERING",
            "_MATERIAL_FEATURE_TRANSMISSION", "_MATERIAL_FEATURE_IRIDESCENCE", "_PIXEL_DISPLACEMENT", "_VERTEX_DISPLACEMENT",
        };

        /// <summary>Clones a loaded HDRP/Lit alpha-tested material that has none of the extra features enabled,
        /// or builds an alpha-clipped one from the HDRP/Lit shader when none is found.</summary>
        private static void BuildMaterialsInner()
        {
            // FindObjectsOfTypeAll also sees loaded assets that are not in a scene; the first
            // alpha-tested HDRP/Lit material without extra features is chosen.
            Material source = Resources.FindObjectsOfTypeAll<Material>()
                .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "HDRP/Lit" && m.IsKeywordEnabled("_ALPHATEST_ON")
                    && !ExtraKeywords.Any(m.IsKeywordEnabled));
            // Without a usable source, the bare HDRP/Lit shader is used; if that is missing too,
            // every Get returns null.
            Shader shader = source != null ? source.shader : Shader.Find("HDRP/Lit");
            if (shader == null) { materialsFailed = true; Plugin.Log.LogError("HDRP/Lit shader not found; Seltetro will be invisible."); return; }
            Plugin.Log.LogInfo(source != null ? "Sprite material cloned from '" + source.name + "'." : "Sprite material built from HDRP/Lit.");

            Material[] built = new Material[Textures.Length];
            for (int i = 0; i < Textures.Length; i++)
            {
                // The copy constructor carries over the source's shader, keywords and property
                // values, which the lines below then override.
                Material mat = source != null ? new Material(source) : new Material(shader);
                mat.name = "SeltetroSprite_" + i;
                mat.SetTexture("_BaseColorMap", Textures[i]);
                mat.SetTextureScale("_BaseColorMap", Vector2.one);
                mat.SetTextureOffset("_BaseColorMap", Vector2.zero);
                mat.SetColor("_BaseColor", Color.white); // tint; our baked shading happens in the PNG
                // HasProperty guards skip properties the shader lacks: no emission, non-metallic,
                // slightly smooth, alpha cut at 0.5.
                if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", Color.black);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.15f);
                if (mat.HasProperty("_AlphaCutoff")) mat.SetFloat("_AlphaCutoff", 0.5f);
                // A material made from the bare shader has no alpha clipping yet, so it is enabled
                // here and ValidateMaterial sets the matching keywords.
                if (source == null)
                {
                    HDMaterial.SetAlphaClipping(mat, true);
                    HDMaterial.SetAlphaCutoff(mat, 0.5f);
                    HDMaterial.ValidateMaterial(mat);
                }
                Pin(mat);
                built[i] = mat;
            }
            // Assigned only after every slot is built, so an exception part way through leaves
            // materials null.
            materials = built;
        }
    }
}
