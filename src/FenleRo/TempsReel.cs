using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace FenleRo
{
    /// <summary>
    /// Protection en direct : les fichiers créés ou modifiés sont analysés
    /// dès qu'ils ne bougent plus.
    /// </summary>
    static class TempsReel
    {
        static readonly List<FileSystemWatcher> veilleurs = new List<FileSystemWatcher>();
        static readonly Dictionary<string, DateTime> enAttente = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> lecteursVus = new HashSet<string>();
        static System.Threading.Timer minuterie;
        public static int Debordements;
        public static event Action<Alerte> AlerteLevee;
        public static event Action EtatChange;
        public static bool Actif { get; private set; }
        public static void Lever(Alerte a) { if (AlerteLevee != null) AlerteLevee(a); }

        public static void Demarrer()
        {
            // Stopping first means a second call does not stack watchers, timers or handlers on
            // top of the existing ones.
            Arreter();
            Reglages r = Reglages.Actuel;
            if (r.TempsReel)
            {
                var dossiers = new List<string>(r.DossiersSurveilles);
                if (r.AntiRansomware) dossiers.AddRange(r.DossiersProteges);
                foreach (var d in dossiers.Distinct(StringComparer.OrdinalIgnoreCase)) Veiller(d);
                if (r.SurveillerProcessus)
                {
                    // The handler is removed before it is added again, so repeated starts never
                    // subscribe it twice.
                    SurveillanceProcessus.Nouveau -= NouveauProcessus;
                    SurveillanceProcessus.Nouveau += NouveauProcessus;
                }
                Actif = true;
            }
            // Canaris posés dans les dossiers protégés.
            if (r.AntiRansomware && r.Canaris) Ransomware.PoserCanaris();
            SurveillanceProcessus.Demarrer();

            // Lettres de lecteur déjà branchées : ce ne sont pas des connexions,
            // donc on les reconnaît d'avance.
            foreach (DriveInfo d in DriveInfo.GetDrives())
                try { if (d.DriveType == DriveType.Removable && d.IsReady) lock (lecteursVus) lecteursVus.Add(d.Name); }
                catch { }
            // The timer always starts, even when real-time protection is off. USB checks, updates
            // and scheduled scans depend on it.
            minuterie = new System.Threading.Timer(Tic, null, 1000, 1000);
            if (EtatChange != null) EtatChange();
        }

        public static void Arreter()
        {
            Actif = false;
            if (minuterie != null) { minuterie.Dispose(); minuterie = null; }
            lock (veilleurs)
            {
                foreach (FileSystemWatcher w in veilleurs) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
                veilleurs.Clear();
            }
            // Pending restarts are cleared along with the watchers, so a stopped protection does
            // not come back on its own.
            lock (aRelancer) { aRelancer.Clear(); }
            SurveillanceProcessus.Nouveau -= NouveauProcessus;
            // Surveillance arrêtée : on coupe aussi l'auto-protection qui s'y appuie.
            AutoProtection.Arreter();
            if (EtatChange != null) EtatChange();
        }

        public static FileSystemWatcher Veiller(string dossier, int tampon = 65536)
        {
            try
            {
                // A folder that does not exist is skipped and is not queued for a restart.
                if (!Directory.Exists(dossier)) return null;
                var w = new FileSystemWatcher(dossier);
                w.IncludeSubdirectories = true;
                // Tampon agrandi : il se remplit très vite quand beaucoup de
                // fichiers changent d'un coup (décompression, git, Windows Update).
                w.InternalBufferSize = tampon;
                // Attribute-only changes are not watched. Only name, size and write-time changes
                // produce events.
                w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                w.Created += (s, e) => Evenement(e.FullPath, false);
                w.Changed += (s, e) => Evenement(e.FullPath, true);
                // Un renommage est signalé comme une activité (chiffrement
                // possible), puis le fichier renommé est analysé.
                w.Renamed += (s, e) => { Ransomware.Activite(e.FullPath, e.OldFullPath); Planifier(e.FullPath); };
                w.Error += (s, e) => ErreurVeilleur(w, dossier, e.GetException());
                w.EnableRaisingEvents = true;
                // A watcher is added to the list only after it has started raising events, so
                // Arreter never disposes one that is still being set up.
                lock (veilleurs) veilleurs.Add(w);
                return w;
            }
            catch
            {
                // Dossier inaccessible : on note qu'il reste à écouter, sinon la
                // protection du dossier se coupe sans que personne ne le sache.
                lock (aRelancer) if (!aRelancer.ContainsKey(dossier)) aRelancer[dossier] = DateTime.UtcNow;
                return null;
            }
        }

        public static int VeilleursARelancer { get { lock (aRelancer) return aRelancer.Count; } }

        /// <summary>
        /// Réagit quand un veilleur ne tient plus le coup.
        /// </summary>
        /// <remarks>
        /// Un débordement de tampon est compté et le dossier est réanalysé,
        /// car les événements perdus ne reviennent pas d'eux-mêmes. Toute
        /// autre erreur arrête le veilleur et note le dossier à relancer.
        /// </remarks>
        public static void ErreurVeilleur(FileSystemWatcher w, string dossier, Exception ex)
        {
            // Backdating the start by five minutes means the catch-up after an overflow, or after
            // a restart, also covers files written just before the failure was reported. Their
            // events may already have been lost.
            DateTime depuis = DateTime.UtcNow.AddMinutes(-5);

            bool debordement = ex is InternalBufferOverflowException;
            if (debordement)
            {
                Interlocked.Increment(ref Debordements);
            }
            else
            {
                // The failed watcher is removed and disposed here, so Arreter does not try to
                // close it again.
                lock (veilleurs) veilleurs.Remove(w);
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
                // An existing entry keeps its older date, so a second error on the same folder
                // never shortens the period that gets caught up later.
                lock (aRelancer) if (!aRelancer.ContainsKey(dossier)) aRelancer[dossier] = depuis;
            }

            bool aviser;
            lock (dernierAvis)
            {
                // Notices are limited to one per folder every ten minutes. A folder that overflows
                // again and again would otherwise flood the log. The counter and the catch-up
                // still run every time.
                aviser = !dernierAvis.TryGetValue(dossier, out DateTime avant)
                         || (DateTime.UtcNow - avant).TotalMinutes > 10;
                if (aviser) dernierAvis[dossier] = DateTime.UtcNow;
            }
            if (aviser)
                try { Journal.Ajouter("info", "moyenne", debordement
                          ? Textes.T("Trop de fichiers d'un coup : dossier réanalysé")
                          : Textes.T("Surveillance du dossier interrompue : relance"),
                          ex != null ? ex.Message : "", dossier, Textes.T("Rattrapage")); } catch { }

            // The catch-up runs only for an overflow. After any other error the watcher is gone,
            // and Relancer starts the catch-up once the folder can be watched again.
            if (debordement) LancerRattrapage(dossier, depuis);
        }

        /// <summary>
        /// Analyse ce qui a changé dans le dossier depuis la date donnée.
        /// </summary>
        /// <remarks>
        /// Un seul rattrapage par dossier à la fois, exécuté en tâche de fond.
        /// </remarks>
        static void LancerRattrapage(string dossier, DateTime depuis)
        {
            lock (rattrapagesEnCours)
            {
                // If a catch-up is already running for this folder, the new request is dropped and
                // its start date is not merged in.
                if (!rattrapagesEnCours.Add(dossier)) return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Rattraper(dossier, depuis); }
                catch { }
                finally { lock (rattrapagesEnCours) rattrapagesEnCours.Remove(dossier); }
            });
        }

        /// <summary>
        /// Reparcourt un dossier et analyse les fichiers écrits depuis une date.
        /// </summary>
        public static int Rattraper(string dossier, DateTime depuisUtc)
        {
            int n = 0, vus = 0;
            var pile = new Stack<string>();
            pile.Push(dossier);
            // The walk stops after 100000 files, so a catch-up on a very large tree ends without
            // covering everything. The returned count includes only files that were actually
            // queued.
            while (pile.Count > 0 && vus < 100000)
            {
                string d = pile.Pop();
                try
                {
                    foreach (string sous in Directory.GetDirectories(d))
                        try
                        {
                            // Junctions and symbolic links are not followed. This avoids loops and
                            // keeps the walk out of trees that live outside the folder.
                            if ((File.GetAttributes(sous) & FileAttributes.ReparsePoint) == 0)
                                pile.Push(sous);
                        }
                        catch { }
                }
                catch { }

                string[] fichiers;
                // If the files of one folder can't be listed, only that folder is skipped. Its
                // subfolders are already on the stack and are still visited.
                try { fichiers = Directory.GetFiles(d); } catch { continue; }
                foreach (string f in fichiers)
                {
                    vus++;
                    try
                    {
                        var fi = new FileInfo(f);
                        // The later of the write time and the creation time is used. A copied file
                        // keeps its old write time but gets a new creation time, so it still
                        // counts as recent.
                        DateTime modif = fi.LastWriteTimeUtc > fi.CreationTimeUtc
                            ? fi.LastWriteTimeUtc : fi.CreationTimeUtc;
                        if (modif < depuisUtc) continue;
                        if (Planifier(f)) n++;
                    }
                    catch { }
                }
            }

            return n;
        }

        /// <summary>
        /// Relance les veilleurs qui ont lâché, dossier après dossier.
        /// </summary>
        /// <remarks>
        /// Un dossier disparaît derrière la surveillance quand il est renommé,
        /// effacé ou déplacé, ou quand le montage qui le porte part (clé USB
        /// débranchée). Dès qu'il existe de nouveau, le veilleur est recréé et
        /// le dossier rattrapé depuis la panne.
        /// </remarks>
        static DateTime dernierEssaiRelance = DateTime.MinValue;
        static void Relancer()
        {
            // Tic runs every second. This check limits restart attempts to one every 30 seconds,
            // so a folder that stays missing is not probed constantly.
            if ((DateTime.UtcNow - dernierEssaiRelance).TotalSeconds < 30) return; // pas un essai par seconde
            dernierEssaiRelance = DateTime.UtcNow;
            List<KeyValuePair<string, DateTime>> enPanne;
            lock (aRelancer) enPanne = aRelancer.ToList();
            foreach (var kv in enPanne)
            {
                if (!Directory.Exists(kv.Key)) continue;
                // The entry is removed before Veiller is called. If Veiller fails, its catch block
                // records the folder again with the current time, and the earlier failure date is
                // lost.
                lock (aRelancer) aRelancer.Remove(kv.Key);
                if (Veiller(kv.Key) != null) LancerRattrapage(kv.Key, kv.Value);
            }
        }

        static readonly Dictionary<string, DateTime> aRelancer = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Un rattrapage par dossier à la fois, sinon un débordement qui revient
        // lancerait une analyse à chaque coup.
        static readonly HashSet<string> rattrapagesEnCours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, DateTime> dernierAvis = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public static bool EstEnAttente(string chemin)
        {
            lock (enAttente) return enAttente.ContainsKey(chemin);
        }

        public static void OublierAttente() { lock (enAttente) enAttente.Clear(); }

        /// <summary>
        /// Signale l'activité à l'anti-ransomware, puis planifie l'analyse.
        /// </summary>
        static void Evenement(string chemin, bool modifie)
        {
            // For a change, the same path is passed as the old path. For a creation, null marks a
            // new file.
            Ransomware.Activite(chemin, modifie ? chemin : null);
            Planifier(chemin);
        }

        /// <summary>
        /// Un fichier est écrit par morceaux : on attend qu'il ne bouge plus.
        /// </summary>
        static bool Planifier(string chemin)
        {
            string ext = Path.GetExtension(chemin);
            // Only files with a risky extension or a text extension are queued. Anything else is
            // ignored, and the return value tells Rattraper not to count it.
            if (!Moteur.ExtensionARisque(chemin) && !Moteur.ExtTextes.Contains(ext)) return false;
            if (Moteur.Exclu(chemin)) return false;
            // Each new event resets the timestamp. A file that keeps being written stays in the
            // queue until it has been quiet for 700 ms.
            lock (enAttente) enAttente[chemin] = DateTime.Now;
            return true;
        }

        static void Tic(object o)
        {
            List<string> prets;
            lock (enAttente)
            {
                // A file becomes ready once its last event is more than 700 ms old. With the
                // one-second timer, the scan starts between 0.7 and about 1.7 seconds after the
                // last write.
                prets = enAttente.Where(kv => (DateTime.Now - kv.Value).TotalMilliseconds > 700)
                                 .Select(kv => kv.Key).ToList();
                // Ready entries are removed while the lock is held, and the scans run after it is
                // released. New events can therefore be queued while a slow scan is in progress.
                foreach (string f in prets) enAttente.Remove(f);
            }
            foreach (string f in prets) AnalyserFichier(f, "temps réel");

            if (Actif) Relancer();

            if (Reglages.Actuel.Usb) Usb();

            Planification();
            MiseAJourAuto();
            AutoProtection.Verifier();
            Ransomware.Verifier();
            ControleADistance.Verifier();
        }

        public static void AnalyserFichier(string f, string origine)
        {
            try
            {
                // The file may have been deleted or moved during the quiet period, and in that
                // case there is nothing to scan.
                if (!File.Exists(f)) return;
                var v = Moteur.Analyser(f);
                // Clean files produce no log entry or alert.
                if (v.Niveau == Niveau.Sain) return;
                Traiter(v, origine);
            }
            catch { }
        }

        static readonly HashSet<string> dejaSignales = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static int MenacesBloquees;

        public static void Traiter(Verdict v, string origine)
        {
            lock (dejaSignales)
            {
                // The key combines the path and the hash. The same unchanged file is reported only
                // once, but a rewritten file with new content is handled again.
                if (!dejaSignales.Add(v.Chemin + "|" + v.Sha256)) return; // une seule fois par fichier
            }

            Reglages r = Reglages.Actuel;
            if (v.Niveau == Niveau.Menace && r.AutoQuarantaine)
            {
                // Première chose à faire : mettre à l'abri, pour ne pas laisser le
                // fichier s'exécuter pendant qu'on lit le message.
                ElementQuarantaine q = Quarantaine.MettreFichier(v.Chemin, v.Nom, v.Resume);
                Interlocked.Increment(ref MenacesBloquees);
                Journal.Ajouter("menace", "haute", Textes.T("Menace bloquée") + " : " + v.Nom,
                    v.Resume + (v.Mitre.Count > 0 ? " [" + string.Join(", ", v.Mitre.ToArray()) + "]" : ""),
                    v.Chemin, q != null ? Textes.T("Mis en quarantaine") : Textes.T("Quarantaine impossible (fichier verrouillé)"));
                Lever(new Alerte
                {
                    Type = "menace", Titre = Textes.T("Menace bloquée") + " : " + v.Nom,
                    Detail = Path.GetFileName(v.Chemin) + " — " + (q != null ? Textes.T("mis en quarantaine") : Textes.T("quarantaine impossible")),
                    Chemin = v.Chemin, Verdict = v
                });
                return;
            }
            Journal.Ajouter("menace", v.Niveau == Niveau.Menace ? "haute" : "moyenne",
                (v.Niveau == Niveau.Menace ? Textes.T("Menace détectée") : Textes.T("Fichier suspect")) + " : " + v.Nom,
                v.Resume, v.Chemin, Textes.T("En attente de décision") + " (" + Textes.T(origine) + ")");
            Lever(new Alerte
            {
                Type = "menace", Demande = true, Verdict = v, Chemin = v.Chemin,
                Titre = (v.Niveau == Niveau.Menace ? Textes.T("Menace détectée") : Textes.T("Fichier suspect")) + " : " + Path.GetFileName(v.Chemin),
                Detail = v.Resume, Choix = new[] { "quarantaine", "ignorer", "exclure" },
                Reponse = rep =>
                {
                    if (rep == "quarantaine")
                    {
                        ElementQuarantaine q = Quarantaine.MettreFichier(v.Chemin, v.Nom, v.Resume);
                        if (q != null) Interlocked.Increment(ref MenacesBloquees);
                        Journal.Ajouter("menace", "moyenne", Textes.T("Mis en quarantaine par l'utilisateur"), v.Nom, v.Chemin, Textes.T("Quarantaine"));
                    }
                    else if (rep == "exclure")
                    {
                        // The settings object was read when the alert was raised. The user may
                        // answer much later, and the exclusion is added to that same object before
                        // it is saved.
                        if (!r.Exclusions.Contains(v.Chemin)) { r.Exclusions.Add(v.Chemin); r.Enregistrer(); }
                        Journal.Ajouter("info", "info", Textes.T("Ajouté aux exclusions"), v.Nom, v.Chemin, Textes.T("Exclu"));
                    }
                }
            });
        }

        // ---------------------------------------------------------------
        // Processus
        // ---------------------------------------------------------------
        internal static readonly HashSet<string> Interpretes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "powershell", "pwsh", "cmd", "wscript", "cscript", "mshta", "rundll32", "regsvr32",
            "certutil", "bitsadmin", "schtasks", "wmic", "msiexec", "vssadmin", "wbadmin", "bcdedit", "reg"
        };

        static void NouveauProcessus(InfoProcessus i)
        {
            if (!Reglages.Actuel.TempsReel) return;

            // 1. La ligne de commande d'un outil détourné (PowerShell encodé, LOLBin…)
            if (i.Commande != null && Interpretes.Contains(i.Nom))
            {
                var v = Moteur.AnalyserCommande(i.Commande);
                if (v.Niveau != Niveau.Sain)
                {
                    // The process is stopped only for a threat. A suspicious command is only
                    // reported, and the counter goes up only if the stop actually worked.
                    bool arrete = v.Niveau == Niveau.Menace && Systeme.Arreter(i.Pid);
                    if (arrete) Interlocked.Increment(ref MenacesBloquees);
                    Journal.Ajouter("menace", v.Niveau == Niveau.Menace ? "haute" : "moyenne",
                        Textes.T("Commande dangereuse") + " : " + i.Nom, v.Resume + " [" + string.Join(", ", v.Mitre.ToArray()) + "]",
                        i.Commande, arrete ? Textes.T("Processus arrêté") : Textes.T("Signalé"));
                    Lever(new Alerte { Type = "menace", Titre = (arrete ? Textes.T("Commande bloquée") : Textes.T("Commande suspecte")) + " : " + i.Nom,
                        Detail = v.Resume, Chemin = i.Commande, Pid = i.Pid });
                }
            }

            // 2. L'exécutable lui-même
            if (i.Chemin == null || Systeme.FichierSysteme(i.Chemin) || Moteur.Exclu(i.Chemin)) return;
            Verdict vv = Moteur.Analyser(i.Chemin, true);
            if (vv.Niveau == Niveau.Menace)
            {
                // The process is stopped before Traiter runs, because Traiter can wait for a user
                // decision. If the file was already reported under the same hash, Traiter returns
                // early, but the process is still stopped.
                Systeme.Arreter(i.Pid);
                Traiter(vv, "exécution");
                return;
            }
            if (vv.Niveau == Niveau.Suspect) Traiter(vv, "exécution");
        }

        // ---------------------------------------------------------------
        // Clés USB
        // ---------------------------------------------------------------
        static void Usb()
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // Each removable drive is announced and scanned only once while it stays
                    // plugged in.
                    if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                    lock (lecteursVus) if (!lecteursVus.Add(d.Name)) continue;
                    Journal.Ajouter("info", "info", Textes.T("Périphérique USB connecté"), d.Name + " " + d.VolumeLabel,
                        d.Name, Textes.T("Analyse lancée"));
                    Lever(new Alerte { Type = "usb", Titre = Textes.T("Clé USB connectée") + " : " + d.Name, Detail = Textes.T("Analyse en cours…") });
                    // Analyse rapide de la clé en tâche de fond.
                    var s = new SessionAnalyse("USB", new[] { d.RootDirectory.FullName }, false);
                    s.Detection += v => Traiter(v, "USB");
                    string nom = d.Name;
                    s.Fini += () => Lever(new Alerte { Type = "usb", Titre = Textes.T("Analyse USB terminée") + " : " + nom,
                        Detail = s.Analyses + " " + Textes.T("fichiers analysés") + ", " + s.Menaces + " " + Textes.T("menaces") });
                    s.Demarrer();
                }
                catch { }
            }
            // Lecteurs qui ne sont plus là : on les oublie pour re-signaler une reconnexion.
            var presents = new HashSet<string>(DriveInfo.GetDrives().Where(x => { try { return x.DriveType == DriveType.Removable && x.IsReady; } catch { return false; } }).Select(x => x.Name));
            // Drives that are no longer present are forgotten. Plugging one back in under the same
            // letter starts a new scan.
            lock (lecteursVus) lecteursVus.RemoveWhere(x => !presents.Contains(x));
        }

        // ---------------------------------------------------------------
        // Mises à jour automatiques et analyses planifiées
        // ---------------------------------------------------------------
        public static event Action MiseAJourAutoDue;
        static bool majEnCours;

        static void MiseAJourAuto()
        {
            Reglages r = Reglages.Actuel;
            if (!r.MajAutomatique || majEnCours) return;
            string aujourdhui = DateTime.Now.ToString("yyyy-MM-dd");
            if (r.DerniereMajAuto == aujourdhui) return;
            // La date est notée AVANT de lancer : sinon, quand le dépôt est
            // injoignable, ce serait une tentative par seconde.
            r.DerniereMajAuto = aujourdhui;
            r.Enregistrer();
            majEnCours = true;
            // Without a subscriber, the lock is released right away. Otherwise, only
            // MiseAJourAutoFinie or an exception from a handler releases it.
            if (MiseAJourAutoDue == null) { majEnCours = false; return; }
            try { MiseAJourAutoDue(); } catch { majEnCours = false; }
        }

        /// <summary>
        /// Relâche le verrou des mises à jour. À appeler quand la mise à jour
        /// est terminée OU quand elle a été refusée : sinon plus aucune mise à
        /// jour avant le redémarrage du programme.
        /// </summary>
        public static void MiseAJourAutoFinie() { majEnCours = false; }

        /// <summary>"Mettre à jour maintenant" : relance la tentative du jour.</summary>
        public static void DeclencherMajAutoEssai() { MiseAJourAuto(); }

        public static event Action<string> AnalysePlanifieeDue;

        static void Planification()
        {
            Reglages r = Reglages.Actuel;
            if (!r.AnalysePlanifiee) return;
            TimeSpan heure = Reglages.Heure(r.HeurePlanifiee, new TimeSpan(12, 30, 0));
            DateTime maintenant = DateTime.Now;
            string aujourdhui = maintenant.ToString("yyyy-MM-dd");
            // At most one scheduled scan runs per day, at the first tick after the set time. If
            // the program is started after that time, the scan runs at once. The default time of
            // 12:30 is presumably used when the setting can't be read.
            if (r.DernierePlanifiee == aujourdhui || maintenant.TimeOfDay < heure) return;
            r.DernierePlanifiee = aujourdhui;
            r.Enregistrer();
            if (AnalysePlanifieeDue != null) AnalysePlanifieeDue("rapide");
        }
    }
}
