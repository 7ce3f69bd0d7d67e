/*
 * Shared helpers: update exceptions, hex decoding and SHA-256 format checks, Ed25519 verification
 * delegated to BouncyCastle, dotted version comparison and streamed file hashing. Sha256Util.File
 * emits lowercase hex, the only form Hex.IsSha256 accepts, so its hashes compare directly to
 * values that pass that check.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace Reborn.Core
{
    public enum JsonKind { Null, Bool, Number, String, Array, Object }

    /// <summary>Stahování selhalo ze všech adres.</summary>
    public sealed class DownloadException : Exception
    {
        public DownloadException(string msg) : base(msg) { }
    }

    /// <summary>Soubor hry drží jiný proces (běží hra).</summary>
    public sealed class FileLockedException : Exception
    {
        public FileLockedException(string path, Exception inner)
            : base("Soubor " + Log.Scrub(path) + " je používán – zavři hru a zkus to znovu.", inner) { }
    }

    public static class Hex
    {
        /// <summary>
        /// Uppercase hex is rejected.
        /// </summary>
        private static readonly Regex Sha256Re = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        public static byte[] Decode(string hex)
        {
            // A null or odd-length string fails here. A non-hex pair fails in Convert.ToByte,
            // which accepts both letter cases.
            if (hex == null || hex.Length % 2 != 0)
            {
                throw new FormatException("Neplatný hex řetězec");
            }
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return b;
        }

        /// <summary>64 malých hex číslic (tak píše Sha256Util).</summary>
        public static bool IsSha256(string s)
        {
            return s != null && Sha256Re.IsMatch(s);
        }
    }

    /// <summary>Ověření podpisu Ed25519 – matematiku dělá BouncyCastle.</summary>
    public static class Ed25519
    {
        public const int PublicKeyBytes = 32;
        public const int SignatureBytes = 64;

        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            // BouncyCastle takes the signature first and verifies the whole message.
            return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
        }
    }

    /// <summary>Verze z čísel oddělených tečkou (3.1.0), porovnávané po částech jako čísla.</summary>
    public static class VersionUtil
    {
        /// <summary>
        /// At most nine digits per part keep int.Parse below int.MaxValue, since 999,999,999 fits.
        /// </summary>
        private static readonly Regex VersionRe = new Regex(@"^[0-9]{1,9}(\.[0-9]{1,9})*$", RegexOptions.CultureInvariant);

        public static bool IsValid(string v)
        {
            return v != null && VersionRe.IsMatch(v);
        }

        public static int Compare(string a, string b)
        {
            string[] pa = a.Split('.'), pb = b.Split('.');
            // Missing parts count as 0, so "3.1" and "3.1.0" compare equal. "3.10" against "3.9"
            // gives 1, because the parts compare as numbers, not text.
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = i < pa.Length ? int.Parse(pa[i]) : 0;
                int y = i < pb.Length ? int.Parse(pb[i]) : 0;
                if (x != y)
                {
                    return x < y ? -1 : 1;
                }
            }
            return 0;
        }
    }

    public static class Sha256Util
    {
        /// <summary>SHA-256 souboru malými hex číslicemi; progress dostává počet právě přečtených bajtů.</summary>
        public static string File(string path, Action<long> progress, CancellationToken ct)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The file is read in 1 MiB chunks.
                byte[] buf = new byte[1 << 20];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Cancellation is checked after each read, before the chunk is hashed.
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (progress != null)
                    {
                        progress(n);
                    }
                }
                sha.TransformFinalBlock(buf, 0, 0);
                // Removing the dashes and lowercasing gives 64 lowercase hex characters.
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
