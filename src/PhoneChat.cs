/*
 * Keeps the local player's chat history in memory, keyed by conversation, and handles sending,
 * receiving and mention detection. Send stores the message locally first and then ships it to the
 * server, while OnReceived files incoming broadcasts under the group or the sender and ignores the
 * echo of the player's own group messages. Both paths go through Add, which caps each history and
 * moves the conversation to the front of Order. OnReceived also raises Unread and shows
 * notifications when that chat is not on screen. Reset clears all three collections together.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;

namespace CompanyPhone;

// Group chat + direct messages + crew announcements. History lives purely on the phones: nothing
// is stored anywhere, it's gone when the phone restarts or the session ends.
//
// A message can carry a photo or a video instead of text. The caption is optional.
internal static class PhoneChat
{
    internal const int Crew = -1;
    internal const int MaxLength = 300;

    // Key: Crew (-1) for the group, or the other player's number for a DM.
    internal static readonly Dictionary<int, List<ChatMessage>> Conversations = new();
    /// <summary>
    /// Unread count per conversation key; an entry is created on the first unread message, so a
    /// missing key reads as zero.
    /// </summary>
    internal static readonly Dictionary<int, int> Unread = new();
    /// <summary>
    /// Conversation keys ordered by latest activity first, kept in step by Add.
    /// </summary>
    internal static readonly List<int> Order = new();

    /// <summary>
    /// Source of message ids.
    /// </summary>
    private static readonly Random rng = new();

    internal static void Reset()
    {
        Conversations.Clear();
        Unread.Clear();
        Order.Clear();
    }

    /// <summary>
    /// Sums every conversation's count, e.g. 2 unread in the group and 3 in one DM give 5.
    /// </summary>
    internal static int TotalUnread
    {
        get
        {
            var total = 0;
            foreach (var count in Unread.Values) total += count;
            return total;
        }
    }

    /// <summary>
    /// Creates and stores an empty list on first access, so callers always get a list they can
    /// append to.
    /// </summary>
    internal static List<ChatMessage> Get(int key)
    {
        if (!Conversations.TryGetValue(key, out var list))
        {
            list = [];
            Conversations[key] = list;
        }
        return list;
    }

    internal static int UnreadOf(int key) => Unread.GetValueOrDefault(key, 0);

    internal static void MarkRead(int key)
    {
        // A key with no entry stays absent rather than being added with zero.
        if (Unread.ContainsKey(key)) Unread[key] = 0;
    }

    internal static string Title(int key) =>
        key == Crew ? Loc.Get("msg.crew") : PhoneCalls.PlayerName(key);

    private static void Add(int key, ChatMessage m)
    {
        var list = Get(key);
        list.Add(m);
        // History is capped at 200 messages per conversation: when the 201st arrives, the oldest
        // is dropped.
        if (list.Count > 200) list.RemoveAt(0);

        // Removing and reinserting at index 0 keeps Order newest first without duplicates.
        Order.Remove(key);
        Order.Insert(0, key);
    }

    // --- sending --------------------------------------------------------

    internal static void Send(int to, string text, int mediaId = 0, MediaKind kind = MediaKind.None)
    {
        var me = MyPhone.Local;
        if (me == null || !MyPhone.Usable) return;

        // Null becomes empty and whitespace is trimmed before the 300-character cut, so a media
        // message may have empty text, but empty text with no media is rejected.
        text = (text ?? "").Trim();
        if (text.Length > MaxLength) text = text.Substring(0, MaxLength);
        if (text.Length == 0 && mediaId == 0) return;

        // The id is drawn from 1 upward, so a sent message never gets id 0.
        var msgId = rng.Next(1, int.MaxValue);
        // The message is stored locally at once; the server's echo of it is discarded in
        // OnReceived.
        Add(to, new ChatMessage
        {
            Id = msgId,
            From = MyPhone.Me,
            To = to,
            FromName = me.playerUsername,
            Text = text,
            MediaId = mediaId,
            Kind = mediaId != 0 ? kind : MediaKind.None,
            Time = PhoneSession.ClockText(),
            Mine = true
        });

        PhoneNet.ToServer(Op.Chat, w =>
        {
            w.Write(msgId);
            w.Write(to);
            w.Write(text);
            w.Write(mediaId);
            // Kind goes out as 0 whenever there is no media, matching the local copy.
            w.Write(mediaId != 0 ? (byte)kind : (byte)0);
        });

        PhoneSession.Play2D(PhoneSynth.Sent, 0.5f);
        PhoneUI.Instance?.MarkDirty();
    }

    // --- receiving ------------------------------------------------------

    internal static void OnReceived(int msgId, int from, int to, string text, int mediaId, MediaKind kind)
    {
        var local = MyPhone.Local;
        if (local == null) return;

        var me = MyPhone.Me;
        if (from == me) return; // our own message echoed back (group chat)

        int key;
        // Group messages file under Crew and direct ones under the sender; broadcasts addressed to
        // another player are dropped.
        if (to == Crew) key = Crew;
        else if (to == me) key = from;
        else return;

        var name = PhoneCalls.PlayerName(from);
        var mentions = key == Crew && MentionsMe(text);

        Add(key, new ChatMessage
        {
            Id = msgId,
            From = from,
            To = to,
            FromName = name,
            Text = text,
            MediaId = mediaId,
            Kind = mediaId != 0 ? kind : MediaKind.None,
            Time = PhoneSession.ClockText(),
            Mine = false,
            MentionsMe = mentions
        });

        var ui = PhoneUI.Instance;
        var viewing = ui != null && ui.IsViewingChat(key);
        // While the chat is on screen, its unread count stays unchanged.
        if (!viewing) Unread[key] = UnreadOf(key) + 1;

        // History and unread counts update even when the phone is not usable; only the sound and
        // popups depend on it.
        if (MyPhone.Usable)
        {
            PhoneSession.PlayNotification(mentions);

            if (!viewing && ui != null)
            {
                // A photo or a video without a caption is previewed by its kind.
                var preview = mediaId != 0 && string.IsNullOrEmpty(text)
                    ? (kind == MediaKind.Video ? Loc.Get("msg.video") : Loc.Get("msg.photo"))
                    : text;

                if (mentions)
                    ui.Notify(PhoneUI.NotifyKind.Mention, Loc.Get("msg.mention", name), preview, PhoneUI.Target.Chat(key), from: from);
                else
                    ui.Notify(PhoneUI.NotifyKind.Message, key == Crew ? Loc.Get("msg.crew") + " · " + name : name, preview, PhoneUI.Target.Chat(key), from: from);
            }
        }

        ui?.MarkDirty();
    }

    // --- mentions -------------------------------------------------------

    internal static bool MentionsMe(string text)
    {
        var me = MyPhone.Local;
        if (me == null || string.IsNullOrEmpty(text)) return false;
        return Mentions(text, me.playerUsername);
    }

    internal static bool Mentions(string text, string name)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(name)) return false;

        if (text.IndexOf("@" + name, StringComparison.OrdinalIgnoreCase) >= 0) return true;

        // A bare first name also counts ("@Null" for "Null Voidheart").
        var first = name.IndexOf(' ');
        // first > 1 needs at least two characters before the first space, e.g. "Al Smith" also
        // checks "@Al", but "A Smith" checks only the full name.
        if (first > 1 && text.IndexOf("@" + name.Substring(0, first), StringComparison.OrdinalIgnoreCase) >= 0) return true;

        // Group-wide tags count as a mention for every reader.
        return text.IndexOf("@crew", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("@all", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("@alle", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Lists every other player slot that is controlled or dead and has a username; the local
    /// player is left out.
    /// </summary>
    internal static List<string> MentionNames()
    {
        var list = new List<string>();
        var round = StartOfRound.Instance;
        if (round == null) return list;

        foreach (var p in round.allPlayerScripts)
            if (p != null && p != MyPhone.Local && (p.isPlayerControlled || p.isPlayerDead))
                if (!string.IsNullOrEmpty(p.playerUsername)) list.Add(p.playerUsername);

        return list;
    }
}
