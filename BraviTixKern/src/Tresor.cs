using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BraviTix.Kern
{
    /// <summary>
    /// Passwörter in der Datei. Unter Windows schließt die Datenschutz-Schnittstelle sie an dieses Windows-Konto,
    /// unter macOS und Linux geht AES-256 mit einem Schlüssel im Datenordner.
    /// Der Sinn: Passwörter haben nichts in Klartext auf der Festplatte verloren.
    /// </summary>
    public static class Tresor
    {
        /// <summary>
        /// Only values with this prefix are decrypted. Anything else reads as "".
        /// </summary>
        private const string Vorsatz = "lanvedor1:";
        private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("BRAVITIX");

        public static string Verschluesseln(string klar)
        {
            if (string.IsNullOrEmpty(klar)) return "";
            var nutz = Encoding.UTF8.GetBytes(klar);
            // The value is bound to the current Windows user, and the fixed extra entropy must
            // match on decryption.
            if (OperatingSystem.IsWindows()) return Vorsatz + Convert.ToBase64String(ProtectedData.Protect(nutz, Zusatz, DataProtectionScope.CurrentUser));
            using var aes = Aes.Create();
            aes.Key = MacSchluessel();
            aes.GenerateIV();
            var sch = aes.EncryptCbc(nutz, aes.IV, PaddingMode.PKCS7);
            // "m" marks the AES form. The Base64 holds the 16-byte IV followed by the ciphertext,
            // and each call uses a fresh IV.
            return Vorsatz + "m" + Convert.ToBase64String(aes.IV.Concat(sch).ToArray());
        }

        public static string Entschluesseln(string wert)
        {
            if (string.IsNullOrEmpty(wert) || !wert.StartsWith(Vorsatz)) return "";
            try
            {
                var d = wert[Vorsatz.Length..];
                if (d.StartsWith('m'))
                {
                    var alles = Convert.FromBase64String(d[1..]);
                    using var aes = Aes.Create();
                    aes.Key = MacSchluessel();
                    // The first 16 bytes are the IV, the rest is the ciphertext.
                    return Encoding.UTF8.GetString(aes.DecryptCbc(alles[16..], alles[..16], PaddingMode.PKCS7));
                }
                // A Windows-protected value cannot be read on another system.
                if (!OperatingSystem.IsWindows()) return "";
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(d), Zusatz, DataProtectionScope.CurrentUser));
            }
            catch
            {
                // Wrong keys, damaged Base64 or a bad padding all give "" instead of an exception.
                return "";
            }
        }

        /// <summary>Der Schlüssel auf Mac und Linux. Er liegt im Datenordner, der gehört diesem Benutzer.</summary>
        private static byte[] MacSchluessel()
        {
            var p = Path.Combine(Programm.Datenordner(), ".schluessel");
            if (File.Exists(p))
            {
                var x = File.ReadAllBytes(p);
                // A file of any other length is replaced by a new key. Values encrypted before
                // then can no longer be decrypted.
                if (x.Length == 32) return x;
            }
            var neu = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(p, neu);
            // On Unix the key file is limited to read and write by its owner. A failure here is
            // ignored.
            if (!OperatingSystem.IsWindows()) try { File.SetUnixFileMode(p, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
            return neu;
        }
    }
}
