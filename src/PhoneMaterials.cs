/*
 * Builds shared phone materials, an audio mixer group and a flashlight template by searching the
 * game's item prefabs for a walkie-talkie and a flashlight, and by copying the ship's map-screen
 * material. Init sets its ready flag first, so the setup runs at most once. NewScreen and
 * CreateFlashlight each call Init, so whichever is used first does the work. It needs
 * StartOfRound.Instance and its item list to exist at that moment, or the templates stay null with
 * no later retry. Each phone then gets its own screen material copy, fed through SetScreen, and
 * its own disabled light.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.HighDefinition;

namespace CompanyPhone
{
    // Shared materials for the phone model and its screen, mixer group and phone flashlight
    internal static class PhoneMaterials
    {
        /// <summary>
        /// Shared by all phones; they are created once in Init and are null before it runs.
        /// </summary>
        internal static Material Body, Bump, Lens, Led;
        internal static AudioMixerGroup MixerGroup;
        /// <summary>
        /// Stays plain white unless the screen material has an emissive color, in which case Init
        /// sets it to white times 1.2.
        /// </summary>
        internal static Color ScreenEmission = Color.white;

        static Material screenTemplate;
        static Light flashTemplate;
        static bool ready;
        /// <summary>
        /// Set only when the screen template has _EmissiveColor; SetScreen uses it to skip emission
        /// on materials that lack that property.
        /// </summary>
        static bool screenHasEmission;

        // ---------------- preparation ----------------

        internal static void Init()
        {
            // Because ready is set before any lookup, a first call that finds no items still
            // counts, and later calls return at once.
            if (ready) return;
            ready = true;

            Material walkieMat = null;
            Light flashLight = null;

            var sor = StartOfRound.Instance;
            if (sor != null && sor.allItemsList != null)
                foreach (var item in sor.allItemsList.itemsList)
                {
                    if (item == null || item.spawnPrefab == null) continue;

                    // If several prefabs carry a WalkieTalkie, the last one found provides the
                    // material and the mixer group.
                    var walkie = item.spawnPrefab.GetComponent<WalkieTalkie>();
                    if (walkie != null)
                    {
                        var mr = walkie.mainObjectRenderer != null ? walkie.mainObjectRenderer
                            : item.spawnPrefab.GetComponentInChildren<MeshRenderer>();
                        if (mr != null) walkieMat = mr.sharedMaterial;

                        var aud = item.spawnPrefab.GetComponent<AudioSource>();
                        if (aud != null && aud.outputAudioMixerGroup != null)
                            MixerGroup = aud.outputAudioMixerGroup;
                    }

                    // Remember a flashlight bulb as the template for the phone flashlight. The plain
                    // flashlight wins over the pro flashlight.
                    var fi = item.spawnPrefab.GetComponent<FlashlightItem>();
                    if (fi != null && fi.flashlightBulb != null)
                    {
                        // If a pro flashlight is found first, a later item named "Flashlight"
                        // replaces it. Once the plain one is set, no other flashlight replaces it.
                        if (flashLight == null || item.itemName == "Flashlight")
                            flashLight = fi.flashlightBulb;
                    }
                }

            flashTemplate = flashLight;

            // Shader.Find returns null if the shader is not found; MakeLit and the screen code
            // then fall back to other sources.
            var lit = Shader.Find("HDRP/Lit");

            // Four solid colors with their own metallic and smoothness values; for example, the
            // lens is almost black, with metallic 0.10 and smoothness 0.95.
            Body = MakeLit(lit, walkieMat, PhoneAssets.Hex("1c2027", 1f), 0.55f, 0.6f);
            Bump = MakeLit(lit, walkieMat, PhoneAssets.Hex("2a2f37", 1f), 0.65f, 0.65f);
            Lens = MakeLit(lit, walkieMat, PhoneAssets.Hex("040507", 1f), 0.10f, 0.95f);
            Led = MakeLit(lit, walkieMat, PhoneAssets.Hex("fff1c9", 1f), 0f, 0.8f);

            // The screen material is based on the ship's map screen material if there is one
            var mapScreenMat = sor != null && sor.mapScreen != null ? sor.mapScreen.onScreenMat : null;
            if (mapScreenMat != null)
            {
                screenTemplate = new Material(mapScreenMat) { name = "CompanyPhone_Screen" };
                Plugin.Debug("Screen material based on '" + mapScreenMat.name + "' (shader " + mapScreenMat.shader?.name + ").");
            }
            else if (lit != null)
            {
                screenTemplate = new Material(lit) { name = "CompanyPhone_Screen" };
            }
            else if (walkieMat != null)
            {
                screenTemplate = new Material(walkieMat) { name = "CompanyPhone_Screen" };
            }

            if (screenTemplate != null)
            {
                // DontUnloadUnusedAsset keeps Unity from unloading the material while no renderer
                // uses it.
                screenTemplate.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Clears textures copied from the source material, so the screen shows only what
                // SetScreen assigns later.
                ClearMaps(screenTemplate);
                SetColor(screenTemplate, "_BaseColor", Color.white);
                SetColor(screenTemplate, "_UnlitColor", Color.white);
                SetColor(screenTemplate, "_Color", Color.white);
                // The brightness of the screen comes from the emission
                if (screenTemplate.HasProperty("_EmissiveColor"))
                {
                    screenHasEmission = true;
                    screenTemplate.EnableKeyword("_EMISSIVE_COLOR_MAP");
                    // White scaled by 1.2 makes the base brightness a little above plain white;
                    // SetScreen multiplies it by the glow value.
                    ScreenEmission = new Color(1.0f, 1.0f, 1.0f) * 1.2f;
                    screenTemplate.SetColor("_EmissiveColor", ScreenEmission);
                }
                SetFloat(screenTemplate, "_Smoothness", 0.85f);
                SetFloat(screenTemplate, "_Metallic", 0f);
            }

            // Used only if no walkie prefab supplied a group: takes the first of the groups that
            // FindMatchingGroups returns for an empty path.
            if (MixerGroup == null && SoundManager.Instance != null
                && SoundManager.Instance.diageticMixer != null)
            {
                var groups = SoundManager.Instance.diageticMixer.FindMatchingGroups(string.Empty);
                if (groups != null && groups.Length > 0) MixerGroup = groups[0];
            }

            Plugin.Debug($"Materials ready (lit={lit != null}, flashlight={flashLight != null}, " +
                         $"mixer={MixerGroup != null}).");
        }

        /// <summary>
        /// Shader order: HDRP/Lit, then a copy of the fallback material, then the built-in Standard
        /// shader.
        /// </summary>
        static Material MakeLit(Shader lit, Material fallback, Color c, float metallic, float smooth)
        {
            Material m;
            if (lit != null) m = new Material(lit);
            else if (fallback != null) m = new Material(fallback);
            else m = new Material(Shader.Find("Standard"));

            m.name = "CompanyPhone_Lit";
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ClearMaps(m);
            SetColor(m, "_BaseColor", c);
            SetColor(m, "_Color", c);
            SetFloat(m, "_Metallic", metallic);
            SetFloat(m, "_Smoothness", smooth);
            return m;
        }

        /// <summary>
        /// Only properties the shader actually has are cleared, and the keywords are turned off so
        /// the shader no longer expects normal, mask or detail maps.
        /// </summary>
        static void ClearMaps(Material m)
        {
            string[] maps = { "_BaseColorMap", "_MainTex", "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap", "_UnlitColorMap", "_BumpMap" };
            foreach (var p in maps)
                if (m.HasProperty(p)) m.SetTexture(p, null);
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_MASKMAP");
            m.DisableKeyword("_DETAIL_MAP");
        }

        /// <summary>
        /// Does nothing for a null material or a missing property, so the same calls work on any of
        /// the possible source shaders.
        /// </summary>
        internal static void SetColor(Material m, string p, Color c)
        {
            if (m != null && m.HasProperty(p)) m.SetColor(p, c);
        }

        internal static void SetFloat(Material m, string p, float v)
        {
            if (m != null && m.HasProperty(p)) m.SetFloat(p, v);
        }

        // ---------------- on-screen material (own instance per phone) ----------------

        internal static Material NewScreen()
        {
            // Each phone gets its own copy, so a texture set on one phone's screen does not show
            // on the others.
            Init();
            if (screenTemplate == null) return null;
            return new Material(screenTemplate) { name = "CompanyPhone_ScreenInstance" };
        }

        /// <summary>
        /// Sets the texture on every slot the shader has. Glow scales the emission: 0.5 gives white
        /// times 0.6, and 0 removes the emissive glow.
        /// </summary>
        internal static void SetScreen(Material m, Texture tex, float glow)
        {
            if (m == null) return;
            foreach (var p in new[] { "_BaseColorMap", "_UnlitColorMap", "_MainTex", "_EmissiveColorMap" })
                if (m.HasProperty(p)) m.SetTexture(p, tex);
            if (screenHasEmission) m.SetColor("_EmissiveColor", ScreenEmission * glow);
        }

        // Flashlight bulb as the source for a phone flashlight (light starts disabled)
        internal static Light CreateFlashlight(Transform anchor)
        {
            Init();
            Light light;
            if (flashTemplate != null)
            {
                // The copy is parented to the anchor; its children are destroyed and its local
                // transform reset, so only the light itself stays, sitting exactly at the anchor.
                var go = UnityEngine.Object.Instantiate(flashTemplate.gameObject, anchor, false);
                go.name = "PhoneFlashlight";
                foreach (Transform child in go.transform)
                    UnityEngine.Object.Destroy(child.gameObject);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;

                light = go.GetComponent<Light>();
                var hd = go.GetComponent<HDAdditionalLightData>();
                // Under HDRP the intensity lives on HDAdditionalLightData, so the 60 % cut goes
                // there when that component exists.
                if (hd != null) hd.intensity *= 0.6f;
                else light.intensity *= 0.6f;
            }
            else
            {
                // Without a template, a spot light is built from fixed values: 75° angle, 22 m
                // range, intensity 300 and no shadows.
                var go = new GameObject("PhoneFlashlight");
                go.transform.SetParent(anchor, false);
                light = go.AddComponent<Light>();
                light.type = LightType.Spot;
                light.spotAngle = 75f;
                light.range = 22f;
                go.AddComponent<HDAdditionalLightData>().intensity = 300f;
                light.shadows = LightShadows.None;
            }
            // The light is always returned disabled; the caller switches it on.
            light.enabled = false;
            return light;
        }
    }
}
