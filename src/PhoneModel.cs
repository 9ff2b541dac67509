/*
 * Assembles the phone model under a parent transform from five meshes that are generated once and
 * shared by every model. Build creates a root and one child per part, each on layer 6 with a
 * MeshFilter and MeshRenderer, and places the parts at fixed offsets. It returns the root, the
 * screen renderer and every renderer below the root. ConfigureAudio separately sets up a 3D audio
 * source.
 */
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace CompanyPhone
{
    // Builds the phone model: a rounded slab with a screen on the front and
    // a camera bump on the back, top-right.
    internal static class PhoneModel
    {
        private static Mesh bodyMesh, screenMesh, bumpMesh, lensMesh, ledMesh;

        private static void EnsureMeshes()
        {
            // All five meshes are assigned together, so a non-null body means the rest already
            // exist and later calls reuse them.
            if (bodyMesh != null) return;
            bodyMesh = PhoneMesh.RoundedSlab("CompanyPhone_Body",
                PhoneMesh.Width, PhoneMesh.Height, PhoneMesh.Depth, PhoneMesh.Corner);

            screenMesh = PhoneMesh.Quad("CompanyPhone_Screen",
                PhoneMesh.Width - 2 * PhoneMesh.ScreenInsetX,
                PhoneMesh.Height - 2 * PhoneMesh.ScreenInsetY);

            bumpMesh = PhoneMesh.RoundedSlab("CompanyPhone_Bump", 0.032f, 0.032f, 0.0024f, 0.008f, 4);
            lensMesh = PhoneMesh.Disc("CompanyPhone_Lens", 0.0058f, 0.0012f, 20);
            ledMesh = PhoneMesh.Disc("CompanyPhone_Led", 0.0026f, 0.0008f, 20);

            foreach (Mesh m in new[] { bodyMesh, screenMesh, bumpMesh, lensMesh, ledMesh })
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        internal sealed class Parts
        {
            internal GameObject Root;
            internal MeshRenderer Screen;
            internal Renderer[] Renderers;
        }

        internal static Parts Build(Transform parent)
        {
            EnsureMeshes();
            PhoneMaterials.Init();

            var root = new GameObject("CompanyPhoneModel");
            root.layer = 6;
            root.transform.SetParent(parent, false);

            Part(root.transform, "Body", bodyMesh, PhoneMaterials.Body);

            // The body's front face lies at Depth / 2 = 0.0055 m, so z 0.0059 sets the screen 0.4
            // mm clear of it and the two surfaces never coincide.
            GameObject scr = Part(root.transform, "Screen", screenMesh, PhoneMaterials.NewScreen());
            // Just in front of the body's front face.
            scr.transform.localPosition = new Vector3(0, 0, 0.0059f);
            var screenRenderer = scr.GetComponent<MeshRenderer>();
            // The screen casts no shadow.
            screenRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Camera bump: on the back, top-right.
            var bumpPos = new Vector3(0.0185f, 0.0635f, -0.0066f);
            // The bump is 0.0024 deep, so its faces span z -0.0054 to -0.0078 and overlap the
            // body's back face at -0.0055 by 0.1 mm. Its 0.032 m square leaves 8 mm to the right
            // and top edges.
            Part(root.transform, "CameraBump", bumpMesh, PhoneMaterials.Bump).transform.localPosition = bumpPos;
            // The -0.0012 offset puts each disc's open z = 0 face on the bump's back face at
            // -0.0078, and the disc protrudes its thickness beyond that.
            Part(root.transform, "Lens1", lensMesh, PhoneMaterials.Lens).transform.localPosition =
                bumpPos + new Vector3(0.006f, 0.006f, -0.0012f);
            Part(root.transform, "Lens2", lensMesh, PhoneMaterials.Lens).transform.localPosition =
                bumpPos + new Vector3(-0.006f, -0.006f, -0.0012f);
            Part(root.transform, "Led", ledMesh, PhoneMaterials.Led).transform.localPosition =
                bumpPos + new Vector3(0.007f, -0.008f, -0.0012f);

            // Passing true also collects renderers on inactive children.
            return new Parts
            {
                Root = root,
                Screen = screenRenderer,
                Renderers = root.GetComponentsInChildren<Renderer>(true)
            };
        }

        private static GameObject Part(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.layer = 6;
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            if (mat != null) mr.sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// Makes the source fully 3D, with linear falloff from 1 m to maxDistance, no Doppler pitch
        /// shift and a 30° spread. playOnAwake is cleared, so the source sounds only when played.
        /// </summary>
        internal static void ConfigureAudio(AudioSource a, float volume, float maxDistance)
        {
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.volume = volume;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = 1f;
            a.maxDistance = maxDistance;
            a.dopplerLevel = 0f;
            a.spread = 30f;
        }
    }
}
