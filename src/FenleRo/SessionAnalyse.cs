/*
 * Runs one on-demand scan over a list of targets: pseudo-targets for running processes and startup
 * entries, depth-limited folders, plain files or folders. Executer walks the targets in order and
 * turns each into file paths for Fichier, which skips repeats, analyses each file, records
 * anything not healthy and raises Detection for it. Callers poll the public counters and the
 * volatile Courant, Termine and Annule fields, and setting Annule stops the walk at its next
 * check. However the walk ends, settings and the journal are updated and Fini is raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace FenleRo {
    // Une analyse à la demande : parcourt ses cibles, analyse chaque fichier et signale ce qui n'est pas sain.
    // Elle ne met rien en quarantaine : c'est l'affaire de qui la lance.
    internal class SessionAnalyse {
        /// <summary>
        /// Both events are raised on the thread running Executer, which after Demarrer is a
        /// background thread.
        /// </summary>
        public event Action<Verdict> Detection;
        public event Action Fini;

        public readonly string Type;
        public readonly DateTime Debut = DateTime.Now;
        /// <summary>
        /// RacinesTotal and RacinesFaites give progress by target; Analyses counts only files
        /// actually analysed, not those filtered out, excluded or already seen.
        /// </summary>
        public int Analyses, Menaces, Suspects, RacinesTotal, RacinesFaites;
        public volatile string Courant;
        public volatile bool Termine, Annule;
        public readonly List<Verdict> Resultats = new List<Verdict>();
        public readonly List<Verdict> FichiersIA = new List<Verdict>();

        private readonly List<string> cibles;
        // Les cibles se recouvrent (un programme lancé depuis Téléchargements) : chaque fichier n'est analysé qu'une fois.
        private readonly HashSet<string> vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly bool personnalisee;

        // Cibles : "::processus", "::demarrage", "::N|dossier" (profondeur N), un fichier ou un dossier.
        // Une analyse personnalisée examine tous les fichiers, les autres seulement ceux qui présentent un risque.
        public SessionAnalyse(string type, IEnumerable<string> cibles, bool personnalisee) {
            Type = type;
            // Null and empty targets are dropped before RacinesTotal is taken, so the progress
            // total matches what is walked.
            this.cibles = cibles.Where(c => !string.IsNullOrEmpty(c)).ToList();
            this.personnalisee = personnalisee;
            RacinesTotal = this.cibles.Count;
        }

        public static List<string> CiblesRapides() {
            var l = new List<string> { "::processus", "::demarrage" };
            foreach (string d in new[] { Chemins.Telechargements, Chemins.Dossier(Environment.SpecialFolder.DesktopDirectory), Path.GetTempPath(),
                                         Chemins.Dossier(Environment.SpecialFolder.Startup), Chemins.Dossier(Environment.SpecialFolder.CommonStartup) })
                if (!string.IsNullOrEmpty(d) && Directory.Exists(d) && !l.Contains(d)) l.Add(d);
            return l;
        }

        public static List<string> CiblesCompletes() {
            var l = new List<string> { "::processus" };
            foreach (DriveInfo d in DriveInfo.GetDrives()) {
                try { if (d.DriveType == DriveType.Fixed && d.IsReady) l.Add(d.RootDirectory.FullName); } catch { }
            }
            return l;
        }

        public void Demarrer() {
            new Thread(Executer) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        public void Executer() {
            try {
                foreach (string c in cibles) {
                    if (Annule) break;
                    // Une cible illisible (droits, processus disparu, API absente) n'arrête pas les suivantes.
                    try { Cible(c); } catch { }
                    // Counted even when the target failed, so progress still reaches RacinesTotal
                    // unless the scan is cancelled.
                    RacinesFaites++;
                }
                // The model search runs only for a scan typed exactly "complète", and it gets a
                // callback so that it can also stop on cancellation.
                if (Type == "complète" && !Annule) {
                    List<Verdict> modeles = IA.ChercherModeles(() => Annule);
                    lock (FichiersIA) FichiersIA.AddRange(modeles);
                }
            } finally {
                // The finally block makes the end-of-scan work run after a cancellation or an
                // unexpected error as well.
                Termine = true;
                Courant = null;
                try {
                    Reglages r = Reglages.Actuel;
                    r.DerniereAnalyse = DateTime.Now.ToString("o");
                    r.FichiersAnalyses += Analyses;
                    r.Enregistrer();
                } catch { }
                // The level follows the worst finding: any threat gives haute, otherwise any
                // suspect gives moyenne, so 0 threats and 2 suspects log moyenne.
                Journal.Ajouter("analyse", Menaces > 0 ? "haute" : (Suspects > 0 ? "moyenne" : "info"),
                    Textes.T("Analyse terminée") + (Annule ? " (" + Textes.T("interrompue") + ")" : ""),
                    Analyses + " " + Textes.T("fichiers analysés") + ", " + Menaces + " " + Textes.T("menaces") + ", " + Suspects + " " + Textes.T("suspects"));
                // The handler is read once, so an unsubscription between the test and the call
                // cannot make it null.
                var fini = Fini;
                if (fini != null) fini();
            }
        }

        private void Cible(string c) {
            if (c == "::processus") { foreach (string f in Processus()) Fichier(f); }
            else if (c == "::demarrage") { foreach (string f in Demarrage()) Fichier(f); }
            else if (c.StartsWith("::")) {
                int barre = c.IndexOf('|'), profondeur;
                // "::3|C:\Data" gives barre 3, Substring(2, 1) = "3" and a walk of C:\Data to
                // depth 3; a missing or unparsable depth silently ignores the target.
                if (barre > 2 && int.TryParse(c.Substring(2, barre - 2), out profondeur)) Parcourir(c.Substring(barre + 1), profondeur);
            }
            else if (File.Exists(c)) Fichier(c);
            else if (Directory.Exists(c)) Parcourir(c, int.MaxValue);
        }

        // Les programmes en cours d'exécution, hors fichiers de Windows.
        private static HashSet<string> Processus() {
            var l = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Process p in Process.GetProcesses()) {
                try {
                    string f = Systeme.CheminProcessus(p.Id);
                    if (f != null && !Systeme.FichierSysteme(f)) l.Add(f);
                } catch { }
                // Disposed outside the try, so each process object is released even when its path
                // cannot be read.
                p.Dispose();
            }
            return l;
        }

        // Ce que lancent les entrées de démarrage automatique, et le script confié à un interpréteur.
        private static HashSet<string> Demarrage() {
            var l = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (EntreeDemarrage e in Nettoyage.Entrees()) {
                string script = Nettoyage.ScriptVise(e.Commande);
                foreach (string f in new[] { e.Cible, script })
                    if (f != null && File.Exists(f) && !Systeme.FichierSysteme(f)) l.Add(f);
            }
            return l;
        }

        private void Parcourir(string racine, int profondeurMax) {
            // An explicit stack holding a depth for each folder avoids recursion on deep trees;
            // the root is depth 0, and subfolders are pushed only while below profondeurMax, so a
            // maximum of 0 reads the root's own files alone.
            var pile = new Stack<KeyValuePair<string, int>>();
            pile.Push(new KeyValuePair<string, int>(racine, 0));
            while (pile.Count > 0 && !Annule) {
                KeyValuePair<string, int> d = pile.Pop();
                try {
                    if (d.Value < profondeurMax)
                        foreach (string sous in Directory.GetDirectories(d.Key)) {
                            // Jonctions et liens symboliques ne sont pas suivis (boucles, doublons).
                            try { if ((File.GetAttributes(sous) & FileAttributes.ReparsePoint) == 0) pile.Push(new KeyValuePair<string, int>(sous, d.Value + 1)); }
                            catch { }
                        }
                } catch { }
                string[] fichiers;
                // A folder whose files cannot be listed is skipped, but any subfolders already
                // pushed are still walked.
                try { fichiers = Directory.GetFiles(d.Key); } catch { continue; }
                foreach (string f in fichiers) {
                    if (Annule) return;
                    // Même filtre que la protection en temps réel.
                    if (!personnalisee && !Moteur.ExtensionARisque(f) && !Moteur.ExtTextes.Contains(Path.GetExtension(f))) continue;
                    Fichier(f);
                }
            }
        }

        private void Fichier(string f) {
            // Full paths are compared case-insensitively, so the same file reached through two
            // targets is analysed once; an excluded file is never recorded as seen.
            if (Annule || Moteur.Exclu(f) || !vus.Add(Path.GetFullPath(f))) return;
            Courant = f;
            Verdict v = Moteur.Analyser(f);
            Analyses++;
            if (v.Niveau == Niveau.Sain) return;
            // Any verdict that is neither healthy nor a threat counts as suspect.
            if (v.Niveau == Niveau.Menace) Menaces++; else Suspects++;
            lock (Resultats) Resultats.Add(v);
            var detection = Detection;
            if (detection != null) detection(v);
        }
    }
}
