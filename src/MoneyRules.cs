/*
 * Splits cents across players without exceeding each one's limit, and parses typed money amounts
 * into cents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SeparateWallets {
    static class MoneyRules {
        /// <summary>
        /// A player's limit is the room left below int.MaxValue in their balance, with negative
        /// balances counted as 0, so no share can overflow a balance.
        /// </summary>
        internal static int Divide(int cents, IReadOnlyList<int> balances, int start, int[] shares, out int lastExtra) {
            var limits = new int[balances.Count];
            for (int i = 0; i < limits.Length; i++) limits[i] = int.MaxValue - Math.Max(0, balances[i]);
            return DivideByCapacity(cents, limits, start, shares, out lastExtra);
        }

        /// <summary>
        /// Splits evenly from start onward; players whose limit is at or below the split take their
        /// limit and drop out, and the rest split again. When none drop out, leftover cents go one
        /// each to the first players in order, and lastExtra names the last. Returns cents nobody
        /// could take. Example: 10 cents, limits 2, 100, 100 give 2, 4, 4.
        /// </summary>
        internal static int DivideByCapacity(int cents, IReadOnlyList<int> limits, int start, int[] shares,
            out int lastExtra) {
            lastExtra = -1;
            var open = new List<int>(limits.Count);
            for (int i = 0; i < limits.Count; i++) {
                int player = (start + i) % limits.Count;
                if (limits[player] > 0) open.Add(player);
            }
            int left = cents;
            while (left > 0 && open.Count > 0) {
                int split = left / open.Count;
                bool settledSmaller = false;
                // Walks backwards so RemoveAt does not skip entries.
                for (int i = open.Count - 1; i >= 0; i--) {
                    int player = open[i];
                    int limit = limits[player];
                    if (limit <= split) {
                        shares[player] = limit;
                        left -= shares[player];
                        open.RemoveAt(i);
                        settledSmaller = true;
                    }
                }
                if (!settledSmaller) {
                    int extra = left % open.Count;
                    for (int i = 0; i < open.Count; i++) {
                        int player = open[i];
                        shares[player] = split + (i < extra ? 1 : 0);
                        if (i < extra) lastExtra = player;
                    }
                    left = 0;
                }
            }
            return left;
        }

        /// <summary>
        /// Accepts digits with one optional point or comma and at most two decimals, up to 16
        /// characters; the upper bound keeps cents within int. Example: 12,5 gives 1250, while
        /// 0.001 and 0.00 are rejected.
        /// </summary>
        internal static bool TryReadAmount(string text, out int cents) {
            cents = 0;
            string trimmed = (text ?? "").Trim().Replace(',', '.');
            if (trimmed.Length == 0 || trimmed.Length > 16) return false;
            int dot = trimmed.IndexOf('.');
            if (dot >= 0 && (trimmed.Length - dot - 1 > 2 || trimmed.LastIndexOf('.') != dot)) return false;
            foreach (char c in trimmed) {
                if (c != '.' && (c < '0' || c > '9')) return false;
            }
            if (!decimal.TryParse(trimmed, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out decimal euros) ||
                euros <= 0 || euros > new decimal(int.MaxValue, 0, 0, false, 2)) return false;
            cents = (int)(euros * 100);
            return cents > 0;
        }
    }
}
