using System;
using Org.BouncyCastle.Crypto.Digests;

namespace DorteTro
{
    /// <summary>
    /// BLAKE2b sans clé (RFC 7693), sortie de 1 à 64 octets.
    /// </summary>
    public class Blake2b
    {
        readonly Blake2bDigest d;

        public Blake2b(int tailleSortie) { d = new Blake2bDigest(tailleSortie * 8); }

        public void Ajouter(byte[] b) { d.BlockUpdate(b, 0, b.Length); }

        /* 4 octets petit-boutistes. */
        public void AjouterU32(uint v) { Ajouter(new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) }); }

        public byte[] Terminer()
        {
            byte[] r = new byte[d.GetDigestSize()];
            d.DoFinal(r, 0);
            return r;
        }

        public static byte[] Hacher(byte[] b, int taille)
        {
            Blake2b h = new Blake2b(taille);
            h.Ajouter(b);
            return h.Terminer();
        }
    }
}
