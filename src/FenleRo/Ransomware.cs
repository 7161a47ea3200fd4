using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FenleRo
{
    /// <summary>
    /// Protection anti-rançongiciel : on repère le COMPORTEMENT (un programme qui modifie/chiffre
    /// de nombreux fichiers très vite, ou hors des extensions habituelles), pas une signature.
    /// </summary>
    static class Ransomware
    {
        // Fichiers canaris : un rançongiciel les atteint presque toujours en l'un des premiers,
        // AVANT de parcourir les dossiers utiles — leur disparition ou changement alerte tôt.
        public const string NomCanari = "~$vd-ne-pas-toucher.docx";

        /// <summary>Chemins des fichiers sentinelles, à la racine de chaque dossier protégé.</summary>
        public static IEnumerable<string> Canaris()
        {
            foreach (string racine in Reglages.Actuel.DossiersProteges)
                yield return Path.Combine(racine, NomCanari);
        }

        public static void PoserCanaris()
        {
            foreach (string f in Canaris())
            {
                try
                {
                    if (!Directory.Exists(Path.GetDirectoryName(f))) continue;
                    // An existing canary is never rewritten, so CanariIntact keeps comparing
                    // against the file as first placed.
                    if (File.Exists(f)) continue;            // déjà en place, à laisser en paix
                    File.WriteAllBytes(f, ContenuCanari());
                    File.SetAttributes(f, FileAttributes.Hidden | FileAttributes.System);
                }
                catch { }
            }
        }

        static byte[] ContenuCanari()
        {
            return Encoding.UTF8.GetBytes("SELTARIX Antivirus — fichier sentinelle anti-rançongiciel. " +
                "Ne pas modifier ni supprimer.\r\n" + new string('x', 2048));
        }

        public static bool CanariIntact(string chemin)
        {
            try { return File.Exists(chemin) && File.ReadAllBytes(chemin).SequenceEqual(ContenuCanari()); }
            catch { return true; }   // en cas de doute, on ne crie pas au chiffrage
        }

        public static void RetirerCanaris()
        {
            foreach (string f in Canaris())
                try { if (File.Exists(f)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } }
                catch { }
        }

        static bool Protege(string chemin)
        {
            foreach (string d in Reglages.Actuel.DossiersProteges)
                if (chemin.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static readonly Queue<KeyValuePair<DateTime, string>> activite = new Queue<KeyValuePair<DateTime, string>>();
        static readonly object verrou = new object();
        static DateTime derniereAlerte = DateTime.MinValue;

        /// <summary>Appelé par le moniteur à chaque écriture/chiffrage/renommage.</summary>
        public static void Activite(string chemin, string ancien)
        {
            var rg = Reglages.Actuel;
            if (!rg.AntiRansomware || !Protege(chemin)) return;

            // Les canaris passent d'abord : s'ils sont touchés, on alerte net, sans débat.
            if (Path.GetFileName(chemin).Equals(NomCanari, StringComparison.OrdinalIgnoreCase) ||
                (ancien != null && Path.GetFileName(ancien).Equals(NomCanari, StringComparison.OrdinalIgnoreCase)))
            {
                // The canary checked is the one in the directory of the new path, so both a
                // content change and a rename away from it raise the alert.
                if (rg.Canaris && !CanariIntact(Path.Combine(Path.GetDirectoryName(chemin), NomCanari)))
                    Declencher(Textes.T("Le fichier sentinelle a été modifié"), chemin);
                return;
            }

            // Sauvegarde préventive EXPRESS (du contenu d’origine, avant tout chiffrement).
            if (rg.CopiesDeSecours && ancien == null) CopieDeSecours(chemin);

            lock (verrou)
            {
                activite.Enqueue(new KeyValuePair<DateTime, string>(DateTime.Now, chemin));
            }
        }

        /// <summary>Appelé à chaque passage : s'il y a eu une rafale suspecte, on déclenche.</summary>
        public static void Verifier()
        {
            List<string> fichiers;
            lock (verrou)
            {
                var maintenant = DateTime.Now;
                while (activite.Count > 0 && (maintenant - activite.Peek().Key).TotalSeconds > 10) activite.Dequeue();
                // This counts events, not files: one file written 35 times passes here, which is
                // why the distinct count is checked again below.
                if (activite.Count < Seuil) return;
                fichiers = activite.Select(x => x.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            // Only distinct paths count towards the threshold. For example, 50 events on 20 files
            // stay below a Seuil of 35.
            if (fichiers.Count < Seuil) return;

            int inconnus = fichiers.Count(f => !extensionsConnues.Contains(Path.GetExtension(f)));
            // Contenu chiffré : entropie très élevée alors que l'extension est perdue ou inconnue.
            int chiffres = 0, examines = 0;
            // Only the first 12 files are read, which bounds the disk work done on each pass.
            foreach (var f in fichiers.Take(12))
            {
                try
                {
                    if (!File.Exists(f)) continue;
                    examines++;
                    var b = new byte[4096];
                    int n;
                    // Sharing read, write and delete avoids blocking the program that is still
                    // writing or renaming the file.
                    using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) n = s.Read(b, 0, b.Length);
                    // Entropy is in bits per byte with a maximum of 8, so anything above 7.6 is
                    // near random. Below 513 bytes read the sample is too small to judge.
                    // Compressed formats are excluded because they also score high.
                    if (n > 512 && Moteur.Entropie(b, 0, n) > 7.6 && !EstFormatCompresse(b)) chiffres++;
                }
                catch { }
            }

            // This fires if at least half the distinct files have an unlisted extension, or if
            // more than half of those read look encrypted. For example, 40 files with 20 unknown
            // fires; 12 read with 6 encrypted-looking does not.
            if (inconnus * 2 >= fichiers.Count || (examines > 0 && chiffres * 2 > examines))
                Declencher(fichiers.Count + " " + Textes.T("fichiers modifiés en 10 secondes") +
                    (chiffres > 0 ? ", " + Textes.T("contenu chiffré") : "") + (inconnus > 0 ? ", " + Textes.T("extensions inconnues") : ""), fichiers[0]);
        }

        static bool EstFormatCompresse(byte[] b)
        {
            // Les vidéos, les images et les archives sont déjà compressées :
            // leur entropie y est naturellement très élevée et ce n’est pas du chiffrement.
            if (b[0] == 0xFF && b[1] == 0xD8) return true;                                   // JPEG
            if (b[0] == 0x89 && b[1] == 0x50) return true;                                   // PNG
            if (b[0] == 0x50 && b[1] == 0x4B) return true;                                   // zip / docx / ...
            if (b[0] == 0x25 && b[1] == 0x50) return true;                                   // PDF
            if (b[0] == 0x47 && b[1] == 0x49) return true;                                   // GIF
            // The buffer is always 4096 bytes, so reading the bytes at offsets 4 to 7 stays in
            // range even for short files.
            if (b[4] == 0x66 && b[5] == 0x74 && b[6] == 0x79 && b[7] == 0x70) return true;   // mp4/mov/3gp
            if (b[0] == 0x37 && b[1] == 0x7A) return true;                                   // 7z
            if (b[0] == 0x52 && b[1] == 0x61 && b[2] == 0x72) return true;                   // rar
            return false;
        }

        static void Declencher(string raison, string exemple)
        {
            lock (verrou)
            {
                // At most one alert is raised every 20 seconds. Clearing the queue stops the same
                // burst from firing again once that delay is over.
                if ((DateTime.Now - derniereAlerte).TotalSeconds < 20) return;
                derniereAlerte = DateTime.Now;
                activite.Clear();
            }
            // Le programme responsable a alors le disque pour lui : on le localise, puis on le fige.
            InfoProcessus coupable = SansAction ? null : Coupable();
            Declenchements++;
            // The second argument is false here and true in the resume branch of the reply.
            bool gele = coupable != null && Systeme.Suspendre(coupable.Pid, false);
            Journal.Ajouter("ransomware", "haute", Textes.T("Comportement de rançongiciel"), raison + (coupable != null ? " — " + Textes.T("programme suspect") + " : " + coupable.Nom + " (" + coupable.Pid + ")" : ""), coupable != null ? coupable.Chemin : exemple, gele ? Textes.T("Processus suspendu") : Textes.T("Signalé"));
            TempsReel.Lever(new Alerte
            {
                Type = "ransomware", Demande = coupable != null, Pid = coupable != null ? coupable.Pid : 0, Chemin = coupable != null ? coupable.Chemin : exemple,
                Titre = Textes.T("Rançongiciel probable") + (coupable != null ? " : " + coupable.Nom : ""),
                Detail = raison + (gele ? " — " + Textes.T("le programme est suspendu") : ""),
                Choix = new[] { "arreter", "reprendre" },
                Reponse = rep => {
                    // Without an identified process, both choices do nothing.
                    if (coupable == null) return;
                    if (rep == "arreter")
                    {
                        Systeme.Arreter(coupable.Pid);
                        // Files that Systeme.FichierSysteme flags are stopped but never moved to
                        // quarantine.
                        if (coupable.Chemin != null && !Systeme.FichierSysteme(coupable.Chemin))
                            Quarantaine.MettreFichier(coupable.Chemin, "Ransomware.Comportement", raison);
                        Journal.Ajouter("ransomware", "haute", Textes.T("Rançongiciel arrêté"), coupable.Nom, coupable.Chemin, Textes.T("Arrêté et mis en quarantaine"));
                    }
                    else Systeme.Suspendre(coupable.Pid, true);
                },
            });
        }

        // -------- Mise en quarantaine, et reprise --------

        /// <summary>Le programme le plus actif en écriture, candidat crédible.</summary>
        public static InfoProcessus Coupable()
        {
            int monPid = System.Diagnostics.Process.GetCurrentProcess().Id;
            var avant = new Dictionary<int, ulong>();
            var procs = System.Diagnostics.Process.GetProcesses();
            // Process ids up to 4 are skipped along with this process itself. The same snapshot is
            // reused after the pause, so processes started in between are ignored.
            foreach (var p in procs) if (p.Id > 4 && p.Id != monPid) avant[p.Id] = Systeme.OctetsEcrits(p.Id);
            // Bytes written are sampled 800 ms apart; the difference picks the heaviest writer in
            // that interval.
            Thread.Sleep(800);
            int meilleur = 0; ulong pire = 0;
            foreach (var p in procs)
            {
                ulong b;
                if (!avant.TryGetValue(p.Id, out b)) continue;
                ulong d = Systeme.OctetsEcrits(p.Id) - b;
                string nom = ""; try { nom = p.ProcessName.ToLowerInvariant(); } catch { }
                // These are common heavy writers by name, excluded so they cannot be blamed.
                if (nom == "system" || nom == "explorer" || nom == "svchost" || nom == "msmpeng" || nom == "searchindexer" || nom == "onedrive") continue;
                if (d > pire) { pire = d; meilleur = p.Id; }
            }
            foreach (var p in procs) p.Dispose();
            // A process must have written at least 512 KiB in the 800 ms window before it is
            // blamed.
            if (meilleur == 0 || pire < 512 * 1024) return null;
            var info = new InfoProcessus { Pid = meilleur, Chemin = Systeme.CheminProcessus(meilleur) };
            info.Nom = info.Chemin != null ? Path.GetFileName(info.Chemin) : meilleur.ToString();
            // Un programme système signé n'est pas le coupable d'un chiffrage — ne pas le paniquer.
            if (info.Chemin != null && (Systeme.FichierSysteme(info.Chemin) || Systeme.SignatureValide(info.Chemin)))
                return null;
            return info;
        }

        /// <summary>Copie discrète du fichier avant son chiffrement, pour pouvoir l’annuler.</summary>
        static void CopieDeSecours(string chemin)
        {
            try
            {
                var fi = new FileInfo(chemin);
                // Files over 25 MiB are not backed up.
                if (!fi.Exists || fi.Length > 25 * 1024 * 1024) return;
                // Seules les extensions utiles d’un bureau : on ne remplit pas le disque d’exes temporaires.
                if (!extensionsConnues.Contains(fi.Extension)) return;
                if (fi.Name.StartsWith("~$")) return;
                // The drive colon is dropped to make a relative path, for example
                // C:\Users\a\f.docx becomes C\Users\a\f.docx under Chemins.Sauvegardes.
                // RestaurerCopies relies on this exact layout.
                string rel = chemin.Replace(":", "").TrimStart('\\');
                string cible = Path.Combine(Chemins.Sauvegardes, rel);
                // A copy under 6 hours old is kept, so repeated writes during a burst do not
                // replace the earlier content with a later version.
                if (File.Exists(cible) && (DateTime.Now - File.GetLastWriteTime(cible)).TotalHours < 6) return; // déjà une copie récente
                Directory.CreateDirectory(Path.GetDirectoryName(cible));
                File.Copy(chemin, cible, true);
            }
            catch { }
        }

        /// <summary>Restaure les copies de secours d’un dossier (ou de tous les dossiers protégés).</summary>
        public static int RestaurerCopies(string dossier)
        {
            int n = 0;
            string racine = Chemins.Sauvegardes;
            foreach (var f in Directory.GetFiles(racine, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(racine.Length).TrimStart('\\');       // ex. C\Users\...
                if (rel.Length < 2) continue;
                // This reverses the mapping from the backup: the first character is the drive
                // letter and the separator that follows it is replaced by ":\". For example,
                // C\Users\a\f.docx becomes C:\Users\a\f.docx.
                string cible = rel.Substring(0, 1) + ":\\" + rel.Substring(2);
                // A null dossier restores every copy; otherwise only targets under that prefix are
                // restored.
                if (dossier != null && !cible.StartsWith(dossier, StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.CreateDirectory(Path.GetDirectoryName(cible)); File.Copy(f, cible, true); n++; } catch { }
            }
            return n;
        }

        // Extensions d'un poste bureautique. Un processus qui écrit des milliers de
        // fichiers hors de là — sans lien avec les fichiers habituels — est suspect.
        static readonly HashSet<string> extensionsConnues = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".txt", ".jpg", ".jpeg", ".png", ".gif",
            ".mp3", ".mp4", ".mov", ".avi", ".zip", ".psd", ".ai", ".aep", ".prproj", ".csv", ".odt", ".rtf",
            ".tmp", ".ini", ".lnk", ".json", ".xml", ".html", ".svg", ".wav", ".mkv", ".heic", ".webp", ".bmp",
            ".tif", ".tiff", ".indd", ".rar", ".7z", ".log", ".db", ".exe", ".dll", ".js", ".css", ".md"
        };

        public static int Seuil = 35;          // fichiers distincts modifiés en 10 s
        public static bool SansAction;
        public static int Declenchements;
    }
}
