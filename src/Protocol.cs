/*
 * Defines the data about calls, chat messages, call log entries and the photo feed, plus phone
 * number text. Only CallInfo has a binary form here; Write and Read use the same field order, and
 * Read accepts messages that end before the two speaker flags. CallInfo's per-player helpers pick
 * the caller's or the target's field by comparing a player index with CallerPlayer. PhoneNumbers
 * formats a number as 555-NNNN and takes the last four digits back out of typed text.
 */
using System.IO;

namespace CompanyPhone
{
    // A call between two players
    internal sealed class CallInfo
    {
        internal int Id;
        /// <summary>
        /// -1 means no player; Involves rejects negative indexes, so -1 never matches.
        /// </summary>
        internal int CallerPlayer = -1;
        internal int TargetPlayer = -1;
        internal int CallerNumber;
        internal int TargetNumber;
        internal CallState State;
        internal EndReason Reason;
        internal bool CallerMuted;
        internal bool TargetMuted;
        internal bool CallerVideo;
        internal bool TargetVideo;
        internal bool CallerSpeaker;
        internal bool TargetSpeaker;
        /// <summary>
        /// StartedAt and ActiveSince are not part of Write, so a CallInfo made by Read has both at
        /// 0.
        /// </summary>
        internal float StartedAt;
        internal float ActiveSince;

        internal bool Involves(int player) => player >= 0 && (CallerPlayer == player || TargetPlayer == player);
        /// <summary>
        /// Any index other than the caller, even a player not in the call, gets CallerPlayer back,
        /// so check Involves first.
        /// </summary>
        internal int Other(int player) => player == CallerPlayer ? TargetPlayer : CallerPlayer;
        /// <summary>
        /// Like Other, any index that is not the caller reads the target's flag; the same holds for
        /// HasVideo and HasSpeaker.
        /// </summary>
        internal bool IsMuted(int player) => player == CallerPlayer ? CallerMuted : TargetMuted;
        internal bool HasVideo(int player) => player == CallerPlayer ? CallerVideo : TargetVideo;
        internal bool HasSpeaker(int player) => player == CallerPlayer ? CallerSpeaker : TargetSpeaker;

        /// <summary>
        /// Layout: five ints (20 bytes), state and reason bytes, then six bools, 28 bytes in all.
        /// </summary>
        internal void Write(BinaryWriter w)
        {
            w.Write(Id); w.Write(CallerPlayer); w.Write(TargetPlayer);
            w.Write(CallerNumber); w.Write(TargetNumber);
            w.Write((byte)State); w.Write((byte)Reason);
            w.Write(CallerMuted); w.Write(TargetMuted);
            w.Write(CallerVideo); w.Write(TargetVideo);
            w.Write(CallerSpeaker); w.Write(TargetSpeaker);
        }

        internal static CallInfo Read(BinaryReader r)
        {
            // The first 26 bytes are required. The check for the last two uses the stream's Length
            // and Position, so the reader needs a stream that supports both; if fewer than 2 bytes
            // remain, both speaker flags stay false.
            var c = new CallInfo
            {
                Id = r.ReadInt32(), CallerPlayer = r.ReadInt32(), TargetPlayer = r.ReadInt32(),
                CallerNumber = r.ReadInt32(), TargetNumber = r.ReadInt32(),
                State = (CallState)r.ReadByte(), Reason = (EndReason)r.ReadByte(),
                CallerMuted = r.ReadBoolean(), TargetMuted = r.ReadBoolean(),
                CallerVideo = r.ReadBoolean(), TargetVideo = r.ReadBoolean(),
            };
            // Speaker flags are only read when the message contains them
            if (r.BaseStream.Length - r.BaseStream.Position >= 2)
            {
                c.CallerSpeaker = r.ReadBoolean();
                c.TargetSpeaker = r.ReadBoolean();
            }
            return c;
        }
    }

    internal sealed class ChatMessage
    {
        internal int Id;
        internal int From;
        internal int To;
        internal string FromName;
        internal string Text;
        internal int MediaId;
        internal MediaKind Kind;
        internal string Time;
        internal bool Mine;
        internal bool MentionsMe;
    }

    internal sealed class CallLogEntry
    {
        internal CallLogKind Kind;
        internal int Number;
        internal string Name;
        internal string Time;
        internal int Seconds;
    }

    internal sealed class FeedComment
    {
        internal int Id;
        internal int Author;
        internal string Text;
        internal string Time;
    }

    internal sealed class FeedPost
    {
        internal int Id;
        internal int Author;
        internal string AuthorName;
        internal string Caption;
        internal MediaKind Kind;
        internal string Time;
        internal UnityEngine.Texture2D Thumb;
        internal byte[] Media;
        internal bool MediaRequested;
        internal readonly System.Collections.Generic.List<int> Likes = new System.Collections.Generic.List<int>();
        internal readonly System.Collections.Generic.List<FeedComment> Comments = new System.Collections.Generic.List<FeedComment>();
        internal bool Mine;
    }

    internal static class PhoneNumbers
    {
        /// <summary>
        /// 42 gives "555-0042"; 0 or less gives "---"; numbers above 9999 keep all their digits, so
        /// 12345 gives "555-12345".
        /// </summary>
        internal static string Format(int n) => n <= 0 ? "---" : "555-" + n.ToString("D4");

        /// <summary>
        /// Keeps only the digits and takes the last four, so "555-0042" becomes "5550042", then
        /// "0042", then 42. Fewer than four digits gives 0, the same value Format shows as "---".
        /// </summary>
        internal static int Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            string digits = "";
            foreach (char c in s)
                if (c >= '0' && c <= '9') digits += c;
            if (digits.Length < 4) return 0;
            // The four-character substring is all digits, so parsing succeeds and the result is
            // between 0 and 9999.
            int.TryParse(digits.Substring(digits.Length - 4), out int n);
            return n;
        }
    }
}
