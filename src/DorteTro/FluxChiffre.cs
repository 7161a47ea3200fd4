/*
 * Write-only stream that buffers plaintext in a 1 MiB array. When that array is full and more data
 * arrives, it encrypts the array with Crypto.Gcm and writes the ciphertext, followed by a 16-byte
 * tag, to the wrapped stream. Terminer must be called once at the end: it seals the remaining
 * bytes, possibly none, as the block flagged last, then clears the buffer and disposes the cipher.
 * FluxDechiffre reuses Nonce and Aad to rebuild the same values for each block.
 */
using System;
using System.IO;
using DorteTro;

namespace DorteTro
{
    // Chiffre un flux par blocs AES-256-GCM de 1 Mio (nonce derive
    // de prefixe+compteur, AAD = en-tete + compteur + dernier). Le tampon
    // en clair est remis a zero par Terminer.
    internal class FluxChiffre : Stream
    {
        const int Bloc = 1 << 20;
        Stream f;
        Crypto.Gcm gcm;
        byte[] prefixe, empreinteEntete;
        byte[] clair = new byte[Bloc], chiffre = new byte[Bloc], tag = new byte[16];
        int n;
        ulong compteur;
        bool fini;

        public FluxChiffre(Stream f, byte[] dek, byte[] prefixe, byte[] empreinteEntete)
        {
            this.f = f; gcm = new Crypto.Gcm(dek); this.prefixe = prefixe;
            this.empreinteEntete = empreinteEntete;
        }
        public override void Write(byte[] b, int o, int len)
        {
            while (len > 0)
            {
                // A full buffer is flushed only when more bytes follow, so it is held back until
                // more data or Terminer arrives. This way the final block is always the one sealed
                // with dernier = true, even when the data size is an exact multiple of 1 MiB.
                if (n == Bloc) Vider(false);
                int a = Math.Min(Bloc - n, len);
                Buffer.BlockCopy(b, o, clair, n, a); n += a; o += a; len -= a;
            }
        }
        void Vider(bool dernier)
        {
            gcm.Chiffrer(Nonce(prefixe, compteur), clair, n, Aad(empreinteEntete, compteur, dernier), chiffre, tag);
            f.Write(chiffre, 0, n); f.Write(tag, 0, 16);
            // The counter goes up once per block, so under one key and prefix no two blocks share
            // a nonce.
            compteur++; n = 0;
        }
        public void Terminer()
        {
            if (fini) return;
            // With empty input this still writes a zero-length block, which is just a 16-byte tag;
            // this is the minimum FluxDechiffre accepts.
            Vider(true); fini = true;
            Array.Clear(clair, 0, clair.Length);
            gcm.Dispose();
        }
        // Nonce = prefixe(4) || compteur(8, big-endian) ; AAD = en-tete(32) ||
        // compteur(8) || dernier (1).
        public static byte[] Nonce(byte[] prefixe, ulong c)
        {
            var n = new byte[12]; Buffer.BlockCopy(prefixe, 0, n, 0, 4);
            // Example: c = 0x0102 gives n[10] = 0x01 and n[11] = 0x02, while bytes 4 to 9 stay
            // zero.
            for (int i = 0; i < 8; i++) n[11 - i] = (byte)(c >> (8 * i));
            return n;
        }
        public static byte[] Aad(byte[] empreinteEntete, ulong c, bool dernier)
        {
            var a = new byte[32 + 8 + 1];
            // empreinteEntete must hold at least 32 bytes and prefixe at least 4, or BlockCopy
            // throws.
            Buffer.BlockCopy(empreinteEntete, 0, a, 0, 32);
            for (int i = 0; i < 8; i++) a[39 - i] = (byte)(c >> (8 * i));
            a[40] = (byte)(dernier ? 1 : 0);
            return a;
        }
        public override void Flush() { }
        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override int Read(byte[] b, int o, int c) { throw new NotSupportedException(); }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
    }
}
