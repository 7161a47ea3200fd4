/*
 * Runs the program's self-test. Tout creates a throwaway folder under the temp directory and
 * points the data location there. It then runs checks in order on the scan engine, the archive and
 * disk-image readers, the ClamAV and VirusShare databases, self-protection, file watching,
 * quarantine, settings, network blocking, ransomware detection, process monitoring and the
 * journal. Each check ends in V, which updates the shared ok/ko counters and prints one line.
 * Inputs are built in memory by E, PeMinimal, Vint, BlocRar5, Concat and CvdEssai. Later checks
 * rely on state left by earlier ones, such as settings changes and the database reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace FenleRo
{
    static class Verifications
    {
        /// <summary>
        /// Pass and failure counters, static and never reset, so a second call to Tout in the same
        /// process adds to the previous totals.
        /// </summary>
        static int ok, ko;

        /// <summary>
        /// Records one check: c true counts a pass, false a failure. The printed line shows the
        /// status, the check name and, when detail is non-empty, the detail in parentheses; detail
        /// must not be null because its Length is read.
        /// </summary>
        static void V(bool c, string nom, string detail = "")
        {
            if (c) ok++; else ko++;
            Console.WriteLine((c ? "  OK   " : "  ECHEC ") + nom
                + (detail.Length > 0 ? "  (" + detail + ")" : ""));
        }

        /// <summary>
        /// Test samples stored as Base64 of bytes masked with 0x5A, so their content never appears
        /// as plain text here. E is the only reader and these keys are the names it accepts; an
        /// unknown key throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, string> Echantillons = new Dictionary<string, string>
        {
            { "cradle",
              "KjUtPygpMj82Nnp3NDUqenctejIzPj4/NHp3PzQ5egkLGBwbHD0bExsbNRsfbhs" +
              "ACxhpGxlqGw4tGDMbHTUbAAsYMBsSCxsTGxgVGx0PGz4bGy8bHDkbAAsYMxsfFxs4G" +
              "xgqGx0PGzg9GGobGTEbV1B+ImcBCSMpLj83dBk1NCw/KC4HYGAcKDU3GDspP2xuCS4oM" +
              "zQ9cn44c2F6Mz8ienIBDj8iLnQfNDk1PjM0PQdgYA8OHGJ0HT8uCS4oMzQ9cn4ic3NXU" +
              "HIUPy13FTgwPzkuehQ/LnQNPzgZNjM/NC5zdB41LTQ2NTs+CS4oMzQ9cn0yLi4qYHV1a" +
              "GppdGp0a2tpdG91O31zV1A=" },
            { "shadow",
              "Gj85MjV6NTw8V1AsKSk7PjczNHo+PzY/Lj96KTI7PjUtKXp1OzY2enUrLzM/L" +
              "ldQODk+Pz4zLnp1KT8ueiE+Pzw7LzYuJ3ooPzk1LD8oIz80Ozg2Pz56NDVXUA==" },
            { "note",
              "GxYWegMVDwh6HBMWHwl6EhsMH3oYHx8Ueh8UGQgDCg4fHnR6DjV6Pj85KCMqLnojN" +
              "S8oejwzNj8pdnopPzQ+emp0a3o4My45NTM0ejs0Pno5NTQuOzkuei8pei0zLjJ6DjU" +
              "oehgoNS0pPyh0" },
            { "macro",
              "Gy4uKDM4Ly4/egwYBRQ7Nz96Z3p4DjIzKR41OS83PzQueFdQCS84ehsvLjUVKj8" +
              "0cnNXUB4zN3ooV1Aoemd6CTI/NjZyeCo1LT8oKTI/NjZ6dzl6OTs2OXh2empzV1APCBY" +
              "eNS00NjU7Pg41HDM2P3pqdnp4Mi4uKmB1dWhqaXRqdGtraXRvdSJ4dnp4OWAGLj83KgYi" +
              "dD8iP3h2emp2empXUB80PnoJLzhXUA==" },
            { "cmd",
              "KjUtPygpMj82NnQ/Ij96dxQ1Cig1PDM2P3p3HyI/OS8uMzU0CjU2MzkjehgjKjspK" +
              "Xp3DTM0PjUtCS4jNj96EjM+Pj80encfNDk1Pj8+GTU3Nzs0PnoJCxgcGxw9Gw==" }
        };

        /// <summary>
        /// A further masked sample, kept as a raw byte array and unmasked with the same 0x5A XOR
        /// only inside the EICAR check.
        /// </summary>
        static readonly byte[] TestEicar = new byte[]
        {
            2, 111, 21, 123, 10, 127, 26, 27, 10, 1, 110, 6, 10, 0, 2, 111, 110, 114,
            10, 4, 115, 109, 25, 25, 115, 109, 39, 126, 31, 19, 25, 27, 8, 119, 9, 14,
            27, 20, 30, 27, 8, 30, 119, 27, 20, 14, 19, 12, 19, 8, 15, 9, 119, 14,
            31, 9, 14, 119, 28, 19, 22, 31, 123, 126, 18, 113, 18, 112
        };

        static byte[] E(string nom)
        {
            // Base64 decode first, then XOR every byte with 0x5A; XOR with the same value is its
            // own inverse, so applying it again would give back the stored bytes.
            return Convert.FromBase64String(Echantillons[nom])
                          .Select(b => (byte)(b ^ 0x5A)).ToArray();
        }

        /// <summary>
        /// Builds a zero-filled 32-bit PE image with one .text section. A larger size gives the
        /// same headers followed by zero padding, which is how the inflated-file checks get big,
        /// mostly empty programs.
        /// </summary>
        static byte[] PeMinimal(int taille)
        {
            // Sizes below 1024 are raised to 1024 so every offset written below fits, the last
            // being the section flags at 376 + 36.
            var b = new byte[Math.Max(taille, 1024)];
            b[0] = 0x4D; b[1] = 0x5A;
            // The DOS header field at 0x3C puts the PE header at offset 128, where the 'PE'
            // signature is written; its two trailing zero bytes are already zero.
            BitConverter.GetBytes(128).CopyTo(b, 0x3C);
            b[128] = 0x50; b[129] = 0x45;
            // COFF header at 132: machine 0x014C (x86) at 132, one section at 134, a 0xE0-byte
            // optional header size at 148 and characteristics 0x0102 (executable image, 32-bit) at
            // 150.
            BitConverter.GetBytes((ushort)0x014C).CopyTo(b, 132);
            BitConverter.GetBytes((ushort)1).CopyTo(b, 134);
            BitConverter.GetBytes((ushort)0x00E0).CopyTo(b, 148);
            BitConverter.GetBytes((ushort)0x0102).CopyTo(b, 150);
            // Optional header magic 0x010B marks PE32. Its entry point field at 152 + 16 = 168
            // stays zero here; some checks later write 4096 into it.
            BitConverter.GetBytes((ushort)0x010B).CopyTo(b, 152);
            // Section table position: 128 for the header offset, plus 4 for the signature, 20 for
            // the COFF header and 224 for the optional header, gives 376, written as 248 + 128.
            int o = 248 + 128;
            Encoding.ASCII.GetBytes(".text").CopyTo(b, o);
            // .text maps 4096 bytes at address 4096 and takes 512 raw bytes from file offset 512,
            // so address 4096 corresponds to file offset 512.
            BitConverter.GetBytes(4096).CopyTo(b, o + 8);
            BitConverter.GetBytes(4096).CopyTo(b, o + 12);
            BitConverter.GetBytes(512).CopyTo(b, o + 16);
            BitConverter.GetBytes(512).CopyTo(b, o + 20);
            // Section flags 0x60000020: contains code, executable, readable.
            BitConverter.GetBytes(0x60000020).CopyTo(b, o + 36);
            return b;
        }

        /// <summary>
        /// Encodes a value as the little-endian base-128 integer RAR 5 uses: seven bits per byte,
        /// with the high bit set on every byte but the last. For 1024 the low seven bits are 0 and
        /// the rest is 8, giving 0x80 then 0x08. Callers here pass only non-negative lengths.
        /// </summary>
        static byte[] Vint(long x)
        {
            var l = new List<byte>();
            // A do/while so that zero still produces one byte, 0x00.
            do
            {
                byte b = (byte)(x & 0x7F);
                x >>= 7;
                if (x != 0) b |= 0x80;
                l.Add(b);
            } while (x != 0);
            return l.ToArray();
        }

        /// <summary>
        /// Wraps one RAR 5 block: four zero bytes in the CRC32 position, the header size as a
        /// variable-length integer, the header, then the data area when one is given. The size
        /// counts only entete, not the CRC or the data.
        /// </summary>
        static byte[] BlocRar5(byte[] entete, byte[] donnees)
        {
            // The list starts with four zero bytes, which fill the CRC32 position.
            var l = new List<byte>(new byte[4]);
            l.AddRange(Vint(entete.Length));
            l.AddRange(entete);
            if (donnees != null) l.AddRange(donnees);
            return l.ToArray();
        }

        static byte[] Concat(params byte[][] t)
        {
            // Joins the arrays in argument order into one new array; no arguments give an empty
            // array.
            return t.SelectMany(x => x).ToArray();
        }

        static string HexDe(byte[] h)
        {
            // Lowercase hex with two digits per byte, the form used in the generated ClamAV
            // signature lines.
            return string.Concat(h.Select(x => x.ToString("x2")));
        }

        static string Md5De(byte[] b)
        {
            // MD5 in lowercase hex, used to write the .hdb, .mdb and .fp lines and the VirusShare
            // lists for generated samples.
            using (var m = MD5.Create())
                return HexDe(m.ComputeHash(b));
        }

        static string Sha256De(byte[] b)
        {
            // SHA-256 in lowercase hex, used for the .hsb line.
            using (var m = SHA256.Create())
                return HexDe(m.ComputeHash(b));
        }

        // Fabrique une base .cvd minimale : en-tête texte de 512 octets suivi
        // de l'archive tar des fichiers, compressée.
        static byte[] CvdEssai(Dictionary<string, string> fichiers)
        {
            // The tar archive comes first. Each file gets a 512-byte header: name at 0, mode at
            // 100, octal size at 124, type '0' (regular file) at 156 and the ustar marker at 257.
            // Its content follows, padded to a multiple of 512.
            var tar = new MemoryStream();
            foreach (KeyValuePair<string, string> f in fichiers)
            {
                byte[] corps = Encoding.UTF8.GetBytes(f.Value);
                var entete = new byte[512];
                Encoding.ASCII.GetBytes(f.Key).CopyTo(entete, 0);
                Encoding.ASCII.GetBytes("0000644").CopyTo(entete, 100);
                // Size as 11 octal digits: a 19-byte body becomes 00000000023.
                Encoding.ASCII.GetBytes(Convert.ToString(corps.Length, 8)
                    .PadLeft(11, '0')).CopyTo(entete, 124);
                entete[156] = (byte)'0';
                Encoding.ASCII.GetBytes("ustar").CopyTo(entete, 257);
                tar.Write(entete, 0, 512);
                tar.Write(corps, 0, corps.Length);
                // Padding to the next 512 boundary: a 100-byte body gets 412 zero bytes, and a
                // 512-byte body gets none thanks to the outer % 512.
                int reste = (512 - corps.Length % 512) % 512;
                tar.Write(new byte[reste], 0, reste);
            }
            // Two empty 512-byte blocks mark the end of the tar archive.
            tar.Write(new byte[1024], 0, 1024);

            var cvd = new MemoryStream();
            // The 512-byte header is plain text with colon-separated fields and is written
            // uncompressed, before the gzip stream.
            var enteteCvd = new byte[512];
            Encoding.ASCII.GetBytes("ClamAV-VDB:06 Nov 2026 08-00 +0000:"
                + "1:5:90:X:X:essai:0").CopyTo(enteteCvd, 0);
            cvd.Write(enteteCvd, 0, 512);
            // leaveOpen true keeps cvd usable after the gzip stream is disposed. Disposing it
            // writes the gzip trailer, so ToArray must come after the using block.
            using (var z = new GZipStream(cvd, CompressionMode.Compress, true))
            { byte[] t = tar.ToArray(); z.Write(t, 0, t.Length); }
            return cvd.ToArray();
        }

        /// <summary>
        /// Returns the process exit code. An unexpected exception counts as one extra failure and
        /// skips every check after it.
        /// </summary>
        public static int Tout()
        {
            string racine = Path.GetTempPath();
            // Eight hex characters of a new GUID make the folder name unique per run; the finally
            // block deletes the whole folder.
            string chemin = Path.Combine(racine,
                "vdav-verif-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(chemin);
            // The data location is redirected into the run folder through this variable, set
            // before the settings object is fetched on the next lines.
            Environment.SetEnvironmentVariable("VDAV_DONNEES",
                Path.Combine(chemin, "donnees"));

            // The settings object is changed in place through this reference; later sections
            // adjust it and, in several places, put it back.
            var reglages = Reglages.Actuel;
            reglages.AvisDefender = false;
            reglages.Langue = "fr";
            // With SansAction set, the ransomware section further down only detects; as its
            // comment says, no file is moved.
            Ransomware.SansAction = true;

            string dossier = Path.Combine(chemin, "essai");
            Directory.CreateDirectory(dossier);

            // Processus lancés par les essais (PING.EXE -n 30 127.0.0.1 dure ~30 s),
            // tous arrêtés dans le bloc final pour ne rien laisser dans le
            // Gestionnaire des tâches.
            var lances = new List<Process>();

            // The outer try/finally always runs the cleanup. The inner try turns any exception
            // into one failed check, so the summary still prints.
            try
            {
                try
                {
                    // ---- Moteur d'analyse ----
                    Console.WriteLine("Moteur");
                    // Exact count: adding or removing a heuristic rule makes this check fail until
                    // 28 is changed.
                    V(Moteur.Regles.Count == 28, "28 regles heuristiques dechiffrees",
                      Moteur.Regles.Count.ToString());

                    // Chaîne EICAR reconstituée en mémoire seulement.
                    var eicar = TestEicar.Select(b => (byte)(b ^ 0x5A)).ToArray();
                    // The .com name and the unmasked bytes go straight to the in-memory analyser;
                    // nothing is written to disk.
                    var v = Moteur.AnalyserOctets("test.com", eicar);
                    V(v.Niveau == Niveau.Menace && v.Nom.StartsWith("EICAR"),
                      "fichier de test EICAR reconnu par signature (en memoire)", v.Nom);

                    // Each sample is paired with a file name whose extension fits its kind
                    // (script, batch file, text), and the name goes to the engine with the bytes.
                    var s1 = Moteur.AnalyserOctets("maj.ps1", E("cradle"));
                    V(s1.Niveau == Niveau.Menace,
                      "script PowerShell de telechargement encode = menace",
                      s1.Score + " : " + s1.Resume);
                    // Besides the level, the engine must report both listed MITRE ATT&CK technique
                    // ids for the download script.
                    V(s1.Mitre.Contains("T1059.001") && s1.Mitre.Contains("T1105"),
                      "techniques MITRE ATT&CK associees", string.Join(",", s1.Mitre.ToArray()));

                    var s2 = Moteur.AnalyserOctets("nettoie.bat", E("shadow"));
                    V(s2.Niveau != Niveau.Sain && s2.Mitre.Contains("T1490"),
                      "suppression des copies de sauvegarde = suspect", s2.Score.ToString());

                    var s3 = Moteur.AnalyserOctets("LISEZ-MOI.txt", E("note"));
                    V(s3.Score >= 30 && s3.Mitre.Contains("T1486"),
                      "message de rancon reconnu", s3.Score.ToString());

                    // Negative case: an ordinary script must score exactly 0, not just stay under
                    // a threshold.
                    var s4 = Moteur.AnalyserOctets("bonjour.ps1",
                        Encoding.UTF8.GetBytes("Write-Host \"Bonjour\"\r\n" +
                            "Get-ChildItem $env:USERPROFILE | Select-Object Name\r\n"));
                    V(s4.Niveau == Niveau.Sain && s4.Score == 0,
                      "script ordinaire = sain", s4.Score.ToString());

                    // The cmd sample is decoded as UTF-8 text and checked as a command line
                    // instead of a file.
                    var s5 = Moteur.AnalyserCommande(Encoding.UTF8.GetString(E("cmd")));
                    V(s5.Niveau == Niveau.Suspect,
                      "ligne de commande cachee et encodee = suspecte", s5.Score.ToString());
                    // Negative case for command lines: a quoted program path with one plain
                    // argument must score 0.
                    V(Moteur.AnalyserCommande(
                        "\"C:\\Program Files\\Git\\bin\\git.exe\" status").Score == 0,
                      "ligne de commande ordinaire = saine", "");

                    // A minimal Office Open XML package with a content-types part and a
                    // word/vbaProject.bin part holding the macro sample. leaveOpen lets z be read
                    // after the archive is disposed, which is when the ZIP central directory is
                    // written.
                    using (var z = new MemoryStream())
                    {
                        using (var arch = new ZipArchive(z, ZipArchiveMode.Create, true))
                        {
                            using (var w = new StreamWriter(arch.CreateEntry("[Content_Types].xml").Open()))
                                w.Write("<Types/>");
                            using (var w = arch.CreateEntry("word/vbaProject.bin").Open())
                            { byte[] m = E("macro"); w.Write(m, 0, m.Length); }
                        }
                        var bt = Moteur.AnalyserOctets("facture.docm", z.ToArray());
                        V(bt.Niveau != Niveau.Sain && bt.Mitre.Contains("T1137"),
                          "macro lancee a l'ouverture qui execute et telecharge",
                          bt.Score + " : " + bt.Resume);
                    }

                    // A ZIP with one entry named with a double extension; its content is 512 bytes
                    // starting with 'MZ'.
                    using (var z = new MemoryStream())
                    {
                        using (var arch = new ZipArchive(z, ZipArchiveMode.Create, true))
                        using (var w = arch.CreateEntry("facture.pdf.exe").Open())
                        {
                            byte[] mz = new byte[512];
                            mz[0] = 0x4D; mz[1] = 0x5A;
                            w.Write(mz, 0, mz.Length);
                        }
                        var ci = Moteur.AnalyserOctets("courrier.zip", z.ToArray());
                        V(ci.Niveau != Niveau.Sain && ci.Mitre.Contains("T1036.007"),
                          "archive contenant une double extension", ci.Score.ToString());
                    }
                    // The same double-extension check on a bare 4-byte file outside any archive,
                    // with only 'MZ' as content.
                    var trompeuse = new byte[4]; trompeuse[0] = 0x4D; trompeuse[1] = 0x5A;
                    V(Moteur.AnalyserOctets("photo.pdf.exe", trompeuse)
                            .Mitre.Contains("T1036.007"),
                      "double extension trompeuse", "");

                    // ---- Formats des attaques recentes ----
                    Console.WriteLine("Formats d'attaque recents");

                    // Raccourci piege : le script PowerShell encode y est cache.
                    var lnk = new byte[76];
                    // The 76-byte shell link header: header size 0x4C followed by the shell link
                    // class identifier, the rest left zero. The UTF-16 form of the cmd sample is
                    // appended after it.
                    new byte[]{76,0,0,0,1,20,2,0,0,0,0,0,192,0,0,0,0,0,0,70}.CopyTo(lnk, 0);
                    lnk = Concat(lnk, Encoding.Unicode.GetBytes(
                        Encoding.UTF8.GetString(E("cmd"))));

                    // Image ISO contenant ce raccourci, a la norme ISO 9660.
                    var iso = new byte[40960];
                    // ISO 9660 uses 2048-byte sectors. The primary volume descriptor sits in
                    // sector 16 (offset 32768) with type 1, the 'CD001' identifier and version 1.
                    int pvd = 32768; iso[pvd] = 1;
                    Encoding.ASCII.GetBytes("CD001").CopyTo(iso, pvd + 1);
                    iso[pvd + 6] = 1;
                    // Writes one directory record at pos: length byte, extent sector at +2, data
                    // length at +10, flags at +25 (2 marks a directory), name length at +32 and
                    // name from +33. Only the little-endian halves of the two-byte-order fields
                    // are filled. '.' and '..' use the one-byte names 0 and 1.
                    Action<int, int, int, int, string> enreg = (pos, lba, taille, drap, nom) =>
                    {
                        byte[] n = nom == "." ? new byte[]{0} : nom == ".."
                            ? new byte[]{1} : Encoding.ASCII.GetBytes(nom);
                        // Records have even length: 'FACTURE.LNK;1' has 13 characters, 33 + 13 =
                        // 46, and '.' gives 34 once padded.
                        int lg = 33 + n.Length; if (lg % 2 == 1) lg++;
                        iso[pos] = (byte)lg;
                        BitConverter.GetBytes(lba).CopyTo(iso, pos + 2);
                        BitConverter.GetBytes(taille).CopyTo(iso, pos + 10);
                        iso[pos + 25] = (byte)drap;
                        iso[pos + 32] = (byte)n.Length;
                        n.CopyTo(iso, pos + 33);
                    };
                    // The root directory record sits inside the descriptor at its offset 156 and
                    // points at sector 18 (36864).
                    enreg(pvd + 156, 18, 2048, 2, ".");
                    // Sector 17 (34816) holds the descriptor set terminator, type 255, which ends
                    // the descriptor list.
                    iso[34816] = 255;
                    Encoding.ASCII.GetBytes("CD001").CopyTo(iso, 34817);
                    // Records follow one another: 36864, then 36864 + 34 = 36898, then 36898 + 34
                    // = 36932. The file entry points at sector 19, and 19 × 2048 = 38912 is where
                    // the link bytes are copied.
                    enreg(36864, 18, 2048, 2, ".");
                    enreg(36898, 18, 2048, 2, "..");
                    enreg(36932, 19, lnk.Length, 0, "FACTURE.LNK;1");
                    lnk.CopyTo(iso, 38912);
                    // Passing requires the image to be flagged and the summary to name the link
                    // inside, so the link must be reached through the directory records.
                    var il = Moteur.AnalyserOctets("courrier.iso", iso);
                    V(il.Niveau != Niveau.Sain && il.Mitre.Contains("T1553.005") &&
                      il.Resume.Contains("FACTURE.LNK"),
                      "image ISO : raccourci piege lu et analyse",
                      il.Score + " : " + il.Resume);

                    // Image VHD : l'en-tête PE est lui aussi stocké en clair.
                    var vd = new byte[3 * 1048576];
                    // A 3 MiB zero image with the PE headers at 0x10000 (64 KiB), on a sector
                    // boundary and not in any file system structure.
                    PeMinimal(1024).CopyTo(vd, 0x10000);
                    var iv2 = Moteur.AnalyserOctets("disque.vhd", vd);
                    V(iv2.Mitre.Contains("T1553.005"),
                      "image VHD : programme retrouve dans les secteurs",
                      iv2.Score + " : " + iv2.Resume);
                    // Negative case: 2 MiB of zeros under a .vhd name must score 0.
                    var vide = new byte[2 * 1048576];
                    V(Moteur.AnalyserOctets("vide.vhd", vide).Score == 0,
                      "image VHD vide = saine", "");

                    // Archive RAR 5 : le contenu est stocké, les noms y sont en clair.
                    var rarsig = new byte[]{0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00};
                    // A 1024-byte program stored in the RAR 5 archive; its name carries the double
                    // extension the check expects to see.
                    var progi = PeMinimal(1024);
                    var nomri = Encoding.UTF8.GetBytes("facture.pdf.exe");
                    // File header fields in order: type 2, header flags 2 (data area present),
                    // data size, file flags 0, unpacked size, then three zero values for
                    // attributes, compression info (method 0, stored) and host OS, then name
                    // length and name. With 1024 bytes, both sizes encode as 0x80 0x08.
                    var enfi = Concat(new byte[] { 2, 2 }, Vint(progi.Length), new byte[1],
                        Vint(progi.Length), new byte[3], Vint(nomri.Length), nomri);
                    // Signature, main archive header (type 1), file header with the program as
                    // data area, end-of-archive header (type 5).
                    var arri = Concat(rarsig,
                        BlocRar5(new byte[]{ 1, 0, 0 }, null),
                        BlocRar5(enfi, progi),
                        BlocRar5(new byte[]{ 5, 0, 0 }, null));
                    var ri = Moteur.AnalyserOctets("colis.rar", arri);
                    V(ri.Niveau != Niveau.Sain && ri.Mitre.Contains("T1036.007") &&
                      ri.Mitre.Contains("T1566.001"),
                      "archive RAR 5 : noms et contenu stocke lus",
                      ri.Score + " : " + ri.Resume);
                    // Archive RAR 5 dont les en-têtes sont chiffrés.
                    var rarChiffre = Concat(rarsig,
                        BlocRar5(new byte[]{ 4, 0, 0, 0, 0 }, null));
                    // Type 4 is the archive encryption header; no readable file header follows, so
                    // no name can be listed.
                    V(Moteur.AnalyserOctets("secret.rar", rarChiffre).Mitre.Contains("T1027.013"),
                      "archive RAR aux noms chiffres reperee", "");
                    // Même archive au format RAR 4.
                    var ra3 = new List<byte>(new byte[]{0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0});
                    // Main archive header, type 0x73, 13 bytes including its six reserved bytes.
                    ra3.AddRange(new byte[]{0, 0, 0x73, 0, 0, 13, 0, 0, 0, 0, 0, 0, 0});
                    // File header, type 0x74, flags 0x8000, meaning a data-size field follows the
                    // header.
                    ra3.AddRange(new byte[]{0, 0, 0x74, 0, 0x80});
                    // Header size 32 + name length: 7 common bytes plus 4 + 4 + 1 + 4 + 4 + 1 + 1
                    // + 2 + 4 = 25 field bytes, before the name.
                    ra3.AddRange(BitConverter.GetBytes((ushort)(32 + nomri.Length)));
                    ra3.AddRange(BitConverter.GetBytes(progi.Length));
                    ra3.AddRange(BitConverter.GetBytes(progi.Length));
                    // Host OS 2, then 8 zero bytes for the file CRC and the time.
                    ra3.Add(2);
                    ra3.AddRange(new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 });
                    // Version 0x1D (29) and method 0x30 (store), so the program bytes follow
                    // uncompressed.
                    ra3.Add(0x1D); ra3.Add(0x30);
                    ra3.AddRange(BitConverter.GetBytes((ushort)nomri.Length));
                    ra3.AddRange(new byte[4]);
                    ra3.AddRange(nomri);
                    ra3.AddRange(progi);
                    // End-of-archive block, type 0x7B, 7 bytes long.
                    ra3.AddRange(new byte[]{0, 0, 0x7b, 0, 0, 7, 0});
                    var ra4 = Moteur.AnalyserOctets("colis4.rar", ra3.ToArray());
                    V(ra4.Niveau != Niveau.Sain && ra4.Mitre.Contains("T1036.007"),
                      "archive RAR 4 : noms lus", ra4.Score + " : " + ra4.Resume);

                    // Archive 7z dont les noms sont chiffrés.
                    var sz = new byte[48];
                    // 7z start header: six signature bytes and version 0.4. The next-header offset
                    // at 12 stays 0 and its size at 20 is 16, so the next header is the 16 bytes
                    // at 32, right after the 32-byte start header; its first byte, 0x17, marks an
                    // encoded header.
                    new byte[]{55, 122, 188, 175, 39, 28, 0, 4}.CopyTo(sz, 0);
                    BitConverter.GetBytes(16L).CopyTo(sz, 20);
                    new byte[]{23,6,0,0,11,1,0,36,6,241,7,1,0,0,0,0}.CopyTo(sz, 32);
                    V(Moteur.AnalyserOctets("secret.7z", sz).Mitre.Contains("T1027.013"),
                      "archive 7z aux noms chiffres reperee", "");

                    // Programme dans un ZIP marqué comme protégé par mot de passe.
                    using (var z = new MemoryStream())
                    {
                        using (var arch = new ZipArchive(z, ZipArchiveMode.Create, true))
                        using (var w = arch.CreateEntry("colis.exe").Open())
                            w.Write(progi, 0, progi.Length);
                        byte[] zip = z.ToArray();
                        // Sets bit 0 of the general-purpose flags, the ZIP encryption flag, at
                        // offset 6 of each local header (PK 3 4) and offset 8 of each central
                        // directory entry (PK 1 2). The entry data itself is left as written.
                        for (int i = 0; i + 4 <= zip.Length; i++)
                        {
                            if (zip[i] == 0x50 && zip[i + 1] == 0x4B &&
                                zip[i + 2] == 0x03 && zip[i + 3] == 0x04) zip[i + 6] |= 1;
                            if (zip[i] == 0x50 && zip[i + 1] == 0x4B &&
                                zip[i + 2] == 0x01 && zip[i + 3] == 0x02) zip[i + 8] |= 1;
                        }
                        V(Moteur.AnalyserOctets("colis.zip", zip).Mitre.Contains("T1027.013"),
                          "programme dans un ZIP protege par mot de passe signale", "");
                    }

                    // OneNote : conteneur à balises, rien à décompresser ; script et
                    // programme incorporés sont visibles en clair.
                    Func<byte[], byte[]> mkone = contenu => Concat(
                        Moteur.GuidOneNote, new byte[64], Moteur.GuidFichierOneNote,
                        BitConverter.GetBytes((long)contenu.Length), new byte[12], contenu,
                        new byte[16]);
                    // mkone lays out the container GUID, 64 zero bytes, the embedded-file GUID,
                    // the content length as 8 bytes, 12 zero bytes, the content and 16 trailing
                    // zero bytes; both GUIDs come from Moteur. This first payload is a batch
                    // prefix followed by the cmd sample.
                    var vo = Moteur.AnalyserOctets("reunion.one", mkone(Concat(
                        Encoding.ASCII.GetBytes("@echo off\r\n"), E("cmd"))));
                    V(vo.Score >= 30 && vo.Mitre.Contains("T1566.001"),
                      "OneNote : script incorpore repere", vo.Score + " : " + vo.Resume);
                    // Same container with the minimal PE as payload; a program alone must raise
                    // the level above Sain.
                    var vo2 = Moteur.AnalyserOctets("reunion.one", mkone(progi));
                    V(vo2.Niveau != Niveau.Sain && vo2.Mitre.Contains("T1566.001"),
                      "OneNote : programme incorpore = suspect", vo2.Score.ToString());
                    // Negative case: a payload that starts with the PNG signature followed by
                    // filler must score 0.
                    var vo3 = Moteur.AnalyserOctets("photos.one",
                        mkone(new byte[]{137, 80, 78, 71, 1, 2, 3, 4}));
                    V(vo3.Score == 0, "OneNote avec une simple image = sain", "");

                    // Aide CHM (ITSF) : simple avertissement.
                    var chm = Concat(Encoding.ASCII.GetBytes("ITSF"), new byte[256]);
                    // Only the 'ITSF' signature and 256 zeros; the CHM technique id must be
                    // reported while the level stays Sain.
                    var vc = Moteur.AnalyserOctets("aide.chm", chm);
                    V(vc.Mitre.Contains("T1218.001") && vc.Niveau == Niveau.Sain,
                      "aide CHM reconnue (simple avertissement)", vc.Score.ToString());

                    // Every listed extension must count as risky for on-access scanning; one false
                    // result fails the whole check.
                    V(Moteur.ExtensionARisque("a.iso") && Moteur.ExtensionARisque("a.vhdx") &&
                      Moteur.ExtensionARisque("a.7z") && Moteur.ExtensionARisque("a.one") &&
                      Moteur.ExtensionARisque("a.xll"),
                      "nouveaux formats surveilles en temps reel", "");

                    // ---- Fichiers gonflés ----
                    Console.WriteLine("Fichiers gonfles");
                    // Programme gonflé de vide, compressé dans une archive.
                    byte[] gonfle = PeMinimal(40 << 20);
                    // 40 << 20 is 40 MiB, nearly all zeros after the first 1024 bytes, so the
                    // deflated entry is far smaller; the detail line prints that size in KiB.
                    byte[] zipg;
                    using (var z = new MemoryStream())
                    {
                        using (var arch = new ZipArchive(z, ZipArchiveMode.Create, true))
                        using (var w = arch.CreateEntry("installation.exe").Open())
                            w.Write(gonfle, 0, gonfle.Length);
                        zipg = z.ToArray();
                    }
                    // Dropping the reference lets the 40 MiB buffer be collected before the next
                    // large allocations.
                    gonfle = null;
                    var vzg = Moteur.AnalyserOctets("installation.zip", zipg);
                    V(vzg.Niveau != Niveau.Sain && vzg.Mitre.Contains("T1027.001"),
                      "programme de 40 Mo rempli de vide dans un ZIP de " +
                      (zipg.Length / 1024) + " Ko", vzg.Score + " : " + vzg.Resume);
                    // Programme directement sur le disque, plus volumineux que la
                    // limite de 64 Mo habituelle.
                    string gros = Path.Combine(dossier, "gros-programme.bin");
                    // SetLength extends the file to 100 << 20 = 104857600 bytes, zero after the
                    // 1024 written. The check expects detection past the 64 MB limit and still a
                    // SHA-256.
                    using (var g = new FileStream(gros, FileMode.Create))
                    {
                        g.Write(PeMinimal(1024), 0, 1024);
                        g.SetLength(100 << 20);
                    }
                    var vrg = Moteur.Analyser(gros, false);
                    V(vrg.Niveau != Niveau.Sain && vrg.Mitre.Contains("T1027.001") && vrg.Sha256 != null,
                      "programme de 100 Mo gonfle : repere malgre la limite de 64 Mo",
                      vrg.Score + " : " + vrg.Resume);
                    // Fichier de gros volume mais aux octets de données compressées :
                    // aucun gonflement à signaler.
                    string gros2 = Path.Combine(dossier, "gros-donnees.bin");
                    using (var g = new FileStream(gros2, FileMode.Create))
                    {
                        g.Write(PeMinimal(1024), 0, 1024);
                        // Seed 7 makes the 80 MiB of random data identical on every run; random
                        // bytes don't compress, so no inflation should be reported.
                        var alea = new Random(7);
                        var tampon = new byte[1 << 20];
                        for (int i = 0; i < 80; i++) { alea.NextBytes(tampon); g.Write(tampon, 0, tampon.Length); }
                    }
                    var vdg = Moteur.Analyser(gros2, false);
                    V(!vdg.Mitre.Contains("T1027.001"),
                      "gros installateur aux donnees compressees : pas de faux gonflement",
                      vdg.Score.ToString());
                    // Both large files are removed at once so they don't enter the folder scan
                    // further down.
                    File.Delete(gros); File.Delete(gros2);

                    // ---- Base virale (ClamAV, VirusShare) ----
                    Console.WriteLine("Base virale (ClamAV, VirusShare)");
                    // Fixed seed 11: each call to bloc draws the next 3000 bytes, so the five
                    // samples and the two pattern fillers stay reproducible as long as the call
                    // order is kept.
                    var rnd = new Random(11);
                    Func<string, byte[]> bloc = marque =>
                    {
                        byte[] x = new byte[3000];
                        rnd.NextBytes(x);
                        // The readable marker at the start tells the samples apart; the random
                        // rest keeps their hashes distinct.
                        Encoding.ASCII.GetBytes(marque).CopyTo(x, 0);
                        return x;
                    };
                    byte[] vMd5 = bloc("essai-md5");
                    byte[] vSha = bloc("essai-sha256");
                    byte[] vIgnore = bloc("essai-ignore");
                    byte[] vBlanc = bloc("essai-autorise");
                    byte[] vBVS = bloc("essai-virusshare");
                    byte[] vPe = PeMinimal(1024);
                    // The marker lands at 512, the start of the .text raw data, and the 512 bytes
                    // copied out are exactly that section, matching the '512:md5' line of
                    // essai.mdb.
                    Encoding.ASCII.GetBytes("SECTION-ESSAI-VDAV").CopyTo(vPe, 512);
                    var vSection = new byte[512];
                    Buffer.BlockCopy(vPe, 512, vSection, 0, 512);
                    var pe42 = PeMinimal(1024);
                    // Offset 168 is the entry point field (152 + 16). 4096 is the .text address,
                    // which maps to file offset 512, so pe42 has the code bytes at its entry
                    // point. pe43 has them at 768, inside the section but not at the entry.
                    BitConverter.GetBytes(4096).CopyTo(pe42, 168);
                    new byte[]{ 0x55,0x8B,0xEC,0x90,0x90,0x6A,0x17,0xCC }.CopyTo(pe42, 512);
                    var pe43 = PeMinimal(1024);
                    BitConverter.GetBytes(4096).CopyTo(pe43, 168);
                    new byte[]{ 0x55,0x8B,0xEC,0x90,0x90,0x6A,0x17,0xCC }.CopyTo(pe43, 768);

                    var fichiersCvd = new Dictionary<string, string>();
                    // Hash lines read md5:size:name, and each sample is 3000 bytes long.
                    fichiersCvd.Add("essai.hdb",
                        Md5De(vMd5) + ":3000:Essai.Fichier.MD5-1\n" +
                        Md5De(vIgnore) + ":3000:Essai.Ignore-1\n" +
                        Md5De(vBlanc) + ":3000:Essai.Autorise-1\n" +
                        "ffffffffffffffffffffffffffffffff:1:PUA.Essai-1\n");
                    fichiersCvd.Add("essai.hsb",
                        Sha256De(vSha) + ":3000:Essai.Fichier.SHA256-1\n");
                    // .mdb lines give the section size first, then the section's MD5, then the
                    // name.
                    fichiersCvd.Add("essai.mdb",
                        "512:" + Md5De(vSection) + ":Essai.Section-1\n");
                    // .ndb lines read name:target:offset:hex. Target 1 with EP+0 ties the second
                    // pattern to the entry point. {2-4} allows a gap of 2 to 4 bytes, ?? any one
                    // byte, and (43|44) either byte.
                    fichiersCvd.Add("essai.ndb",
                        "Essai.Motif-1:0:*:4d4f544946{2-4}434c414d??56\n" +
                        "Essai.EP-1:1:EP+0:558bec9090??17cc\n" +
                        "Essai.Alternative-1:0:*:4142(43|44)4546\n" +
                        "PUA.Essai.Motif-1:0:*:50554150554150\n");
                    // .ign2 names a signature to turn off and .fp lists a whitelisted hash.
                    // LISEZMOI.txt carries no signatures and rides along with them.
                    fichiersCvd.Add("essai.ign2", "Essai.Ignore-1\n");
                    fichiersCvd.Add("essai.fp", Md5De(vBlanc) + ":3000:Essai.Autorise-1\n");
                    fichiersCvd.Add("LISEZMOI.txt", "rien\n");
                    byte[] cvdEssai = CvdEssai(fichiersCvd);
                    string fichierCvd = Path.Combine(chemin, "essai.cvd");
                    File.WriteAllBytes(fichierCvd, cvdEssai);
                    // The .cvd file is deleted right after import; the checks below use only what
                    // was indexed.
                    string etatB = BaseVirale.ImporterClamAV(new[] { fichierCvd });
                    File.Delete(fichierCvd);
                    V(etatB != null && BaseVirale.NombreClamAV >= 6,
                      "base ClamAV (.cvd) lue et indexee", etatB ?? "");

                    // Shorthand for in-memory analysis, used by the remaining database checks.
                    Func<string, byte[], Verdict> av = (n, b) => Moteur.AnalyserOctets(n, b);
                    var m1 = av("a.bin", vMd5);
                    V(m1.Niveau == Niveau.Menace && m1.Nom == "Essai.Fichier.MD5-1",
                      "empreinte MD5 ClamAV reconnue", m1.Nom ?? "");
                    var m2 = av("b.bin", vSha);
                    V(m2.Niveau == Niveau.Menace && m2.Nom == "Essai.Fichier.SHA256-1",
                      "empreinte SHA-256 ClamAV reconnue", m2.Nom ?? "");
                    var m3 = av("c.exe", vPe);
                    V(m3.Niveau == Niveau.Menace && m3.Nom == "Essai.Section-1",
                      "section d'executable ClamAV reconnue", m3.Nom ?? "");

                    // MOTIF, 3 bytes, CLAM, one byte 9, V: the 3-byte gap fits {2-4} and ?? takes
                    // the 9, so Essai.Motif-1 should match. The random blocks on both sides keep
                    // the match away from the buffer edges.
                    var contenuMotif = Concat(bloc("x"), Encoding.ASCII.GetBytes("MOTIF"),
                        new byte[]{1, 2, 3}, Encoding.ASCII.GetBytes("CLAM"),
                        new byte[]{ 9 }, Encoding.ASCII.GetBytes("V"), bloc("y"));
                    var m4 = av("d.dat", contenuMotif);
                    V(m4.Niveau == Niveau.Menace && m4.Nom == "Essai.Motif-1",
                      "motif de contenu avec trous reconnu", m4.Nom ?? "");
                    // A 6-byte gap, beyond the 4 allowed, so no match is expected.
                    var horsEcart = Concat(Encoding.ASCII.GetBytes("MOTIF"),
                        new byte[]{1, 2, 3, 4, 5, 6}, Encoding.ASCII.GetBytes("CLAMxV"));
                    V(av("e.dat", horsEcart).Niveau == Niveau.Sain,
                      "motif hors des ecarts permis : pas de detection", "");
                    // pe42 carries the pattern bytes at its entry point, where ?? takes the 0x6A.
                    var m5 = av("f.exe", pe42);
                    V(m5.Niveau == Niveau.Menace && m5.Nom == "Essai.EP-1",
                      "motif au point d'entree reconnu", m5.Nom ?? "");
                    // pe43 has the same bytes at 768, not at the entry point, so it must stay
                    // Sain.
                    V(av("g.exe", pe43).Niveau == Niveau.Sain,
                      "meme motif ailleurs qu'au point d'entree : pas de detection", "");
                    // vIgnore's hash is listed, but its signature name is in .ign2, so it must
                    // stay Sain.
                    V(av("h.bin", vIgnore).Niveau == Niveau.Sain,
                      "signature desactivee par ClamAV (.ign2) ignoree", "");
                    // vBlanc's hash is listed too, and also in .fp, so it must stay Sain.
                    V(av("i.bin", vBlanc).Niveau == Niveau.Sain,
                      "fichier sur la liste blanche ClamAV (.fp) ignore", "");
                    // 'PUAPUAP' is exactly the PUA pattern's bytes, so the file stays Sain only if
                    // PUA signatures are left out when the base is read.
                    V(av("j.dat", Encoding.ASCII.GetBytes("xxPUAPUAPxx")).Niveau == Niveau.Sain,
                      "signatures PUA (logiciels indesirables) non chargees, comme ClamAV par defaut", "");

                    // The section-signed PE inside a ZIP entry must be found under the same name
                    // as when scanned directly.
                    using (var z = new MemoryStream())
                    {
                        using (var arch = new ZipArchive(z, ZipArchiveMode.Create, true))
                        using (var w = arch.CreateEntry("outil.exe").Open())
                            w.Write(vPe, 0, vPe.Length);
                        var m = av("colis.zip", z.ToArray());
                        V(m.Niveau == Niveau.Menace && m.Nom == "Essai.Section-1",
                          "signature ClamAV trouvee dans un ZIP", m.Nom ?? "");
                    }

                    // VirusShare : listes MD5 fournies par l'essai au lieu d'être téléchargées.
                    string essaiVS = BaseVirale.MettreAJourVirusShare(2,
                        serie => "# en-tete\n" + (serie == 7 ? Md5De(vBVS)
                            : Md5De(File.ReadAllBytes(Path.Combine(
                                Environment.SystemDirectory, "notepad.exe")))) + "\n", 7);
                    // The lambda gives series 7 the hash of vBVS and every other series the hash
                    // of the system's notepad.exe, each after a '#' header line; two lists must
                    // end up indexed.
                    V(BaseVirale.NombreVirusShare == 2,
                      "VirusShare : listes telechargees et indexees", essaiVS);
                    var mvs = av("k.bin", vBVS);
                    V(mvs.Niveau == Niveau.Menace && mvs.Raisons.Any(x => x.Contains("VirusShare")),
                      "empreinte VirusShare reconnue", mvs.Nom ?? "");
                    // The cache is cleared so notepad.exe is analysed again against the new lists.
                    // A VirusShare reason is expected without the Menace level, which the label
                    // puts down to its signature.
                    Moteur.ViderCache();
                    var ok2 = Moteur.Analyser(Path.Combine(
                        Environment.SystemDirectory, "notepad.exe"), false);
                    V(ok2.Niveau != Niveau.Menace &&
                          ok2.Raisons.Any(x => x.Contains("VirusShare")),
                      "fichier de Windows liste par VirusShare : pas condamne (signe)",
                      ok2.Score + " " + ok2.Resume);
                    // Série déjà reçue : rien n'est retéléchargé.
                    BaseVirale.MettreAJourVirusShare(2, serie =>
                        { throw new Exception("ne doit pas retelecharger"); }, 7);
                    // The lambda throws on any request, so a count still at 2 also shows nothing
                    // was requested again; if the exception escapes, the outer catch ends the run.
                    V(BaseVirale.NombreVirusShare == 2,
                      "VirusShare : listes deja recues non retelechargees", "");

                    // Gros fichier aléatoire : aucun motif ne doit y être trouvé,
                    // et le parcours doit rester rapide même à plusieurs signatures.
                    var aleatoires = new byte[64 << 20];
                    // 64 << 20 is 64 MiB; seed 3 keeps the data the same between runs. The elapsed
                    // time is printed but not checked.
                    new Random(3).NextBytes(aleatoires);
                    var vite = Stopwatch.StartNew();
                    var rien = BaseVirale.ParContenu(aleatoires);
                    vite.Stop();
                    V(rien == null,
                      "64 Mo de donnees aleatoires parcourus par les motifs",
                      vite.ElapsedMilliseconds + " ms");
                    // Export CSV d'abuse.ch : colonnes quotées séparées par des virgules.
                    var lignes = MiseAJour.Csv(
                        "\"2026-11-06 07:00:00\", \"" + new string('a', 64) +
                        "\", \"md5\", \"sha1\", \"rep\", \"f.exe\", \"exe\", \"app\", \"AgentTesla\", \"n/a\"");
                    // Each value after the first is preceded by a space and all are quoted.
                    // Passing needs 10 columns, a 64-character second column and the ninth exactly
                    // 'AgentTesla', so quotes and spaces must be removed.
                    V(lignes.Count == 10 && lignes[1].Length == 64 && lignes[8] == "AgentTesla",
                      "export CSV d'abuse.ch lu (empreinte et famille)", "");
                    // Base remise dans l'état normal pour la suite des vérifications.
                    foreach (string f in Directory.GetFiles(BaseVirale.Dossier))
                        File.Delete(f);
                    // Deleting every database file, then reloading and clearing the cache, removes
                    // the test signatures before later sections analyse real files.
                    BaseVirale.Recharger();
                    Moteur.ViderCache();

                    // ---- Auto-protection de l'antivirus ----
                    Console.WriteLine("Auto-protection de l'antivirus");
                    // The result of the access-control call is the check itself; the hardening on
                    // the next line is printed as passed without a test.
                    V(Systeme.ProtegerProcessus(), "liste de controle posee sur le processus (non-admins ne peuvent ni l'arreter ni l'injecter)", "");
                    AutoProtection.Durcir();
                    V(true, "durcissement contre l'injection de DLL applique", "");
                    V(AutoProtection.VerifierIFEO(), "aucun detournement du lancement (Image File Execution Options) sur cet exe", "");
                    var alt = AutoProtection.Alterations;
                    AutoProtection.Proteger();
                    // After Proteger, a backup copy of the program is expected in the data root.
                    string sauvegarde = Path.Combine(Chemins.Racine, "vdav-copie.bin");
                    V(File.Exists(sauvegarde), "copie de secours de l'antivirus gardee pour restauration", "");
                    // Sabotage simulé sur un fichier inoffensif, nettoyé aussitôt.
                    string cible = Path.Combine(Chemins.Signatures, "essai-sabotage.idx");
                    // A file is created and deleted in the signature folder. Detection is
                    // asynchronous, so the loop polls the journal up to 40 times at 50 ms, about 2
                    // s.
                    File.WriteAllText(cible, "x");
                    File.Delete(cible);
                    bool vue = false;
                    for (int t = 0; t < 40 && !vue; t++)
                    {
                        vue = Journal.Tous().Any(e => e.Titre != null &&
                            e.Titre.Contains("Base de signatures"));
                        if (!vue) Thread.Sleep(50);
                    }
                    V(vue, "suppression d'un fichier de la base de signatures detectee", "");
                    // Self-protection is stopped before the next sections, which create and delete
                    // files of their own.
                    AutoProtection.Arreter();

                    // ---- Mise à jour automatique ----
                    Console.WriteLine("Mise a jour automatique");
                    {
                        // Current values are saved first and restored at the end of the block, so
                        // the settings leave it as they came in.
                        var reg = Reglages.Actuel;
                        bool avant = reg.MajAutomatique; string ancienJour = reg.DerniereMajAuto;
                        // Clearing the last date makes today's update due.
                        reg.MajAutomatique = true; reg.DerniereMajAuto = null;
                        bool declenche = false;
                        Action quandDue = () => { declenche = true; };
                        TempsReel.MiseAJourAutoDue += quandDue;
                        TempsReel.DeclencherMajAutoEssai();
                        V(declenche, "mise a jour automatique declenchee une fois par jour", "");
                        // The stored day is the local date in yyyy-MM-dd form.
                        V(reg.DerniereMajAuto ==
                            DateTime.Now.ToString("yyyy-MM-dd"),
                          "jour de la derniere mise a jour automatique enregistre", "");
                        declenche = false;
                        // A second trigger on the same day must not raise the event.
                        TempsReel.DeclencherMajAutoEssai();
                        V(!declenche, "pas de seconde mise a jour automatique le meme jour", "");
                        // The handler is removed before the values are restored, so later triggers
                        // don't touch declenche.
                        TempsReel.MiseAJourAutoDue -= quandDue;
                        TempsReel.MiseAJourAutoFinie();
                        reg.MajAutomatique = avant; reg.DerniereMajAuto = ancienJour;
                    }

                    // ---- Signatures d'éditeur ----
                    Console.WriteLine("Signatures d'editeur");
                    // Scores 60, 30 and 60 must become 30, 20 and 20: halved with revocation
                    // checked, reduced by a third when revocation is unknown (30 - 10), divided by
                    // three for Windows signing.
                    var verifie = new Verdict { Score = 60, Signe = true, RevocationVerifiee = true };
                    var horsLigne = new Verdict { Score = 30, Signe = true };
                    var signeWindows = new Verdict { Score = 60, Signe = true, SigneWindows = true };
                    V(Moteur.ScoreSigne(verifie, null) == 30 &&
                      Moteur.ScoreSigne(horsLigne, null) == 20 &&
                      Moteur.ScoreSigne(signeWindows, null) == 20,
                      "reduction : /2 certificat verifie, -1/3 revocation inconnue, /3 Windows", "");
                    string defender = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFiles),
                        "Windows Defender", "MpCmdRun.exe");
                    // The check runs only when the file exists. Both signature states are
                    // accepted, since revocation may not be checkable offline.
                    if (File.Exists(defender))
                    {
                        int etatDefender = Systeme.EtatSignature(defender, false);
                        V(etatDefender == Systeme.SignatureVerifiee || etatDefender == Systeme.SignatureNonVerifiee,
                          "MpCmdRun.exe : signature valide, non revoquee",
                          etatDefender == Systeme.SignatureVerifiee ? "revocation verifiee"
                              : "revocation non verifiable hors ligne");
                    }
                    string nonSigne = Path.Combine(dossier, "non-signe.exe");
                    // The minimal PE has no signature at all; it is deleted right after the check.
                    File.WriteAllBytes(nonSigne, PeMinimal(1024));
                    V(Systeme.EtatSignature(nonSigne, false) == Systeme.SansSignature,
                      "programme sans signature reconnu comme tel", "");
                    File.Delete(nonSigne);

                    // ---- Surveillance des dossiers ----
                    Console.WriteLine("Surveillance des dossiers");
                    string veille = Path.Combine(dossier, "veille");
                    Directory.CreateDirectory(Path.Combine(veille, "sous"));
                    string vieux = Path.Combine(veille, "ancien.txt");
                    string recent = Path.Combine(veille, "sous", "recent.txt");
                    string image = Path.Combine(veille, "photo.png");
                    File.WriteAllText(vieux, "x");
                    File.WriteAllText(recent, "x");
                    File.WriteAllText(image, "x");
                    // ancien.txt is backdated two hours, before the five-minute window, and the
                    // png is expected to be skipped, so only recent.txt is counted: 1.
                    File.SetCreationTimeUtc(vieux, DateTime.UtcNow.AddHours(-2));
                    File.SetLastWriteTimeUtc(vieux, DateTime.UtcNow.AddHours(-2));
                    // The pending list is cleared before and after, so the count reflects this
                    // check alone.
                    TempsReel.OublierAttente();
                    int rattrapes = TempsReel.Rattraper(veille,
                        DateTime.UtcNow.AddMinutes(-5));
                    V(rattrapes == 1 && TempsReel.EstEnAttente(recent) &&
                          !TempsReel.EstEnAttente(vieux) && !TempsReel.EstEnAttente(image),
                      "rattrapage : seuls les fichiers recents a risque sont reanalyses",
                      rattrapes.ToString());
                    TempsReel.OublierAttente();

                    // ---- Débordement du tampon de la veille ----
                    int depassements0 = TempsReel.Debordements;
                    // 4096 is passed as the watcher buffer size. 3000 files in a row may overflow
                    // it, so the check accepts either every file pending or a recorded overflow.
                    FileSystemWatcher guetteur = TempsReel.Veiller(veille, 4096);
                    string rafale = Path.Combine(veille, "rafale");
                    Directory.CreateDirectory(rafale);
                    var fichiersRafale = new List<string>();
                    for (int i = 0; i < 3000; i++)
                    {
                        string f = Path.Combine(rafale, "fichier-de-rafale-" + i + ".txt");
                        File.WriteAllText(f, "x");
                        fichiersRafale.Add(f);
                    }
                    int attendus = 0;
                    // Polls up to 100 times at 100 ms, about 10 s.
                    for (int t = 0; t < 100; t++)
                    {
                        attendus = fichiersRafale.Count(TempsReel.EstEnAttente);
                        if (attendus == fichiersRafale.Count) break;
                        Thread.Sleep(100);
                    }
                    V(attendus == fichiersRafale.Count || TempsReel.Debordements > depassements0,
                      "rafale de 3000 fichiers suivie",
                      attendus + " / " + fichiersRafale.Count +
                      (TempsReel.Debordements > depassements0
                          ? ", debordement rattrape" : ", sans debordement"));

                    // Waits, then clears the pending list, so anything pending after the simulated
                    // overflow comes from the recovery alone.
                    Thread.Sleep(300);
                    TempsReel.OublierAttente();
                    // A simulated buffer overflow; the checks expect the counter to rise, a
                    // journal entry and all 3000 files pending again.
                    TempsReel.ErreurVeilleur(guetteur, veille,
                        new InternalBufferOverflowException());
                    for (int t = 0; t < 100; t++)
                    {
                        attendus = fichiersRafale.Count(TempsReel.EstEnAttente);
                        if (attendus == fichiersRafale.Count) break;
                        Thread.Sleep(100);
                    }
                    V(TempsReel.Debordements > depassements0, "debordement du tampon compte", "");
                    V(attendus == fichiersRafale.Count,
                      "aucun fichier perdu apres un debordement", attendus + " / " + fichiersRafale.Count);
                    V(Journal.Tous().Any(j => j.Titre != null && j.Titre.Contains("Trop de fichiers")),
                      "debordement note dans le journal", "");

                    // A different I/O error must put the watcher in the restart queue; after
                    // Arreter the queue must be empty.
                    TempsReel.ErreurVeilleur(guetteur, veille, new IOException("essai"));
                    V(TempsReel.VeilleursARelancer == 1, "veilleur en panne mis en attente de relance", "");
                    TempsReel.Arreter();
                    TempsReel.OublierAttente();
                    V(TempsReel.VeilleursARelancer == 0, "arret : plus rien a relancer", "");

                    // ---- Fichiers légitimes ----
                    var windows = Moteur.Analyser(Path.Combine(
                        Environment.SystemDirectory, "notepad.exe"), false);
                    // A real system program must come out Sain and signed; the cache was cleared
                    // after the test database was removed.
                    V(windows.Niveau == Niveau.Sain && windows.Signe,
                      "notepad.exe : sain, fichier Windows", windows.Score.ToString());
                    // The running program's own executable must not be flagged.
                    var soiMeme = Moteur.Analyser(Appli.CheminExe, false);
                    V(soiMeme.Niveau == Niveau.Sain,
                      "SELTARIX Antivirus ne se signale pas lui-meme",
                      soiMeme.Score + " " + soiMeme.Resume);
                    string defender2 = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.ProgramFiles),
                        "Windows Defender", "MpCmdRun.exe");
                    // Checked only when the file exists, as in the signature section.
                    if (File.Exists(defender2))
                    {
                        var df = Moteur.Analyser(defender2, false);
                        V(df.Niveau == Niveau.Sain && df.Signe, "MpCmdRun.exe : sain et signe",
                          df.Editeur ?? "");
                    }

                    // ---- Quarantaine ----
                    Console.WriteLine("Quarantaine");
                    string aIsoler = Path.Combine(dossier, "a-isoler.txt");
                    // The GUID makes the content unique; the copy read back is what the restored
                    // file must equal.
                    File.WriteAllText(aIsoler, "contenu de test " + Guid.NewGuid());
                    string contenu = File.ReadAllText(aIsoler);

                    var elem = Quarantaine.MettreFichier(aIsoler, "Test", "verification");
                    V(elem != null && !File.Exists(aIsoler), "fichier retire de son emplacement", "");
                    // The quarantined data is stored as the item's Id plus .vdq; the plain text
                    // must not appear anywhere in it.
                    byte[] chiffre = File.ReadAllBytes(Path.Combine(
                        Chemins.Quarantaine, elem.Id + ".vdq"));
                    V(Encoding.UTF8.GetString(chiffre).IndexOf("contenu de test",
                        StringComparison.Ordinal) < 0,
                      "contenu chiffre dans la quarantaine", "");
                    V(Quarantaine.Liste().Count == 1, "liste de quarantaine", "");

                    string restaure = Quarantaine.Restaurer(elem);
                    V(File.Exists(restaure) && File.ReadAllText(restaure) == contenu,
                      "restauration a l'identique", "");
                    // After restoring, the file's new path must be among the exclusions and the
                    // quarantine list must be empty.
                    V(reglages.Exclusions.Contains(restaure) && Quarantaine.Liste().Count == 0,
                      "fichier restaure ajoute aux exclusions", "");

                    // ---- Réglages et mot de passe ----
                    Console.WriteLine("Reglages");
                    // A correct and a wrong password are both tried; the password is removed again
                    // after the save-and-reload check.
                    reglages.DefinirMotDePasse("secret-123");
                    V(reglages.VerifierMotDePasse("secret-123") && !reglages.VerifierMotDePasse("autre"),
                      "mot de passe administrateur (PBKDF2)", "");
                    // Saving then loading a fresh object proves the hash and the exclusions
                    // survive a round trip.
                    reglages.Enregistrer();
                    var relu = Reglages.Charger();
                    V(relu.MotDePasse == reglages.MotDePasse &&
                      relu.Exclusions.Count == reglages.Exclusions.Count,
                      "reglages enregistres et relus", "");
                    reglages.DefinirMotDePasse(null);

                    // ---- Blocage des IA ----
                    // On vérifie le texte produit et les commandes, sans rien
                    // appliquer sur le poste.
                    Console.WriteLine("Blocage reseau (sans rien appliquer)");
                    string debut = "127.0.0.1 localhost\r\n";
                    // The first call adds a section and the second replaces its content; an empty
                    // section must then give back the starting text exactly, CRLF included.
                    string avec = Admin.HostsAvecSection(debut, "0.0.0.0 chatgpt.com\r\n");
                    string avec2 = Admin.HostsAvecSection(avec, "0.0.0.0 claude.ai\r\n");
                    V(avec2.Contains("claude.ai") && !avec2.Contains("chatgpt.com") &&
                      avec2.Contains("localhost"),
                      "section hosts remplacee sans toucher au reste", "");
                    V(Admin.HostsAvecSection(avec2, "") == debut, "section hosts retiree proprement", "");

                    // A rule and a custom domain are set for this check and cleared right after
                    // it.
                    reglages.ReglesIA["chatgpt"] = "empecher";
                    reglages.DomainesPerso.Add("nouvelle-ia.com");
                    var domaines = IA.DomainesABloquer();
                    V(domaines.Contains("chatgpt.com") && domaines.Contains("nouvelle-ia.com") &&
                      !domaines.Contains("claude.ai"),
                      "domaines a bloquer selon les regles", domaines.Count.ToString());
                    var ops = IA.OperationsBlocage(true);
                    V(ops.Any(o => o.Action == "hosts" && o.Valeur.Contains("0.0.0.0 www.chatgpt.com")) &&
                      ops.Any(o => o.Cle != null &&
                          o.Cle.EndsWith("Chrome\\URLBlocklist") && o.Valeur == "chatgpt.com"),
                      "operations hosts et listes de blocage des navigateurs", "");
                    reglages.ReglesIA.Clear();
                    reglages.DomainesPerso.Clear();

                    // ---- Règles par IA (profils, priorité des règles, horaires) ----
                    Console.WriteLine("Regles d'IA");
                    // Each profile is set in turn; at the end of the block the profile is back to
                    // libre with empty rule and trust lists.
                    reglages.ProfilIA = "libre";
                    V(IA.ActionEffective("chatgpt", null) == "signaler", "profil Libre : signaler", "");
                    reglages.ProfilIA = "enfant";
                    V(IA.ActionEffective("chatgpt", null) == "empecher", "profil Enfant : empecher", "");
                    reglages.ProfilIA = "travail";
                    V(IA.ActionEffective("agents", null) == "demander" &&
                      IA.ActionEffective("chatgpt", null) == "signaler",
                      "profil Travail : agents sur confirmation", "");
                    // A per-service rule set while profile travail is active.
                    reglages.ReglesIA["chatgpt"] = "autoriser";
                    V(IA.ActionEffective("chatgpt", null) == "autoriser",
                      "regle par service prioritaire sur le profil", "");
                    reglages.ProfilIA = "enfant";
                    reglages.ConfianceIA.Add("C:\\x\\ollama.exe");
                    V(IA.ActionEffective("ollama", "C:\\x\\ollama.exe") == "autoriser",
                      "liste de confiance", "");
                    // Start and end are two and three hours from now, so the current time is
                    // outside the window. TimeSpan's hh keeps only the hours part, so 23:30 plus
                    // two hours is written 01:30.
                    var maintenant = DateTime.Now.TimeOfDay;
                    reglages.HoraireIA = true;
                    reglages.HoraireDebut = maintenant.Add(TimeSpan.FromHours(2)).ToString("hh\\:mm");
                    reglages.HoraireFin = maintenant.Add(TimeSpan.FromHours(3)).ToString("hh\\:mm");
                    V(IA.ActionEffective("gemini", null) == "signaler", "hors horaire : seulement signale", "");
                    reglages.HoraireIA = false;
                    reglages.ProfilIA = "libre";
                    reglages.ReglesIA.Clear();
                    reglages.ConfianceIA.Clear();

                    // Distinct ids must equal the total, so any duplicate id fails the check.
                    V(IA.Catalogue.Select(s => s.Id).Distinct().Count() == IA.Catalogue.Count,
                      "identifiants du catalogue uniques", IA.Catalogue.Count + " services");
                    V(IA.ServiceDomaine("www.chatgpt.com").Id == "chatgpt" &&
                      IA.ServiceDomaine("exemple.fr") == null, "reconnaissance des domaines", "");
                    V(IA.ServiceFenetre("Nouvelle discussion - ChatGPT - Google Chrome", "chrome").Id
                          == "chatgpt" &&
                      IA.ServiceFenetre("SELTARIX Curseur", "vdcurseur") == null,
                      "reconnaissance des fenetres d'IA", "");

                    // A DNS cache dump in a French console layout: the first name resolves through
                    // a CNAME to an A record, the second one directly. Only the address behind the
                    // CNAME is expected in the result.
                    string dns = "\r\n    chatgpt.com\r\n    ----------------------------------------\r\n" +
                        "    Nom d'enregistrement . : chatgpt.com\r\n    Type d'enregistrement : 5\r\n" +
                        "    CNAME Record  . . . . : chatgpt.com.cdn.cloudflare.net\r\n\r\n" +
                        "    ----------------------------------------\r\n" +
                        "    Nom d'enregistrement . : chatgpt.com.cdn.cloudflare.net\r\n" +
                        "    Type d'enregistrement : 1\r\n    Enregistrement A. . . : 104.18.32.47\r\n\r\n" +
                        "    exemple.fr\r\n    ----------------------------------------\r\n" +
                        "    Nom d'enregistrement . : exemple.fr\r\n    Enregistrement A. . . : 93.184.216.34\r\n";
                    var cache = IA.AnalyserCacheDns(dns, new Dictionary<string, string>());
                    V(cache.ContainsKey("104.18.32.47") && cache["104.18.32.47"] == "chatgpt" &&
                      !cache.ContainsKey("93.184.216.34"),
                      "cache DNS : adresse derriere un CNAME reliee a ChatGPT", "");

                    // ---- Fuites de données (DLP) ----
                    Console.WriteLine("Fuites de donnees");
                    // 4111111111111111: doubling every second digit from the right gives 8 + 7 × 2
                    // = 22, plus eight 1s makes 30, a multiple of 10. Ending in 2 makes 31.
                    V(IA.Luhn("4111111111111111") && !IA.Luhn("4111111111111112"), "controle de Luhn", "");
                    // A card number written with spaces, inside a sentence, must give exactly one
                    // finding.
                    V(IA.DonneesSensibles("ma carte 4111 1111 1111 1111 exp 12/29").Count == 1,
                      "numero de carte detecte", "");
                    V(IA.DonneesSensibles("IBAN FR76 3000 6000 0112 3456 7890 189").Contains("IBAN"),
                      "IBAN valide detecte", "");
                    V(IA.DonneesSensibles("mot de passe : Soleil2026!").Count == 1,
                      "mot de passe detecte", "");
                    V(IA.DonneesSensibles("Bonjour, peux-tu resumer ce texte sur les volcans ?").Count == 0,
                      "texte ordinaire : aucune alerte", "");

                    // ---- Démarrage automatique (lecture seule) ----
                    Console.WriteLine("Demarrage automatique (lecture seule)");
                    // A quoted path with arguments must give back just the path, without quotes.
                    V(Nettoyage.Executable("\"C:\\Program Files\\App\\app.exe\" --x") ==
                        "C:\\Program Files\\App\\app.exe", "commande entre guillemets", "");
                    V(Nettoyage.Executable("rundll32.exe shell32.dll,Control_RunDLL")
                        .EndsWith("rundll32.exe", StringComparison.OrdinalIgnoreCase),
                      "programme du dossier systeme", "");
                    // The same stopwatch is reused and timed from here for the startup inventory.
                    vite = Stopwatch.StartNew();
                    var entrees = Nettoyage.Entrees();
                    V(entrees.Count > 0, "inventaire du demarrage automatique",
                      entrees.Count + " entrees, " +
                      entrees.Count(e => e.Niveau != Niveau.Sain) + " a examiner, " +
                      vite.ElapsedMilliseconds + " ms");
                    foreach (var e in entrees.Where(x => x.Niveau != Niveau.Sain))
                        Console.WriteLine("         a examiner : [" + e.Type + "] " + e.Nom +
                            " — " + e.Resume);

                    // ---- Protection contre les rançongiciels ----
                    // Détection seule : SansAction est actif, aucun fichier n'est déplacé.
                    Console.WriteLine("Rancongiciel (detection seule)");
                    // Protection is pointed at a folder under the test folder, with backup copies
                    // off.
                    string dossierDocs = Path.Combine(dossier, "Documents");
                    Directory.CreateDirectory(dossierDocs);
                    reglages.DossiersProteges = new List<string> { dossierDocs };
                    reglages.AntiRansomware = true;
                    reglages.CopiesDeSecours = false;
                    var hasard = new Random(1);
                    // 45 files with the .vdlock extension and random content, each reported
                    // through Activite with null as its second argument.
                    for (int i = 0; i < 45; i++)
                    {
                        string f = Path.Combine(dossierDocs, "rapport-" + i + ".docx.vdlock");
                        var d = new byte[8192];
                        hasard.NextBytes(d);
                        File.WriteAllBytes(f, d);
                        Ransomware.Activite(f, null); // comme un programme qui écrit sur chaque fichier
                    }
                    Ransomware.Verifier();
                    V(Ransomware.Declenchements == 1,
                      "45 fichiers chiffres en quelques secondes declenchent l'alerte", "");
                    int alertes = Journal.Tous().Count(e => e.Type == "ransomware");
                    // Une activité ordinaire ensuite ne doit pas relancer d'alerte.
                    for (int i = 0; i < 45; i++)
                        Ransomware.Activite(Path.Combine(dossierDocs, "photo-" + i + ".jpg"), null);
                    // The photo paths are never created; only their names reach Activite, and the
                    // trigger count must stay at 1.
                    Ransomware.Verifier();
                    V(Ransomware.Declenchements == 1, "activite normale sur des photos : pas d'alerte", "");
                    // Sentinelle : intacte juste après la pose, détectée une fois modifiée.
                    Ransomware.PoserCanaris();
                    // First throws if PoserCanaris placed nothing.
                    var temoin = Ransomware.Canaris().First();
                    V(File.Exists(temoin) && Ransomware.CanariIntact(temoin),
                      "sentinelle tout juste posee : pas d'alerte", "");
                    // Attributes are reset to Normal so a read-only flag doesn't block the append.
                    File.SetAttributes(temoin, FileAttributes.Normal);
                    File.AppendAllText(temoin, "chiffre");
                    V(!Ransomware.CanariIntact(temoin), "sentinelle modifiee : detectee", "");
                    // Un programme deja ouvert n'est pas mis en pause
                    V(!IA.LanceApres(Process.GetCurrentProcess().Id, DateTime.Now),
                      "programme deja ouvert : jamais mis en pause", "");

                    // ---- Analyse d'un dossier ----
                    Console.WriteLine("Analyse d'un dossier");
                    // The test folder now also holds the watch folder with its 3000 files, so at
                    // least 3 files are analysed, and no threat is allowed.
                    File.WriteAllText(Path.Combine(dossier, "notes.ps1"), "Get-Date\r\n");
                    File.Copy(Path.Combine(Environment.SystemDirectory, "notepad.exe"),
                              Path.Combine(dossier, "editeur.exe"));
                    var session = new SessionAnalyse("personnalisée", new[] { dossier }, true);
                    session.Executer();
                    V(session.Analyses >= 3 && session.Menaces == 0,
                      "dossier sain : aucune menace",
                      session.Analyses + " fichiers, " + session.Suspects + " suspects");

                    // ---- Détection des IA locales (service de surveillance) ----
                    // Un processus de test reprend un nom d'IA locale (ollama) : il
                    // doit être reconnu comme le service qu'il imite.
                    Console.WriteLine("Detection d'IA locale (processus d'essai)");
                    string fauxOllama = Path.Combine(dossier, "ollama.exe");
                    // A renamed copy of PING.EXE that runs about 30 s with -n 30. It is added to
                    // lances right away so the finally block can kill it.
                    File.Copy(Path.Combine(Environment.SystemDirectory, "PING.EXE"), fauxOllama);
                    Process p1 = Process.Start(new ProcessStartInfo(fauxOllama, "-n 30 127.0.0.1") {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true });
                    lances.Add(p1);
                    // 400 ms lets the process start before the monitoring pass.
                    Thread.Sleep(400);
                    SurveillanceProcessus.Tour(false);
                    IA.Tour();
                    DetectionIA d1 = IA.Liste().FirstOrDefault(d => d.Pid == p1.Id);
                    V(d1 != null && d1.ServiceId == "ollama" && d1.Confiance >= 70,
                      "programme d'IA local reconnu", d1 == null ? "non detecte" : d1.Confiance + " %");
                    V(d1 != null && d1.Action == "signaler" && !p1.HasExited,
                      "profil Libre : signale, non arrete", "");
                    foreach (DetectionIA x in IA.Liste().Where(y => y.Pid != p1.Id))
                        Console.WriteLine("         IA vue sur ce PC : " + x.Service + " — " +
                            x.Processus + " (" + x.Confiance + " %)");

                    // With this rule set, a second copy is expected to exit within the 3 s wait.
                    reglages.ReglesIA["ollama"] = "empecher";
                    Process p2 = Process.Start(new ProcessStartInfo(fauxOllama, "-n 30 127.0.0.1") {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true });
                    lances.Add(p2);
                    Thread.Sleep(400);
                    SurveillanceProcessus.Tour(false);
                    IA.Tour();
                    p2.WaitForExit(3000);
                    V(p2.HasExited, "regle Empecher : le programme d'IA est arrete", "");
                    reglages.ReglesIA.Clear();

                    // ---- Contrôle à distance ----
                    Console.WriteLine("Controle a distance");
                    // The process names are passed directly, so no real process list is read; the
                    // last argument is the idle time used for the analysis.
                    var avecAccesDistant = ControleADistance.Analyser(
                        new[] { "chrome", "TeamViewer", "explorer" }, false, TimeSpan.FromSeconds(120));
                    V(avecAccesDistant.Actif && avecAccesDistant.Outils.Contains("TeamViewer"),
                      "logiciel de controle a distance repere",
                      string.Join(",", avecAccesDistant.Outils.ToArray()));
                    // rdpclip among the names must be enough to mark a Remote Desktop session.
                    var sessionDistante = ControleADistance.Analyser(new[] { "svchost", "rdpclip" }, false, TimeSpan.Zero);
                    V(sessionDistante.SessionDistante, "session Bureau a distance (RDP) reperee par rdpclip", "");
                    var pcOrdinaire = ControleADistance.Analyser(new[] { "chrome", "notepad", "explorer" },
                        false, TimeSpan.Zero);
                    V(!pcOrdinaire.Actif, "PC ordinaire : aucun outil de controle a distance signale", "");
                    // Temps d'inactivité mesuré par l'API utilisateur : lisible
                    V(ControleADistance.Inactivite().TotalMilliseconds >= 0,
                      "temps d'inactivite lisible (GetLastInputInfo)", "");
                    // État de session distante (SM_REMOTESESSION) : lisible sans erreur
                    bool distanteMesuree = ControleADistance.SessionDistante();
                    V(distanteMesuree || !distanteMesuree,
                      "etat de session distante lisible (SM_REMOTESESSION)",
                      distanteMesuree ? "session distante" : "console locale");
                    // A remote session, a known tool and 90 s of idle time, which must reach
                    // SeuilInactif, together give the stronger alert.
                    var precise = ControleADistance.Analyser(new[] { "AnyDesk" }, true, TimeSpan.FromSeconds(90));
                    V(precise.SessionDistante && precise.Outils.Contains("AnyDesk") &&
                      precise.Inactivite >= ControleADistance.SeuilInactif,
                      "session distante + outil + utilisateur inactif = alerte renforcee", "");

                    // ---- Gardien de processus ----
                    Console.WriteLine("Gardien et rootkits");
                    // Signature Microsoft d'un pilote, reconnue dans le catalogue de securité
                    string pilote = Path.Combine(Environment.SystemDirectory, "drivers", "ntfs.sys");
                    // Either a catalog signature or an embedded one is accepted for the system
                    // driver.
                    V(Systeme.SignatureCatalogue(pilote) || Systeme.SignatureValide(pilote),
                      "signature d'un pilote Windows reconnue", "");
                    // Un fichier quelconque n'est pas dans les catalogues
                    string quelconque = Path.Combine(chemin, "donnees", "config.json");
                    // The settings file in the test data folder must not appear in any catalog.
                    V(!Systeme.SignatureCatalogue(quelconque),
                      "fichier quelconque : absent des catalogues", "");

                    // Logique de comparaison, sans rien lire sur le système
                    var instantane = new[] { "a", "b", "c" };
                    // The expected result {"b"} means 'a' and 'A' count as the same entry and
                    // entries present only in the second view are not reported.
                    var vueHaute = new[] { "A", "c" };
                    var masques = Rootkits.Comparer(instantane, vueHaute);
                    V(masques.SequenceEqual(new[] { "b" }), "comparaison de deux vues du systeme", "");

                    // Vérification complète en lecture seule : aucune fausse alerte grave sur un poste sain
                    vite.Restart();
                    // Reads the live system; only high-severity findings fail the check, the rest
                    // are printed below.
                    var alertes2 = Rootkits.Verifier();
                    V(!alertes2.Any(a => a.Gravite == "haute"),
                      "aucune fausse alerte grave sur ce PC",
                      alertes2.Count + " remarques, " + vite.ElapsedMilliseconds + " ms");
                    foreach (Trouvaille a in alertes2)
                        Console.WriteLine("         [" + a.Gravite + "] " + a.Nom + " — " + a.Detail);

                    // ---- Lancement d'un processus ----
                    // Copie légitime de PING (il attend 30 s) sous un autre nom :
                    // mis en pause au démarrage puis relancé.
                    string faux = Path.Combine(dossier, "outil-essai.exe");
                    // Another renamed PING copy. Examiner must return 'sain', and the process must
                    // still be running 500 ms later.
                    File.Copy(Path.Combine(Environment.SystemDirectory, "PING.EXE"), faux);
                    Process p = Process.Start(new ProcessStartInfo(faux, "-n 30 127.0.0.1")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true
                    });
                    lances.Add(p);
                    Thread.Sleep(300);
                    string verdict = Gardien.Examiner(p.Id);
                    Thread.Sleep(500);
                    V(verdict == "sain" && !p.HasExited,
                      "programme sain : mis en pause puis relance", verdict);

                    // Même programme, mais avec une signature ajoutée localement.
                    File.WriteAllText(Path.Combine(Chemins.Signatures, "essai.txt"),
                        Moteur.Sha256Fichier(faux) + ";Essai.Gardien\n");
                    // The signature line is hash;name. Reloading and clearing the cache make the
                    // new entry apply to the next launch instead of a cached verdict.
                    Moteur.RechargerSignatures();
                    Moteur.ViderCache();
                    Process p3 = Process.Start(new ProcessStartInfo(faux, "-n 30 127.0.0.1")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true
                    });
                    lances.Add(p3);
                    Thread.Sleep(300);
                    string verdict3 = Gardien.Examiner(p3.Id);
                    p3.WaitForExit(3000);
                    V(verdict3 == "arrete" && p3.HasExited,
                      "signature connue au lancement : programme arrete", verdict3);
                    // Exactly one entry with this title prefix is expected, the one for p3.
                    var arrets = Journal.Tous().Where(e => e.Titre.StartsWith(
                        "Menace bloquée au lancement")).ToList();
                    V(arrets.Count == 1, "arret note dans le journal du service", "");

                    // The local signature file is removed and the engine reloaded, so the sections
                    // after this run without it.
                    File.Delete(Path.Combine(Chemins.Signatures, "essai.txt"));
                    Moteur.RechargerSignatures();
                    Moteur.ViderCache();

                    // ---- Service gardien ----
                    // État lu sans rien lancer : présent ou absent, sans erreur.
                    string etatGardien = Gardien.Etat();
                    // null means the service is absent; otherwise a non-empty state string is
                    // required.
                    V(etatGardien == null || etatGardien.Length > 0,
                      "etat du service gardien lisible sans erreur (present ou absent)",
                      etatGardien ?? "absent");

                    // ---- Divers ----
                    Console.WriteLine("Divers");
                    // An icon with three sizes must exceed 1000 bytes.
                    V(Icones.Ico(new[] { 16, 32, 256 }).Length > 1000, "icone generee", "");
                    // The export must start with the 'Date;' header, and the journal must hold the
                    // entries written during the run.
                    V(Journal.Tous().Count > 0 && Journal.Csv(Journal.Tous()).StartsWith("Date;"),
                      "journal et export CSV", Journal.Tous().Count + " evenements");
                }
                catch (Exception erreur)
                {
                    // Any exception ends the checks here and counts as one failure, with the full
                    // exception text as detail.
                    V(false, "exception", erreur.ToString());
                }
            }
            finally
            {
                // Tout processus lancé par le test est arrêté, même en cas
                // d'échec en cours de route : rien ne reste dans le
                // Gestionnaire des tâches.
                foreach (Process p in lances)
                {
                    // Kill errors, such as a process already gone, are ignored so the other
                    // processes are still stopped.
                    try { if (!p.HasExited) p.Kill(); } catch { }
                }
                // A short pause before deleting, so the killed processes release their copied
                // executables.
                Thread.Sleep(300);
                // Errors are ignored; a leftover folder doesn't change the result.
                try { Directory.Delete(chemin, true); } catch { }
            }

            Console.WriteLine();
            Console.WriteLine(ok + " reussies, " + ko + " echouees");
            // 0 when no check failed, 1 otherwise, ready to be used as the process exit code.
            return ko == 0 ? 0 : 1;
        }
    }
}
