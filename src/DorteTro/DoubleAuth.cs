using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DorteTro
{
    /// <summary>
    /// Double authentification par code à 6 chiffres (TOTP, RFC 6238) : HMAC-SHA1 sur le
    /// numéro du pas de 30 s, secret échangé en Base32 (RFC 4648).
    /// </summary>
    public static class DoubleAuth
    {
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /* Numéro du pas de 30 s en cours depuis l'époque Unix. */
        public static long PasActuel { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30; } }

        public static string Code(byte[] secret, long pas)
        {
            byte[] compteur = new byte[8];
            for (int i = 0; i < 8; i++) compteur[7 - i] = (byte)(pas >> (8 * i));
            byte[] h;
            using (var hmac = new HMACSHA1(secret)) h = hmac.ComputeHash(compteur);
            // Troncature dynamique : 31 bits lus à la position donnée par le dernier demi-octet.
            int o = h[19] & 15;
            int v = ((h[o] & 0x7F) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
            return (v % 1000000).ToString("D6");
        }

        /// <summary>
        /// Rend le pas reconnu (pas courant ± 1), ou -1 pour un code faux, mal formé ou d'un
        /// pas déjà utilisé (il doit être postérieur à dernierPas).
        /// </summary>
        public static long Verifier(byte[] secret, string code, long dernierPas)
        {
            code = (code ?? "").Replace(" ", "");
            if (secret == null || code.Length != 6 || !code.All(c => c >= '0' && c <= '9')) return -1;
            long pas = PasActuel;
            for (long p = pas - 1; p <= pas + 1; p++)
                if (p > dernierPas && Crypto.Egal(Encoding.ASCII.GetBytes(Code(secret, p)), Encoding.ASCII.GetBytes(code))) return p;
            return -1;
        }

        public static string Base32(byte[] b)
        {
            var s = new StringBuilder();
            int tampon = 0, bits = 0;
            foreach (byte x in b)
            {
                tampon = (tampon << 8) | x; bits += 8;
                while (bits >= 5) { s.Append(Alphabet[(tampon >> (bits - 5)) & 31]); bits -= 5; }
            }
            if (bits > 0) s.Append(Alphabet[(tampon << (5 - bits)) & 31]);
            return s.ToString();
        }

        /* Insensible à la casse ; espaces, tirets et « = » ignorés. */
        public static byte[] DepuisBase32(string s)
        {
            var r = new System.Collections.Generic.List<byte>();
            int tampon = 0, bits = 0;
            foreach (char c in s.ToUpperInvariant())
            {
                if (c == ' ' || c == '-' || c == '=') continue;
                int v = Alphabet.IndexOf(c);
                if (v < 0) throw new FormatException();
                tampon = (tampon << 5) | v; bits += 5;
                if (bits >= 8) { r.Add((byte)(tampon >> (bits - 8))); bits -= 8; }
            }
            return r.ToArray();
        }

        /* Base32 en groupes de 4, pour la saisie à la main dans l'application. */
        public static string CleLisible(byte[] secret)
        {
            string b = Base32(secret);
            return string.Join(" ", Enumerable.Range(0, (b.Length + 3) / 4).Select(i => b.Substring(i * 4, Math.Min(4, b.Length - i * 4))));
        }

        /* Adresse otpauth:// que l'application d'authentification lit dans le QR code. */
        public static string Adresse(byte[] secret, string compte)
        {
            string app = Uri.EscapeDataString(Textes.NomApp);
            return "otpauth://totp/" + app + ":" + Uri.EscapeDataString(compte) + "?secret=" + Base32(secret) + "&issuer=" + app + "&digits=6&period=30";
        }
    }
}
