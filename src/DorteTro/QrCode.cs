/*
 * Encodes UTF-8 text as a QR Code symbol in byte mode at error-correction level M, and computes a
 * SHA-256 fingerprint of the resulting module matrix. Encoder picks the smallest version that
 * fits, builds the codeword stream and adds Reed-Solomon error-correction codewords (GF(256)
 * helpers Mul, Diviseur, Restes) interleaved across blocks by Entrelacer. It then draws the
 * function patterns, places data in the zigzag order, and tries all eight masks, keeping the one
 * with the lowest Penalite score. Empreinte hashes a row-by-row text rendering of any square
 * matrix.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DorteTro
{
    /// <summary>
    /// Génération d'un QR Code et de son empreinte vérifiable.
    /// Utilise un QR Code mode octet niveau M, 8 masques et pénalités (V1-V40).
    /// </summary>
    public static class QrCode
    {
        // Niveau M (format 00), valeurs officielles du standard QR Code.
        private const int BitsFormatM = 0;

        /// <summary>
        /// Per-version tables indexed by version 1–40; index 0 is a placeholder.
        /// </summary>
        private static readonly int[] CorrParBloc = { -1,10,16,26,18,24,16,18,22,22,26,30,22,22,24,24,28,28,26,26,26,26,28,28,28,28,28,28,28,28,28,28,28,28,28,28,28,28,28,28,28 };
        private static readonly int[] NbBlocs = { -1,1,1,1,2,2,4,4,4,5,5,5,8,9,9,10,10,11,13,14,16,17,17,18,20,21,23,25,26,28,29,31,33,35,37,38,40,43,45,47,49 };
        /// <summary>
        /// Counts data-carrying modules: total area minus finder, timing, alignment and, from V7
        /// on, version-info modules. For V2: (32+128)*2+64 = 384, minus (50-10)*2-55 = 25, gives
        /// 359.
        /// </summary>
        private static int ModulesBruts(int v) { int m = (16 * v + 128) * v + 64; if (v >= 2) { int al = v / 7 + 2; m -= (25 * al - 10) * al - 55; if (v >= 7) m -= 36; } return m; }
        /// <summary>
        /// For V1: 208/8 = 26 codewords minus 10*1 correction bytes leaves 16 data bytes.
        /// </summary>
        private static int OctetsDonnees(int v) { return ModulesBruts(v) / 8 - CorrParBloc[v] * NbBlocs[v]; }

        /// <summary>
        /// Multiplication in GF(256) modulo 0x11D, shift-and-add from the high bit of y, reducing
        /// whenever bit 8 is set.
        /// </summary>
        private static int Mul(int x, int y) { int r = 0; for (int i = 7; i >= 0; i--) { r = (r << 1) ^ ((r >> 7) * 0x11D); r ^= ((y >> i) & 1) * x; } return r; }
        /// <summary>
        /// Builds the Reed-Solomon generator polynomial of degree deg as the product of (x - 2^i),
        /// stored highest degree first without its leading 1.
        /// </summary>
        private static int[] Diviseur(int deg) { int[] d = new int[deg]; d[deg - 1] = 1; int rac = 1; for (int i = 0; i < deg; i++) { for (int j = 0; j < d.Length; j++) { d[j] = Mul(d[j], rac); if (j + 1 < d.Length) d[j] ^= d[j + 1]; } rac = Mul(rac, 2); } return d; }
        /// <summary>
        /// Polynomial long division over GF(256); the result is the deg error-correction bytes for
        /// one block.
        /// </summary>
        private static int[] Restes(List<int> d, int[] div) { var res = new List<int>(new int[div.Length]); foreach (int o in d) { int f = o ^ res[0]; res.RemoveAt(0); res.Add(0); for (int i = 0; i < div.Length; i++) res[i] ^= Mul(div[i], f); } return res.ToArray(); }
        private static List<int> Entrelacer(List<int> d, int v)
        {
            // nc1 is the number of short blocks and bc the total codewords per block. For V5:
            // 1079/8 = 134 split into 2 blocks gives bc = 67, nc1 = 2, and 43 data bytes per
            // block.
            int nb = NbBlocs[v], ecc = CorrParBloc[v], brut = ModulesBruts(v) / 8, nc1 = nb - brut % nb, bc = brut / nb;
            var div = Diviseur(ecc); var blocs = new List<List<int>>(); int pos = 0;
            // Short blocks get a 0 placeholder at index bc-ecc, so every block has the same length
            // for the column-wise read.
            for (int i = 0; i < nb; i++) { int k = bc - ecc + (i < nc1 ? 0 : 1); var b = d.GetRange(pos, k); pos += k; var r = Restes(b, div); if (i < nc1) b.Add(0); b.AddRange(r); blocs.Add(b); }
            // Reads column by column across blocks, skipping the short blocks' placeholder.
            var o = new List<int>(); for (int i = 0; i < blocs[0].Count; i++) for (int b = 0; b < blocs.Count; b++) if (i != bc - ecc || b >= nc1) o.Add(blocs[b][i]);
            return o;
        }
        private static bool Bit(int x, int i) { return ((x >> i) & 1) != 0; }

        /// <summary>Encode du texte en matrice de modules. QR Code officiel, mode octet, niveau M.</summary>
        public static bool[,] Encoder(string texte)
        {
            var donnees = Encoding.UTF8.GetBytes(texte ?? ""); int v = 0;
            // Picks the smallest version whose capacity holds the mode (4 bits), the count (8 bits
            // up to V9, otherwise 16) and the data. A 10-byte text needs 92 bits, which fits V1's
            // 128.
            for (int c = 1; c <= 40; c++) { int cn = c <= 9 ? 8 : 16; if (4 + cn + donnees.Length * 8 <= OctetsDonnees(c) * 8) { v = c; break; } }
            if (v == 0) throw new ArgumentException("QR : texte trop long");
            var bits = new List<int>();
            Action<int, int> pb = (val, nbBits) => { for (int k = nbBits - 1; k >= 0; k--) bits.Add((val >> k) & 1); };
            pb(4, 4); // mode octet
            pb(donnees.Length, v <= 9 ? 8 : 16);
            foreach (byte b in donnees) pb(b, 8);
            // Adds a terminator of up to four zero bits, cut short if capacity runs out, then zero
            // bits up to a byte boundary.
            int cap = OctetsDonnees(v) * 8; pb(0, Math.Min(4, cap - bits.Count)); pb(0, (8 - bits.Count % 8) % 8);
            // The XOR alternates the pad byte between 0xEC and 0x11 until the capacity is full.
            int bourr = 0xEC; while (bits.Count < cap) { pb(bourr, 8); bourr ^= 0xEC ^ 0x11; }
            var cws = new List<int>();
            // Packs the bit list into codewords, most significant bit first.
            for (int i = 0; i < bits.Count; i += 8) { int o = 0; for (int k = 0; k < 8; k++) o = (o << 1) | bits[i + k]; cws.Add(o); }
            var tous = Entrelacer(cws, v);
            // Side length: V1 gives 21 and V7 gives 45.
            int n = v * 4 + 17;
            var m = new bool[n, n]; var fonc = new bool[n, n];
            // Every module drawn through poser is flagged as a function module, which keeps data
            // and masks off it.
            Action<int, int, bool> poser = (x, y, noir) => { m[y, x] = noir; fonc[y, x] = true; };
            // Motifs de synchronisation.
            for (int p = 0; p < n; p++) { poser(6, p, p % 2 == 0); poser(p, 6, p % 2 == 0); }
            // Trois motifs de repérage aux coins.
            Action<int, int> fonctionMarqueur = (cx, cy) =>
            {
                for (int dy = -4; dy <= 4; dy++)
                    for (int dx = -4; dx <= 4; dx++)
                    {
                        // Chebyshev distance from the center: rings 2 and 4 are light, giving the
                        // 7x7 finder and its light separator, clipped at the symbol edge.
                        int d = Math.Max(Math.Abs(dx), Math.Abs(dy));
                        var x = cx + dx; var y = cy + dy;
                        if (x >= 0 && x < n && y >= 0 && y < n)
                            poser(x, y, d != 2 && d != 4);
                    }
            };
            fonctionMarqueur(3, 3); fonctionMarqueur(n - 4, 3); fonctionMarqueur(3, n - 4);
            // Motifs d'alignement aux coordonnées officielles.
            var positionsAlign = new List<int>();
            if (v > 1)
            {
                int nbAlign = v / 7 + 2;
                // For V7: nbAlign = 3, écart = ceil(32/4)*2 = 16, which gives positions 6, 22, 38.
                int écart = v == 32 ? 26 : (int)Math.Ceiling((v * 4 + 4) / (double)(nbAlign * 2 - 2)) * 2;
                positionsAlign.Add(6);
                int p = n - 7;
                while (positionsAlign.Count < nbAlign) { positionsAlign.Insert(1, p); p -= écart; }
            }
            // Skips the three combinations that would overlap the finder corners.
            for (int i = 0; i < positionsAlign.Count; i++) for (int j = 0; j < positionsAlign.Count; j++)
                if (!(i == 0 && j == 0) && !(i == 0 && j == positionsAlign.Count - 1) && !(i == positionsAlign.Count - 1 && j == 0))
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                            poser(positionsAlign[i] + dx, positionsAlign[j] + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
            // Dessiner le format du masque choisi
            Action<int> dessinerFormat = (masque) =>
            {
                // Appends a 10-bit BCH remainder to the mask number, then XORs in the standard
                // format mask. The level-M bits are 00, so only the mask contributes.
                int egalite = masque; for (int k = 0; k < 10; k++) egalite = (egalite << 1) ^ ((egalite >> 9) * 0x537);
                int f = ((masque << 10) | egalite) ^ 0x5412;
                for (int i = 0; i <= 5; i++) poser(8, i, Bit(f, i));
                poser(8, 7, Bit(f, 6)); poser(8, 8, Bit(f, 7)); poser(7, 8, Bit(f, 8));
                for (int i = 9; i < 15; i++) poser(14 - i, 8, Bit(f, i));
                for (int i = 0; i < 8; i++) poser(n - 1 - i, 8, Bit(f, i));
                for (int i = 8; i < 15; i++) poser(8, n - 15 + i, Bit(f, i));
                // Fixed dark module beside the lower-left finder.
                poser(8, n - 8, true);
            };
            dessinerFormat(0);
            // Informations de version à partir de V7.
            if (v >= 7)
            {
                // The 6-bit version gets a 12-bit BCH remainder; the 18 bits are drawn as mirrored
                // 3x6 blocks near the top-right and bottom-left finders.
                int egal = v; for (int k = 0; k < 12; k++) egal = (egal << 1) ^ ((egal >> 11) * 0x1F25);
                int info = (v << 12) | egal;
                for (int i = 0; i < 18; i++) { int a = n - 11 + i % 3, b = i / 3; poser(a, b, Bit(info, i)); poser(b, a, Bit(info, i)); }
            }
            // Placer les données en zigzag, en réservant les motifs de fonction.
            int bit = 0;
            for (int droite = n - 1; droite >= 1; droite -= 2)
            {
                // Column 6 holds the vertical timing pattern, so the column pair shifts left by
                // one from there on.
                if (droite == 6) droite = 5;
                for (int vert = 0; vert < n; vert++)
                    for (int dec = 0; dec < 2; dec++)
                    {
                        // Column pairs are read right to left, and the vertical direction
                        // alternates between pairs, starting upward from the bottom right.
                        var x = droite - dec; var y = ((droite + 1) & 2) == 0 ? n - 1 - vert : vert;
                        // Data bits fill only non-function modules; any modules left over stay
                        // light.
                        if (!fonc[y, x] && bit < tous.Count * 8) { m[y, x] = Bit(tous[bit >> 3], 7 - (bit & 7)); bit++; }
                    }
            }
            // Appliquer le masque (XOR) sur tous les modules hors fonction.
            Func<int, int, int, bool> definir = (masqueDessine, x, y) =>
            {
                switch (masqueDessine)
                {
                    case 0: return (x + y) % 2 == 0;
                    case 1: return y % 2 == 0;
                    case 2: return x % 3 == 0;
                    case 3: return (x + y) % 3 == 0;
                    case 4: return (x / 3 + y / 2) % 2 == 0;
                    case 5: return (x * y) % 2 + (x * y) % 3 == 0;
                    case 6: return ((x * y) % 2 + (x * y) % 3) % 2 == 0;
                    default: return ((x + y) % 2 + (x * y) % 3) % 2 == 0;
                }
            };
            Action<int> basculerMasque = (masqueDessine) =>
            {
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        if (!fonc[y, x] && definir(masqueDessine, x, y)) m[y, x] = !m[y, x];
            };
            int meilleur = 0; int meilleurScore = int.MaxValue;
            for (int mk = 0; mk < 8; mk++)
            {
                // Each mask is applied and its format bits drawn before scoring. Format modules
                // are function modules, so the masks never flip them.
                basculerMasque(mk); dessinerFormat(mk);
                int sc = Penalite(m, n); if (sc < meilleurScore) { meilleurScore = sc; meilleur = mk; }
                // XOR with the same mask undoes it, leaving the unmasked matrix for the next
                // attempt.
                basculerMasque(mk); // enlever l'essai
            }
            basculerMasque(meilleur); dessinerFormat(meilleur);
            return m;
        }

        private static int Penalite(bool[,] m, int t)
        {
            int pen = 0;
            // regle 1
            for (int sens = 0; sens < 2; sens++)
                for (int a = 0; a < t; a++)
                { Func<int, bool> cel = (i) => sens == 0 ? m[a, i] : m[i, a]; int v = 1;
                  // Rule 1: each run of 5 or more same-colored modules in a row or column adds its
                  // length minus 2, so a run of 7 adds 5.
                  for (int i = 1; i <= t; i++) { if (i < t && cel(i) == cel(i - 1)) v++; else { if (v >= 5) pen += v - 2; v = 1; } } }
            // regle 3
            bool[] motif = { true, false, true, true, true, false, true };
            for (int sens = 0; sens < 2; sens++)
                for (int a = 0; a < t; a++)
                    for (int i = 0; i + 7 <= t; i++)
                    { bool ok = true; for (int k = 0; k < 7 && ok; k++) ok = (sens == 0 ? m[a, i + k] : m[i + k, a]) == motif[k];
                      // Rule 3: each occurrence of the 1:1:3:1:1 pattern adds 40 for a light
                      // stretch of four modules before it and 40 for one after; modules outside
                      // the symbol count as light.
                      if (ok) { Func<int, int, bool> sl = (x0, x1) => { for (int x = x0; x < x1; x++) if (x >= 0 && x < t && (sens == 0 ? m[a, x] : m[x, a])) return false; return true; };
                        if (sl(i - 4, i)) pen += 40;
                        if (sl(i + 7, i + 11)) pen += 40; } }
            // regles 2 et 4
            int dr = 0; for (int y = 0; y < t; y++) for (int x = 0; x < t; x++) if (m[y, x]) dr++;
            // Rule 2: each 2x2 block of one color adds 3; overlapping blocks are all counted.
            for (int y = 0; y < t; y++) for (int x = 0; x < t; x++) if (x + 1 < t && y + 1 < t && m[y, x] == m[y, x + 1] && m[y, x] == m[y + 1, x] && m[y, x] == m[y + 1, x + 1]) pen += 3;
            int tt = t * t;
            // Rule 4 penalizes dark/light imbalance. For t=21 (441 modules) and dr=264:
            // |5280-4410|/441 ≈ 1.97, rounded up to 2, minus 1 gives 1, so 10 is added.
            pen += ((int)Math.Ceiling((Math.Abs(dr * 20 - tt * 10)) / (double)tt) - 1) * 10;
            return pen;
        }

        /// <summary>Empreinte SHA-256 textuelle de la matrice.</summary>
        public static string Empreinte(bool[,] m)
        {
            var sb = new StringBuilder(); int t = m.GetLength(0);
            // One text line of '1'/'0' per row, each ending in '\n', so the same matrix always
            // yields the same input to the hash.
            for (int y = 0; y < t; y++) { for (int x = 0; x < t; x++) sb.Append(m[y, x] ? '1' : '0'); sb.Append('\n'); }
            // Hex of the 32-byte hash without dashes, in lowercase: 64 characters.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(sb.ToString()))).Replace("-", "").ToLowerInvariant();
        }
    }
}
