/*
 * Builds and runs a phone dialer screen with three pages, contacts, keypad and recents, which a
 * segmented bar switches between. Build creates every page and then selects contacts. SetTab shows
 * one page, recolors the tab buttons and calls Refresh, which clears and rebuilds only the visible
 * list. Tick rebuilds the contacts list every two seconds while that tab is open, so death and
 * battery state stay current. Keypad dialing, contact call buttons and recents taps all go through
 * Call, which switches to the call screen only when PhoneCalls.Dial accepts the number.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyPhone
{
    /// <summary>Dialer: Contacts (with call/message buttons), Keypad and Recents (glanceable call log).</summary>
    internal sealed class DialerApp : PhoneApp
    {
        /// <summary>
        /// Defaults to Contacts, the enum's zero value, until SetTab runs; Tick and Refresh read it
        /// to decide which list to rebuild.
        /// </summary>
        private Tab tab;
        private RectTransform contactsPage, keypadPage, recentsPage;
        private RectTransform contactsList, recentsList;
        private Text dialDisplay, myNumber;
        /// <summary>
        /// Indexed by Tab value, so SetTab can match a button to the active tab with (int)t == i.
        /// </summary>
        private readonly Button[] tabButtons = new Button[3];
        /// <summary>
        /// Keypad input so far, at most 12 characters because of Press; it is cleared only after a
        /// call succeeds.
        /// </summary>
        private string dialed = "";
        /// <summary>
        /// Counts down in unscaled seconds; OnShow zeroes it so the next Tick refreshes at once.
        /// </summary>
        private float refreshTimer;

        internal override string Key => "phone";
        /// <summary>
        /// Shows unseen missed calls; opening the Recents tab resets this count.
        /// </summary>
        internal override int Badge => PhoneCalls.MissedUnseen;

        protected override void Build()
        {
            Text header;
            RectTransform top = Header(Title, out header);

            // Segmented control: contacts | keypad | recents.
            var bar = UIK.Box(top, "Tabs", UIK.Card, 0);
            UIK.BottomRow(bar.rectTransform, 0f, 58f, 0f, 0f);
            string[] names = { Loc.Get("phone.contacts"), Loc.Get("phone.keypad"), Loc.Get("phone.recents") };
            string[] icons = { "g_contacts", "g_dialpad", "g_recent" };
            for (int i = 0; i < 3; i++)
            {
                // Each lambda needs its own copy, because every closure over the shared loop
                // variable would see 3, which is not a valid Tab.
                int idx = i;
                var btn = UIK.Btn(bar.transform, names[i], UIK.Clear, 0, () => SetTab((Tab)idx));
                var rt = (RectTransform)btn.transform;
                // Each button spans a third of the bar, for example i = 1 covers 0.333 to 0.667.
                rt.anchorMin = new Vector2(i / 3f, 0f);
                rt.anchorMax = new Vector2((i + 1) / 3f, 1f);
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                var icon = UIK.Icon(btn.transform, PhoneAssets.GetSprite(icons[i]), UIK.Sub);
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                icon.rectTransform.pivot = new Vector2(0.5f, 1f);
                icon.rectTransform.anchoredPosition = new Vector2(0f, -6f);
                icon.rectTransform.sizeDelta = new Vector2(26f, 26f);
                UIK.Fill(UIK.Label(btn.transform, names[i], 14, UIK.Sub, TextAnchor.LowerCenter).rectTransform, 0f, 0f, 0f, 5f);
                tabButtons[i] = btn;
            }

            var pages = UIK.Node(top, "Pages");
            // The 58-unit offset matches the tab bar's height, so the pages do not overlap it.
            UIK.Fill(pages, 0f, 0f, 0f, 58f);

            contactsPage = UIK.Node(pages, "Contacts");
            UIK.Fill(contactsPage, 0f, 0f, 0f, 0f);
            UIK.Scroll(contactsPage, out contactsList, 6f, 12, 10);

            recentsPage = UIK.Node(pages, "Recents");
            UIK.Fill(recentsPage, 0f, 0f, 0f, 0f);
            UIK.Scroll(recentsPage, out recentsList, 4f, 12, 10);

            keypadPage = UIK.Node(pages, "Keypad");
            UIK.Fill(keypadPage, 0f, 0f, 0f, 0f);
            // Must follow the creation of keypadPage, which it fills.
            BuildKeypad();

            // Runs last because SetTab toggles all three pages and then refreshes the lists.
            SetTab(Tab.Contacts);
        }

        private void BuildKeypad()
        {
            myNumber = UIK.Label(keypadPage, "", 16, UIK.Sub, TextAnchor.MiddleCenter);
            UIK.Row(myNumber.rectTransform, 8f, 24f, 0f, 0f);

            dialDisplay = UIK.Label(keypadPage, "", 40, UIK.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            dialDisplay.horizontalOverflow = HorizontalWrapMode.Overflow;
            UIK.Row(dialDisplay.rectTransform, 34f, 60f, 20f, 20f);

            string[] keys = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#" };
            for (int i = 0; i < keys.Length; i++)
            {
                string k = keys[i];
                // Four rows of three keys; "0" at i = 10 gets col 1 and row 3, which places it at
                // x 0, y -382.
                int col = i % 3, row = i / 3;
                var b = UIK.TextBtn(keypadPage, k, 30, UIK.Card2, UIK.Text, 0, () => Press(k));
                var circle = b.GetComponent<Image>();
                circle.sprite = PhoneAssets.Circle;
                circle.type = Image.Type.Simple;
                var rt = (RectTransform)b.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                // Columns sit at -108, 0 and +108 around the centre, and rows step down 90 units
                // from 112.
                rt.anchoredPosition = new Vector2((col - 1) * 108f, -(112f + row * 90f));
                rt.sizeDelta = new Vector2(78f, 78f);
            }

            // Call button (centre), delete backspace (right of it).
            var call = UIK.IconBtn(keypadPage, "g_call", UIK.Accent, Color.white, 38f, DialTyped);
            var crt = (RectTransform)call.transform;
            crt.anchorMin = crt.anchorMax = new Vector2(0.5f, 1f);
            crt.pivot = new Vector2(0.5f, 1f);
            // 472 = 112 + 4 × 90, one row below the last key row.
            crt.anchoredPosition = new Vector2(0f, -472f);
            crt.sizeDelta = new Vector2(78f, 78f);

            var back = UIK.IconBtn(keypadPage, "g_back", UIK.Clear, UIK.Sub, 30f, () =>
            {
                // Backspace on an empty entry changes nothing but still redraws the display.
                if (dialed.Length > 0) dialed = dialed.Substring(0, dialed.Length - 1);
                UpdateDial();
            });
            var brt = (RectTransform)back.transform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 1f);
            brt.pivot = new Vector2(0.5f, 1f);
            brt.anchoredPosition = new Vector2(108f, -472f);
            brt.sizeDelta = new Vector2(78f, 78f);
        }

        private void Press(string k)
        {
            // Keys pressed past 12 characters are ignored.
            if (dialed.Length >= 12) return;
            dialed += k;
            UpdateDial();
        }

        private void UpdateDial()
        {
            // The label exists only after BuildKeypad, so it is checked for null.
            if (dialDisplay != null) dialDisplay.text = dialed;
        }

        private void DialTyped()
        {
            // "*" and "#" reach Parse as typed. The text stays in place after a refused call so
            // the user can edit it.
            int number = PhoneNumbers.Parse(dialed);
            if (Call(number)) { dialed = ""; UpdateDial(); }
        }

        private bool Call(int number)
        {
            // A refused dial leaves the current screen unchanged and reports false.
            if (!PhoneCalls.Dial(number)) return false;
            UI.Show(UI.CallScreen);
            return true;
        }

        internal void ShowRecents()
        {
            // Does nothing before the screen is built, since SetTab touches page objects that
            // Build creates.
            if (Root == null) return;
            SetTab(Tab.Recents);
        }

        private void SetTab(Tab t)
        {
            tab = t;
            contactsPage.gameObject.SetActive(t == Tab.Contacts);
            keypadPage.gameObject.SetActive(t == Tab.Keypad);
            recentsPage.gameObject.SetActive(t == Tab.Recents);
            for (int i = 0; i < 3; i++)
            {
                bool on = (int)t == i;
                // Every graphic except the button's target graphic (its background) is tinted, so
                // only the icon and label show the active tab in blue.
                foreach (var g in tabButtons[i].GetComponentsInChildren<Graphic>())
                    if (g != tabButtons[i].targetGraphic) g.color = on ? UIK.Blue : UIK.Sub;
            }
            // Opening recents counts the missed calls as seen, which clears Badge.
            if (t == Tab.Recents) PhoneCalls.MissedUnseen = 0;
            Refresh();
        }

        internal override void OnShow()
        {
            refreshTimer = 0f;
            UpdateMyNumber();
        }

        private void UpdateMyNumber()
        {
            if (myNumber != null) myNumber.text = Loc.Get("phone.mynumber", PhoneNumbers.Format(MyPhone.Number));
        }

        internal override void Tick()
        {
            // The contacts page shows presence, so it is refreshed periodically.
            refreshTimer -= Time.unscaledDeltaTime;
            if (refreshTimer <= 0f)
            {
                // The timer resets even on other tabs, but only the contacts list is rebuilt on
                // this 2-second cycle.
                refreshTimer = 2f;
                if (tab == Tab.Contacts) Refresh();
            }
        }

        internal override void Refresh()
        {
            if (Root == null) return;
            UpdateMyNumber();
            // The keypad has no list, so for it only the own-number label is updated.
            if (tab == Tab.Contacts) BuildContacts();
            else if (tab == Tab.Recents) BuildRecents();
        }

        private void BuildContacts()
        {
            // The list is cleared and rebuilt from scratch on each refresh.
            UIK.ClearChildren(contactsList);
            var players = OtherPlayers();
            if (players.Count == 0)
            {
                UIK.Fill(UIK.Label(UIK.Item(contactsList, "Empty", 80f), Loc.Get("phone.nocontacts"), 19, UIK.Sub).rectTransform, 0f, 0f, 0f, 0f);
                return;
            }

            foreach (var p in players)
            {
                int id = (int)p.playerClientId;
                int number = PhoneClient.NumberOf(id);
                // A player counts as unreachable when the battery-empty flag is set in the state
                // this phone holds for them.
                bool unreachable = MyPhone.StateOf(id).Has(PhoneFlags.BatteryEmpty);
                // Death takes priority: a dead player with an empty battery shows only the dead
                // text.
                string sub = p.isPlayerDead ? Loc.Get("phone.dead")
                    : unreachable ? PhoneNumbers.Format(number) + " · " + Loc.Get("call.unreachable")
                    : PhoneNumbers.Format(number);

                var item = UIK.Item(contactsList, p.playerUsername, 70f);
                UIK.Fill(UIK.Box(item, "Bg", UIK.Card, 16).rectTransform, 0f, 0f, 0f, 0f);
                UIK.Place(Avatar(item, p.playerUsername, 46f, ColorFor(id), id).rectTransform, 12f, 12f, 46f, 46f);
                UIK.Fill(UIK.Label(item, p.playerUsername, 20, UIK.Text, TextAnchor.LowerLeft, FontStyle.Bold).rectTransform, 70f, 6f, 120f, 36f);
                UIK.Fill(UIK.Label(item, sub, 16, p.isPlayerDead ? UIK.Danger : UIK.Sub, TextAnchor.UpperLeft).rectTransform, 70f, 37f, 120f, 4f);

                RightIconBtn(item, "g_send", UIK.Card2, UIK.Text, -64f, 44f, () =>
                {
                    // Opens the messages app first, then the conversation with this player's id.
                    var msgs = UI.App<MessagesApp>();
                    UI.Show(msgs);
                    msgs.OpenConversation(id);
                });
                // Calling needs a positive number and a living player. The button is greyed and
                // disabled otherwise, and its handler checks again.
                bool canCall = number > 0 && !p.isPlayerDead;
                var call = RightIconBtn(item, "g_call", canCall ? UIK.Accent : UIK.Card2, canCall ? Color.white : UIK.Sub, -12f, 44f, () =>
                {
                    if (canCall) Call(number);
                });
                call.interactable = canCall;
            }
        }

        private void BuildRecents()
        {
            UIK.ClearChildren(recentsList);
            if (PhoneCalls.Log.Count == 0)
            {
                UIK.Fill(UIK.Label(UIK.Item(recentsList, "Empty", 80f), Loc.Get("phone.norecents"), 19, UIK.Sub).rectTransform, 0f, 0f, 0f, 0f);
                return;
            }

            foreach (var e in PhoneCalls.Log)
            {
                int number = e.Number;
                var item = UIK.ItemBtn(recentsList, "Entry", 62f, UIK.Card, 14, () =>
                {
                    // Tapping an entry redials it unless the number is not positive or is this
                    // phone's own number.
                    if (number > 0 && number != MyPhone.Number) Call(number);
                });

                // Missed maps to Danger, Incoming to Accent, and any other kind to Blue with the
                // outgoing text.
                var kindColor = e.Kind == CallLogKind.Missed ? UIK.Danger : (e.Kind == CallLogKind.Incoming ? UIK.Accent : UIK.Blue);
                string kindText = e.Kind == CallLogKind.Missed ? Loc.Get("phone.missed")
                    : (e.Kind == CallLogKind.Incoming ? Loc.Get("phone.incoming") : Loc.Get("phone.outgoing"));

                // Yields a negative pid when no player has the number; the avatar color is then
                // seeded from the number instead.
                int pid = PhoneClient.PlayerOfNumber(number);
                UIK.Place(Avatar(item.transform, e.Name, 42f, ColorFor(pid >= 0 ? pid : number), pid).rectTransform, 12f, 10f, 42f, 42f);

                UIK.Fill(UIK.Label(item.transform, e.Name, 19, e.Kind == CallLogKind.Missed ? UIK.Danger : UIK.Text, TextAnchor.LowerLeft, FontStyle.Bold).rectTransform, 64f, 4f, 110f, 30f);
                // A call duration is appended only when Seconds > 0, so a missed call reads just
                // kind and number.
                string sub = kindText + " · " + PhoneNumbers.Format(e.Number) + (e.Seconds > 0 ? " · " + UIK.Duration(e.Seconds) : "");
                UIK.Fill(UIK.Label(item.transform, sub, 15, kindColor, TextAnchor.UpperLeft).rectTransform, 64f, 34f, 110f, 4f);
                UIK.Fill(UIK.Label(item.transform, e.Time, 15, UIK.Sub, TextAnchor.MiddleRight).rectTransform, 200f, 0f, 16f, 0f);
            }
        }

        /// <summary>
        /// The order must match the names and icons arrays in Build and the tabButtons indices.
        /// </summary>
        private enum Tab { Contacts, Keypad, Recents }
    }
}
