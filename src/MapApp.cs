/*
 * Mirrors the ship's map screen by showing its camera's render texture inside a rounded, masked
 * frame, with the current radar target's name below. Each Tick checks whether radar is enabled and
 * the camera has a texture. It switches between the live view and a status message and keeps the
 * Next button's interactable state in step. NextTarget advances the target through the map screen
 * itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone;

/// <summary>
/// Map app: shows the render texture of the ship's map screen camera, names the
/// current radar target and can switch to the next one.
/// </summary>
internal sealed class MapApp : PhoneApp
{
    internal override string Key => "map";

    private RawImage radar;
    private AspectRatioFitter fitter;
    private Text targetText;
    private Text info;
    private Button nextButton;

    protected override void Build()
    {
        var hdr = Header(Title, out _);
        var frame = UIK.Box(hdr, "Frame", PhoneAssets.Hex("06140c"), 18);
        UIK.Row(frame.rectTransform, 14, 368, 14, 14);
        // The mask clips the radar image to the frame's shape, so the oversized image produced by
        // the fitter stays inside it.
        frame.gameObject.AddComponent<Mask>().showMaskGraphic = true;
        radar = UIK.Raw(frame.transform, "Radar");
        UIK.Fill(radar.rectTransform, 4, 4, 4, 4);
        fitter = radar.gameObject.AddComponent<AspectRatioFitter>();
        // EnvelopeParent scales the image to cover the frame fully at the texture's aspect ratio,
        // cropping the overflow instead of leaving bars.
        fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
        fitter.aspectRatio = 1f;
        info = UIK.Label(frame.transform, "", 19, UIK.Sub);
        UIK.Fill(info.rectTransform, 20, 20, 20, 20);

        targetText = UIK.Label(hdr, "", 21, UIK.Text, style: FontStyle.Bold);
        UIK.Row(targetText.rectTransform, 396, 36, 16, 16);

        nextButton = UIK.TextBtn(hdr, Loc.Get("map.next"), 19, UIK.Blue, Color.white, 16, NextTarget);
        UIK.Row(nextButton.transform as RectTransform, 442, 54, 60, 60);
    }

    /// <summary>
    /// Null until the round manager exists, and every caller checks for that.
    /// </summary>
    private static ManualCameraRenderer Screen =>
        StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;

    private void NextTarget()
    {
        var s = Screen;
        // Does nothing under the same conditions that make Tick disable the button.
        if (s == null || !PhoneClient.RadarEnabled)
        {
            return;
        }
        s.SwitchRadarTargetForward(true);
    }

    internal override void Tick()
    {
        var s = Screen;
        bool enabled = PhoneClient.RadarEnabled;
        nextButton.interactable = enabled && s != null;
        if (!enabled || s == null || s.cam == null || s.cam.targetTexture == null)
        {
            radar.enabled = false;
            info.text = enabled ? Loc.Get("map.nosignal") : Loc.Get("map.disabled");
            targetText.text = "";
            return;
        }
        radar.enabled = true;
        info.text = "";
        var rt = s.cam.targetTexture;
        // The texture and ratio are reassigned only when the camera's target texture changes. A
        // 1920×1080 texture gives a ratio of about 1.78, and a zero height falls back to 1.
        if (radar.texture != rt)
        {
            radar.texture = rt;
            fitter.aspectRatio = rt.height > 0 ? (float)rt.width / rt.height : 1f;
        }

        string who = "";
        // A missing list or an out-of-range index leaves the name empty, and the target label is
        // still shown.
        if (s.radarTargets != null && s.targetTransformIndex >= 0 && s.targetTransformIndex < s.radarTargets.Count)
        {
            who = s.radarTargets[s.targetTransformIndex].name;
        }
        targetText.text = Loc.Get("map.target", who);
    }
}
