/*
 * Runs the phone camera. An off-screen rig that copies the player's HDRP camera settings renders a
 * 9:16 portrait texture used both for the live preview and for photos. A second rig, or a
 * downscaled copy of the preview, supplies frames for video calls, and another downscaled copy of
 * the game view shows this player's sight. Enter must succeed first; LateUpdate then redraws the
 * preview at up to 24 frames a second until Exit, and each render briefly hides the held item and
 * lights any requested light, restoring both afterwards. OnDestroy releases all three textures and
 * both rig cameras.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace CompanyPhone
{
    // Camera and photos. A camera that is always on is costly, so it only runs while the camera app is open.
    // Zoom does not narrow the view of the world itself; it narrows the F.O.V only for what the photo takes.
    internal sealed class PhoneCamera : MonoBehaviour
    {
        /// <summary>
        /// Rear zoom runs 0.5–8 and selfie zoom 0.39–1.8. AddZoom clamps to the current side's
        /// range, and SwitchSide resets Zoom to 1.
        /// </summary>
        internal const float MinZoom = 0.5f;
        internal const float MaxZoom = 8f;
        internal const float SelfieMinZoom = 0.39f;
        internal const float SelfieMaxZoom = 1.8f;

        // The selfie lens sits about an outstretched arm away. Zoom stretches and shrinks that distance.
        private const float SelfieDistance = 0.62f;

        private Rig main;
        private Rig call;
        private RenderTexture rt;         // for photos and the preview
        private RenderTexture callRt;     // for video calls
        private RenderTexture viewRt;     // our own view, shown to the other party
        private Light flashLight;
        /// <summary>
        /// This is the next unscaled time at which LateUpdate may redraw the preview.
        /// </summary>
        private float nextRender;
        /// <summary>
        /// Once renderFailed is set, preview and photo renders stop until Enter clears it. Once
        /// callFailed is set, RenderCall returns null; Enter does not clear callFailed.
        /// </summary>
        private bool renderFailed;
        private bool callFailed;

        private static int excludedLayers;        // Ignore Raycast / UI / HelmetVisor: looked up once
        private static bool excludedLayersSet;

        /// <summary>
        /// Awake sets this, and OnDestroy clears it only if it still points at this component.
        /// </summary>
        internal static PhoneCamera Instance { get; private set; }

        internal bool Active { get; private set; }
        internal bool Selfie { get; private set; }
        internal bool Flash { get; private set; }
        internal bool VideoMode { get; private set; }
        internal float Zoom { get; private set; } = 1f;

        // Renderers of the held item, hidden only while shooting
        private readonly List<Renderer> hiddenTemp = new List<Renderer>();

        internal RenderTexture PreviewTexture => rt;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Release(ref rt);
            Release(ref callRt);
            Release(ref viewRt);
            if (main != null && main.Cam != null) Destroy(main.Cam.gameObject);
            if (call != null && call.Cam != null) Destroy(call.Cam.gameObject);
        }

        private static void Release(ref RenderTexture t)
        {
            if (t == null) return;
            t.Release();
            Destroy(t);
            t = null;
        }

        // Makes a rig that copies the player's camera settings.
        private Rig CreateRig(string name, PlayerControllerB player)
        {
            Camera source = player.gameplayCamera;
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var rig = new Rig { Cam = go.AddComponent<Camera>() };
            // The rig camera stays disabled, so it draws only when Render is called on it.
            rig.Cam.enabled = false;
            rig.Data = go.AddComponent<HDAdditionalCameraData>();

            HDAdditionalCameraData prof = source.GetComponent<HDAdditionalCameraData>();
            // The player's HDRP camera settings are copied first. The next lines then override
            // history, anti-aliasing and dynamic resolution for the off-screen render.
            if (prof != null) prof.CopyTo(rig.Data);
            rig.Data.hasPersistentHistory = true;
            rig.Data.antialiasing = HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing;
            rig.Data.allowDynamicResolution = false;

            // Excluded layers are not drawn
            rig.Cam.cullingMask = source.cullingMask & ~ExcludedLayers;
            rig.Cam.nearClipPlane = 0.02f;
            rig.Cam.farClipPlane = Mathf.Max(100f, source.farClipPlane);
            rig.Cam.fieldOfView = 70f;
            // Depth sits two below the gameplay camera.
            rig.Cam.depth = source.depth - 2f;
            return rig;
        }

        private bool EnsureMain()
        {
            PlayerControllerB player = MyPhone.Local;
            if (player == null || player.gameplayCamera == null) return false;

            // The photo resolution comes from the settings (portrait, 9:16)
            int height = Mathf.Clamp(PhoneConfig.PhotoHeight.Value, 320, 2048);
            // The width is 9/16 of the height, rounded to an even number. A height of 1280 gives
            // 720; a height of 1000 gives 562.5 / 2 = 281.25, which rounds to 281 and gives 562.
            int width = Mathf.RoundToInt(height * 9 / 16f / 2f) * 2;

            // The rig and flashlight are created together the first time, and again if the rig's
            // camera has been destroyed.
            if (main == null || main.Cam == null)
            {
                main = CreateRig("CompanyPhoneCamera", player);
                flashLight = PhoneMaterials.CreateFlashlight(main.Cam.transform);
                if (flashLight != null)
                {
                    flashLight.transform.localPosition = new Vector3(0f, 0.02f, 0.02f);
                    flashLight.transform.localRotation = Quaternion.identity;
                    // A spot flashlight gets a spot angle of at least 110 degrees.
                    if (flashLight.type == LightType.Spot) flashLight.spotAngle = Mathf.Max(flashLight.spotAngle, 110f);
                    // Bright enough to take pictures even in pitch darkness
                    var data = flashLight.GetComponent<HDAdditionalLightData>();
                    // The brightness boost goes to HDAdditionalLightData when the light has one,
                    // and to Light.intensity otherwise. The light then starts disabled, and
                    // RenderInto turns it on only for one Render.
                    if (data != null) data.intensity *= 2.5f;
                    else flashLight.intensity *= 2.5f;
                    flashLight.enabled = false;
                }
            }

            // Rebuilt when the settings change
            if (rt == null || rt.height != height || rt.width != width)
            {
                // The texture is rebuilt whenever its size no longer matches the configured
                // height.
                Release(ref rt);
                rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                { name = "CompanyPhoneCamera", antiAliasing = 1, useMipMap = false };
                rt.Create();
            }
            return true;
        }

        private bool EnsureCall(int height)
        {
            PlayerControllerB player = MyPhone.Local;
            if (player == null || player.gameplayCamera == null) return false;

            if (call == null || call.Cam == null)
                call = CreateRig("CompanyPhoneCallCamera", player);

            // The call texture height is held to 128–1024, with the same even 9:16 width. For
            // example, 480 gives 270.
            int h = Mathf.Clamp(height, 128, 1024);
            int w = Mathf.RoundToInt(h * 9 / 16f / 2f) * 2;
            if (callRt == null || callRt.width != w || callRt.height != h)
            {
                Release(ref callRt);
                callRt = new RenderTexture(w, h, 24, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB)
                { name = "CompanyPhoneCallCamera", antiAliasing = 1, useMipMap = false };
                callRt.Create();
            }
            return true;
        }

        // ================================================================
        // Camera app
        // ================================================================

        internal void Enter()
        {
            // With no local player or gameplay camera, the app stays inactive.
            if (!EnsureMain()) return;
            Active = true;
            Zoom = 1f;
            // A nextRender of 0 makes the next LateUpdate draw at once, and clearing renderFailed
            // gives the preview rig another try.
            nextRender = 0f;
            renderFailed = false;
        }

        internal void Exit()
        {
            Active = false;
            // Exit only turns the flash light off. Selfie, Flash and VideoMode keep their values
            // for the next Enter.
            if (flashLight != null) flashLight.enabled = false;
        }

        internal void SwitchSide()
        {
            if (!Active) return;
            Selfie = !Selfie;
            // Zoom resets because the rear and selfie ranges differ; for example, rear 8 is far
            // past the selfie limit of 1.8.
            Zoom = 1f;
            PhoneSession.Play2D(PhoneSynth.Click, 0.6f);
            PhoneUI.Instance?.Toast(Selfie ? Loc.Get("cam.selfie") : Loc.Get("cam.rear"));
        }

        // The light in video mode, the flash in photo mode
        internal bool LightOn => VideoMode ? MyPhone.Flashlight : Flash;

        internal void ToggleLight()
        {
            if (!Active) return;
            if (VideoMode)
            {
                // Video mode flips the phone's own flashlight through MyPhone. Photo mode only
                // flips Flash, which TakePhoto passes on as the light for one render.
                MyPhone.SetFlashlight(!MyPhone.Flashlight);
                PhoneUI.Instance?.Toast(MyPhone.Flashlight ? Loc.Get("cam.lighton") : Loc.Get("cam.lightoff"));
            }
            else
            {
                Flash = !Flash;
                PhoneSession.Play2D(PhoneSynth.Click, 0.6f);
                PhoneUI.Instance?.Toast(Flash ? Loc.Get("cam.flashon") : Loc.Get("cam.flashoff"));
                PhoneUI.Instance?.MarkDirty();
            }
        }

        internal void ToggleMode()
        {
            if (!Active) return;
            // The mode cannot change while a video is recording or being saved.
            if (VideoRecorder.Instance != null && (VideoRecorder.Instance.Recording || VideoRecorder.Instance.Saving)) return;
            VideoMode = !VideoMode;
            PhoneSession.Play2D(PhoneSynth.Click, 0.6f);
            PhoneUI.Instance?.Toast(VideoMode ? Loc.Get("cam.video") : Loc.Get("cam.photo"));
        }

        internal void AddZoom(float steps)
        {
            if (!Active) return;
            float min = Selfie ? SelfieMinZoom : MinZoom;
            float max = Selfie ? SelfieMaxZoom : MaxZoom;
            // Each step multiplies the zoom by 1.15, so two steps from 1 give 1.3225. Results
            // within 0.04 of 1, such as 1.035, snap to exactly 1.
            Zoom = Mathf.Clamp(Zoom * Mathf.Pow(1.15f, steps), min, max);
            if (Mathf.Abs(Zoom - 1f) < 0.04f) Zoom = 1f;
        }

        internal void Trigger()
        {
            if (!Active) return;
            if (!VideoMode)
            {
                TakePhoto();
                return;
            }
            VideoRecorder rec = VideoRecorder.Instance;
            // In video mode the trigger starts or stops recording. It does nothing when there is
            // no recorder or a clip is still saving.
            if (rec == null || rec.Saving) return;
            if (rec.Recording) rec.Stop();
            else rec.Begin();
        }

        private void LateUpdate()
        {
            if (!Active) return;
            if (!MyPhone.Usable)
            {
                // If the phone becomes unusable, the UI is asked to leave camera mode and nothing
                // renders this frame.
                PhoneUI.Instance?.ExitCameraMode();
                return;
            }
            if (Time.unscaledTime < nextRender) return;

            // The preview is drawn at most 24 times a second
            nextRender = Time.unscaledTime + 1f / 24f;
            // The time limit uses unscaledTime, so the 24-per-second cap holds whatever the time
            // scale is.
            RenderMain(false);
        }

        // ================================================================
        // Shooting
        // ================================================================

        private static void Place(Camera cam, PlayerControllerB player, bool selfie, float zoom)
        {
            Transform head = player.gameplayCamera.transform;
            if (!selfie)
            {
                // Normally placed a little ahead of the eye; zoom narrows the field of view
                cam.transform.SetPositionAndRotation(head.position + head.forward * 0.08f, head.rotation);
                // The field of view is 76/zoom, clamped to 9.5–120. Zoom 2 gives 38 degrees, zoom
                // 8 gives 9.5, and zoom 0.5 would give 152 but is held at 120.
                cam.fieldOfView = Mathf.Clamp(76f / zoom, 9.5f, 120f);
                return;
            }

            // Selfie: faces back at the player from about an arm's length away
            Vector3 origin = head.position;
            Vector3 look = head.forward;
            // Selfie zoom changes distance rather than field of view. Zoom 1 puts the lens at 0.62
            // m, 1.8 at about 0.34 m and 0.39 at about 1.59 m.
            float near = SelfieDistance / Mathf.Max(0.1f, zoom);

            // If a wall is in front, pulls back to this side of it (a selfie cannot see through walls)
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 1;
            // The ray reaches 0.15 m past the lens. A hit pulls the lens to 0.12 m short of the
            // wall, kept within 0.2 m and the zoom distance; for example, a wall at 0.5 m with
            // near 0.62 gives 0.38. Without a round, the mask falls back to 1.
            if (Physics.Raycast(origin, look, out RaycastHit hit, near + 0.15f, mask, QueryTriggerInteraction.Ignore))
                near = Mathf.Clamp(hit.distance - 0.12f, 0.2f, near);

            // The lens sits slightly up and to the right and looks back at a point just below the
            // head, with a fixed 78-degree field of view.
            Vector3 pos = origin + look * near + head.up * 0.07f + head.right * 0.05f;
            Vector3 target = origin - head.up * 0.05f;
            cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(target - pos, head.up));
            cam.fieldOfView = 78f;
        }

        private void RenderMain(bool withFlash)
        {
            // Once a render fails, renderFailed makes both preview and photo renders return early
            // until Enter.
            if (renderFailed || !EnsureMain()) return;
            if (!RenderInto(main, rt, Selfie, Zoom, withFlash ? flashLight : null))
                renderFailed = true;
        }

        private static int ExcludedLayers
        {
            get
            {
                if (!excludedLayersSet)
                {
                    // The mask is looked up once and then kept in static fields for every later
                    // rig and render.
                    excludedLayers = LayerMask.GetMask(new[] { "Ignore Raycast", "UI", "HelmetVisor" });
                    excludedLayersSet = true;
                }
                return excludedLayers;
            }
        }

        // Draws one image with the rig. The light is on only while drawing
        private bool RenderInto(Rig rig, RenderTexture target, bool selfie, float zoom, Light light)
        {
            PlayerControllerB player = MyPhone.Local;
            if (player == null || rig == null || rig.Cam == null || target == null) return false;

            Camera cam = rig.Cam;
            Place(cam, player, selfie, zoom);

            cam.targetTexture = target;
            // The aspect comes from the target so that 9:16 textures are not stretched.
            cam.aspect = target.width / (float)target.height;
            // Excluded layers are taken out every time
            cam.cullingMask = player.gameplayCamera.cullingMask & ~ExcludedLayers;

            // In a selfie, the player's own avatar is made visible
            PhoneAvatar selfieFace = selfie ? PhoneAvatar.For(MyPhone.Me) : null;

            hiddenTemp.Clear();
            // The item in hand is not drawn
            GrabbableObject held = player.currentlyHeldObjectServer;
            if (held != null)
            {
                foreach (Renderer r in held.GetComponentsInChildren<Renderer>())
                {
                    // Renderers already forced off are skipped and not recorded, so the finally
                    // block re-enables only the ones this call turned off.
                    if (r == null || r.forceRenderingOff) continue;
                    r.forceRenderingOff = true;
                    hiddenTemp.Add(r);
                }
            }

            try
            {
                // SkinCompat, the selfie avatar and the light are undone in finally even when
                // Render throws. An exception is logged and returns false, which RenderMain turns
                // into renderFailed and RenderCall into callFailed.
                SkinCompat.Begin(player, selfie, cam.cullingMask);
                if (selfieFace != null) selfieFace.SetSelfieVisible(true);
                if (light != null) light.enabled = true;
                cam.Render();
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Phone camera failed to render: " + ex);
                return false;
            }
            finally
            {
                SkinCompat.End();
                if (selfieFace != null) selfieFace.SetSelfieVisible(false);
                if (light != null) light.enabled = false;
                foreach (Renderer r in hiddenTemp)
                    if (r != null) r.forceRenderingOff = false;
                hiddenTemp.Clear();
            }
        }

        // For video calls (may be smaller than the photo view). A preview from the same side is shrunk and used if there is one.
        internal RenderTexture RenderCall(bool front, int height)
        {
            if (callFailed || !EnsureCall(height)) return null;

            // With the camera app open on the same side and the preview working, the preview is
            // downscaled instead of rendered again. The call then shows the preview's current
            // zoom; otherwise the call rig draws at zoom 1 with no light.
            if (Active && rt != null && Selfie == front && !renderFailed)
            {
                Downscale(rt, callRt);
                return callRt;
            }

            if (!RenderInto(call, callRt, front, 1f, null))
            {
                callFailed = true;
                return null;
            }
            return callRt;
        }

        internal RenderTexture CallTexture => callRt;

        // Makes a shrunk copy of our own view to show the other party in a video call
        internal RenderTexture RenderView(int height)
        {
            PlayerControllerB player = MyPhone.Local;
            RenderTexture source = player != null && player.gameplayCamera != null ? player.gameplayCamera.targetTexture : null;
            // Returns null when the gameplay camera has no created target texture or that texture
            // is under 16 pixels on either side.
            if (source == null || !source.IsCreated() || source.width < 16 || source.height < 16) return null;

            // The aspect is held to 1–2.4 and the height to 96–720, with an even width. A
            // 1920×1080 source at height 360 gives an aspect of about 1.78 and a width of 640.
            float aspectWH = Mathf.Clamp(source.width / (float)source.height, 1f, 2.4f);
            int h = Mathf.Clamp(height, 96, 720);
            int w = Mathf.RoundToInt(h * aspectWH / 2f) * 2;

            if (viewRt == null || viewRt.width != w || viewRt.height != h)
            {
                Release(ref viewRt);
                // No depth buffer is needed because this texture is only a copy target.
                viewRt = new RenderTexture(w, h, 0, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB)
                { name = "CompanyPhoneCallView", antiAliasing = 1, useMipMap = false };
                viewRt.Create();
            }

            // A failed copy logs a warning and returns null rather than throwing to the caller.
            try { Downscale(source, viewRt); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not copy the game view for the video call: " + ex.Message);
                return null;
            }
            return viewRt;
        }

        // Steps down by halves so the filter does the work, which leaves little moire even below half size.
        // Temporary textures are given back at once.
        private static void Downscale(Texture src, RenderTexture dst)
        {
            RenderTexture old = RenderTexture.active;
            FilterMode savedFilter = src.filterMode;
            // A point-filtered source is switched to bilinear for the copy and set back in
            // finally.
            if (savedFilter == FilterMode.Point) src.filterMode = FilterMode.Bilinear;

            RenderTexture temp = null;
            try
            {
                Texture from = src;
                int w = src.width;
                int h = src.height;

                // The loop halves the size until it is within twice the destination, never going
                // below it. For example, 1920×1080 into 640×360 takes one pass to 960×540, then
                // the final blit.
                while (w > dst.width * 2 || h > dst.height * 2)
                {
                    w = Mathf.Max(dst.width, w / 2);
                    h = Mathf.Max(dst.height, h / 2);

                    var half = RenderTexture.GetTemporary(new RenderTextureDescriptor(w, h, dst.graphicsFormat, 0));
                    half.filterMode = FilterMode.Bilinear;
                    Graphics.Blit(from, half);
                    // Only one temporary texture is held at a time; the previous one is released
                    // once it has been copied from.
                    if (temp != null) RenderTexture.ReleaseTemporary(temp);
                    temp = half;
                    from = half;
                }

                Graphics.Blit(from, dst);
            }
            finally
            {
                if (temp != null) RenderTexture.ReleaseTemporary(temp);
                if (savedFilter == FilterMode.Point) src.filterMode = savedFilter;
                // RenderTexture.active is restored because Blit changes it.
                RenderTexture.active = old;
            }
        }

        internal void TakePhoto()
        {
            if (!Active) return;

            // A fresh frame is rendered with the flash if it is on, so the saved image matches the
            // current view.
            RenderMain(Flash);
            if (renderFailed || rt == null) return;

            // The same image as the one on the screen is saved
            RenderTexture old = RenderTexture.active;
            Texture2D shot = null;
            try
            {
                // ReadPixels reads from RenderTexture.active, so rt is made active here and the
                // old target is restored in finally. RGB24 drops alpha.
                RenderTexture.active = rt;
                shot = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                shot.Apply();
            }
            finally
            {
                RenderTexture.active = old;
            }

            // The photo is encoded as JPEG at quality 90, and the Texture2D is destroyed as soon
            // as SaveOwnPhoto returns.
            MediaStore.Item item = MediaStore.SaveOwnPhoto(shot.EncodeToJPG(90), shot);
            Destroy(shot);

            // The avatar's shutter and the network notice both carry the flash flag. The following
            // 0.15 s delay keeps the preview showing the captured frame briefly.
            PhoneAvatar.For(MyPhone.Me)?.PlayShutter(Flash);
            PhoneClient.SendPhotoTaken(Flash);
            if (item != null) PhoneUI.Instance?.OnPhotoTaken(item);

            // No new preview is drawn right after a shot
            nextRender = Time.unscaledTime + 0.15f;
        }

        /// <summary>
        /// Pairs each rig's Unity camera with its HDRP camera data, which is set up in CreateRig.
        /// </summary>
        private sealed class Rig
        {
            internal Camera Cam;
            internal HDAdditionalCameraData Data;
        }
    }
}
