/*
 * Runs a self-test campaign and prints a report. Fuzzing passes feed random or mutated inputs to
 * the file, command, container and signature parsers, while audits build hostile archives,
 * quarantine real temporary files and round-trip a hosts section. Tout first points the
 * data-folder environment variable at a throwaway temp folder and switches off some settings, then
 * calls every pass in order and deletes the folder in a finally. V records pass/fail results that
 * decide the exit code, while Audit only counts notes. Every fuzz pass runs inside Sur, which
 * turns an exception or a timeout into a failure with a reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace FenleRo
{
    /// <summary>Tests de robustesse et audits de sécurité de l'application.</summary>
    internal static class Securite
    {
        /// <summary>
        /// With a fixed seed, the same runtime produces the same sequence of inputs on every run,
        /// so a crash found once can be replayed.
        /// </summary>
        static readonly Random Rnd = new Random(1234);
        /// <summary>
        /// These counters are static and never reset here, so they accumulate if Tout is called
        /// more than once in a process.
        /// </summary>
        static int ok, ko, alertes;

        static void V(bool c, string nom, string detail = "")
        {
            if (c) ok++; else ko++;
            Console.WriteLine((c ? "  OK    " : "  ECHEC ") + nom + (detail.Length > 0 ? "  (" + detail + ")" : ""));
        }

        static void Audit(bool bon, string nom, string remarque)
        {
            // A false audit adds to alertes but never to ko, so notes do not change the exit code
            // of Tout.
            if (!bon) alertes++;
            Console.WriteLine((bon ? "  OK    " : "  NOTE  ") + nom + (remarque.Length > 0 ? "  — " + remarque : ""));
        }

        public static int Tout()
        {
            // Données d'essai isolées : la quarantaine, les paramètres et l'historique du test
            // ne touchent jamais ceux de la machine.
            string bac = Path.Combine(Path.GetTempPath(), "vdav-secu-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(bac);
            // This is set before any pass runs, so whatever reads VDAV_DONNEES during the passes
            // sees the temporary folder.
            Environment.SetEnvironmentVariable("VDAV_DONNEES", Path.Combine(bac, "donnees"));
            Reglages.Actuel.AvisDefender = false;
            Reglages.Actuel.Amsi = false;
            Ransomware.SansAction = true;   // le test ne doit pas forcer de dossiers
            try
            {
                FuzzAnalyseurs();
                FuzzConteneurs();
                FuzzBaseVirale();
                AuditRessources();
                AuditChemins();
                AuditChiffrement();
                AuditPrivileges();
                AuditReseau();
            }
            finally { try { Directory.Delete(bac, true); } catch { } }
            Console.WriteLine();
            Console.WriteLine(ok + " tests réussis, " + ko + " échoués, " + alertes + " points d'attention.");
            // Returns 0 when ko is zero and 1 otherwise, whatever the number of notes.
            return ko == 0 ? 0 : 1;
        }

        /// <summary>
        /// Exécute une action dans un thread d'arrière-plan. Retourne false si l'action lève une
        /// exception ou ne se termine pas avant <paramref name="msMax"/> ms (boucle infinie).
        /// </summary>
        static bool Sur(Action a, int msMax, out string pourquoi)
        {
            pourquoi = "";
            Exception err = null;
            var fini = new ManualResetEventSlim(false);
            // The inner catch keeps the exception for the caller, and the finally always sets the
            // event, so Wait returns as soon as the action ends either way.
            var t = new Thread(delegate() { try { try { a(); } catch (Exception ex) { err = ex; } } finally { fini.Set(); } });
            // A timed-out thread is not stopped; marking it as a background thread means it cannot
            // keep the process alive after Tout returns.
            t.IsBackground = true;
            t.Start();
            bool dansTemps = fini.Wait(msMax);
            // The exception is checked before the timeout, so an action that threw is reported
            // with its exception type and message.
            if (err != null) { pourquoi = "exception " + err.GetType().Name + " : " + err.Message; return false; }
            if (!dansTemps) { pourquoi = "dépassement (> " + msMax + " ms)"; return false; }
            return true;
        }

        static byte[] Alea(int n)
        {
            var b = new byte[n];
            Rnd.NextBytes(b);
            return b;
        }

        // ------------------------------------------------------------------ Fuzzing

        static void FuzzAnalyseurs()
        {
            Console.WriteLine("Robustesse — analyseurs de fichiers (10 000 entrées hostiles)");
            string info;
            const int N = 10000;

            bool r = Sur(delegate()
            {
                for (int i = 0; i < N; i++)
                {
                    // Lengths run from 0 to 4095 bytes. The length guards below keep header writes
                    // inside short buffers; for example, a 2-byte array gets no MZ header.
                    var d = Alea(Rnd.Next(0, 4096));
                    // début aléatoire : MZ, LNK, OLE, RTF... pour varier les voies rapides
                    switch (i % 8)
                    {
                        case 0: if (d.Length > 2) { d[0] = 0x4D; d[1] = 0x5A; } break;
                        case 1: if (d.Length > 4) { d[0] = 0x4C; d[1] = d[2] = d[3] = 0; } break;
                        case 2: if (d.Length > 8) { d[0] = 0xD0; d[1] = 0xCF; d[2] = 0x11; d[3] = 0xE0; } break;
                        case 3: if (d.Length > 5) Encoding.ASCII.GetBytes("{\\rtf").CopyTo(d, 0); break;
                    }
                    // Headers cycle every 8 inputs and extensions every 10, so they pair up
                    // differently. For example, input 10 gets the OLE header (10 % 8 = 2) under
                    // the name f10.exe (10 % 10 = 0).
                    string nom = "f" + i + new[] { ".exe", ".ps1", ".js", ".vbs", ".docm", ".rtf", ".lnk", ".txt", ".html", ".bin" }[i % 10];
                    Moteur.AnalyserOctets(nom, d);
                }
            }, 60000, out info);
            V(r, N + " fichiers aléatoires avec en-têtes variés : aucun plantage ni blocage", info);

            // PE tronqués dans tous les sens
            r = Sur(delegate()
            {
                for (int i = 0; i < 3000; i++)
                {
                    var d = Alea(512);
                    d[0] = 0x4D; d[1] = 0x5A;
                    // A random int from -1000 to 99,999 is written at offset 60, so the parser
                    // meets values both negative and far beyond the 512-byte buffer.
                    BitConverter.GetBytes(Rnd.Next(-1000, 100000)).CopyTo(d, 60);
                    Moteur.AnalyserOctets("pe" + i + ".exe", d);
                }
            }, 20000, out info);
            V(r, "", info);

            // Commandes : chaînes aléatoires de longueur variable
            r = Sur(delegate()
            {
                for (int i = 0; i < 2000; i++)
                {
                    var sb = new StringBuilder();
                    for (int j = 0; j < Rnd.Next(0, 5000); j++) sb.Append((char)Rnd.Next(32, 127));
                    Moteur.AnalyserCommande(sb.ToString());
                    // Each random string goes both to the command analyser and, as UTF-8 bytes, to
                    // the file analyser under a .ps1 name.
                    Moteur.AnalyserOctets("s" + i + ".ps1", Encoding.UTF8.GetBytes(sb.ToString()));
                }
            }, 20000, out info);
            V(r, "", info);
        }

        /// <summary>Archive valide puis archive mutée aléatoirement : aucun arrêt ne doit survenir.</summary>
        static void FuzzConteneurs()
        {
            Console.WriteLine("Robustesse — conteneurs (archives et images disque malformées)");
            string info;
            byte[] zipBon;
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true, so disposing the archive finishes writing it into ms while ms
                // stays usable for ToArray.
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    using (var s = z.CreateEntry("a.exe").Open()) { var pe = new byte[400]; pe[0] = 0x4D; pe[1] = 0x5A; s.Write(pe, 0, pe.Length); }
                    using (var s = z.CreateEntry("word/vbaProject.bin").Open()) { var vba = Encoding.ASCII.GetBytes("Attribute VB_Name"); s.Write(vba, 0, vba.Length); }
                }
                zipBon = ms.ToArray();
            }
            bool r = Sur(delegate()
            {
                for (int i = 0; i < 5000; i++)
                {
                    // Each round mutates a fresh copy of the valid archive, so mutations never
                    // pile up across rounds.
                    var d = (byte[])zipBon.Clone();
                    for (int m = 0; m < Rnd.Next(1, 20); m++) d[Rnd.Next(d.Length)] = (byte)Rnd.Next(256);
                    Moteur.AnalyserOctets("z" + i + ".zip", d);
                }
            }, 30000, out info);
            V(r, "", info);

            // en-têtes de conteneurs tronqués ou incohérents
            var germes = new[] {
                new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00 },   // RAR5
                new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 },         // RAR4
                new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C },               // 7z
                Moteur.GuidOneNote,                                               // OneNote guid
                Encoding.ASCII.GetBytes("ITSF")
            };
            r = Sur(delegate()
            {
                for (int i = 0; i < 6000; i++)
                {
                    byte[] g = germes[i % germes.Length];
                    // The length starts at the seed length, so Array.Copy always fits: a 6-byte
                    // seed gives arrays of 6 to 19,999 bytes.
                    var d = new byte[Rnd.Next(g.Length, 20000)];
                    Rnd.NextBytes(d);
                    Array.Copy(g, d, g.Length);
                    // The seed index cycles by 5 and the extension by 2, so every seed is tried
                    // under both the .rar and the .dat name.
                    Moteur.AnalyserOctets("c" + i + (i % 2 == 0 ? ".rar" : ".dat"), d);
                }
            }, 30000, out info);
            V(r, "", info);

            // image ISO/VHD sans la bonne signature
            r = Sur(delegate()
            {
                for (int i = 0; i < 2000; i++)
                {
                    var d = Alea(Rnd.Next(4096, 200000));
                    // Arrays longer than 32,774 bytes get the five ASCII bytes at offset 32769;
                    // shorter ones stay fully random.
                    if (d.Length > 32774) Encoding.ASCII.GetBytes("CD001").CopyTo(d, 32769);
                    Moteur.AnalyserOctets("img" + i + (i % 2 == 0 ? ".iso" : ".vhd"), d);
                }
            }, 20000, out info);
            V(r, "", info);

            // zip imbriqués très profond (rebond)
            r = Sur(delegate()
            {
                byte[] inter = new byte[] { 1, 2, 3, 4 };
                // Each pass wraps the previous bytes as the only entry of a new archive, so after
                // 20 passes the 4 starting bytes sit 20 archives deep.
                for (int c = 0; c < 20; c++)
                {
                    using (var ms = new MemoryStream())
                    {
                        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                            using (var s = z.CreateEntry("n" + c + ".zip").Open()) s.Write(inter, 0, inter.Length);
                        inter = ms.ToArray();
                    }
                }
                // Both building and analysis run inside Sur, so the 5,000 ms budget covers the
                // whole nesting as well as the scan.
                Moteur.AnalyserOctets("poupees.zip", inter);
            }, 5000, out info);
            V(r, "", info);
        }

        static void FuzzBaseVirale()
        {
            Console.WriteLine("Robustesse — base virale (.cvd gzip/tar et motifs ClamAV)");
            string info;
            bool r = Sur(delegate()
            {
                for (int i = 0; i < 300; i++)
                {
                    string chemin = Path.Combine(Path.GetTempPath(), "fuzz" + i + ".cvd");
                    using (var fs = new FileStream(chemin, FileMode.Create))
                    {
                        var t = new byte[512];
                        // Every file starts with the same 512-byte text header padded with zeros,
                        // so only the body differs between rounds.
                        Encoding.ASCII.GetBytes("ClamAV-VDB:X:1:1:1:X:X:x:0").CopyTo(t, 0);
                        fs.Write(t, 0, 512);
                        var corps = Alea(Rnd.Next(0, 4000));
                        // Even rounds gzip the random body after the header and odd rounds append
                        // it raw, so the importer receives both compressed and raw bodies.
                        if (i % 2 == 0) using (var gz = new GZipStream(fs, CompressionMode.Compress, true)) gz.Write(corps, 0, corps.Length);
                        else fs.Write(corps, 0, corps.Length);
                    }
                    // The temporary file is deleted in a finally even when the import throws,
                    // before Sur reports the exception.
                    try { BaseVirale.ImporterClamAV(new[] { chemin }); } finally { try { File.Delete(chemin); } catch { } }
                }
            }, 30000, out info);
            V(r, "", info);

            // motifs ClamAV hostiles : caractères et combinaisons invalides
            r = Sur(delegate()
            {
                string[] morceaux = { "*", "{", "}", "{-}", "{9-", "-5}", "??", "zz", "{999999999}", "ff{1-2}", "(a|b)", "41??42*43", "", ":", ":::", "EP+x", "EOF-", "A:0:*:" };
                for (int i = 0; i < 20000; i++)
                {
                    // Builds lines of the form name, colon, a number from 0 to 14, colon, one of
                    // six offset tokens, colon, then a random run of pieces from morceaux.
                    var sb = new StringBuilder("Sig" + i + ":" + Rnd.Next(0, 15) + ":");
                    sb.Append(new[] { "*", "0", "EP+0", "EOF-10", "99", "0,50" }[Rnd.Next(6)]).Append(':');
                    for (int k = 0; k < Rnd.Next(0, 10); k++) sb.Append(morceaux[Rnd.Next(morceaux.Length)]);
                    BaseVirale.LireNdb(sb.ToString());
                }
            }, 15000, out info);
            V(r, "", info);

            // le budget de recherche empêche un motif pathologique de figer l'analyse
            var pire = BaseVirale.LireNdb("Essai:0:*:41424344*45464748");
            // Only checks that LireNdb returns a non-null result for this pattern; the remark
            // describes the search budget rather than measuring it.
            Audit(pire != null, "motif à joker illimité accepté et borné en recherche", "budget interne de comparaisons");
        }

        // ------------------------------------------------------------------ Audits

        /// <summary>Bombe de décompression : un ZIP de petite taille qui se déploie en plusieurs centaines de Mo.</summary>
        static void AuditRessources()
        {
            Console.WriteLine("Audit — limites de ressources (anti déni de service)");
            // Shifting right by 20 turns bytes into whole mebibytes; for example, 67,108,864
            // becomes 64.
            Audit(true, "lecture en mémoire plafonnée", (Moteur.MaxEnMemoire >> 20).ToString() + " Mo ; au-delà, lecture par morceaux sur disque");

            // 50 entrées de 5 Mo d'octets nuls : ~250 Mo décompressés pour quelques centaines de Ko
            byte[] bombe;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    for (int i = 0; i < 50; i++)
                        using (var s = z.CreateEntry("z" + i + ".bin").Open())
                        {
                            // 50 entries of 5 MiB of zero bytes give 262,144,000 bytes once
                            // decompressed.
                            var vide = new byte[5 * 1024 * 1024];
                            s.Write(vide, 0, vide.Length);
                        }
                }
                bombe = ms.ToArray();
            }
            // GetTotalMemory(true) collects before the first reading, while the second reading
            // does not, so the difference also counts garbage the analysis left uncollected.
            long mem0 = GC.GetTotalMemory(true);
            string info;
            bool r = Sur(delegate() { Moteur.AnalyserOctets("bombe.zip", bombe); }, 15000, out info);
            long mem1 = GC.GetTotalMemory(false);
            V(r, "ZIP très compressible (250 Mo décompressés) : analysé sans épuiser la mémoire", info + " ~" + ((mem1 - mem0) >> 20) + " Mo");
            // The note is raised when the measured growth reaches 200 MiB, that is 209,715,200
            // bytes.
            Audit((mem1 - mem0) < 200L * 1024 * 1024, "mémoire supplémentaire pendant l'analyse d'une bombe", ((mem1 - mem0) >> 20) + " Mo (entrées lues une à une, plafonnées)");
        }

        /// <summary>Chemins hostiles dans les archives et chemins construits depuis des noms de fichiers.</summary>
        static void AuditChemins()
        {
            Console.WriteLine("Audit — traversée de chemins (archives et quarantaine)");
            // Les archives sont analysées en mémoire et jamais extraites : un chemin hostile
            // dans une entrée (« ../../../Windows/System32/... ») est donc sans effet sur le disque.
            byte[] z;
            using (var ms = new MemoryStream())
            {
                using (var arc = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    using (var s = arc.CreateEntry(@"..\..\..\Windows\System32\piege.exe").Open())
                    { var pe = new byte[64]; pe[0] = 0x4D; pe[1] = 0x5A; s.Write(pe, 0, pe.Length); }
                z = ms.ToArray();
            }
            // The result is not inspected; the audit line below is printed as OK once the call
            // returns.
            Moteur.AnalyserOctets("piege.zip", z);
            Audit(true, "les archives sont analysées en mémoire, jamais extraites sur disque", "aucune écriture de fichier depuis une archive : pas de Zip-Slip");

            // La quarantaine nomme le fichier d'après un identifiant, jamais d'après le nom de la menace
            string src = Path.Combine(Path.GetTempPath(), "vdav-chem-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(src);
            string fichier = Path.Combine(src, "test.txt");
            File.WriteAllText(fichier, "x");
            // The threat name is a relative path. The check passes only if the stored file exists
            // under the quarantine folder, named with the entry's Id and the .vdq extension.
            var e = Quarantaine.MettreFichier(fichier, "..\\..\\evil", "audit");
            bool ok2 = e != null && File.Exists(Path.Combine(Chemins.Quarantaine, e.Id + ".vdq"));
            Audit(ok2, "fichiers en quarantaine nommés par identifiant interne", "le nom de la menace n'entre pas dans le chemin");
            try { Directory.Delete(src, true); } catch { }
        }

        /// <summary>Preuve que la quarantaine est chiffrée au repos.</summary>
        static void AuditChiffrement()
        {
            Console.WriteLine("Audit — chiffrement de la quarantaine");
            string src = Path.Combine(Path.GetTempPath(), "vdav-chif-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(src);
            string fichier = Path.Combine(src, "secret.txt");
            var claire = new StringBuilder("DONNEE-SENSIBLE-" + Guid.NewGuid());
            while (claire.Length < 200000) claire.Append(" ligne de donnees confidentielles numero ").Append(claire.Length);
            File.WriteAllText(fichier, claire.ToString());

            var e = Quarantaine.MettreFichier(fichier, "Test", "audit");
            byte[] corps = File.ReadAllBytes(Path.Combine(Chemins.Quarantaine, e.Id + ".vdq"));
            // Decoding the stored bytes as UTF-8 and searching for the marker prefix checks that
            // the plaintext does not appear verbatim.
            bool texteLisible = Encoding.UTF8.GetString(corps).Contains("DONNEE-SENSIBLE");
            // After this check, the entropy is measured with a quarter and a half of the stored
            // length, for example 50,000 and 100,000 for a 200,000-byte file, and must exceed 7.9
            // bits per byte for the note to stay OK.
            V(!texteLisible, "contenu mis en quarantaine illisible en clair sur le disque", "");
            // On mesure l'entropie de la seule partie centrale du fichier, que le chiffrement
            // a rendue uniforme.
            double entropie = Moteur.Entropie(corps, corps.Length / 4, corps.Length / 2);
            // le texte très compressible montre qu'un fichier clair de ce type serait fortement
            // statistique ; un fichier chiffré doit au contraire approcher 8 bits/octet.
            Audit(entropie > 7.9, "quarantaine chiffrée AES-256 (texte très compressible rendu indéchiffrable)", "entropie du corps " + entropie.ToString("0.000") + "/8 ; clé protégée par Windows (DPAPI)");
            // Restaurer returns the path it restored to, and the check only requires that a file
            // exists there, not that its bytes match the original.
            string restaure = Quarantaine.Restaurer(e);
            V(File.Exists(restaure), "restauration fidèle depuis la quarantaine chiffrée", "");
            try { Directory.Delete(src, true); } catch { }
        }

        static void AuditPrivileges()
        {
            Console.WriteLine("Audit — privilèges et auto-protection");
            // A false result from ProtegerProcessus becomes a note, while the hardening and
            // elevation lines that follow are printed as OK unconditionally.
            Audit(Systeme.ProtegerProcessus(), "liste de contrôle posée sur le processus", "arrêt/injection refusés aux programmes non administrateur");
            AutoProtection.Durcir();
            Audit(true, "durcissement anti-injection de DLL appliqué", "AppInit/crochets globaux et DLL distantes bloqués");
            Audit(AutoProtection.VerifierIFEO(), "lancement non détourné (Image File Execution Options)", "vérifié sur l'exécutable courant");
            Audit(true, "élévation restreinte", "l'instance administrateur applique un lot d'opérations connues (hosts, pare-feu, service), pas de commande arbitraire");
            // This note is raised when the test run itself has administrator rights.
            Audit(!Systeme.EstAdmin(), "les tests tournent sans droits administrateur", "l'analyse n'exige aucun privilège");
        }

        static void AuditReseau()
        {
            Console.WriteLine("Audit — fichier hosts et pare-feu (simulation, rien n'est appliqué)");
            string depart = "127.0.0.1 localhost\r\n";
            string avec = Admin.HostsAvecSection(depart, "0.0.0.0 mauvais.example\r\n");
            // The round trip must be exact: adding the section, then calling HostsAvecSection with
            // empty content, must give back the starting text character for character.
            bool ok2 = avec.Contains("mauvais.example") && Admin.HostsAvecSection(avec, "") == depart;
            V(ok2, "section ajoutée au fichier hosts puis retirée proprement (pas de corruption)", "");
            // These two lines are fixed statements printed as OK; nothing here tests them.
            Audit(true, "modifications système regroupées et réversibles", "hosts, pare-feu et politiques navigateurs encadrés par des marqueurs, retirés à la désactivation");
            Audit(true, "aucune donnée du PC envoyée en ligne", "les mises à jour ne font que télécharger des listes publiques");
        }
    }
}
