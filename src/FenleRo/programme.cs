/*
 * Entry point that picks, from the first argument, either a command-line task or the resident
 * window. Vault commands are tried before anything else. Each recognised switch then runs one task
 * and returns its exit code without starting the interface. With no switch, a named mutex allows
 * one instance per session, and a later launch signals the first one through a named event. In the
 * first instance, a background thread turns the show and quit events into calls on the window's UI
 * thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace FenleRo
{
    internal static class Programme
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Les commandes du coffre passent avant tout le reste.
            int codeCoffre;
            if (DorteTro.Programme.TraiterSuite(args, out codeCoffre)) return codeCoffre;
            // Only the first argument is compared, in lower case, so switches ignore case. With no
            // argument it is empty and the window path is taken.
            string a0 = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // The third argument is optional and is passed as null when absent.
            if (a0 == "--admin" && args.Length > 1) return Admin.AppliquerFichier(args[1], args.Length > 2 ? args[2] : null);
            if (a0 == "--icone" && args.Length > 1)
            {
                File.WriteAllBytes(args[1], Icones.Ico(16, 24, 32, 48, 64, 128, 256));
                return 0;
            }
            if (a0 == "--version") return 0;
            if (a0 == "--retirer-tout") return RetirerTout();
            if (a0 == "--service") return Gardien.LancerService();
            if (a0 == "--rootkits" && args.Length > 1)
            {
                /* Les éléments cachés sont écrits dans un fichier neuf et exclusif,
                   refusé s'il s'agit d'un point d'analyse. */
                string fic = Path.GetFullPath(args[1]);
                // Returns 2 unless the file name of the full path starts with the expected prefix
                // and ends in .json.
                if (!Path.GetFileName(fic).StartsWith("vdav-rootkits-") || !fic.EndsWith(".json")) return 2;
                // CreateNew makes the open fail if the file already exists, and FileShare.None
                // keeps other processes out while it is written.
                using (FileStream f = new FileStream(fic, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if ((File.GetAttributes(fic) & FileAttributes.ReparsePoint) != 0) return 2;
                    byte[] o = System.Text.Encoding.UTF8.GetBytes(Json.Ecrire(Rootkits.Verifier()));
                    f.Write(o, 0, o.Length);
                }
                return 0;
            }
            if (a0 == "--verifier") return Verifications.Tout();
            if (a0 == "--securite") return Securite.Tout();
            if (a0 == "--attaques") return Attaques.Tout();
            if (a0 == "--collecteurs") return VerifCollecteurs.Tout();
            if (a0 == "--nouveautes") return VerifNouveautesAv.Tout();
            if (a0 == "--analyser" && args.Length > 1) return AnalyseLigne(args.Skip(1).ToArray());
            if (a0 == "--capture" && args.Length > 1) return Capture(args[1]);
            if (a0 == "--quitter")
            {
                EventWaitHandle quitterExistant;
                // Signals the quit event of a running instance and returns 0. It returns 1 when no
                // instance has created that event.
                if (EventWaitHandle.TryOpenExisting(@"Local\FenleRo-Quitter", out quitterExistant)) { quitterExistant.Set(); return 0; }
                return 1;
            }
            bool createdNew;
            // The mutex is created already owned. createdNew is false when another process in the
            // same session holds the name.
            Mutex unique = new Mutex(true, "Local\\FenleRo", out createdNew);
            if (!createdNew)
            {
                /* Deuxième lancement : on "réveille" la première instance pour lui
                   faire ouvrir sa fenêtre, au lieu de rester résident en silence. */
                EventWaitHandle afficherExistant;
                if (EventWaitHandle.TryOpenExisting(@"Local\FenleRo-Afficher", out afficherExistant)) afficherExistant.Set();
                return 0;
            }
            Application app = new Application();
            // Closing the window does not end the application, which runs until Shutdown is called
            // explicitly.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                Journal.Ajouter("info", "moyenne", "Erreur interne", e.Exception.Message);
                // Marking the exception as handled keeps the dispatcher running after it is
                // logged.
                e.Handled = true;
            };
            bool demarrage = a0 == "--demarrage";
            Fenetre win = new Fenetre(demarrage);

            // Both events are auto-reset, so each Set from another launch wakes the listener once.
            EventWaitHandle afficher = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\FenleRo-Afficher");
            EventWaitHandle quitter = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\FenleRo-Quitter");
            // WaitAny returns 0 for a show request and 1 for a quit request. The work is posted to
            // the window's dispatcher because the listener is not the UI thread. As a background
            // thread, it does not keep the process alive after app.Run returns.
            Thread ecouteur = new Thread(() =>
            {
                WaitHandle[] attente = { afficher, quitter };
                while (true)
                {
                    int i = WaitHandle.WaitAny(attente);
                    if (i == 0) win.Dispatcher.BeginInvoke((Action)win.Afficher);
                    // --quitter ends like the tray's Quitter: the close is not taken for a hide.
                    else if (!Reglages.Actuel.ProtegeParMotDePasse)
                        win.Dispatcher.BeginInvoke((Action)win.FinQuitter);
                }
            }) { IsBackground = true };
            ecouteur.Start();

            // A launch with --demarrage stays hidden unless it is the first launch.
            if (!demarrage || Reglages.Actuel.PremierLancement) win.Show();
            app.Run();
            // Keeps the mutex reachable until the message loop ends, so the single-instance name
            // stays held.
            GC.KeepAlive(unique);
            return 0;
        }

        /* Retire ce que l'antivirus avait posé sur le poste : blocage réseau,
           Copilot, canaris, démarrage automatique et service. Renvoie 1 si une
           étape a échoué. */
        private static int RetirerTout()
        {
            // fait runs one step and counts an exception as an error, so a failing step does not
            // stop the ones after it.
            int erreurs = 0;
            Reglages r = Reglages.Actuel;
            Action<Action> fait = delegate(Action a) { try { a(); } catch { erreurs++; } };
            // Network blocking is reverted only if it was applied, and a non-zero batch code also
            // counts as an error.
            if (r.BlocageReseauApplique) fait(delegate { if (Admin.ExecuterLot(IA.OperationsBlocage(false)) != 0) erreurs++; });
            if (r.CouperCopilot) fait(delegate { IA.CopilotUtilisateur(false); });
            fait(delegate { Ransomware.RetirerCanaris(); });
            fait(delegate { Fenetre.DefinirDemarrage(false); });
            // The service is uninstalled only when Gardien.Etat reports one.
            if (Gardien.Etat() != null) fait(delegate { if (Admin.Executer(new OperationAdmin { Action = "desinstaller-service" }) != 0) erreurs++; });
            return erreurs == 0 ? 0 : 1;
        }

        /* Captures de la fenêtre pour la documentation, écrites dans le dossier
           donné. Exige la variable VDAV_DONNEES. */
        private static int Capture(string dossier)
        {
            // Without the environment variable, it prints a message and returns 1 before anything
            // is measured.
            if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("VDAV_DONNEES")))
            {
                Console.WriteLine("VDAV_DONNEES requis");
                return 1;
            }
            Fenetre.ModeCapture = true;
            Application appc = new Application();
            appc.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Reglages rg = Reglages.Actuel;
            /* Les mesures affichées par la fenêtre sont faites avant la capture. */
            SurveillanceProcessus.Tour(true);
            IA.Tour();
            SessionAnalyse capAna = new SessionAnalyse("rapide", new[] { Path.GetTempPath() }, false);
            capAna.Executer();
            int code = 0;
            appc.Startup += delegate
            {
                try
                {
                    bool premier = rg.PremierLancement;
                    Fenetre w = new Fenetre(false);
                    // Placing the window at -4000 and not activating it keeps it off screen and
                    // out of focus while it is captured.
                    w.Left = -4000; w.Top = 0; w.ShowActivated = false;
                    w.Show();
                    w.Capturer(dossier, "");
                    /* Au premier lancement, une seconde capture est faite une fois
                       celui-ci passé. */
                    if (premier)
                    {
                        w.Close();
                        rg.PremierLancement = false;
                        w = new Fenetre(false);
                        w.Left = -4000; w.Top = 0; w.ShowActivated = false;
                        w.Show();
                        w.Capturer(dossier, "");
                    }
                    /* Variante en thème clair et en anglais. */
                    rg.Theme = "clair"; rg.Langue = "en";
                    Fenetre w2 = new Fenetre(false);
                    w2.Left = -4000; w2.Top = 0; w2.ShowActivated = false;
                    w2.Show();
                    w2.Capturer(dossier, "-en-clair");
                }
                catch (Exception ex) { Console.WriteLine(ex); code = 1; }
                // Shutdown is reached both after success and after a caught exception, so Run
                // always returns and code holds 0 or 1.
                appc.Shutdown();
            };
            appc.Run();
            return code;
        }

        private static int AnalyseLigne(string[] cibles)
        {
            // Counts only verdicts at the Menace level, across all targets. Suspects are printed
            // but do not change the exit code.
            int menaces = 0;
            foreach (string cible in cibles)
            {
                // Each target gets its own session, which prints its own summary line when it
                // finishes.
                SessionAnalyse s = new SessionAnalyse("personnalisée", new[] { cible }, true);
                s.Detection += delegate(Verdict v)
                {
                    if (v.Niveau == Niveau.Menace) menaces++;
                    Console.WriteLine((v.Niveau == Niveau.Menace ? "MENACE  " : "SUSPECT ") + v.Score.ToString().PadLeft(3) + "  " + v.Nom + "  " + v.Chemin);
                    Console.WriteLine("        " + v.Resume + (v.Mitre.Count > 0 ? " [" + String.Join(", ", v.Mitre.ToArray()) + "]" : ""));
                };
                s.Executer();
                Console.WriteLine(s.Analyses + " fichiers analyses, " + s.Menaces + " menaces, " + s.Suspects + " suspects.");
            }
            // Returns 2 when at least one threat was found, otherwise 0.
            return menaces > 0 ? 2 : 0;
        }
    }
}
