/*
 * Resolves every user-facing string of the phone add-on from one static table of German and
 * English pairs, keyed by short dotted names such as "call.busy". Init decides the language once
 * and stores it in the German flag. Every later lookup reads that flag when it is called, so the
 * flag is the only state shared by Get, LanguageName, BuyCommand and TerminalInfo. Callers pass a
 * key to Get, optionally with arguments that fill the {0} and {1} slots of the chosen template.
 * Init has to run before the first lookup for the configured choice to count; until then German is
 * false and every text comes back in English.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CompanyPhone;

// Two languages, English and German. The automatic pick follows the system UI
// language; the config can override it either way.

internal static class Loc
{
    /// <summary>
    /// Set only by Init; the private setter stops other classes from changing it directly. It
    /// starts false, so any lookup made before Init, or if Init is never called, yields English.
    /// Get, BuyCommand and TerminalInfo read it on every access and cache nothing. Calling Init
    /// again after the setting changes therefore switches all later text at once, while strings
    /// already handed out keep the old language. This includes the terminal command, which changes
    /// from "buy handy" to "buy phone".
    /// </summary>
    internal static bool German { get; private set; }
    /// <summary>
    /// Display name of the active language, spelled in that language itself. The two strings are
    /// exactly the values Init matches against the setting. Writing LanguageName back into the
    /// setting would therefore make the next Init keep the same language, instead of falling back
    /// to the system UI culture.
    /// </summary>
    internal static string LanguageName => German ? "Deutsch" : "English";

    /// <summary>
    /// Chooses the language in three steps: an exact "Deutsch" forces German, an exact "English"
    /// forces English, and anything else lets the system UI culture decide. The comparisons are
    /// ordinal and case-sensitive, so a value such as "deutsch" or "German" is not recognised and
    /// is treated like an automatic pick. Each call reads the setting again and overwrites German.
    /// The text table is never rebuilt; only the flag that selects a half of each pair changes.
    /// </summary>
    internal static void Init()
    {
        // The setting is read once into a local so that both comparisons test the same value. Any
        // value other than the two exact names, including an empty one, reaches the culture check.
        var mode = PhoneConfig.Language.Value;
        // Worked example of the automatic pick: a UI culture of de-DE, de-AT or de-CH has
        // TwoLetterISOLanguageName "de" and gives German. en-US gives "en" and fr-FR gives "fr",
        // and both end up English. English is thus the fallback for every system language other
        // than German. CurrentUICulture is the calling thread's UI culture, read at the moment
        // Init runs, so a later culture change has no effect until Init is called again.
        if (mode == "Deutsch") German = true;
        else if (mode == "English") German = false;
        else German = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
    }

    // German, English.
    private static readonly Dictionary<string, (string de, string en)> T = new()
    {
        ["item.name"] = ("Handy", "Phone"),

        ["hud.notbought"] = ("Noch kein Handy an Bord", "No phones on board yet"),
        ["hud.notbought2"] = ("Kauf das Upgrade im Terminal: \"{0}\"", "Buy the upgrade in the terminal: \"{0}\""),
        ["hud.unlocked"] = ("Handys für die ganze Crew!", "Phones for the whole crew!"),
        ["hud.unlocked2"] = ("Drück [{0}], um dein Handy zu benutzen.", "Press [{0}] to use your phone."),
        ["hud.revoked"] = ("Handys eingezogen", "Phones confiscated"),
        ["hud.revoked2"] = ("Die Firma hat die Handys zurückgeholt.", "The Company took the phones back."),
        ["hud.battery"] = ("Akku leer", "Battery empty"),
        ["hud.battery2"] = ("Dein Handy lädt im Schiff wieder auf.", "Your phone recharges inside the ship."),
        ["hud.open"] = ("[{0}] Öffnen", "[{0}] Open"),
        ["hud.dead"] = ("Tote können nicht telefonieren.", "The dead can't make calls."),

        ["app.phone"] = ("Telefon", "Phone"),
        ["app.messages"] = ("Nachrichten", "Messages"),
        ["app.feed"] = ("Crewfeed", "Crewfeed"),
        ["app.camera"] = ("Kamera", "Camera"),
        ["app.gallery"] = ("Galerie", "Gallery"),
        ["app.games"] = ("Spiele", "Games"),
        ["app.flashlight"] = ("Taschenlampe", "Flashlight"),
        ["app.music"] = ("Musik", "Music"),
        ["app.map"] = ("Radar", "Radar"),
        ["app.company"] = ("Firma", "Company"),
        ["app.settings"] = ("Einstellungen", "Settings"),

        ["yes"] = ("Ja", "Yes"),
        ["no"] = ("Nein", "No"),
        ["ok"] = ("OK", "OK"),
        ["cancel"] = ("Abbrechen", "Cancel"),
        ["send"] = ("Senden", "Send"),
        ["back"] = ("Zurück", "Back"),
        ["battery.empty"] = ("Akku leer", "Battery empty"),
        ["me"] = ("Ich", "Me"),
        ["you"] = ("Du", "You"),
        ["unknown"] = ("Unbekannt", "Unknown"),
        ["today"] = ("Heute", "Today"),
        ["inorbit"] = ("Im Orbit", "In orbit"),
        ["loading"] = ("Lädt …", "Loading …"),
        ["photo"] = ("Foto", "Photo"),
        ["video"] = ("Video", "Video"),

        ["phone.contacts"] = ("Kontakte", "Contacts"),
        ["phone.keypad"] = ("Tastenfeld", "Keypad"),
        ["phone.recents"] = ("Verlauf", "Recents"),
        ["phone.mynumber"] = ("Meine Nummer: {0}", "My number: {0}"),
        ["phone.dead"] = ("tot – nicht erreichbar", "dead – unreachable"),
        ["phone.norecents"] = ("Noch keine Anrufe", "No calls yet"),
        ["phone.nocontacts"] = ("Niemand sonst ist hier", "Nobody else is here"),
        ["phone.outgoing"] = ("Ausgehend", "Outgoing"),
        ["phone.incoming"] = ("Eingehend", "Incoming"),
        ["phone.missed"] = ("Verpasst", "Missed"),
        ["phone.self"] = ("Das ist deine eigene Nummer", "That's your own number"),

        ["call.calling"] = ("Wählt …", "Calling …"),
        ["call.ringing"] = ("Klingelt …", "Ringing …"),
        ["call.incoming"] = ("Eingehender Anruf", "Incoming call"),
        ["call.busy"] = ("Besetzt", "Busy"),
        ["call.unreachable"] = ("Nicht erreichbar", "Unavailable"),
        ["call.unknown"] = ("Kein Anschluss unter dieser Nummer", "Number not in service"),
        ["call.nophone"] = ("Die Crew hat noch keine Handys", "The crew has no phones yet"),
        ["call.ended"] = ("Anruf beendet", "Call ended"),
        ["call.declined"] = ("Abgelehnt", "Declined"),
        ["call.noanswer"] = ("Keine Antwort", "No answer"),
        ["call.lost"] = ("Verbindung verloren", "Connection lost"),
        ["call.canceled"] = ("Abgebrochen", "Canceled"),
        ["call.answer"] = ("Annehmen", "Answer"),
        ["call.decline"] = ("Ablehnen", "Decline"),
        ["call.mute"] = ("Stumm", "Mute"),
        ["call.hangup"] = ("Auflegen", "Hang up"),
        ["call.video"] = ("Video", "Video"),
        ["call.flip"] = ("Drehen", "Flip"),
        ["call.speaker"] = ("Lautsprecher", "Speaker"),
        ["call.close"] = ("Schließen", "Close"),
        ["call.missedfrom"] = ("Verpasster Anruf von {0}", "Missed call from {0}"),
        ["call.from"] = ("Anruf von {0}", "Call from {0}"),
        ["call.keys"] = ("[{0}] Annehmen   [{1}] Ablehnen", "[{0}] Answer   [{1}] Decline"),
        ["call.with"] = ("Im Gespräch mit {0}", "On a call with {0}"),
        ["call.hangupkey"] = ("[{0}] Auflegen", "[{0}] Hang up"),
        ["call.ringingto"] = ("Ruft {0} an …", "Calling {0} …"),
        ["call.muted"] = ("{0} ist stumm", "{0} is muted"),
        ["call.videowaiting"] = ("Warte auf Bild …", "Waiting for video …"),
        ["call.videopaused"] = ("{0} hat das Video pausiert", "{0} paused the video"),
        ["call.videooff"] = ("Kamera aus", "Camera off"),

        ["msg.crew"] = ("Crew-Chat", "Crew chat"),
        ["msg.crewsub"] = ("Alle an Bord · @Name erwähnt jemanden", "Everyone aboard · @Name mentions someone"),
        ["msg.placeholder"] = ("Nachricht …", "Message …"),
        ["msg.empty"] = ("Noch keine Nachrichten", "No messages yet"),
        ["msg.photo"] = ("Foto", "Photo"),
        ["msg.video"] = ("Video", "Video"),
        ["msg.loading"] = ("Wird übertragen … {0}%", "Receiving … {0}%"),
        ["msg.tapload"] = ("Antippen zum Laden", "Tap to load"),
        ["msg.gone"] = ("Nicht mehr verfügbar", "No longer available"),
        ["msg.pick"] = ("Foto oder Video wählen", "Choose a photo or video"),
        ["msg.offline"] = ("nicht da", "not here"),
        ["msg.mention"] = ("{0} hat dich erwähnt", "{0} mentioned you"),
        ["msg.preparing"] = ("Video wird vorbereitet …", "Preparing video …"),
        ["msg.failed"] = ("Senden fehlgeschlagen", "Sending failed"),

        ["cam.saved"] = ("Foto gespeichert", "Photo saved"),
        ["cam.videosaved"] = ("Video gespeichert", "Video saved"),
        ["cam.muted"] = ("Spielton stumm: nur Mikrofon im Video", "Game sound muted: video gets mic only"),
        ["cam.muted2"] = ("Spielton stumm: Video ohne Ton", "Game sound muted: video has no sound"),
        ["cam.selfie"] = ("Selfie", "Selfie"),
        ["cam.rear"] = ("Hauptkamera", "Rear camera"),
        ["cam.flashon"] = ("Blitz an", "Flash on"),
        ["cam.flashoff"] = ("Blitz aus", "Flash off"),
        ["cam.lighton"] = ("Licht an", "Light on"),
        ["cam.lightoff"] = ("Licht aus", "Light off"),
        ["cam.photo"] = ("FOTO", "PHOTO"),
        ["cam.video"] = ("VIDEO", "VIDEO"),
        ["cam.rec"] = ("REC", "REC"),
        ["cam.hint.photo"] = ("[LMB] Foto   [Q] Drehen   [Z] Blitz   [{0}] Video   [Rad] Zoom   [Esc] Zurück", "[LMB] Photo   [Q] Flip   [Z] Flash   [{0}] Video   [Wheel] Zoom   [Esc] Back"),
        ["cam.hint.video"] = ("[LMB] Aufnahme   [Q] Drehen   [Z] Licht   [{0}] Foto   [Rad] Zoom   [Esc] Zurück", "[LMB] Record   [Q] Flip   [Z] Light   [{0}] Photo   [Wheel] Zoom   [Esc] Back"),
        ["cam.hint.rec"] = ("[LMB] Stopp   [Q] Drehen   [Rad] Zoom", "[LMB] Stop   [Q] Flip   [Wheel] Zoom"),
        ["cam.start"] = ("Kamera starten", "Start camera"),
        ["cam.saving"] = ("Video wird gespeichert …", "Saving video …"),

        ["gal.empty"] = ("Noch keine Fotos oder Videos.\nNimm welche mit der Kamera auf!", "No photos or videos yet.\nTake some with the camera!"),
        ["gal.sendto"] = ("Senden an …", "Send to …"),
        ["gal.delete"] = ("Löschen", "Delete"),
        ["gal.deleteq"] = ("Wirklich löschen?", "Delete this?"),
        ["gal.sent"] = ("Gesendet", "Sent"),
        ["gal.from"] = ("Von {0}", "From {0}"),

        ["gal.more"] = ("Mehr laden", "Load more"),
        ["gal.post"] = ("Posten", "Post"),

        ["feed.empty"] = ("Noch keine Beiträge.\nTeile dein erstes Foto oder Video!", "No posts yet.\nShare your first photo or video!"),
        ["feed.new"] = ("Neuer Beitrag", "New post"),
        ["feed.caption"] = ("Schreib etwas dazu …", "Write a caption …"),
        ["feed.post"] = ("Posten", "Post"),
        ["feed.choose"] = ("Foto oder Video auswählen", "Choose a photo or video"),
        ["feed.change"] = ("Ändern", "Change"),
        ["feed.uploading"] = ("Wird hochgeladen …", "Uploading …"),
        ["feed.posted"] = ("Gepostet!", "Posted!"),
        ["feed.likes"] = ("{0} Gefällt mir", "{0} likes"),
        ["feed.like1"] = ("1 Gefällt mir", "1 like"),
        ["feed.comments"] = ("{0} Kommentare", "{0} comments"),
        ["feed.comment1"] = ("1 Kommentar", "1 comment"),
        ["feed.nocomments"] = ("Noch keine Kommentare", "No comments yet"),
        ["feed.commentph"] = ("Kommentieren … (@Name erwähnt)", "Comment … (@Name mentions)"),
        ["feed.liked"] = ("{0} gefällt dein Beitrag", "{0} liked your post"),
        ["feed.commented"] = ("{0} hat kommentiert", "{0} commented"),
        ["feed.mentioned"] = ("{0} hat dich erwähnt", "{0} mentioned you"),
        ["feed.newpost"] = ("{0} hat etwas gepostet", "{0} posted something"),
        ["feed.deleteq"] = ("Beitrag löschen?", "Delete this post?"),
        ["feed.hint"] = ("Beiträge bleiben, solange der Host online ist.", "Posts stay as long as the host is online."),
        ["feed.toolarge"] = ("Zu groß zum Posten", "Too large to post"),

        ["game.worm"] = ("Schrottwurm", "Scrap Worm"),
        ["game.worm.desc"] = ("Sammle Schrott und werde länger – aber beiß dich nicht selbst!", "Collect scrap and grow longer – but don't bite yourself!"),
        ["game.runner"] = ("Ausweichläufer", "Dodge Runner"),
        ["game.runner.desc"] = ("Renn durch die Anlage, spring über Minen und duck dich vor Drohnen!", "Run through the facility, jump over mines and duck under drones!"),
        ["game.play"] = ("Spielen", "Play"),
        ["game.over"] = ("GAME OVER", "GAME OVER"),
        ["game.score"] = ("Punkte: {0}", "Score: {0}"),
        ["game.best"] = ("Dein Rekord: {0}", "Your best: {0}"),
        ["game.newbest"] = ("Neuer Rekord!", "New record!"),
        ["game.crew"] = ("Crew-Bestenliste", "Crew leaderboard"),
        ["game.noscores"] = ("Noch keine Einträge", "No entries yet"),
        ["game.again"] = ("[Leertaste] oder Tippen: nochmal", "[Space] or tap: play again"),
        ["game.start"] = ("[Leertaste] oder Tippen: los!", "[Space] or tap: start!"),
        ["game.keys.worm"] = ("Steuerung: Pfeiltasten / WASD oder die Knöpfe", "Controls: arrow keys / WASD or the buttons"),
        ["game.keys.runner"] = ("[Leertaste/W] Springen   [S] Ducken", "[Space/W] Jump   [S] Duck"),
        ["game.jump"] = ("Springen", "Jump"),
        ["game.duck"] = ("Ducken", "Duck"),
        ["game.m"] = ("{0} m", "{0} m"),

        ["flash.on"] = ("An", "On"),
        ["flash.off"] = ("Aus", "Off"),
        ["flash.hint"] = ("Das Licht leuchtet von deinem Helm aus und bleibt an, wenn du das Handy wegsteckst.", "The light shines from your helmet and stays on when you put the phone away."),

        ["music.playing"] = ("Läuft", "Playing"),
        ["music.stopped"] = ("Gestoppt", "Stopped"),
        ["music.hint"] = ("Alle in der Nähe hören mit – auch Monster.", "Everyone nearby can hear it – monsters too."),
        ["music.none"] = ("Keine Musik gefunden", "No music found"),
        ["music.pick"] = ("Tippe auf ein Lied", "Tap a song"),
        ["music.repeat.on"] = ("Lied wird wiederholt", "Repeating this song"),
        ["music.repeat.off"] = ("Wiederholen aus", "Repeat off"),
        ["music.src.boombox"] = ("Boombox", "Boombox"),
        ["music.src.cruiser"] = ("Cruiser-Radio", "Cruiser radio"),
        ["music.src.mod"] = ("Mod", "Mod"),

        ["map.target"] = ("Ziel: {0}", "Target: {0}"),
        ["map.next"] = ("Nächstes Ziel", "Next target"),
        ["map.nosignal"] = ("Kein Signal", "No signal"),
        ["map.disabled"] = ("Die Radar-App wurde vom Host deaktiviert.", "The radar app was disabled by the host."),

        ["co.quota"] = ("Quote", "Quota"),
        ["co.days"] = ("Tage bis zur Abgabe", "Days until deadline"),
        ["co.lastday"] = ("Letzter Tag!", "Last day!"),
        ["co.credits"] = ("Kontostand", "Credits"),
        ["co.moon"] = ("Mond", "Moon"),
        ["co.weather"] = ("Wetter", "Weather"),
        ["co.shipscrap"] = ("Schrottwert im Schiff", "Scrap value in ship"),
        ["co.quotas"] = ("Erfüllte Quoten", "Quotas met"),

        ["w.none"] = ("Klar", "Clear"),
        ["w.dust"] = ("Staubwolken", "Dust clouds"),
        ["w.rain"] = ("Regen", "Rainy"),
        ["w.storm"] = ("Gewitter", "Stormy"),
        ["w.fog"] = ("Nebel", "Foggy"),
        ["w.flood"] = ("Überflutet", "Flooded"),
        ["w.eclipse"] = ("Finsternis", "Eclipsed"),

        ["set.ringtone"] = ("Klingelton", "Ringtone"),
        ["set.silent"] = ("Lautlos (nur Vibration)", "Silent (vibrate only)"),
        ["set.volume"] = ("Klingellautstärke", "Ring volume"),
        ["set.wallpaper"] = ("Hintergrund", "Wallpaper"),
        ["set.number"] = ("Meine Nummer", "My number"),
        ["set.battery"] = ("Akku", "Battery"),
        ["set.charging"] = ("{0} · lädt", "{0} · charging"),
        ["set.language"] = ("Sprache", "Language"),
        ["set.key"] = ("Handy-Taste", "Phone key"),
        ["set.mousekey"] = ("Maus-Taste", "Mouse key"),
        ["ui.mousehint"] = ("[{0}] Handy bedienen", "[{0}] Use the phone"),
        ["set.version"] = ("Version", "Version"),

        ["set.avatar"] = ("Profilbild", "Profile picture"),
        ["set.avatar.steam"] = ("Steam", "Steam"),
        ["set.avatar.photo"] = ("Foto", "Photo"),
        ["set.avatar.none"] = ("Keins", "None"),
        ["set.avatar.pick"] = ("Profilbild wählen", "Choose a profile picture"),
        ["set.avatar.set"] = ("Profilbild gesetzt", "Profile picture set"),
        ["set.avatar.hint"] = ("Sehen alle bei Anrufen, Kontakten, Nachrichten und im Crewfeed.", "Everyone sees it in calls, contacts, messages and the Crewfeed."),

        // The ringtone names.
        ["rt.0"] = ("Klassik", "Classic"),
        ["rt.1"] = ("Marimba", "Marimba"),
        ["rt.2"] = ("Digital", "Digital"),
        ["rt.3"] = ("Synth", "Synth"),
    };

    /// <summary>
    /// Looks up the pair for key and returns its German or English half according to the flag at
    /// the moment of the call. The dictionary uses the default string comparer, so keys are
    /// case-sensitive: "call.busy" matches, "Call.Busy" does not. An absent key comes back
    /// unchanged, so Get("app.phone") gives "Telefon" or "Phone", while a misspelt "app.phnoe"
    /// shows up on screen as the raw key instead of failing. A null key makes TryGetValue throw
    /// ArgumentNullException.
    /// </summary>
    internal static string Get(string key) => T.TryGetValue(key, out var e) ? (German ? e.de : e.en) : key;
    /// <summary>
    /// Fills the chosen template with string.Format, which formats numbers by the current culture,
    /// not by the chosen language. Example in English: Get("call.keys", "E", "Q") gives "[E] Answer
    /// [Q] Decline", and Get("feed.likes", 3) gives "3 likes". The singular forms are separate keys
    /// such as feed.like1, and the caller has to pick between them. Passing fewer arguments than a
    /// template's highest slot, such as call.keys with one argument, throws FormatException; extra
    /// arguments are ignored. A missing key is used as its own format string. A call with only a
    /// key binds to the overload above, so no formatting happens there.
    /// </summary>
    internal static string Get(string key, params object[] args) => string.Format(Get(key), args);

    // The terminal command is built from the item's name, so it follows
    // the language too: "buy handy" or "buy phone".
    internal static string BuyCommand => "buy " + Get("item.name").ToLowerInvariant().Replace(" ", "-");

    // The terminal's info text - usage, controls, warnings.
    internal static string TerminalInfo => German
        ? "HANDYS FUER DIE CREW\n\n" +
          "Einmal kaufen - jedes Crewmitglied bekommt ein eigenes Handy mit eigener Nummer, bis die Crew gefeuert wird. " +
          "Oeffnen mit der Handy-Taste (Standard: P).\n\n" +
          "Anrufe mit Sprache und Video ueber jede Entfernung, Nachrichten mit Fotos und Videos, Crewfeed, " +
          "Kamera mit Selfie und Video, Taschenlampe, Musik, Radar, Spiele.\n\n" +
          "Der Akku laedt im Schiff.\n\n" +
          "WARNUNG: Ein klingelndes Handy hoert man. Auch die Monster.\n\n"
        : "PHONES FOR THE CREW\n\n" +
          "Buy once - every crew member gets their own phone with their own number until the crew gets fired. " +
          "Open it with the phone key (default: P).\n\n" +
          "Voice and video calls over any distance, messages with photos and videos, Crewfeed, " +
          "camera with selfies and video, flashlight, music, radar, games.\n\n" +
          "The battery charges inside the ship.\n\n" +
          "WARNING: A ringing phone can be heard. By everything.\n\n";
}
