/*
 * Runs the background guard service and the helpers it shares with the desktop app. ServiceGardien
 * maps the Windows service lifecycle onto Gardien.Demarrer and Gardien.Arreter. Demarrer starts a
 * low-priority startup scan, a WMI watcher whose process-start events are examined on pool
 * threads, and a rootkit check every six hours. Examiner suspends a new process while its command
 * line or file is checked, kills it on a threat and resumes it otherwise. SuivreJournal reads
 * complete new lines of journal.jsonl from a saved byte offset and republishes them in the main
 * journal and as alerts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Management;
using System.Windows.Forms;
using System.Windows.Shapes;
using System.IO.Compression;
using Path = System.IO.Path;

namespace FenleRo
{
    internal static class RaccourcisFurtif
    {
        // masque (ou restaure) les raccourcis du Menu Démarrer et du Bureau en les déplaçant
        public static void Appliquer(bool masquer)
        {
            // Hidden copies are prefixed with the folder index, so the same name from Programs (0)
            // and Desktop (1) does not collide, e.g. "1-SELTARIX Antivirus.lnk".
            string tampon = Path.Combine(Gardien.DossierProgramme, "Raccourcis masques");
            string[] dossiers = { Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                                   Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) };
            Directory.CreateDirectory(tampon);
            for (int i = 0; i < dossiers.Length; i++)
                foreach (string nom in new[] { "SELTARIX Sécurité.lnk", "SELTARIX Securite.lnk", "SELTARIX Antivirus.lnk" })
                {
                    string visible = Path.Combine(dossiers[i], nom), cache = Path.Combine(tampon, i + "-" + nom);
                    // The same loop serves both directions: masking moves visible to hidden,
                    // restoring moves hidden to visible.
                    string depart = masquer ? visible : cache, arrivee = masquer ? cache : visible;
                    // Missing files and reparse points are skipped, so only real shortcut files
                    // are moved.
                    if (!File.Exists(depart) || (File.GetAttributes(depart) & FileAttributes.ReparsePoint) != 0) continue;
                    // File.Move throws when the destination exists, so any stale copy is deleted
                    // first.
                    if (File.Exists(arrivee)) File.Delete(arrivee);
                    File.Move(depart, arrivee);
                }
        }
    }

    internal class ServiceGardien : ServiceBase
    {
        /// <summary>
        /// CanShutdown makes the service manager call OnShutdown at system shutdown, which stops
        /// the watcher and timer just like OnStop.
        /// </summary>
        public ServiceGardien() { this.ServiceName = Gardien.NomService; this.CanStop = true; this.CanShutdown = true; }
        protected override void OnStart(string[] args) { Gardien.Demarrer(); }
        protected override void OnStop() { Gardien.Arreter(); }
        protected override void OnShutdown() { Gardien.Arreter(); }
    }

    internal static class Gardien
    {
        public const string NomService = "FenleRoGardien";
        static ManagementEventWatcher veilleur;
        static System.Threading.Timer minuterie;

        public static string DossierProgramme { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SELTARIX Antivirus"); } }
        /// <summary>
        /// CommonApplicationData is machine-wide, so the SYSTEM service and the user's app resolve
        /// the same data folder and journal path.
        /// </summary>
        public static string DossierDonnees { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELTARIX Antivirus"); } }
        public static string JournalService { get { return Path.Combine(DossierDonnees, "journal.jsonl"); } }

        public static string Etat()
        {
            // Returns a status name such as "Running", or null when the service is not installed
            // or cannot be queried.
            try { using (ServiceController s = new ServiceController(NomService)) return s.Status.ToString(); }
            catch { return null; }
        }

        // ---- côté service (SYSTEM) ----
        public static int LancerService()
        {
            // The variable is set for this process before ServiceBase.Run, which blocks until the
            // service stops.
            Environment.SetEnvironmentVariable("VDAV_DONNEES", DossierDonnees);
            ServiceBase.Run(new ServiceGardien());
            return 0;
        }

        public static void Demarrer()
        {
            Journal.Ajouter("info", "info", Textes.T("Gardien système démarré"), "", null, null);
            // 1) analyse du démarrage en arrière-plan pour ne pas bloquer le service
            new System.Threading.Thread(() =>
            {
                try { AnalyseDemarrage(); } catch { }
            }) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
            // 2) surveille tout nouveau lancement de programme et le passe au crible
            try
            {
                // Win32_ProcessStartTrace raises one event per process start. If the watcher
                // cannot start, the failure is logged and the service keeps running without launch
                // control.
                veilleur = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
                veilleur.EventArrived += (s, e) =>
                {
                    int pid = Convert.ToInt32(e.NewEvent["ProcessID"]);
                    // l'examen se fait en dehors du gestionnaire pour ne jamais ralentir le système
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { Examiner(pid); } catch { } });
                };
                veilleur.Start();
            }
            catch (Exception e)
            { Journal.Ajouter("info", "haute", Textes.T("Contrôle des lancements indisponible"), e.Message, null, null); }
            // 3) anomalies système (faux Windows) : toutes les 6 heures
            minuterie = new System.Threading.Timer(_ => { try { VerifierRootkits(); } catch { } }, null, TimeSpan.FromHours(6), TimeSpan.FromHours(6));
        }

        public static void Arreter()
        {
            // Stop can throw on a broken WMI connection, and the catch keeps the timer disposal
            // below from being skipped.
            try { if (veilleur != null) { veilleur.Stop(); veilleur.Dispose(); veilleur = null; } } catch { }
            if (minuterie != null) { minuterie.Dispose(); minuterie = null; }
        }

        static void AnalyseDemarrage()
        {
            // The targets mix tokens that SessionAnalyse interprets with plain folder paths.
            List<string> cibles = new List<string> { "::processus", "::demarrage",
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                "::2|" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) };
            SessionAnalyse sess = new SessionAnalyse("démarrage", cibles, false);
            // Each detection is logged: Menace maps to severity "haute", and any other level maps
            // to "moyenne".
            sess.Detection += (Verdict v) =>
                Journal.Ajouter("menace", v.Niveau == Niveau.Menace ? "haute" : "moyenne",
                    (v.Niveau == Niveau.Menace ? Textes.T("Menace détectée") : Textes.T("Fichier suspect")) + " : " + v.Nom,
                    v.Resume, v.Chemin, Textes.T("Analyse au démarrage"));
            sess.Executer();
            VerifierRootkits();
        }

        static void VerifierRootkits()
        {
            // Findings with severity "info" are not logged.
            foreach (Trouvaille t in Rootkits.Verifier().Where(x => x.Gravite != "info"))
                Journal.Ajouter("menace", t.Gravite, Textes.T("Anomalie système") + " : " + t.Nom, t.Detail, null, Textes.T("À examiner"));
        }

        // Analyse un processus qui démarre. Retourne : "ignore", "sain", "suspect", "arrete".
        public static string Examiner(int pid)
        {
            string chemin = Systeme.CheminProcessus(pid);
            // Processes whose path cannot be read, and this process itself, are left alone.
            if (chemin == null || pid == Process.GetCurrentProcess().Id) return "ignore";
            string nomSeul = Path.GetFileNameWithoutExtension(chemin);
            bool systeme = Systeme.FichierSysteme(chemin);
            // les interpréteurs (PowerShell, cmd…) font partie de Windows mais méritent un contrôle de
            // leur ligne de commande : on les traite à part, jamais avec l'exemption « fichier système »
            bool interprete = TempsReel.Interpretes.Contains(nomSeul);
            if (systeme && !interprete) return "ignore";
            if (Moteur.Exclu(chemin)) return "ignore";
            // gele records whether suspension succeeded, so the finally block resumes only a
            // process that was actually frozen and not killed.
            bool gele = Systeme.Suspendre(pid, false);
            bool arrete = false;
            string resultat = "sain";
            try
            {
                if (interprete)
                {
                    string cmd = Systeme.LigneCommande(pid);
                    Verdict vc = Moteur.AnalyserCommande(cmd);
                    // On a malicious command the process is killed and examination ends. If the
                    // kill fails, the finally block resumes it and the result is "suspect".
                    if (vc.Niveau == Niveau.Menace) { arrete = Systeme.Arreter(pid);
                        Journal.Ajouter("menace", "haute", Textes.T("Commande bloquée") + " : " + nomSeul, vc.Resume + " [" + string.Join(", ", vc.Mitre.ToArray()) + "]", cmd, arrete ? Textes.T("Processus arrêté") : Textes.T("Signalé"));
                        return arrete ? "arrete" : "suspect"; }
                    if (vc.Niveau == Niveau.Suspect) resultat = "suspect";
                }
                // System interpreters get only the command check, while other files get a file
                // scan. For example, a system PowerShell is judged by its command line alone.
                if (!systeme) { Verdict v = Moteur.Analyser(chemin, true);
                if (v.Niveau == Niveau.Menace)
                {
                    arrete = Systeme.Arreter(pid);
                    Journal.Ajouter("menace", "haute", Textes.T("Menace bloquée au lancement") + " : " + v.Nom,
                        v.Resume, chemin, arrete ? Textes.T("Processus arrêté") : Textes.T("Signalé"));
                    return arrete ? "arrete" : "suspect";
                }
                if (v.Niveau == Niveau.Suspect) resultat = "suspect";
                }
                // "suspect" here means either check returned Suspect without reaching Menace.
                return resultat;
            }
            finally { if (gele && !arrete) Systeme.Suspendre(pid, true); }
        }

        // Reporte dans le journal principal ce que le service a vu
        static long position = -1;
        public static void SuivreJournal()
        {
            try
            {
                string src = JournalService;
                if (!File.Exists(src)) return;
                long taille = new FileInfo(src).Length;
                // The first call restores the persisted offset, capped at the current file size.
                if (position < 0) { position = Math.Min(Reglages.Actuel.PositionJournalService, taille); }
                // A file smaller than the offset has been truncated or replaced, so reading
                // restarts from the beginning.
                if (taille < position) position = 0;
                if (taille == position) return;
                string bloc;
                using (FileStream fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.Position = position;
                    byte[] b = new byte[taille - position];
                    int n = fs.Read(b, 0, b.Length);
                    // Only complete lines are consumed. For example, if position is 100 and taille
                    // is 160 with the last '\n' at index 49, position becomes 150 and bytes
                    // 150–159 wait for the next call.
                    int fin = Array.LastIndexOf(b, (byte)10, Math.Max(0, n - 1));
                    if (fin < 0) return; // ligne encore en cours d'écriture
                    position += fin + 1;
                    bloc = Encoding.UTF8.GetString(b, 0, fin + 1);
                }
                // The offset is persisted so a restart does not replay lines already copied.
                Reglages.Actuel.PositionJournalService = position; Reglages.Actuel.Enregistrer();
                foreach (string ligne in bloc.Split('\n'))
                {
                    if (ligne.Trim().Length == 0) continue;
                    // Malformed lines are skipped without stopping the batch.
                    Evenement ev; try { ev = Json.Lire<Evenement>(ligne); } catch { continue; }
                    Journal.Ajouter(ev.Type, ev.Gravite, ev.Titre, ev.Detail, ev.Chemin, ev.Action);
                    // High-severity threats also raise a live alert and rescan the file if it
                    // still exists.
                    if (ev.Type == "menace" && ev.Gravite == "haute")
                    {
                        TempsReel.Lever(new Alerte { Type = "menace", Titre = ev.Titre, Detail = ev.Detail, Chemin = ev.Chemin });
                        if (!string.IsNullOrEmpty(ev.Chemin) && File.Exists(ev.Chemin)) TempsReel.AnalyserFichier(ev.Chemin, "exécution");
                    }
                }
            }
            catch { }
        }
    }
}
