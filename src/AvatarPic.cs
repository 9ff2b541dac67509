/*
 * Component on an avatar circle that overlays a RawImage showing the face from ProfilePics.Get and
 * turns the circle's letter off while a face is shown. Attach adds it once per circle and reuses
 * it afterwards. Update refreshes when ProfilePics.Changed moves or every two seconds, and Me
 * makes it follow the own number as that number changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone;

// Shows a face over an avatar circle once there is one, and puts the letter back when there
// is not. The photo floats above the circle, so the letter has to be switched off as well —
// the circle is the part that is tinted and hidden along with the contact.
internal sealed class AvatarPic : MonoBehaviour
{
    internal const int Me = -2; // the own number, whatever that is right now

    /// <summary>
    /// -1 makes Get return null, so the letter shows.
    /// </summary>
    private int player = -1;
    private int seen = -1;
    private float recheckAt;
    private RawImage pic;
    private Text letter;

    internal int Player
    {
        get => player;
        // Refreshes only when the number actually changes.
        set { if (player != value) { player = value; Refresh(); } }
    }

    internal static AvatarPic Attach(Image circle, int player)
    {
        var a = circle.GetComponent<AvatarPic>();
        if (a == null) a = circle.gameObject.AddComponent<AvatarPic>();
        // A missing pic marks the first attach; later calls only switch the player and add no
        // second child. The letter is the first Text child, inactive ones included.
        if (a.pic == null)
        {
            a.letter = circle.GetComponentInChildren<Text>(true);
            a.pic = UIK.Raw(circle.transform, "Pic");
            UIK.Fill(a.pic.rectTransform);
            a.pic.raycastTarget = false;
        }
        // Sets the field directly so that Refresh runs once, even when the number is unchanged.
        a.player = player;
        a.Refresh();
        return a;
    }

    // The cache reports a change globally; the timer covers pictures still loading elsewhere.
    private void Update()
    {
        if (seen != ProfilePics.Changed || Time.unscaledTime >= recheckAt) Refresh();
    }

    internal void Refresh()
    {
        if (pic == null) return;
        seen = ProfilePics.Changed;
        recheckAt = Time.unscaledTime + 2f;   // a picture arrives any time
        var player = this.player;
        if (player == Me)
        {
            player = MyPhone.Me;
            // While the card is unfinished, a stale number would show someone else's letter.
            var local = MyPhone.Local;
            // Shows the own initial, e.g. "alex" gives "A", as soon as the username is set.
            if (letter != null && local != null && !string.IsNullOrEmpty(local.playerUsername))
                letter.text = local.playerUsername.Substring(0, 1).ToUpperInvariant();
        }
        var tex = ProfilePics.Get(player);
        var has = tex != null;
        // Writes are guarded so an unchanged state does not touch the UI.
        if (pic.texture != tex) pic.texture = tex;
        if (pic.enabled != has) pic.enabled = has;
        // The letter is enabled exactly when no texture is shown.
        if (letter != null && letter.enabled == has) letter.enabled = !has;
    }
}
