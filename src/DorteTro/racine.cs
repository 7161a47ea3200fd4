/*
 * Provides the program's entry point and a small window for opening and relocking a vault found
 * next to the executable. Main sends test, capture and appearance switches to their helpers. It
 * then allows only one running instance per Windows user through a named mutex. Later launches
 * pass their arguments over a named pipe to the running instance, whose listener thread replays
 * them on the window's dispatcher. TraiterSuite is a second entry path: it handles a similar set
 * of switches, forwards to a differently named pipe, and otherwise keeps the arguments in
 * ArgsEnAttente. FenetrePortable unlocks and relocks on background threads and rebuilds its
 * content on the dispatcher when each run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Management;

namespace DorteTro
{
    /// <summary>
    /// Shows one of three screens, chosen from dossier and ouvert: nothing found when dossier is
    /// null, a password prompt when locked, or the open state. cle is only set by a successful
    /// unlock in this window, so content that is already open at startup gets no relock button.
    /// </summary>
    public class FenetrePortable : Window
    {
        readonly string racine;
        string coffre;   // chemin du .dortetro actuel
        string dossier;  // dossier "Contenu protégé" à côté
        /// <summary>
        /// After an unlock, holds the key derived from the password. Its Propre bytes are wiped and
        /// the field is nulled once relocking succeeds.
        /// </summary>
        CleVerrou cle;   // ouverte ?
        bool ouvert;
        /// <summary>
        /// While this is true, the Closing handler cancels every attempt to close the window.
        /// </summary>
        bool enCours;    // ouverture ou reverrouillage en cours

        static readonly System.Windows.Media.Brush Fond = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 29, 34));
        static readonly System.Windows.Media.Brush TexteB = System.Windows.Media.Brushes.White;
        static readonly System.Windows.Media.Brush DouxB = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(168, 173, 184));
        static readonly System.Windows.Media.Brush AccentB = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 124, 31));
        static readonly System.Windows.Media.Brush DangerB = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 106, 106));

        static string T(string s) { return Textes.T(s); }

        public FenetrePortable(string racine)
        {
            this.racine = racine;
            Title = T("Clé protégée") + " — SELTARIX Sécurité";
            Width = 460; SizeToContent = System.Windows.SizeToContent.Height; ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            Background = Fond; Foreground = TexteB;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
            FontSize = 14;
            corps = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(26) };
            Content = corps;
            // When a vault file is found, its containing folder becomes the unlock target.
            // Otherwise, an existing "Contenu protégé" folder under racine means the content is
            // already in clear, so the window starts in the open state.
            coffre = Portable.TrouverCoffre(racine);
            if (coffre != null) dossier = System.IO.Path.GetDirectoryName(coffre);
            else
            {
                string d = System.IO.Path.Combine(racine, T("Contenu protégé"));
                if (System.IO.Directory.Exists(d)) { dossier = d; ouvert = true; }
            }
            // Answering Yes cancels this close and relocks with puisFermer set, which closes the
            // window only after a relock with no error. Answering No closes the window and leaves
            // the files in clear. There is no prompt when cle is null.
            Closing += (s, e) => { if (enCours) { e.Cancel = true; return; } if (ouvert && cle != null && System.Windows.MessageBox.Show(this, T("La clé est ouverte. La reverrouiller avant de fermer ?"), Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            { e.Cancel = true; Reverrouiller(true); } };
            Afficher();
        }
        /// <summary>
        /// Assigned in the constructor. Afficher and Occupe clear it and rebuild every screen
        /// inside it.
        /// </summary>
        readonly System.Windows.Controls.StackPanel corps;

        System.Windows.Controls.TextBlock Txt(string t, double taille, System.Windows.Media.Brush c, bool gras = false)
        { return new System.Windows.Controls.TextBlock { Text = t, FontSize = taille, Foreground = c, FontWeight = gras ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 0) }; }

        /// <summary>
        /// A primary button gets the accent background with black text. The others get a dark grey
        /// background with white text.
        /// </summary>
        System.Windows.Controls.Button Bouton(string t, bool primaire, Action a)
        { var b = new System.Windows.Controls.Button { Content = t, Padding = new System.Windows.Thickness(16, 8, 16, 8), Margin = new System.Windows.Thickness(0, 14, 10, 0),
            Background = primaire ? AccentB : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 47, 54)), Foreground = primaire ? System.Windows.Media.Brushes.Black : TexteB,
            BorderThickness = new System.Windows.Thickness(0), FontWeight = System.Windows.FontWeights.SemiBold }; b.Click += (s, e) => a(); return b; }

        /// <summary>
        /// Rebuilds the whole content from the current state. It is called again after every unlock
        /// or relock, successful or not.
        /// </summary>
        void Afficher()
        {
            corps.Children.Clear();
            corps.Children.Add(Txt(T("Clé protégée"), 20, TexteB, true));
            if (dossier == null)
            {
                corps.Children.Add(Txt(T("Aucun contenu protégé n'a été trouvé à côté de ce programme."), 13, DouxB));
                return;
            }
            if (!ouvert)
            {
                // Any failure reading the vault header is ignored, and the hint line is simply
                // left out.
                InfosCoffre infos = null; try { infos = Coffre.LireInfos(coffre); } catch { }
                corps.Children.Add(Txt(T("Saisissez le mot de passe de la clé pour l'ouvrir. Rien n'est installé sur ce PC."), 13, DouxB));
                if (infos != null && !string.IsNullOrEmpty(infos.Indice)) corps.Children.Add(Txt(T("Indice : ") + infos.Indice, 13, DouxB));
                var mdp = new System.Windows.Controls.PasswordBox { Margin = new System.Windows.Thickness(0, 14, 0, 0), Padding = new System.Windows.Thickness(6), FontSize = 15 };
                System.Windows.Automation.AutomationProperties.SetName(mdp, T("Mot de passe de la clé"));
                corps.Children.Add(mdp);
                var err = Txt("", 13, DangerB);
                corps.Children.Add(err);
                // The lambda captures mdp and err, so the password is read when the button is
                // clicked, not when the screen is built.
                var ouvrir = Bouton(T("Ouvrir la clé"), true, () => Ouvrir(mdp.Password, err));
                // IsDefault lets the Enter key trigger the unlock.
                ouvrir.IsDefault = true;
                corps.Children.Add(ouvrir);
                Loaded += (s, e) => mdp.Focus();
            }
            else
            {
                corps.Children.Add(Txt(T("La clé est ouverte : vos fichiers sont dans « Contenu protégé ». Reverrouillez avant de retirer la clé."), 13, DouxB));
                var rangee = new System.Windows.Controls.WrapPanel();
                // Opens the folder in Explorer. Any failure to start it is ignored.
                rangee.Children.Add(Bouton(T("Afficher les fichiers"), false, () => { try { Process.Start("explorer.exe", "\"" + dossier + "\""); } catch { } }));
                if (cle != null) rangee.Children.Add(Bouton(T("Reverrouiller"), true, () => Reverrouiller(false)));
                corps.Children.Add(rangee);
            }
        }

        /// <summary>
        /// Replaces the screen with a title, a message and an indeterminate progress bar. This
        /// removes the buttons, so no second action can start while a background thread runs.
        /// </summary>
        void Occupe(string t)
        { corps.Children.Clear(); corps.Children.Add(Txt(T("Clé protégée"), 20, TexteB, true)); corps.Children.Add(Txt(t, 13, DouxB)); corps.Children.Add(new System.Windows.Controls.ProgressBar { IsIndeterminate = true, Height = 6, Margin = new System.Windows.Thickness(0, 16, 0, 0) }); }

        void Ouvrir(string mdp, System.Windows.Controls.TextBlock err)
        {
            // An empty password only shows a message. No thread is started and enCours stays
            // false.
            if (string.IsNullOrEmpty(mdp)) { err.Text = T("Saisissez le mot de passe."); return; }
            Occupe(T("Ouverture… (vérification du mot de passe, puis déchiffrement)"));
            enCours = true;
            new Thread(() =>
            {
                string erreur = null;
                try
                {
                    // Decrypts the vault into dossier. A wrong password surfaces as
                    // MotDePasseIncorrect, caught below.
                    Coffre.Deverrouiller(coffre, new CleOuverture { MotDePasse = mdp }, dossier, null);
                    // A fresh 16-byte salt and the default KDF parameters derive a new key from
                    // the same password. It is kept in cle, so relocking needs no second password
                    // entry.
                    byte[] sel = Crypto.Aleatoire(16);
                    cle = new CleVerrou { Propre = ParamsKdf.Defaut.Deriver(mdp, sel), KdfPropre = ParamsKdf.Defaut, SelPropre = sel };
                    // The vault file is marked hidden and system while the content is open. A
                    // failure here does not stop the unlock.
                    try { File.SetAttributes(coffre, FileAttributes.Hidden | FileAttributes.System); } catch { }
                    // Set only after every step above succeeded, so a failed unlock redraws the
                    // password prompt.
                    ouvert = true;
                }
                catch (MotDePasseIncorrect) { erreur = T("Mot de passe incorrect."); }
                catch (Exception ex) { erreur = ex.Message; }
                // Back on the UI thread: clears enCours, redraws according to ouvert, then shows
                // any error.
                Dispatcher.BeginInvoke(new Action(() => { enCours = false; Afficher(); if (erreur != null) System.Windows.MessageBox.Show(this, erreur, Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }));
            })
            { IsBackground = true }.Start();
        }

        void Reverrouiller(bool puisFermer)
        {
            Occupe(T("Reverrouillage… (chiffrement de vos fichiers)"));
            enCours = true;
            new Thread(() =>
            {
                string erreur = null;
                try
                {
                    // Errors from LibererArbre are ignored, and encryption is attempted anyway.
                    try { Durcissement.LibererArbre(dossier); } catch { }
                    // Encrypts dossier back into a vault, writing to the current vault path.
                    var r = Coffre.Verrouiller(dossier, cle, new Options { Destination = coffre }, null);
                    // The vault path is taken from the result. The key bytes are wiped before the
                    // key is dropped, so a second relock is impossible until the next unlock.
                    coffre = r.Chemin; ouvert = false; Crypto.Effacer(cle.Propre); cle = null;
                    // Relocking still counts as done when some files could not be deleted. The
                    // warning lists at most the first five paths, and it also stops puisFermer
                    // from closing the window.
                    if (r.NonSupprimes.Count > 0) erreur = T("Verrouillée, mais des fichiers encore ouverts dans un programme sont restés en clair :") + "\n" + string.Join("\n", r.NonSupprimes.Take(5));
                }
                catch (Exception ex) { erreur = ex.Message; }
                // Close is reached only with no error. ouvert is now false, so the Closing handler
                // lets it through without asking again.
                Dispatcher.BeginInvoke(new Action(() => { enCours = false; Afficher(); if (erreur != null) System.Windows.MessageBox.Show(this, erreur, Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); else if (puisFermer) Close(); }));
            })
            { IsBackground = true }.Start();
        }
    }

    static class Programme
    {
        /// <summary>
        /// Filled by TraiterSuite when a handled command could not be forwarded to a running
        /// instance.
        /// </summary>
        public static string[] ArgsEnAttente;

        [STAThread]
        static int Main(string[] args)
        {
            // Turning off legacy path handling and long-path blocking lets System.IO accept paths
            // longer than MAX_PATH.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            // Portable mode is checked before the single-instance mutex, so it runs alongside an
            // installed instance.
            if (Portable.EstPortable(args)) return Portable.Lancer();
            // The diagnostic runners default to the temporary folder when no directory argument is
            // given.
            if (args.Length >= 1 && args[0] == "--verifier") return Verifications.Lancer(args.Length > 1 ? args[1] : Path.GetTempPath());
            if (args.Length >= 1 && args[0] == "--essai-saisie")
            {
                Console.OutputEncoding = Encoding.UTF8;
                Console.WriteLine("Enregistreur de frappe : " + SaisieProtegee.Preuve());
                Console.WriteLine("Saisie simulée : " + SaisieProtegee.PreuveSaisieSimulee());
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--nouveautes") return VerifNouveautes.Lancer(args.Length > 1 ? args[1] : Path.GetTempPath());
            if (args.Length >= 1 && args[0] == "--robustesse") return Robustesse.Lancer(args.Length > 1 ? args[1] : Path.GetTempPath());
            if (args.Length == 2 && args[0] == "--icone-app") { Apparence.EcrireIco(args[1], Icones.Dessiner); return 0; }
            if (args.Length >= 2 && args[0] == "--capture") return Fenetre.CapturerTout(args[1]);
            // Applies the process protection, then keeps the process alive for 30 seconds before
            // exiting.
            if (args.Length == 1 && args[0] == "--essai-durcissement") { Durcissement.ProtegerProcessus(); Thread.Sleep(30000); return 0; }
            // Switches handled above run without this initialisation. Everything below depends on
            // it.
            CoffreFort.Initialiser();
            if (args.Length == 1 && args[0] == "--installer-explorateur")
            {
                Explorateur.Installer();
                return 0;
            }
            // Sous-commandes d'apparence : utilisées par le menu contextuel (aucun admin requis).
            try
            {
                // Appearance commands return at once without taking the mutex. Any exception shows
                // a message box and exits with code 1.
                if (args.Length == 3 && args[0] == "--couleur") { Apparence.Appliquer(new[] { args[2] }, couleur: args[1]); return 0; }
                if (args.Length == 3 && args[0] == "--embleme") { Apparence.Appliquer(new[] { args[2] }, embleme: args[1]); return 0; }
                if (args.Length == 2 && args[0] == "--reinitialiser") { Apparence.Reinitialiser(new[] { args[1] }); return 0; }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "SELTARIX Sécurité", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); return 1; }
            // The mutex name contains the current user's SID, so each Windows user gets their own
            // single instance. The same name serves as the pipe name for forwarding.
            string unicite = "DorteTro-" + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            bool premier;
            var verrou = new Mutex(true, unicite, out premier);
            // A later launch forwards its arguments and exits with 0 even when forwarding fails.
            if (!premier)
            {
                // Déjà lancé : le processus en cours s'affiche (ou exécute la commande).
                Envoyer(unicite, args);
                return 0;
            }
            Durcissement.ProtegerProcessus();
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Bloqueurs.Journaliser(e.ExceptionObject as Exception ?? new Exception(string.Concat(e.ExceptionObject)));
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => { Bloqueurs.Journaliser(e.Exception); e.SetObserved(); };
            // With explicit shutdown, closing windows does not end the process. It runs until
            // Shutdown is called.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // UI-thread exceptions are marked handled, appended to erreurs.log with a sortable
            // timestamp, and shown in the main window if one exists.
            app.DispatcherUnhandledException += (s, e) => { e.Handled = true; try { File.AppendAllText(Path.Combine(CoffreFort.Dossier, "erreurs.log"), DateTime.Now.ToString("s") + " " + e.Exception + "\r\n"); } catch { } if (Fenetre.Instance != null) Fenetre.Instance.Message(Textes.T("Erreur inattendue"), e.Exception.Message, true); };
            Explorateur.Actualiser();
            // L'autorisation est lue directement dans les réglages protégés, avant la fenêtre.
            try { if (CoffreFort.Publics.DemarrageAvecWindows && CoffreFort.Existe) Fenetre.DemarrageAuto = true; } catch { }
            // With --arriere-plan, the window stays hidden only when a vault already exists.
            // Otherwise it is shown anyway.
            bool enArriere = args.Length > 0 && args[0] == "--arriere-plan";
            var f = new Fenetre();
            // The listener starts before the window is shown, so arguments forwarded early reach
            // this instance.
            Ecouter(unicite, f);
            if (!enArriere || !CoffreFort.Existe) f.Show();
            f.DemarrerSurveillance();
            // The launch arguments run as a command, except in background mode.
            if (args.Length > 0 && !enArriere) f.Commande(args);
            app.Run();
            // Keeps the mutex reachable until Run returns. Otherwise the garbage collector could
            // finalise it early, and a second instance could then acquire the name.
            GC.KeepAlive(verrou);
            return 0;
        }

        /// <summary>
        /// Per-user pipe name with a different prefix from the one Main uses, so the two entry
        /// paths have separate listeners.
        /// </summary>
        public static string TubeSuite { get { return "VDSecurite-" + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } }

        /// <summary>
        /// Returns true when the arguments were fully handled here, with the exit code in code. A
        /// false return means the caller has to continue.
        /// </summary>
        public static bool TraiterSuite(string[] args, out int code)
        {
            code = 0;
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            if (Portable.EstPortable(args)) { code = Portable.Lancer(); return true; }
            string arg = args.Length > 0 ? args[0] : "";
            if (arg == "--verifier-coffre") { code = Verifications.Lancer(args.Length > 1 ? args[1] : Path.GetTempPath()); return true; }
            if (arg == "--capture-coffre" && args.Length > 1) { code = Fenetre.CapturerTout(args[1]); return true; }
            if (arg == "--essai-saisie") { Console.OutputEncoding = Encoding.UTF8; Console.WriteLine("Enregistreur de frappe : " + SaisieProtegee.Preuve()); Console.WriteLine("Saisie simulée : " + SaisieProtegee.PreuveSaisieSimulee()); return true; }
            if (arg == "--nouveautes-coffre") { code = VerifNouveautes.Lancer(args.Length > 1 ? args[1] : Path.GetTempPath()); return true; }
            if (arg == "--robustesse-coffre") { code = Robustesse.Lancer(args.Length > 1 ? args[1] : Path.GetTempPath()); return true; }
            // Any argument outside CommandesCoffre returns false here without being stored in
            // ArgsEnAttente.
            if (Array.IndexOf(CommandesCoffre, arg) < 0) return false;
            CoffreFort.Initialiser();
            if (arg == "--installer-explorateur") { Explorateur.Installer(); return true; }
            try
            {
                if (args.Length == 3 && arg == "--couleur") { Apparence.Appliquer(new[] { args[2] }, couleur: args[1]); return true; }
                if (args.Length == 3 && arg == "--embleme") { Apparence.Appliquer(new[] { args[2] }, embleme: args[1]); return true; }
                if (args.Length == 2 && arg == "--reinitialiser") { Apparence.Reinitialiser(new[] { args[1] }); return true; }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "SELTARIX Sécurité", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); code = 1; return true; }
            // A running instance has 1.5 seconds to accept the arguments. If none does, they are
            // kept for the caller.
            if (Envoyer(TubeSuite, args, 1500)) return true;
            ArgsEnAttente = args;
            return false;
        }

        public static void EcouterSuite(Fenetre f) { Ecouter(TubeSuite, f); }

        static readonly string[] CommandesCoffre = new[] { "--installer-explorateur", "--couleur", "--embleme", "--reinitialiser", "--securiser", "--masquer", "--apparence" };

        /// <summary>
        /// Connects within delai milliseconds and sends the arguments as UTF-8 separated by '\n'.
        /// No arguments become "--afficher". A timeout or any other failure returns false.
        /// </summary>
        static bool Envoyer(string nom, string[] args, int delai = 3000)
        {
            try
            {
                using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", nom, System.IO.Pipes.PipeDirection.Out))
                {
                    pipe.Connect(delai);
                    // The receiver splits on '\n', so an argument that contains a newline arrives
                    // as several.
                    byte[] msg = System.Text.Encoding.UTF8.GetBytes(string.Join("\n", args.Length == 0 ? new[] { "--afficher" } : args));
                    pipe.Write(msg, 0, msg.Length);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs a background thread forever, serving one client at a time and reading each message
        /// until the sender closes the pipe.
        /// </summary>
        static void Ecouter(string nom, Fenetre f)
        {
            new Thread(() =>
            {
                var securite = new System.IO.Pipes.PipeSecurity();
                // Access is granted only to the current user's SID. No rule is added for other
                // accounts.
                securite.AddAccessRule(new System.IO.Pipes.PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, System.IO.Pipes.PipeAccessRights.ReadData | System.IO.Pipes.PipeAccessRights.WriteData | System.IO.Pipes.PipeAccessRights.ReadAttributes | System.IO.Pipes.PipeAccessRights.WriteAttributes | System.IO.Pipes.PipeAccessRights.ReadExtendedAttributes | System.IO.Pipes.PipeAccessRights.WriteExtendedAttributes | System.IO.Pipes.PipeAccessRights.CreateNewInstance | System.IO.Pipes.PipeAccessRights.ReadPermissions, System.Security.AccessControl.AccessControlType.Allow));
                while (true)
                {
                    try
                    {
                        using (var pipe = new System.IO.Pipes.NamedPipeServerStream(nom, System.IO.Pipes.PipeDirection.In, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.None, 4096, 4096, securite))
                        {
                            pipe.WaitForConnection();
                            var m = new System.IO.MemoryStream();
                            pipe.CopyTo(m);
                            // A message over 64 KiB is dropped. The pipe is disposed and the loop
                            // waits for the next client.
                            if (m.Length > 65536) continue;
                            string[] recu = System.Text.Encoding.UTF8.GetString(m.ToArray()).Split('\n');
                            // Commands are replayed on the window's dispatcher, because this
                            // thread is not the UI thread.
                            f.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // The single word "--afficher", which Envoyer sends for an
                                // argument-less launch, only brings the window up.
                                if (recu.Length == 1 && recu[0] == "--afficher") f.Afficher();
                                else f.Commande(recu);
                            }));
                        }
                    }
                    catch { Thread.Sleep(500); }
                }
            })
            { IsBackground = true }.Start();
        }
    }
}
