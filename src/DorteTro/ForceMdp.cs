/*
 * Estimates password strength by giving every character a default cost of log2 of the apparent
 * alphabet size, then lowering the cost of characters covered by known patterns: common or context
 * words (after de-leet and accent removal), keyboard or alphabet runs, repetitions, years and
 * day-month dates. The summed cost in bits maps to a score from 0 to 4 using the thresholds 28,
 * 40, 52 and 70, and each detected pattern adds one message to Problemes. Acceptable combines that
 * score with a length check, and Generer builds a random hyphenated password from bytes returned
 * by Crypto.Aleatoire.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DorteTro
{
    /// <summary>Mesure de force d'un mot de passe : estimation par motifs
    /// (répétition, suite, date, mot courant même déguisé) dans l'esprit de
    /// zxcvbn.</summary>
    public static class ForceMdp
    {
        /// <summary>
        /// Libelle indexes a five-entry array, so Score must stay within 0..4.
        /// </summary>
        public class Evaluation
        {
            public int Score;
            public double Bits;
            public string Libelle { get { return new[] { Textes.T("Très faible"), Textes.T("Faible"), Textes.T("Moyen"), Textes.T("Fort"), Textes.T("Très fort") }[Score]; } }
            public List<string> Problemes = new List<string>();
        }

        /// <summary>
        /// Evaluer only searches for words of four or more characters, so shorter entries such as
        /// psg or bmw never match.
        /// </summary>
        private static readonly string[] Courants = "password motdepasse azerty qwerty qwertz admin administrateur welcome bienvenue bonjour salut soleil amour jetaime iloveyou princesse princess loulou doudou chouchou bebe cheri cherie chocolat dragon monkey master shadow sunshine football soccer basket barca barcelone madrid real arsenal chelsea liverpool psg marseille lion lions jesus dieu christ allah amen cameroun cameroon douala yaounde bafoussam garoua africa afrique senegal dakar abidjan ivoire gabon congo kinshasa nigeria lagos france paris marie maman papa famille family mamadou moussa fatou aminata ibrahim mohamed ahmed jean pierre paul michel nicolas thomas julien camille alexandre kevin sarah laura emma lucas hugo leo louis nathan enzo christian daniel david samsung iphone apple google facebook whatsapp instagram tiktok youtube windows microsoft orange mtn netflix secret secure securite security login access acces passe pass test demo user utilisateur root toor letmein trustno1 starwars batman superman pokemon naruto minecraft fortnite matrix freedom liberte victoire victory mercedes toyota bmw computer ordinateur internet coffre safe dossier folder fichier file document photos travail work bureau office hello world love baby angel flower fleur summer winter spring autumn janvier fevrier mars avril juin juillet aout septembre octobre novembre decembre lundi mardi mercredi jeudi vendredi samedi dimanche".Split(' ');
        /// <summary>
        /// Rows are matched both forwards and reversed against the lowercased input.
        /// </summary>
        private static readonly string[] Claviers = new[] { "azertyuiop", "qsdfghjklm", "wxcvbn", "qwertyuiop", "asdfghjkl", "zxcvbnm", "1234567890", "0987654321", "abcdefghijklmnopqrstuvwxyz" };
        /// <summary>
        /// Applied only before word matching, so "P4ssw0rd" is lowered to "p4ssw0rd" and then read
        /// as "password".
        /// </summary>
        private static readonly Dictionary<char, char> Leet = new Dictionary<char, char> { { '@', 'a' }, { '4', 'a' }, { '8', 'b' }, { '(', 'c' }, { '3', 'e' }, { '€', 'e' }, { '6', 'g' }, { '9', 'g' }, { '1', 'i' }, { '!', 'i' }, { '|', 'l' }, { '0', 'o' }, { '5', 's' }, { '$', 's' }, { '7', 't' }, { '+', 't' }, { '2', 'z' } };

        /// <summary>Évalue la solidité du mot de passe saisi.</summary>
        public static Evaluation Evaluer(string m, params string[] contexte)
        {
            Evaluation r = new Evaluation();
            // An empty or null input returns Score 0 and Bits 0.
            if (string.IsNullOrEmpty(m)) { r.Problemes.Add(Textes.T("Saisissez un mot de passe.")); return r; }
            if (m.Length > 256)
            {
                // Only the first 256 characters are analysed, and each extra character adds a flat
                // 2 bits; 300 characters add 88 bits. The length cap at 8 is irrelevant here.
                Evaluation e = Evaluer(m.Substring(0, 256), contexte); e.Bits += (m.Length - 256) * 2.0;
                e.Score = e.Bits < 28 ? 0 : e.Bits < 40 ? 1 : e.Bits < 52 ? 2 : e.Bits < 70 ? 3 : 4; return e;
            }
            int n = m.Length;
            // For "abc123" the alphabet is 26 + 10 = 36, so each character starts at about 5.17
            // bits.
            double alpha = Alphabet(m);
            double unit = Math.Log(alpha, 2);
            // Per-character cost. Patterns can only lower it through Couvrir, so where matches
            // overlap, the cheapest one wins.
            double[] cout = new double[n];
            for (int i = 0; i < n; i++) cout[i] = unit;
            string lower = m.ToLowerInvariant();
            // De-leet + sans accents.
            string dl = new string(lower.Select(c => Leet.ContainsKey(c) ? Leet[c] : c).ToArray());
            // sa is used only for word matching. Runs and repetitions use lower, and dates use the
            // raw input.
            string sa = SansAccents(dl);
            var mots = Courants.Concat((contexte ?? new string[0]).Where(x => !string.IsNullOrEmpty(x) && x.Length >= 3).Select(x => SansAccents(x.ToLowerInvariant())));
            bool mot = false;
            // Longest words are tried first, and every occurrence is covered. An 8-letter word
            // costs 11 bits in total, or 1.375 per character.
            foreach (string x in mots.Where(x => x.Length >= 4).OrderByDescending(x => x.Length))
            {
                int i = sa.IndexOf(x, StringComparison.Ordinal);
                while (i >= 0) { Couvrir(cout, i, x.Length, 11); mot = true; i = sa.IndexOf(x, i + 1, StringComparison.Ordinal); }
            }
            if (mot) r.Problemes.Add(Textes.T("Contient un mot, un prénom ou un mot de passe courant (même déguisé : M@rie, P4ssw0rd…)."));
            bool suite = false;
            for (int i = 0; i + 3 <= n; i++)
            {
                // Tries the longest candidate, up to 12 characters, down to 3. On a hit the run
                // costs 5 bits in total and the scan resumes just after it, so "azerty" is covered
                // once at 5/6 bit per character.
                for (int len = Math.Min(n - i, 12); len >= 3; len--)
                {
                    string s = lower.Substring(i, len);
                    if (Claviers.Any(c => c.Contains(s) || new string(c.Reverse().ToArray()).Contains(s)))
                    { Couvrir(cout, i, len, 5); suite = true; i += len - 1; break; }
                }
            }
            if (suite) r.Problemes.Add(Textes.T("Contient une suite (abc, 123, azerty…)."));
            bool rep = false;
            for (int i = 0; i < n; i++)
            {
                for (int periode = 1; periode <= 4 && i + 2 * periode <= n; periode++)
                {
                    // p advances while each character equals the one a full period earlier.
                    int p = i + periode;
                    while (p < n && lower[p] == lower[p - periode]) p++;
                    // A run must span at least two periods and at least three characters. Only the
                    // part after the first period is covered, at 2 bits: in "abab" with period 2,
                    // positions 2 and 3 cost 1 bit each, while "aa" is ignored.
                    if (p - i >= 2 * periode && p - i >= 3) { Couvrir(cout, i + periode, p - i - periode, 2); rep = true; }
                }
            }
            if (rep) r.Problemes.Add(Textes.T("Contient des répétitions."));
            bool dt = false;
            for (int i = 0; i + 4 <= n; i++)
            {
                int a;
                // A four-digit year from 1950 to 2039 costs 7 bits.
                if (int.TryParse(m.Substring(i, 4), out a) && a >= 1950 && a <= 2039) { Couvrir(cout, i, 4, 7); dt = true; }
            }
            for (int i = 0; i + 6 <= n; i++)
            {
                if (!m.Substring(i, 6).All(char.IsDigit)) continue;
                int jj = 0, mm = 0;
                // Six digits whose first pair is 01–31 and second pair 01–12 are read as a
                // day-month date. Up to 8 characters are covered at 12 bits, so "25121990" costs
                // 1.5 bits per character.
                if (int.TryParse(m.Substring(i, 2), out jj) && int.TryParse(m.Substring(i + 2, 2), out mm) && jj >= 1 && jj <= 31 && mm >= 1 && mm <= 12)
                { Couvrir(cout, i, Math.Min(8, n - i), 12); dt = true; }
            }
            if (dt) r.Problemes.Add(Textes.T("Contient une date ou une année."));
            r.Bits = cout.Sum();
            // A capital first letter, no other uppercase letters and a final non-letter
            // ("Soleil7!") removes 4 bits.
            if (n >= 2 && char.IsUpper(m[0]) && m.Skip(1).All(c => !char.IsUpper(c)) && !char.IsLetter(m[n - 1])) { r.Bits -= 4; r.Problemes.Add(Textes.T("Schéma trop classique (Majuscule au début, chiffre à la fin).")); }
            if (n < 8) r.Problemes.Add(Textes.T("Trop court : 8 caractères minimum (12 conseillés)."));
            if (alpha <= 26 && n < 16) r.Problemes.Add(Textes.T("Mélangez lettres, chiffres et symboles, ou allongez-le."));
            r.Bits = Math.Max(0, r.Bits);
            r.Score = r.Bits < 28 ? 0 : r.Bits < 40 ? 1 : r.Bits < 52 ? 2 : r.Bits < 70 ? 3 : 4;
            // Passwords shorter than 8 characters are capped at "Faible" whatever their bits.
            if (n < 8) r.Score = Math.Min(r.Score, 1);
            return r;
        }

        /// <summary>True si le mot de passe est acceptable pour protéger un coffre.</summary>
        public static bool Acceptable(Evaluation e, string m) { return m != null && m.Length >= 8 && e.Score >= 3; }

        /// <summary>
        /// Spreads the pattern's total bits evenly over its span, stops at the array end, and never
        /// raises an existing cost.
        /// </summary>
        private static void Couvrir(double[] cout, int debut, int longueur, double bits)
        {
            double p = bits / longueur;
            for (int i = debut; i < debut + longueur && i < cout.Length; i++) cout[i] = Math.Min(cout[i], p);
        }

        /// <summary>
        /// Each character class present adds its size: ASCII symbols add 33, and any character at
        /// or above 128 adds 40. An accented lowercase letter therefore adds both 26 and 40. The
        /// minimum is 10.
        /// </summary>
        private static double Alphabet(string m)
        {
            int a = 0;
            if (m.Any(char.IsLower)) a += 26;
            if (m.Any(char.IsUpper)) a += 26;
            if (m.Any(char.IsDigit)) a += 10;
            if (m.Any(c => !char.IsLetterOrDigit(c) && c < 128)) a += 33;
            if (m.Any(c => c >= 128)) a += 40;
            return Math.Max(a, 10);
        }

        private static string SansAccents(string s)
        {
            // FormD splits "é" into "e" plus a combining mark, which the loop then drops.
            string d = s.Normalize(System.Text.NormalizationForm.FormD);
            var b = new System.Text.StringBuilder();
            foreach (char c in d) if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) b.Append(c);
            return b.ToString();
        }

        /// <summary>Génère un mot de passe long et fort : quatre groupes de
        /// cinq caractères séparés par des tirets, dont un symbole.</summary>
        public static string Generer()
        {
            // Excludes i, l, o, I, O, 0 and 1.
            const string L = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            const string S = "#%+=?!*";
            // Each output character consumes one byte, reduced modulo the size of its character
            // set.
            byte[] r = Crypto.Aleatoire(24);
            var b = new System.Text.StringBuilder();
            for (int g = 0; g < 4; g++)
            {
                if (g > 0) b.Append('-');
                for (int i = 0; i < 5; i++)
                {
                    byte x = r[g * 5 + i];
                    // Only the third character of the second group is drawn from the symbol set.
                    b.Append(i == 2 && g == 1 ? S[x % S.Length] : L[x % L.Length]);
                }
            }
            return b.ToString();
        }
    }
}
