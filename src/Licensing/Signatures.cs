/*
 * Checks that a payload string carries a valid RSA signature for the embedded public key, and
 * produces hex SHA-256 digests of streams. Verify encodes the payload as UTF-8, hashes it, and
 * checks the signature bytes decoded by B64Url against that hash; any failure gives false.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RevitElementHub.Licensing
{
    /// <summary>
    /// Verifies RSA SHA-256 (PKCS#1) signatures against the pinned public key, and hashes streams.
    /// </summary>
    internal static class Signatures
    {
        public static bool Verify(string payload, string sigB64Url)
        {
            // An empty payload or signature returns false before any key work.
            if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sigB64Url)) return false;
            try
            {
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
                byte[] sigBytes = B64Url(sigB64Url);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String("vaim/XJxG9aaGwuqfRgvzIZQ6ODaO3H45n8xiWrADk/oJck0eI11TN+nAXeLtEB7nxLKojF/XOjW0kllYHQ56LC2PeVZhzYXidgHdK3QSqPbwQf3N9tOhwG5S1reAL1zBXcUMo44wPFb4mZdgm9OOHSY0TEmBuUT5sgvM7k0oyXXISIBKf9mCD+7Er4SCK9fdBsoEvcWsAz5L74/ZL7Zav9J9wnq0ODT0r3NA4GCPO18U2ua2TdOw6TxkJkMl2bfV6OhzpCcbp1KOM4PyQF2QBV3r3uxo4Kafdzhr3SlPE3iPqRXsGKfOXbRDe8Gqy8Q1dZHlEU3NouGH7DVpeUFBQ=="),
                        Exponent = Convert.FromBase64String("AQAB"),
                    });
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        byte[] hash = sha256.ComputeHash(payloadBytes);
                        // A malformed signature, key or base64 text throws, and the catch turns
                        // that into false.
                        return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), sigBytes);
                    }
                }
            }
            catch { return false; }
        }

        public static string Sha256Hex(Stream s)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(s);
                var sb = new StringBuilder(64);
                // Two lowercase hex digits per byte, so a 32-byte digest becomes 64 characters.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static byte[] B64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding base64url drops, so a 22-character signature gains "==" to
            // reach 24; a remainder of 1 is left and FromBase64String throws.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }
    }
}
