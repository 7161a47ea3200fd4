using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace FenleRo
{
    // Index des empreintes de malware connus. Le fichier est projeté dans l'espace
    // d'adressage tel quel : LE SYSTÈME le charge à la demande depuis le disque et
    // peut l'abandonner sous la pression mémoire. Format :
    //   [magique Int32][nombre Int64][variantes Int32]
    //   [cles UInt64 x n     triées]   <- recherche dichotomique
    //   [numéros Int32 x n]            <- index dans la table des noms (si variantes > 1)
    //        [longueur UInt16][octets UTF-8 du nom] x variantes
    // Un format inconnu est refusé, pas mal interprété.
    class IndexEmpreintes : IDisposable
    {
        MemoryMappedFile mmf;
        MemoryMappedViewAccessor acc;
        long n;
        string[] noms;
        bool avecNumeros;

        private const int MagiqueActuelle = 827868246;
        public long Nombre { get { return n; } }

        // Ouvre un fichier ; null s'il est absent ou d'un format inconnu.
        public static IndexEmpreintes Ouvrir(string chemin)
        {
            if (!File.Exists(chemin)) return null;
            // Plus petit que l'en-tête : rien — et ne plante pas en dehors du fichier
            if (new FileInfo(chemin).Length < 16) return null;
            var idx = new IndexEmpreintes();
            try
            {
                idx.mmf = MemoryMappedFile.CreateFromFile(
                    new FileStream(chemin, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete),
                    null, 0L, MemoryMappedFileAccess.Read, null, HandleInheritability.None, false);
                idx.acc = idx.mmf.CreateViewAccessor(0L, 0L, MemoryMappedFileAccess.Read);
                int magique = idx.acc.ReadInt32(0L);
                if (magique != MagiqueActuelle)
                { idx.Dispose(); return null; }
                idx.n = idx.acc.ReadInt64(4L);
                int variantes = idx.acc.ReadInt32(12L);
                idx.avecNumeros = variantes > 1;
                // For example, with n = 1000 the numbers start at 16 + 8000 = 8016, and the names
                // at 8016 + 4000 = 12016.
                long decalNum = 16L + idx.n * 8L;
                long decalVar = decalNum + (idx.avecNumeros ? idx.n * 4L : 0L);
                // At least one slot exists, so index 0 is always valid when the file has no
                // numbers.
                idx.noms = new string[Math.Max(variantes, 1)];
                for (int i = 0; i < variantes; i++)
                {
                    int longueur = idx.acc.ReadUInt16(decalVar); decalVar += 2;
                    byte[] mt = new byte[longueur];
                    idx.acc.ReadArray<byte>(decalVar, mt, 0, longueur); decalVar += longueur;
                    idx.noms[i] = Encoding.UTF8.GetString(mt);
                }
                return idx;
            }
            catch { idx.Dispose(); return null; }
        }

        // Nom de la variante pour une clé, null si absente
        public string Chercher(ulong cle)
        {
            // An empty index gives hi = -1, so the loop is skipped and null is returned.
            long lo = 0, hi = n - 1;
            while (lo <= hi)
            {
                long mi = (lo + hi) >> 1;
                ulong v = acc.ReadUInt64(16L + mi * 8L);
                if (v == cle)
                    return noms[avecNumeros ? acc.ReadInt32(16L + n * 8L + mi * 4L) : 0];
                if (v < cle) lo = mi + 1; else hi = mi - 1;
            }
            return null;
        }

        // Écrit un index trié dans un fichier « .tmp » à côté de l'emplacement voulu.
        // Les clés en double sont retirées ; rend le nombre de clés écrites.
        public static long Ecrire(string chemin, ulong[] cles, int[] numeros, int nombre, IList<string> noms)
        {
            // Keys and numbers are sorted together so each number stays with its key; when
            // duplicates are merged, the first key kept wins.
            if (numeros != null) Array.Sort(cles, numeros, 0, nombre);
            else Array.Sort(cles, 0, nombre);
            int distinct = 0;
            for (int i = 0; i < nombre; i++)
                if (distinct == 0 || cles[i] != cles[distinct - 1])
                {
                    cles[distinct] = cles[i];
                    if (numeros != null) numeros[distinct] = numeros[i];
                    distinct++;
                }
            string tmp = chemin + ".tmp";
            using (var f = new BinaryWriter(new BufferedStream(new FileStream(tmp, FileMode.Create), 1048576)))
            {
                f.Write(MagiqueActuelle);
                f.Write((long)distinct);
                // With one name or none, no numbers are written and every key maps to that single
                // name.
                bool avecNumeros = numeros != null && noms.Count > 1;
                f.Write(avecNumeros ? noms.Count : 1);
                for (int i = 0; i < distinct; i++) f.Write(cles[i]);
                if (avecNumeros) for (int i = 0; i < distinct; i++) f.Write(numeros[i]);
                foreach (string malware in avecNumeros ? noms : new List<string>(new[] { noms.Count > 0 ? noms[0] : "Malware" }))
                {
                    // Names are cut to 200 characters, keeping the UTF-8 length well below the
                    // UInt16 length prefix.
                    byte[] mt = Encoding.UTF8.GetBytes(malware.Length > 200 ? malware.Substring(0, 200) : malware);
                    f.Write((ushort)mt.Length);
                    f.Write(mt);
                }
            }
            return distinct;
        }

        public void Dispose()
        {
            try { if (acc != null) acc.Dispose(); } catch { }
            try { if (mmf != null) mmf.Dispose(); } catch { }
            acc = null; mmf = null;
        }
    }
}
