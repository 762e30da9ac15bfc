/*
 * Builds a probe command that carries the local time, XOR-folded with a random two-byte nonce, and
 * checks a device reply against that command. BuildProbe formats the current time, fits it to
 * PayloadWidth characters and folds it. It then stores nonce, width and folded bytes after the
 * header from HidFdCommandProtocol.NewCommand. TryAccept requires a matching acknowledgement, then
 * checks each reply payload byte, and finally unfolds the request payload and requires it to parse
 * with the same format.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CalmeFen.HidDevice
{
    /// <summary>
    /// Builds a nonce-folded timestamp probe command and verifies the device's reply.
    /// </summary>
    internal static class XsFdIntegrityGate
    {
        /// <summary>
        /// XORs two equal-length arrays byte by byte; TryAccept rejects every reply when the result
        /// is empty.
        /// </summary>
        private static byte[] UnlockSeed()
        {
            var buf = new byte[s_mixSeedEnc.Length];
            for (var i = 0; i < buf.Length; i++)
                buf[i] = (byte)(s_mixSeedEnc[i] ^ s_mixSeedMask[i]);
            return buf;
        }

        /// <summary>
        /// Each byte is XORed with StampFmtMask and read as ASCII; the same string formats the
        /// stamp in BuildProbe and parses it in TryAccept.
        /// </summary>
        private static string UnlockStampFormat()
        {
            var buf = new byte[s_stampFmtEnc.Length];
            for (var i = 0; i < buf.Length; i++)
                buf[i] = (byte)(s_stampFmtEnc[i] ^ StampFmtMask);
            return Encoding.ASCII.GetString(buf);
        }

        internal const int PayloadWidth = 20;
        private const byte StampFmtMask = 0xDF;

        private static readonly byte[] s_mixSeedEnc =
            { 0x00, 0x00, 0x00 }; // placeholder
        private static readonly byte[] s_mixSeedMask =
            { 0x00, 0x00, 0x00 }; // placeholder
        private static readonly byte[] s_stampFmtEnc =
        {
            0xA6, 0xA6, 0xA6, 0xA6,
            0xF0, 0x92, 0x92, 0xF0,
            0xBB, 0xBB,
            0xFF, 0x97, 0x97,
            0xE5, 0xB2, 0xB2,
            0xE5, 0xAC, 0xAC,
        };

        /// <summary>
        /// The mask for position i depends on both nonce bytes and i; because folding is a plain
        /// XOR, folding twice with the same nonce restores the input, which TryAccept relies on.
        /// </summary>
        private static byte LaneMask(int i, byte n0, byte n1)
        {
            var a = (byte)n0;
            var e = unchecked(n1 + i * 31);
            var f = unchecked(i * 17 + 90);
            return (byte)(a ^ e ^ f);
        }

        private static void FoldPayload(ReadOnlySpan<byte> src, Span<byte> dst, byte n0, byte n1)
        {
            var n = Math.Min(src.Length, dst.Length);
            for (var i = 0; i < n; i++)
                dst[i] = (byte)(src[i] ^ LaneMask(i, n0, n1));
        }

        private static byte Blend(byte wire, byte kA, byte kB)
        {
            return (byte)(wire ^ kA ^ kB);
        }

        internal static byte[] BuildProbe(string material)
        {
            if (Encoding.UTF8.GetBytes(material).Length == 0)
                throw new ArgumentException("Empty material.", nameof(material));

            var stamp = DateTime.Now.ToString(UnlockStampFormat(), CultureInfo.InvariantCulture);
            // The stamp is padded or cut to exactly PayloadWidth characters, and TryAccept trims
            // the padding before parsing.
            if (stamp.Length < PayloadWidth)
                stamp = stamp.PadRight(PayloadWidth, ' ');
            if (stamp.Length > PayloadWidth)
                stamp = stamp.Substring(0, PayloadWidth);

            var raw = Encoding.UTF8.GetBytes(stamp);
            Span<byte> nonce = stackalloc byte[2];
            RandomNumberGenerator.Fill(nonce);
            var n0 = nonce[0];
            var n1 = nonce[1];

            var folded = new byte[PayloadWidth];
            FoldPayload(raw, folded, n0, n1);
            // Layout after the header: byte 3 holds n0, byte 4 holds n1, byte 5 holds the width,
            // and bytes 6..25 hold the folded stamp.
            var cmd = HidFdCommandProtocol.NewCommand(163, 0x0A);
            cmd[3] = n0;
            cmd[4] = n1;
            cmd[5] = PayloadWidth;
            Array.Copy(folded, 0, cmd, 6, PayloadWidth);
            return cmd;
        }

        internal static bool TryAccept(string material, ReadOnlySpan<byte> cmd, ReadOnlySpan<byte> resp)
        {
            // Both buffers need at least 26 bytes (6 + 20) for the payload indexing below.
            if (string.IsNullOrEmpty(material) || cmd.Length < 6 + PayloadWidth || resp.Length < 6 + PayloadWidth)
                return false;
            if (!HidFdCommandProtocol.TryParseCommandAck(cmd, resp, out _))
                return false;

            var mk = Encoding.UTF8.GetBytes(material);
            var lm = mk.Length;
            if (lm == 0)
                return false;
            var seed = UnlockSeed();
            var ls = seed.Length;
            if (ls == 0)
                return false;

            var n0 = cmd[3];
            var n1 = cmd[4];
            var reqFolded = cmd.Slice(6, PayloadWidth);
            for (var i = 0; i < PayloadWidth; i++)
            {
                var encWire = resp[6 + i];
                var expected = reqFolded[i];
                var kA = mk[i % lm];
                var kB = seed[i % ls];
                // Material and seed bytes are cycled by i modulo their lengths; one mismatched
                // byte rejects the reply.
                if (Blend(encWire, kA, kB) != expected)
                    return false;
            }

            var unfold = new byte[PayloadWidth];
            FoldPayload(reqFolded, unfold, n0, n1);
            var s = Encoding.UTF8.GetString(unfold).TrimEnd();
            return DateTime.TryParseExact(
                s,
                UnlockStampFormat(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _);
        }
    }
}
