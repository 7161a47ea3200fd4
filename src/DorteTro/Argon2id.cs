/*
 * Derives a key of `taille` bytes from a password, salt and optional secret and associated data
 * with Argon2id. Deriver hashes every parameter into a 64-byte seed with Blake2b and uses HPrime
 * to fill the first two 1 KiB blocks of each lane. It then fills memory slice by slice:
 * RemplirSegment picks a reference block for each new block and mixes it in through Compresser,
 * which is built from P and GB. Within a slice the lanes run in parallel, and each lane writes
 * only its own segment of the shared block array. The last block of every lane is XORed together
 * and stretched by HPrime into the output, and the working buffers are wiped before returning.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DorteTro {

   /* Argon2id (RFC 9106), sans dépendance. Les voies d'une même tranche sont remplies en parallèle. */
   public static class Argon2id
   {
      /// <summary>
      /// One block is 128 64-bit words, which is 1024 bytes.
      /// </summary>
      const int Mots = 128;
      /// <summary>
      /// Passes null secret and associated data, which the full overload turns into empty arrays.
      /// </summary>
      public static byte[] Deriver(byte[] mdp, byte[] sel, int memoireKio, int passes, int voies, int taille)
      {
         return Deriver(mdp, sel, null, null, memoireKio, passes, voies, taille);
      }
      public static byte[] Deriver(byte[] mdp, byte[] sel, byte[] secret, byte[] associe, int memoireKio, int passes, int voies, int taille)
      {
         // Memory must give each lane at least 8 KiB, so that each of its 4 segments holds at
         // least 2 blocks.
         if (voies < 1 || passes < 1 || memoireKio < 8 * voies || taille < 4)
            throw new ArgumentException("parametres Argon2");
         secret = secret ?? new byte[0]; associe = associe ?? new byte[0];

         Blake2b h0 = new Blake2b(64);
         h0.AjouterU32((uint) voies); h0.AjouterU32((uint) taille);
         h0.AjouterU32((uint) memoireKio); h0.AjouterU32((uint) passes);
         // Version 0x13 and type 2, which RFC 9106 assigns to Argon2id.
         h0.AjouterU32(0x13); h0.AjouterU32(2);
         h0.AjouterU32((uint) mdp.Length); h0.Ajouter(mdp);
         h0.AjouterU32((uint) sel.Length); h0.Ajouter(sel);
         h0.AjouterU32((uint) secret.Length); h0.Ajouter(secret);
         h0.AjouterU32((uint) associe.Length); h0.Ajouter(associe);
         byte[] h = h0.Terminer();

         // The block count is rounded down to a multiple of 4 × lanes. Example: 1000 KiB with 3
         // lanes gives 12 × 83 = 996 blocks, 332 per lane and 83 per segment.
         int blocs = 4 * voies * (memoireKio / (4 * voies));
         int longVoie = blocs / voies, segment = longVoie / 4;
         ulong[][] mem = new ulong[blocs][];
         for (int i = 0; i < blocs; i++) mem[i] = new ulong[Mots];

         /* Amorçage : les deux premiers blocs de chaque voie. */
         byte[] g = new byte[72];
         // g is the 64-byte seed followed by two little-endian 32-bit fields, the block number k
         // and the lane l, filled in for each block.
         Buffer.BlockCopy(h, 0, g, 0, 64);
         for (int l = 0; l < voies; l++) for (int k = 0; k < 2; k++)
         {
            Le32(g, 64, (uint) k); Le32(g, 68, (uint) l);
            byte[] b0 = HPrime(g, 1024);
            for (int m = 0; m < Mots; m++) mem[l * longVoie + k][m] = BitConverter.ToUInt64(b0, m * 8);
            Array.Clear(b0, 0, b0.Length);
         }
         Array.Clear(g, 0, g.Length); Array.Clear(h, 0, h.Length);

         /* Remplissage : tranche par tranche, les voies en parallèle. */
         for (int p = 0; p < passes; p++) for (int t = 0; t < 4; t++)
         {
            int p0 = p, t0 = t;   /* capture propre aux délégués */
            // Parallel.For returns only after every lane has finished the slice, so the next slice
            // can rely on this one being complete in every lane.
            if (voies == 1) { RemplirSegment(mem, p0, 0, t0, voies, longVoie, segment, blocs, passes); continue; }
            Parallel.For(0, voies, delegate(int l2) { RemplirSegment(mem, p0, l2, t0, voies, longVoie, segment, blocs, passes); });
         }

         /* Finalisation : C = xor des derniers blocs de chaque voie. */
         ulong[] c = new ulong[Mots];
         for (int l = 0; l < voies; l++)
         {
            // The last block of lane l.
            ulong[] bl = mem[l * longVoie + longVoie - 1];
            for (int m = 0; m < Mots; m++) c[m] ^= bl[m];
         }
         byte[] cb = new byte[1024];
         for (int m = 0; m < Mots; m++) Buffer.BlockCopy(BitConverter.GetBytes(c[m]), 0, cb, m * 8, 8);
         byte[] sortie = HPrime(cb, taille);
         foreach (ulong[] bloc in mem) Array.Clear(bloc, 0, bloc.Length);
         Array.Clear(cb, 0, cb.Length); Array.Clear(c, 0, c.Length);
         return sortie;
      }

      /// <summary>
      /// Fills one segment of one lane within a slice and writes only blocks of that lane. It
      /// allocates its own scratch buffers, so lanes running in parallel share only `mem`.
      /// </summary>
      static void RemplirSegment(ulong[][] mem, int passe, int voie, int tranche,
                                 int voies, int longVoie, int segment, int blocs, int passes)
      {
         // Reference positions come from generated address blocks only in the first two slices of
         // the first pass. Everywhere else they come from the previous block's first word.
         bool adresses = passe == 0 && tranche < 2;
         ulong[] entree = null, adres = null, zero = null, z = new ulong[Mots];
         ulong[] r = new ulong[Mots];
         if (adresses)
         {
            entree = new ulong[Mots]; adres = new ulong[Mots]; zero = new ulong[Mots];
            // The address input block holds the pass, lane, slice, total blocks, pass count and
            // type. Word 6 is the counter that Adresses increments before each use.
            entree[0] = (ulong) passe; entree[1] = (ulong) voie; entree[2] = (ulong) tranche;
            entree[3] = (ulong) blocs; entree[4] = (ulong) passes; entree[5] = 2;
         }
         int depart = 0;
         if (passe == 0 && tranche == 0)
         {
            /* Les deux premiers blocs de chaque voie sont déjà amorcés. */
            depart = 2;
            // The loop starts at i = 2, so its `i % Mots == 0` test would not fire first. The
            // first address block is therefore generated here.
            if (adresses) Adresses(entree, adres, zero, r, z);
         }
         int idx = voie * longVoie + tranche * segment + depart;
         // On later passes a segment can start at the beginning of a lane, and its previous block
         // is then the lane's last block. Example: with 332 blocks per lane, lane 1 at slice 0
         // gives idx 332 and prec 663.
         int prec = idx % longVoie == 0 ? idx + longVoie - 1 : idx - 1;
         for (int i = depart; i < segment; i++)
         {
            // After wrapping to the lane's last block, `prec++` would run into the next lane. This
            // resets prec to the lane's first block, for example 664 back to 332.
            if (idx % longVoie == 1) prec = idx - 1;
            ulong choix;
            if (adresses)
            {
               if (i % Mots == 0) Adresses(entree, adres, zero, r, z);
               choix = adres[i % Mots];
            }
            else choix = mem[prec][0];
            // The high 32 bits of the selector choose the reference lane.
            int voieRef = (int) ((choix >> 32) % (ulong) voies);
            // In the first slice of the first pass, other lanes have only their seed blocks, so
            // the reference stays in this lane.
            if (passe == 0 && tranche == 0) voieRef = voie;

            /* Taille de la fenêtre de référence. */
            bool memeVoie = voieRef == voie;
            // `grandeur` is the number of blocks that may be referenced. In the same lane, that is
            // every block already finished except the previous one. In another lane, it is only
            // the completed slices, minus one when i is 0.
            long grandeur;
            if (passe == 0)
            {
               if (tranche == 0) grandeur = i - 1;
               else if (memeVoie) grandeur = (long) tranche * segment + i - 1;
               else grandeur = (long) tranche * segment + (i == 0 ? -1 : 0);
            }
            else
            {
               grandeur = memeVoie ? longVoie - segment + i - 1 : longVoie - segment + (i == 0 ? -1 : 0);
            }
            // The low 32 bits are squared and scaled so that recent blocks are chosen more often.
            // Example: low bits 0x80000000 give x = 0x40000000; with grandeur 100 the offset is 99
            // − 25 = 74.
            ulong x = choix & 0xFFFFFFFFUL;
            x = (x * x) >> 32;
            x = (ulong) (grandeur - 1) - (((ulong) grandeur * x) >> 32);

            // On pass 0 the window starts at the start of the lane. On later passes it starts at
            // the next slice, wrapping to 0 after slice 3.
            long pos = (passe == 0) ? 0 : (tranche == 3 ? 0 : (long) (tranche + 1) * segment);
            int refIdx = (int) (((ulong) pos + x) % (ulong) longVoie);
            // Pass 0 overwrites the new block. Later passes XOR into what the block already holds.
            Compresser(mem[prec], mem[voieRef * longVoie + refIdx], mem[idx], passe != 0, r, z);
            idx++; prec++;
         }
      }

      /// <summary>
      /// Increments the counter, then computes G(0, G(0, input)). This yields 128 reference
      /// selectors, enough for 128 consecutive blocks.
      /// </summary>
      static void Adresses(ulong[] entree, ulong[] adresses, ulong[] zero, ulong[] tmp, ulong[] z)
      {
         entree[6]++;
         Compresser(zero, entree, adresses, false, tmp, z);
         Compresser(zero, adresses, adresses, false, tmp, z);
      }

      /* G(x, y) : R = x xor y, puis P sur les lignes de 16 mots et sur les colonnes, résultat Z xor R. R est enregistré avant. */
      static void Compresser(ulong[] x, ulong[] y, ulong[] sortie, bool xor, ulong[] r, ulong[] z)
      {
         // r keeps x XOR y for the final XOR, and z is the copy that gets permuted.
         for (int i = 0; i < Mots; i++) { r[i] = x[i] ^ y[i]; z[i] = r[i]; }
         // The rows are 8 runs of 16 consecutive words.
         for (int row = 0; row < 8; row++)
            P(z, 16 * row, 16 * row + 1, 16 * row + 2, 16 * row + 3, 16 * row + 4, 16 * row + 5, 16 * row + 6, 16 * row + 7, 16 * row + 8, 16 * row + 9, 16 * row + 10, 16 * row + 11, 16 * row + 12, 16 * row + 13, 16 * row + 14, 16 * row + 15);
         // The columns are 8 groups of 16 words, taken in pairs at a stride of 16.
         for (int col = 0; col < 8; col++)
            P(z, 2 * col,     2 * col + 1,   2 * col + 16,  2 * col + 17,  2 * col + 32,  2 * col + 33,  2 * col + 48,  2 * col + 49,
                2 * col + 64,  2 * col + 65, 2 * col + 80,  2 * col + 81,  2 * col + 96,  2 * col + 97,  2 * col + 112, 2 * col + 113);
         /* R lu avant les écritures, parce que sortie peut occuper la même case. */
         if (xor) { for (int i = 0; i < Mots; i++) sortie[i] ^= z[i] ^ r[i]; }
         else { for (int i = 0; i < Mots; i++) sortie[i] = z[i] ^ r[i]; }
      }

      /// <summary>
      /// Treats the 16 words as a 4 × 4 matrix and applies GB to the four columns, then to the four
      /// diagonals.
      /// </summary>
      static void P(ulong[] v, int a0, int a1, int a2, int a3, int a4, int a5, int a6, int a7, int a8, int a9, int a10, int a11, int a12, int a13, int a14, int a15)
      {
         GB(v, a0, a4, a8, a12); GB(v, a1, a5, a9, a13); GB(v, a2, a6, a10, a14); GB(v, a3, a7, a11, a15);
         GB(v, a0, a5, a10, a15); GB(v, a1, a6, a11, a12); GB(v, a2, a7, a8, a13); GB(v, a3, a4, a9, a14);
      }
      static void GB(ulong[] v, int a, int b, int c, int d)
      {
         // A Blake2b-style step with an added 2 × low32(a) × low32(b) term. The addition wraps
         // modulo 2^64 because the code runs unchecked.
         v[a] = v[a] + v[b] + 2 * (v[a] & 0xFFFFFFFFUL) * (v[b] & 0xFFFFFFFFUL);
         v[d] = Rot(v[d] ^ v[a], 32);
         v[c] = v[c] + v[d] + 2 * (v[c] & 0xFFFFFFFFUL) * (v[d] & 0xFFFFFFFFUL);
         v[b] = Rot(v[b] ^ v[c], 24);
         v[a] = v[a] + v[b] + 2 * (v[a] & 0xFFFFFFFFUL) * (v[b] & 0xFFFFFFFFUL);
         v[d] = Rot(v[d] ^ v[a], 16);
         v[c] = v[c] + v[d] + 2 * (v[c] & 0xFFFFFFFFUL) * (v[d] & 0xFFFFFFFFUL);
         v[b] = Rot(v[b] ^ v[c], 63);
      }
      /// <summary>
      /// Right rotation; the callers pass only 16, 24, 32 and 63.
      /// </summary>
      static ulong Rot(ulong x, int k) { return (x >> k) | (x << (64 - k)); }

      /// <summary>
      /// Writes x little-endian into b at offset o.
      /// </summary>
      static void Le32(byte[] b, int o, uint x)
      {
         b[o] = (byte) x; b[o + 1] = (byte) (x >> 8); b[o + 2] = (byte) (x >> 16); b[o + 3] = (byte) (x >> 24);
      }

      /* H' de Argon2 : Blake2b préfixé de la longueur voulue, en cascades de 64 octets. */
      static byte[] HPrime(byte[] x, int t)
      {
         byte[] pref = new byte[4];
         Le32(pref, 0, (uint) t);
         // Up to 64 bytes, a single Blake2b call with output length t is enough.
         if (t <= 64)
         {
            Blake2b b = new Blake2b(t);
            b.Ajouter(pref); b.Ajouter(x);
            return b.Terminer();
         }
         byte[] s = new byte[t];
         Blake2b b2 = new Blake2b(64);
         b2.Ajouter(pref); b2.Ajouter(x);
         byte[] v = b2.Terminer();
         Buffer.BlockCopy(v, 0, s, 0, 32);
         int oS = 32;
         // r = ceil(t / 32) − 2. Example t = 1024: r = 30, the first 32 bytes plus 29 × 32 from
         // the loop reach 960, and the final hash supplies 64. For t = 65, r = 1, the loop is
         // skipped and the final hash gives 33 bytes.
         int r = (t + 31) / 32 - 2;
         for (int i = 1; i < r; i++)
         {
            v = Blake2b.Hacher(v, 64);
            Buffer.BlockCopy(v, 0, s, oS, 32);
            oS += 32;
         }
         v = Blake2b.Hacher(v, t - 32 * r);
         Buffer.BlockCopy(v, 0, s, oS, v.Length);
         return s;
      }
   }
}
