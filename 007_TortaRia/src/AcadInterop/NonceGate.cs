/*
 * Issues a random 32-byte nonce as a hex string and accepts at most one reply. The first Verify
 * call consumes the gate. It passes only if it comes within five seconds of construction and
 * equals the nonce wrapped in fixed table strings.
 */
using App.Strings;
using System;
using System.Diagnostics;
using System.Security.Cryptography;

namespace AcadInterop
{
    internal sealed class NonceGate
    {
        private readonly Func<double> clock;
        private int used;
        private readonly string nonce;

        internal NonceGate() : this(null) { }

        internal NonceGate(Func<double> elapsedSeconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A null argument falls back to the stopwatch, so elapsed time counts from
            // construction.
            clock = elapsedSeconds ?? (() => watch.Elapsed.TotalSeconds);
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            nonce = BitConverter.ToString(bytes).Replace(StringTable.GetString6(), string.Empty);
        }

        internal string Nonce
        {
            get { return nonce; }
        }

        internal bool Verify(string reply)
        {
            // The first call atomically sets used to 1, and every later call returns false, even
            // when the first attempt failed.
            if (System.Threading.Interlocked.Exchange(ref used, 1) != 0) return false;
            double elapsed = clock();
            // NaN, negative or over-five-second readings fail; for example, 5.0 passes and 5.01
            // does not.
            if (double.IsNaN(elapsed) || elapsed < 0 || elapsed > 5) return false;
            string prefix = StringTable.GetString7() + Nonce + StringTable.GetString8();
            return reply != null && reply == prefix + StringTable.GetString9();
        }
    }
}
