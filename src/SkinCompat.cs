/*
 * Adjusts a player's renderers around one phone camera render and then puts them back. Begin turns
 * off the game's arms and forces a custom model's view model off. It gathers the body renderers
 * (the game model, a custom model's tree and any spawned cosmetics) into a list without
 * duplicates. For a selfie it moves them onto visible layers; otherwise it makes them shadow-only.
 * Each change is recorded in undo lists that End replays and clears, and a Begin while still
 * active runs End first. Optional mod types are looked up once by reflection, and an exception
 * latches a flag that turns the matching feature off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace CompanyPhone
{
    /// <summary>
    /// Makes the phone camera compatible with player model skin mods.
    ///
    /// The first person arms are turned off while the phone camera renders,
    /// and a custom model's first person view model is forced off.
    ///
    /// The mod hides the body by moving it onto a layer the world camera does
    /// not render. For selfies we move it to a visible layer while the phone
    /// camera renders, and back afterwards.
    ///
    /// The rest is found once, by reflection, so nothing here needs to compile
    /// against a mod: ModelReplacementAPI (body, arms, hand bone) and
    /// MoreCompany (your cosmetics).
    /// </summary>
    internal static class SkinCompat
    {
        /// <summary>
        /// Layers 23 and 17 are treated as hidden, and ShowRenderer maps 23 to 0 and 17 to 27, so
        /// each hidden layer has its own visible partner; renderers on any other layer keep their
        /// layer.
        /// </summary>
        private const int HiddenLayer = 23;
        private const int HiddenLayerNoPost = 17;
        private const int VisibleLayer = 0;
        private const int VisibleLayerNoPost = 27;

        /// <summary>
        /// Set before any lookup runs, so Init tries the reflection at most once even when it
        /// throws.
        /// </summary>
        private static bool initDone;
        /// <summary>
        /// Each of these stays null when its mod type or member is not found, and every use checks
        /// for null first.
        /// </summary>
        private static Type mrBodyType;
        private static FieldInfo mrModelField;
        private static FieldInfo mrViewModelField;
        private static PropertyInfo mrAvatarProp;
        private static PropertyInfo mrHandProp;
        private static PropertyInfo mrCustomHandProp;
        private static Type mcAppType;
        private static FieldInfo mcSpawnedField;

        /// <summary>
        /// Latched by the first exception: handBroken makes HandOffset return zero from then on,
        /// renderBroken leaves Begin with only the arms and the plain selfie path.
        /// </summary>
        private static bool handBroken;
        private static bool renderBroken;
        /// <summary>
        /// True from Begin to End, even when Begin returned early on a null player, so End still
        /// re-enables the arms.
        /// </summary>
        private static bool active;

        /// <summary>
        /// Remembers a GameObject's layer from before a change, so End can write it back.
        /// </summary>
        private struct LayerUndo
        {
            public GameObject Go;
            public int Layer;
        }

        /// <summary>
        /// Remembers a renderer's shadow casting mode from before a change.
        /// </summary>
        private struct ShadowUndo
        {
            public Renderer R;
            public ShadowCastingMode Mode;
        }

        /// <summary>
        /// Filled during Begin and emptied by End; layers and shadow modes are restored from the
        /// last entry to the first, so if a value was recorded twice the oldest is written last.
        /// </summary>
        private static readonly List<LayerUndo> layerUndo = new List<LayerUndo>();
        private static readonly List<ShadowUndo> shadowUndo = new List<ShadowUndo>();
        /// <summary>
        /// Renderers this code forced off, and renderers it disabled; End switches back only these,
        /// not ones that were already off.
        /// </summary>
        private static readonly List<Renderer> forcedOff = new List<Renderer>();
        private static readonly List<Renderer> disabled = new List<Renderer>();
        /// <summary>
        /// Cosmetic objects switched on for a selfie, which End switches off again.
        /// </summary>
        private static readonly List<GameObject> activated = new List<GameObject>();
        /// <summary>
        /// body is the deduplicated list of renderers for this render, seen backs the deduplication
        /// and lets the selfie pass skip them, scratch is a reused buffer that is cleared before
        /// and after each use.
        /// </summary>
        private static readonly List<Renderer> body = new List<Renderer>();
        private static readonly List<Renderer> scratch = new List<Renderer>();
        private static readonly HashSet<Renderer> seen = new HashSet<Renderer>();

        private static void Init()
        {
            if (initDone) return;
            initDone = true;
            try
            {
                // ModelReplacementAPI: the player keeps their game body alive
                // and its replacement is a child of it.
                mrBodyType = FindType("ModelReplacement.BodyReplacementBase");
                if (mrBodyType != null)
                {
                    // Public and non-public flags are both passed, so each member is found
                    // whatever access it is declared with.
                    mrModelField = mrBodyType.GetField("replacementModel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    mrViewModelField = mrBodyType.GetField("replacementViewModel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    mrAvatarProp = mrBodyType.GetProperty("avatar", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    var avatarType = mrAvatarProp?.PropertyType;
                    if (avatarType != null)
                    {
                        // The hand bones are properties of the avatar object, so they can only be
                        // looked up once the avatar property's type is known.
                        mrHandProp = avatarType.GetProperty("HandTransformRight", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        mrCustomHandProp = avatarType.GetProperty("CustomHandTransformRight", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    }
                    Plugin.Log.LogInfo("ModelReplacementAPI found: the phone camera shows custom player models (model " +
                        (mrModelField != null ? "ok" : "missing") + ", arms " + (mrViewModelField != null ? "ok" : "missing") +
                        ", hand " + (mrHandProp != null && mrCustomHandProp != null ? "ok" : "missing") + ").");
                }

                // MoreCompany: whichever of your cosmetics are currently
                // enabled show in your selfies.
                mcAppType = FindType("MoreCompany.Cosmetics.CosmeticApplication");
                if (mcAppType != null)
                {
                    mcSpawnedField = mcAppType.GetField("spawnedCosmetics", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    Plugin.Log.LogInfo("MoreCompany found: selfies show your own cosmetics" + (mcSpawnedField != null ? "." : " (cosmetics list missing, disabled)."));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Skin mod compatibility could not be set up: " + e.Message);
            }
        }

        /// <summary>
        /// Searches every loaded assembly. GetType with throwOnError false yields null when the
        /// type is absent, and the empty catch skips any assembly that throws, so a missing mod
        /// gives null instead of an exception.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The conditional turns a destroyed Unity component, which only compares equal to null,
        /// into a real null.
        /// </summary>
        private static Component GetBody(PlayerControllerB p)
        {
            if (mrBodyType == null || p == null) return null;
            var c = p.GetComponent(mrBodyType);
            return c != null ? c : null;
        }

        /// <summary>
        /// Returns null when the field was not found, when its value is not a GameObject, or when
        /// that object is destroyed.
        /// </summary>
        private static GameObject GetObject(FieldInfo f, Component owner)
        {
            if (f == null || owner == null) return null;
            var o = f.GetValue(owner) as GameObject;
            return o != null ? o : null;
        }

        /// <summary>A custom model has its own hand bone, somewhere else than
        /// the game's hand bone. This is how far the custom hand is, to carry
        /// the phone where the model's hand really is.</summary>
        internal static Vector3 HandOffset(PlayerControllerB p)
        {
            // Example: game hand at (0, 1, 0) and custom hand at (0.1, 1.2, 0) give an offset of
            // (0.1, 0.2, 0).
            Init();
            if (handBroken || mrHandProp == null || mrCustomHandProp == null) return Vector3.zero;
            try
            {
                var body = GetBody(p);
                // With no replacement model set, no custom body is active, so the offset is zero.
                if (body == null || GetObject(mrModelField, body) == null) return Vector3.zero;
                var avatar = mrAvatarProp.GetValue(body);
                if (avatar == null) return Vector3.zero;
                var hand = mrHandProp.GetValue(avatar) as Transform;
                var custom = mrCustomHandProp.GetValue(avatar) as Transform;
                if (hand == null || custom == null) return Vector3.zero;
                return custom.position - hand.position;
            }
            catch (Exception e)
            {
                // Latching stops the same exception from being thrown and logged on every later
                // call.
                handBroken = true;
                Plugin.Log.LogWarning("Could not read the hand of a custom player model, the phone stays at the default hand: " + e.Message);
                return Vector3.zero;
            }
        }

        /// <summary>
        /// selfie chooses between showing the body and hiding it as shadow-only; cameraMask is
        /// tested against each renderer's layer bit in HideRenderer.
        /// </summary>
        internal static void Begin(PlayerControllerB p, bool selfie, int cameraMask)
        {
            // Undoing an unfinished Begin keeps the undo lists from mixing two renders.
            if (active) End();
            active = true;
            // active is already true here, so a null player still gets a clean End.
            if (p == null) return;
            Init();

            var arms = p.thisPlayerModelArms;
            // Only an enabled arms renderer is switched off and recorded, so End never enables
            // arms that were off before.
            if (arms != null && arms.enabled)
            {
                arms.enabled = false;
                disabled.Add(arms);
            }

            var model = p.thisPlayerModel;
            // After a failure no mod reflection runs; a selfie only brings the game model onto a
            // visible layer and sets its shadows to On.
            if (renderBroken)
            {
                if (selfie && model != null) ShowRenderer(model, true);
                return;
            }
            try
            {
                body.Clear();
                seen.Clear();
                var mod = GetBody(p);
                var customModel = GetObject(mrModelField, mod);
                var customViewModel = GetObject(mrViewModelField, mod);
                // The custom model's view model renderers are forced off for this render.
                if (customViewModel != null) ForceOff(customViewModel);

                // robloxOnly is true when a custom model is present or the game model is already
                // disabled; then inactive cosmetics are never switched on, and only cosmetics that
                // are already active are gathered.
                bool robloxOnly = customModel != null || (model != null && !model.enabled);
                // The game model joins the body only while enabled.
                if (model != null && model.enabled) AddBody(model);
                if (customModel != null) AddTree(customModel);
                AddCosmetics(p, selfie && !robloxOnly);

                if (selfie)
                {
                    // Only the game model has a shadow-only mode changed to On; the other body
                    // renderers keep their shadow mode and only change layer.
                    foreach (var r in body) ShowRenderer(r, r == model);
                    scratch.Clear();
                    // Any other active, enabled renderer under the player that still sits on a
                    // hidden layer is shown too, skipping the arms and anything already in the
                    // body.
                    p.GetComponentsInChildren(false, scratch);
                    foreach (var r in scratch)
                    {
                        if (r == null || !r.enabled || r == arms || seen.Contains(r)) continue;
                        int l = r.gameObject.layer;
                        if (l == HiddenLayer || l == HiddenLayerNoPost) ShowRenderer(r, false);
                    }
                    scratch.Clear();
                }
                else
                {
                    // Shadow-only keeps the body's shadow while the phone camera does not draw the
                    // body itself.
                    foreach (var r in body) HideRenderer(r, cameraMask);
                }
            }
            catch (Exception e)
            {
                // The full exception is logged once, and the latch keeps later renders on the
                // plain path.
                renderBroken = true;
                Plugin.Log.LogWarning("Skin mod support for the phone camera failed and was turned off: " + e);
            }
        }

        internal static void End()
        {
            if (!active) return;
            active = false;
            // The undo lists are walked backwards, and destroyed objects are skipped.
            for (int i = layerUndo.Count - 1; i >= 0; i--)
                if (layerUndo[i].Go != null) layerUndo[i].Go.layer = layerUndo[i].Layer;
            for (int i = shadowUndo.Count - 1; i >= 0; i--)
                if (shadowUndo[i].R != null) shadowUndo[i].R.shadowCastingMode = shadowUndo[i].Mode;
            foreach (var r in forcedOff) if (r != null) r.forceRenderingOff = false;
            foreach (var r in disabled) if (r != null) r.enabled = true;
            // Cosmetics switched on for the grab go back to inactive.
            foreach (var o in activated) if (o != null) o.SetActive(false);
            layerUndo.Clear();
            shadowUndo.Clear();
            forcedOff.Clear();
            disabled.Clear();
            activated.Clear();
            body.Clear();
            seen.Clear();
        }

        /// <summary>
        /// HashSet.Add returns false for a renderer already gathered, which keeps the body free of
        /// duplicates.
        /// </summary>
        private static void AddBody(Renderer r) { if (r != null && seen.Add(r)) body.Add(r); }

        /// <summary>
        /// Only renderers on active objects that are also enabled are gathered, since
        /// includeInactive is false.
        /// </summary>
        private static void AddTree(GameObject root)
        {
            scratch.Clear();
            root.GetComponentsInChildren(false, scratch);
            foreach (var r in scratch) if (r != null && r.enabled) AddBody(r);
            scratch.Clear();
        }

        /// <summary>Adds the renderers of your MoreCompany cosmetics to the
        /// body. Inactive cosmetics are switched on for the grab when asked
        /// to, and switched off again in End.</summary>
        private static void AddCosmetics(PlayerControllerB p, bool activate)
        {
            if (mcAppType == null || mcSpawnedField == null) return;
            // The component search is cached per player and redone when the player changes or
            // after more than one second of unscaled time: Begin at 10.0 and at 10.8 reuses it,
            // and Begin at 11.2 searches again.
            if (appsFor != p || appsCache == null || Time.unscaledTime - appsTime > 1f)
            {
                appsFor = p;
                appsTime = Time.unscaledTime;
                // Inactive children are included, so cosmetic applications under inactive objects
                // are found too.
                appsCache = p.GetComponentsInChildren(mcAppType, true);
            }
            foreach (var app in appsCache)
            {
                if (app == null) continue;
                // An application whose field value is not a list is skipped.
                if (!(mcSpawnedField.GetValue(app) is IList spawned)) continue;
                for (int i = 0; i < spawned.Count; i++)
                {
                    if (!(spawned[i] is Component c) || c == null) continue;
                    var o = c.gameObject;
                    if (!o.activeSelf)
                    {
                        // An inactive cosmetic is switched on only when activate is set, and is
                        // recorded so End can switch it off.
                        if (!activate) continue;
                        o.SetActive(true);
                        activated.Add(o);
                    }
                    // A cosmetic whose parent is inactive stays out even after SetActive, because
                    // it is still not active in the hierarchy.
                    if (o.activeInHierarchy) AddTree(o);
                }
            }
        }

        /// <summary>
        /// Cache of cosmetic application components, with the player and the time it was taken for.
        /// </summary>
        private static UnityEngine.Component[] appsCache;
        private static PlayerControllerB appsFor;
        private static float appsTime;

        private static void ShowRenderer(Renderer r, bool fixShadowMode)
        {
            // The old mode is recorded before the change, so End can restore ShadowsOnly.
            if (fixShadowMode && r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
            {
                shadowUndo.Add(new ShadowUndo { R = r, Mode = r.shadowCastingMode });
                r.shadowCastingMode = ShadowCastingMode.On;
            }
            var go = r.gameObject;
            int from = go.layer;
            // Example: layer 23 becomes 0 and is recorded; layer 5 gives -1, and the renderer is
            // left on its layer with nothing recorded.
            int to = from == HiddenLayer ? VisibleLayer : from == HiddenLayerNoPost ? VisibleLayerNoPost : -1;
            if (to < 0) return;
            layerUndo.Add(new LayerUndo { Go = go, Layer = from });
            go.layer = to;
        }

        private static void HideRenderer(Renderer r, int cameraMask)
        {
            // A renderer that is already forced off, or whose layer bit is not in the mask, is not
            // drawn by this camera: with mask bit 23 clear, a renderer on layer 23 is left alone.
            if (r.forceRenderingOff || (cameraMask & (1 << r.gameObject.layer)) == 0) return;
            // A renderer that is already shadow-only needs no change and no undo entry.
            if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly) return;
            shadowUndo.Add(new ShadowUndo { R = r, Mode = r.shadowCastingMode });
            r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        }

        private static void ForceOff(GameObject root)
        {
            scratch.Clear();
            root.GetComponentsInChildren(false, scratch);
            foreach (var r in scratch)
            {
                // Renderers already forced off are not recorded, so End leaves them off.
                if (r == null || r.forceRenderingOff) continue;
                r.forceRenderingOff = true;
                forcedOff.Add(r);
            }
            scratch.Clear();
        }
    }
}
