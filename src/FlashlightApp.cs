/*
 * Draws a toggle button that calls MyPhone.ToggleFlashlight, and each Tick recolors the button,
 * icon and label from MyPhone.Flashlight. A glow behind the button fades in and pulses while the
 * light is on.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    // A torch toggle with a pulsing glow while it is on.
    internal sealed class FlashlightApp : PhoneApp
    {
        internal override string Key { get { return "flashlight"; } }

        Image glow;
        Image button;
        Image icon;
        Text state;

        protected override void Build()
        {
            RectTransform page = Header(Title, out _);

            // The glow starts fully transparent; Tick changes only its alpha.
            glow = UIK.Circle(page, "Glow", new Color(1f, 0.85f, 0.3f, 0f));
            UIK.Center(glow.rectTransform, 0, 60, 300, 300);

            // The button only toggles the light; all visual state is read back from
            // MyPhone.Flashlight in Tick.
            Button toggle = UIK.Btn(page, "Toggle", UIK.Card2, 0, MyPhone.ToggleFlashlight);
            button = toggle.GetComponent<Image>();
            UIK.Center(toggle.transform as RectTransform, 0, 60, 190, 190);

            icon = UIK.Icon(toggle.transform, PhoneAssets.GetSprite("g_flash"), Color.white);
            UIK.Center(icon.rectTransform, 0, 0, 90, 90);

            state = UIK.Label(page, "", 28, UIK.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIK.Center(state.rectTransform, 0, -95, 300, 40);

            Text hint = UIK.Label(page, Loc.Get("flash.hint"), 16, UIK.Sub, TextAnchor.MiddleCenter);
            UIK.Center(hint.rectTransform, 0, -150, 340, 60);
        }

        internal override void Tick()
        {
            bool on = MyPhone.Flashlight;
            state.text = on ? Loc.Get("flash.on") : Loc.Get("flash.off");
            button.color = on ? PhoneAssets.Hex("ffd84a") : UIK.Card2;
            icon.color = on ? Color.black : Color.white;

            // While on, the alpha target swings between 0.14 and 0.22 at 3 rad/s. MoveTowards
            // limits change to 1 alpha per second, so fading in from 0 takes about 0.18 s.
            // Unscaled time keeps the pulse running when time scale changes.
            float target = on ? 0.18f + 0.04f * Mathf.Sin(Time.unscaledTime * 3f) : 0f;
            glow.color = new Color(1f, 0.85f, 0.3f, Mathf.MoveTowards(glow.color.a, target, Time.unscaledDeltaTime));
        }
    }
}
