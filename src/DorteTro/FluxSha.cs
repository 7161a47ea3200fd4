/*
 * Pass-through stream that feeds every byte written to, or read from, the wrapped stream into a
 * running SHA-256 hash. The ecriture flag only decides whether CanRead or CanWrite reports true.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DorteTro
{
    // Empreinte SHA-256 progressive d'un flux : on
    // hache les octets au fil du passage, pas besoin de relire le fichier.
    internal class FluxSha : Stream
    {
        Stream f; bool ecriture;
        SHA256 sha = SHA256.Create();
        public FluxSha(Stream f, bool ecriture) { this.f = f; this.ecriture = ecriture; }
        public override void Write(byte[] b, int o, int n) { sha.TransformBlock(b, o, n, null, 0); f.Write(b, o, n); }
        public override int Read(byte[] b, int o, int n)
        {
            int r = f.Read(b, o, n);
            // Only the bytes actually returned are hashed, so short reads and the end of the
            // stream (r == 0) leave the digest correct.
            if (r > 0) sha.TransformBlock(b, o, r, null, 0);
            return r;
        }
        /// <summary>
        /// Call this once, after all data has passed through: it finalizes the hash with an empty
        /// final block and returns the 32-byte digest.
        /// </summary>
        public byte[] Terminer() { sha.TransformFinalBlock(new byte[0], 0, 0); return sha.Hash; }
        public override void Flush() { f.Flush(); }
        public override bool CanRead { get { return !ecriture; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return ecriture; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
        public override void SetLength(long v) { throw new NotSupportedException(); }
    }
}
