/*
 * Keeps this player's best score per game and the host's score boards. Submit sends a score up
 * only when it beats the local best; OnScores replaces a board and raises the local best if the
 * host lists a higher score for this player. Reset clears both.
 */
using System.Collections.Generic;

namespace CompanyPhone
{
    // Shared score boards for the games on the phone. Our best rides up to the server
    // only when it is a new record; the boards come back from the host.
    internal static class GameScores
    {
        internal const int Worm = 0;
        internal const int Runner = 1;

        internal static readonly Dictionary<int, List<(int who, int score)>> Tables =
            new Dictionary<int, List<(int who, int score)>>();
        private static readonly Dictionary<int, int> best = new Dictionary<int, int>();

        internal static void Reset()
        {
            Tables.Clear();
            best.Clear();
        }

        internal static int Best(int game)
        {
            return best.TryGetValue(game, out int v) ? v : 0;
        }

        // Returns true when the score is a new personal record.
        internal static bool Submit(int game, int score)
        {
            // Scores of zero or less are ignored; with no best stored, Best returns 0, so any
            // first positive score is a record and is sent.
            if (score <= 0) return false;
            bool record = score > Best(game);
            if (!record)
            {
                return false;
            }
            best[game] = score;
            PhoneNet.ToServer(Op.Score, w => { w.Write(game); w.Write(score); });
            return true;
        }

        internal static void OnScores(int game, List<(int who, int score)> list)
        {
            Tables[game] = list;
            // In case the server knows us better than our own guess.
            int me = MyPhone.Me;
            foreach ((int who, int score) in list)
            {
                // For example, with a local best of 12 and the host listing 20 for you, best
                // becomes 20, so a later 15 is not sent.
                if (who == me && score > Best(game)) best[game] = score;
            }
            PhoneUI.Instance?.MarkDirty();
        }
    }
}
