/*
 * Issues a one-time pairing challenge. Construction draws 32 random bytes as an uppercase hex
 * nonce and starts a clock. Complete accepts only the exact response string built around that
 * nonce, within the time window.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;

namespace TortaRia.StoneOutline
{
    public sealed class GarririaChallenge
    {
        private readonly Func<double> elapsed;
        private int consumed;
        public string Nonce { get; }

        // Pairing freshness is deliberately narrow, so this allows five seconds
        // of request latency without making a replayed response useful later.
        public GarririaChallenge(Func<double> elapsedSeconds = null)
        {
            Stopwatch timer = Stopwatch.StartNew();
            elapsed = elapsedSeconds ?? (() => timer.Elapsed.TotalSeconds);
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(bytes);
            Nonce = BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        public bool Complete(string response)
        {
            // The flag flips before the age or the text is checked, so a late or wrong answer
            // still uses up the challenge, and concurrent callers get at most one true.
            if (Interlocked.Exchange(ref consumed, 1) != 0) return false;
            double age = elapsed();
            return !double.IsNaN(age) && age >= 0.0 && age <= 5.0 &&
                response == "HSTXBJ|1|" + Nonce + "|loaded";
        }
    }
}
