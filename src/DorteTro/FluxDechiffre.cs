/*
 * Read-only stream that mirrors FluxChiffre. Given the exact ciphertext length, it reads blocks of
 * up to 1 MiB plus a 16-byte tag, checks and decrypts each block with the same nonce and AAD
 * layout, and serves the plaintext from an internal buffer. Only the block whose read leaves
 * nothing remaining is checked as the last one. As a result, cut-short, reordered or extended data
 * fails authentication. Lu counts the ciphertext bytes consumed, tags included.
 */
using System;
using System.IO;
using DorteTro;

namespace DorteTro
{
    // Dechiffre un flux par blocs. Bloc interne = 1 Mio, chaque bloc du fichier
    // = 1 Mio + 16 o de tag. L'AAD verifie l'ordre et la fin du fichier.
    internal class FluxDechiffre : Stream
    {
        const int Bloc = 1 << 20;
        Stream f;
        Crypto.Gcm gcm;
        byte[] prefixe, empreinteEntete;
        long reste;
        byte[] chiffre = new byte[Bloc], clair = new byte[Bloc], tag = new byte[16];
        int pos, dispo;
        ulong compteur;
        bool fini;
        public long Lu;

        public FluxDechiffre(Stream f, long total, byte[] dek, byte[] prefixe, byte[] empreinteEntete)
        {
            this.f = f; reste = total; gcm = new Crypto.Gcm(dek);
            this.prefixe = prefixe; this.empreinteEntete = empreinteEntete;
            // 16 bytes is the smallest valid input: an empty payload encrypted as a lone tag.
            if (total < 16) throw new ErreurCoffre(Textes.T("Coffre endommagé ou incomplet."));
        }
        bool Charger()
        {
            if (fini) return false;
            // Example: total = 2 × 1048592 + 524304 gives reads of 1048592, 1048592 and 524304
            // bytes, and the third is flagged last because reste reaches 0.
            int bloc = (int)Math.Min(Bloc + 16, reste);
            if (bloc < 16) throw new ErreurCoffre(Textes.T("Coffre endommagé ou incomplet."));
            int taille = bloc - 16;
            LireTout(chiffre, taille); LireTout(tag, 16);
            reste -= bloc; Lu += bloc;
            bool dernier = (reste == 0);
            bool ok = gcm.Dechiffrer(FluxChiffre.Nonce(prefixe, compteur), chiffre, taille,
                FluxChiffre.Aad(empreinteEntete, compteur, dernier), tag, clair);
            // A failed check throws before compteur or pos change, so no unverified plaintext is
            // ever handed out.
            if (!ok) throw new ErreurCoffre(Textes.T("Le coffre a été modifié ou endommagé : ouverture refusée pour protéger vos données."));
            compteur++; pos = 0; dispo = taille;
            if (dernier) { fini = true; gcm.Dispose(); }
            return true;
        }
        void LireTout(byte[] b, int n)
        {
            int q = 0;
            while (q < n) { int r = f.Read(b, q, n - q); if (r <= 0) throw new ErreurCoffre(Textes.T("Coffre endommagé ou incomplet.")); q += r; }
        }
        public override int Read(byte[] b, int o, int len)
        {
            // This is a loop because a block can hold zero plaintext bytes (the empty final
            // block); it returns 0 once the last block is used up.
            while (pos == dispo) { if (!Charger()) return 0; }
            int a = Math.Min(len, dispo - pos);
            Buffer.BlockCopy(clair, pos, b, o, a); pos += a; return a;
        }
        protected override void Dispose(bool d)
        {
            // The cipher is already disposed after the last block, so it is disposed here only
            // when reading stopped early; the plaintext buffer is cleared in both cases.
            if (!fini) gcm.Dispose();
            Array.Clear(clair, 0, clair.Length); base.Dispose(d);
        }
        public override void Flush() { }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
    }
}
