/*
 * Provides the main window's shell. It builds shared UI pieces, shows overlay dialogs inside the
 * same window through the `voile` panel, and runs long jobs on the thread pool while a progress
 * dialog updates on the UI thread. Paths arriving from drag-and-drop, file pickers or command-line
 * arguments go into `TraiterChemins`/`TraiterChemin`. The `cheminsEnAttente` queue holds the paths
 * that must wait; `Tic` hands them out one at a time, and `ApresConnexion` drains whatever arrived
 * before login. The `occupe` flag is set for the whole of a `Tache`, and while it is set, Escape,
 * drops, refresh, `Tic` and most entry points do nothing. Every way of locking relocks through
 * `Gestion.ReverrouillerTout`; most of them also call `CoffreFort.Deconnecter` and then
 * `Construire`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace DorteTro
{
    /// <summary>Coque de l'application : pages, dialogues intégrés et zone de notification.
    /// Les dialogues sont des panneaux superposés dans la même fenêtre.</summary>
    public partial class Fenetre : Window
    {
        /// <summary>
        /// Wraps content in a rounded, bordered card. A null `marge` gives a 16-pixel gap below the
        /// card and no other margin.
        /// </summary>
        public static Border CarteDe(UIElement contenu, Thickness? marge = null)
        {
            return new Border { Background = Carte, BorderBrush = Bord, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(20), Margin = marge ?? new Thickness(0, 0, 0, 16), Child = contenu };
        }
        public static Border Pastille(string texte, Brush couleur)
        {
            // The cast requires a `SolidColorBrush`; passing any other brush type throws
            // `InvalidCastException`.
            var c = ((SolidColorBrush)couleur).Color;
            // The background reuses the text colour's RGB with a low alpha (40 in dark mode, 28
            // otherwise), so the badge is a faint tint of its own text colour. For example, opaque
            // red text in dark mode gives a background of ARGB(40, 255, 0, 0).
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(Sombre ? (byte)40 : (byte)28, c.R, c.G, c.B)),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 3), Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock { Text = texte, FontSize = 12, Foreground = couleur, FontWeight = FontWeights.SemiBold },
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        /// <summary>
        /// Any exception thrown by `B` for this string is swallowed, and the muted `Doux` brush is
        /// returned instead, so callers always get a brush.
        /// </summary>
        public static Brush Pinceau(string hex) { try { return B(hex); } catch { return Doux; } }

        /// <summary>
        /// Builds a two-column header. The star column on the left stacks the title and an optional
        /// subtitle. The auto-width column on the right lays the actions out in a horizontal row.
        /// </summary>
        public Grid EnTete(string titre, string sousTitre, params UIElement[] actions)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 20) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var gauche = new StackPanel();
            gauche.Children.Add(Txt(titre, 26, FontWeights.Bold));
            if (sousTitre != null) { var s = Txt(sousTitre, 14, FontWeights.Normal, Doux); s.Margin = new Thickness(0, 4, 0, 0); gauche.Children.Add(s); }
            g.Children.Add(gauche);
            var droite = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Each action that is a `FrameworkElement` has its own margin replaced by an 8-pixel
            // left gap. Any margin the caller set on it is lost.
            foreach (var a in actions) { if (a is FrameworkElement) ((FrameworkElement)a).Margin = new Thickness(8, 0, 0, 0); droite.Children.Add(a); }
            Grid.SetColumn(droite, 1); g.Children.Add(droite);
            return g;
        }

        public static ScrollViewer Defilant(UIElement contenu)
        {
            // The padding sits inside the scroll viewer, so it scrolls along with the page
            // content.
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Padding = new Thickness(32, 28, 32, 28), Child = contenu } };
        }

        /// <summary>
        /// Takes ownership of `bmp`: it is disposed when the method returns. The image is converted
        /// by encoding it as PNG into memory and decoding that with WPF.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource ImageDe(Drawing.Bitmap bmp)
        {
            using (bmp)
            using (var m = new System.IO.MemoryStream())
            {
                bmp.Save(m, Drawing.Imaging.ImageFormat.Png);
                m.Position = 0;
                var image = new System.Windows.Media.Imaging.BitmapImage();
                // With `OnLoad`, the stream is read completely during `EndInit`, so the
                // `MemoryStream` can be disposed on return. `Freeze` makes the result read-only
                // and usable from other threads.
                image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = m; image.EndInit(); image.Freeze();
                return image;
            }
        }

        // ---------- Dialogues intégrés ----------

        public void Fermer()
        {
            // Removing the children also drops the previous dialog's element tree. Calling this
            // when no dialog is shown simply leaves the overlay collapsed.
            voile.Children.Clear();
            voile.Visibility = Visibility.Collapsed;
        }
        public void Dialogue(UIElement contenu, double largeur = 520)
        {
            // Only one dialog exists at a time. Opening a new one replaces whatever was shown, so
            // callers that chain dialogs must close first or accept the replacement.
            voile.Children.Clear();
            // The maximum height is the host height minus 60, but never below 400. The host is
            // `racine` when embedded and the window otherwise. A 700-pixel window gives 640; a
            // 420-pixel window gives 400, so the card may exceed it and rely on its scroll viewer.
            var carte = new Border
            {
                Background = Panneau, BorderBrush = Bord, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(26), Width = largeur,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                MaxHeight = Math.Max(400, (Integre && racine != null ? racine.ActualHeight : ActualHeight) - 60)
            };
            // Les boîtes peuvent dépasser la fenêtre : elles défilent au lieu de sortir de l'écran.
            carte.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = contenu };
            voile.Children.Add(carte);
            voile.Visibility = Visibility.Visible;
            // Removing before adding keeps exactly one Escape handler attached, however many times
            // `Dialogue` is called.
            voile.KeyDown -= FermerSurEchap; voile.KeyDown += FermerSurEchap;
        }
        private void FermerSurEchap(object s, KeyEventArgs e)
        {
            // Escape is ignored while `occupe` is set, so a `Tache` progress dialog cannot be
            // dismissed mid-job. The handler detaches itself before closing; `Dialogue` attaches
            // it again.
            if (e.Key == Key.Escape && !occupe) { voile.KeyDown -= FermerSurEchap; Fermer(); }
        }

        public void Message(string titre, string texte, bool erreur = false)
        {
            var p = new StackPanel();
            var tete = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            // An error uses the `Danger` brush and a different glyph from an information message.
            // The title is offset to sit beside the icon.
            tete.Children.Add(Glyphe(erreur ? "\uE783" : "\uE946", 22, erreur ? Danger : Info));
            var t = Txt(titre, 18, FontWeights.SemiBold); t.Margin = new Thickness(10, 0, 0, 0); tete.Children.Add(t);
            p.Children.Add(tete);
            p.Children.Add(Txt(texte, 14, FontWeights.Normal, Doux));
            var ok = Bouton("OK", "Primaire", Fermer);
            ok.HorizontalAlignment = HorizontalAlignment.Right; ok.Margin = new Thickness(0, 20, 0, 0); ok.MinWidth = 90;
            // `IsDefault` lets Enter close the message.
            ok.IsDefault = true;
            p.Children.Add(ok);
            // Focus is given only after `Dialogue` has put the panel into the visible overlay.
            // Before that, the button is not in a visible tree and cannot take keyboard focus.
            Dialogue(p, 480); ok.Focus();
        }

        /// <summary>Demande de confirmation ; <paramref name="oui"/> est exécuté si accepté.</summary>
        public void Confirmer(string titre, string texte, string bouton, Action oui, bool danger = false)
        {
            var p = new StackPanel();
            p.Children.Add(Txt(titre, 18, FontWeights.SemiBold));
            var t = Txt(texte, 14, FontWeights.Normal, Doux); t.Margin = new Thickness(0, 10, 0, 20); p.Children.Add(t);
            var boutons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // The cancel button has `IsCancel`, so Escape triggers it. It also receives the
            // initial focus at the end, so the keyboard's default action is to back out.
            var non = Bouton(T("Annuler"), "Secondaire", Fermer); non.IsCancel = true;
            // The dialog is closed before `oui` runs. If `oui` opens its own dialog or starts a
            // `Tache`, that new content is not wiped by a later `Fermer`.
            var o = Bouton(bouton, danger ? "Danger" : "Primaire", () => { Fermer(); oui(); });
            o.Margin = new Thickness(8, 0, 0, 0);
            boutons.Children.Add(non); boutons.Children.Add(o); p.Children.Add(boutons);
            Dialogue(p, 480); non.Focus();
        }

        /// <summary>Travail long dans un fil séparé, avec barre de progression.</summary>
        public void Tache(string titre, Action<Progression> travail, Action fini, Action<Exception> erreur = null)
        {
            // Set before anything else and cleared only in the completion callback on the UI
            // thread. While it is true, Escape, drops, `Rafraichir`, `Tic`, `TraiterChemin`,
            // `VerrouillerSession` and `ReverrouillerToutEnFond` all return without acting.
            occupe = true;
            var p = new StackPanel();
            p.Children.Add(Txt(titre, 18, FontWeights.SemiBold));
            var etape = Txt(T("Préparation…"), 13.5, FontWeights.Normal, Doux); etape.Margin = new Thickness(0, 10, 0, 10);
            p.Children.Add(etape);
            // The bar runs from 0 to 1 because progress is reported as a fraction `f` in that
            // range.
            var barre = new ProgressBar { Maximum = 1, Height = 8 };
            p.Children.Add(barre);
            var pct = Txt("", 12.5, FontWeights.Normal, Doux); pct.Margin = new Thickness(0, 8, 0, 0);
            p.Children.Add(pct);
            var note = Txt(T("Ne coupez pas le PC : l'opération est sûre même en cas de coupure, mais elle reprendra au prochain lancement."), 12, FontWeights.Normal, Doux);
            note.Margin = new Thickness(0, 14, 0, 0); p.Children.Add(note);
            Dialogue(p, 500);

            // `dernier` starts at `MinValue`, so the first report always passes the throttle.
            // `debut` feeds the remaining-time estimate.
            var debut = DateTime.Now; var dernier = DateTime.MinValue;
            // The callback is invoked by `travail` on the worker thread. It drops reports that
            // come less than 60 ms after the previous accepted one, unless `f` has reached 1, so
            // the final state is always shown. UI elements are touched only inside `BeginInvoke`.
            var prog = new Progression((f, s) =>
            {
                // Pas trop souvent, pour ne pas ralentir pour rien.
                if ((DateTime.Now - dernier).TotalMilliseconds < 60 && f < 1) return;
                dernier = DateTime.Now;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    barre.Value = f; etape.Text = s;
                    // The percentage is truncated, not rounded: 0.999 displays as "99 %", with
                    // `Restant` appending an estimate where one applies.
                    pct.Text = (int)(f * 100) + " %" + Restant(debut, f);
                }));
            });
            // The job runs on a thread-pool thread. Any exception it throws is caught and handed
            // to the UI thread rather than escaping the pool thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception err = null;
                try { travail(prog); } catch (Exception ex) { err = ex; }
                // Completion order on the UI thread: clear `occupe`, close the progress dialog,
                // save the vault (save errors are ignored), then run exactly one of the success
                // callback, the error callback or the default error message. `occupe` is cleared
                // first so the callbacks may start another dialog or `Tache`.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    occupe = false;
                    Fermer();
                    // Sauvegarde après chaque opération importante.
                    try { CoffreFort.Enregistrer(); } catch { }
                    if (err == null) { if (fini != null) fini(); }
                    else if (erreur != null) erreur(err);
                    else Message(T("Opération impossible"), err is ErreurCoffre || err is System.IO.IOException || err is UnauthorizedAccessException ? err.Message : err.ToString(), true);
                    // Rebuilds the current page after the callbacks. If a callback has just
                    // started another `Tache`, `occupe` is true again and the refresh is skipped.
                    Rafraichir();
                }));
            });
        }

        /// <summary>
        /// Refreshes by navigating again to the current page. It does nothing while disconnected,
        /// before `zone` exists, or during a task.
        /// </summary>
        public void Rafraichir()
        {
            if (!CoffreFort.Connecte) return;
            if (zone == null || occupe) return;
            Aller(pageCourante);
        }

        // ---------- Réception depuis l'explorateur ----------

        private void SurDepot(object s, DragEventArgs e)
        {
            // The drop overlay is hidden first, so it disappears even when the drop is then
            // rejected.
            FinDepot();
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) || !CoffreFort.Connecte || occupe) return;
            // `FileDrop` data is an array of full paths of the dropped files and folders.
            var chemins = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (chemins == null || chemins.Length == 0) return;
            // Sur la page perso, un dépôt choisit les dossiers à personnaliser.
            if (pageCourante == "perso") { ChoisirDossiersPerso(chemins.Where(System.IO.Directory.Exists).ToArray()); return; }
            TraiterChemins(chemins);
        }

        /// <summary>Chemins envoyés par Windows (clic droit) ou déposés sur la fenêtre.
        /// D'un coup : un <c>.dortetro</c> à trier et d'autres à protéger se traitent tous dans la
        /// même page, au lieu d'obliger à tout importer d'abord.</summary>
        public void TraiterChemins(IList<string> chemins)
        {
            // A single path goes through TraiterChemin, which also handles .dortetro files and
            // items already known to the app.
            if (chemins.Count == 1) { TraiterChemin(chemins[0]); return; }
            // While disconnected, every path is queued unchanged; `ApresConnexion` processes them
            // after login.
            if (!CoffreFort.Connecte) { cheminsEnAttente.AddRange(chemins); return; }
            // "Raw" paths are those that exist on disk, are not vault files and are not already
            // known to `Gestion`. They all go into a single protect dialog.
            var bruts = chemins.Where(c => (System.IO.File.Exists(c) || System.IO.Directory.Exists(c))
                && !Coffre.EstCoffre(c) && Gestion.Trouver(c) == null).ToArray();
            // Les coffres et les éléments connus attendent leur tour : Tic les traite un à un.
            cheminsEnAttente.AddRange(chemins.Except(bruts));
            // One or several raw paths open the protect dialog with the whole array. The queued
            // remainder waits until that dialog closes.
            if (bruts.Length > 1) { DialogueProteger(bruts); return; }
            // Un seul élément passe aussi par la boîte ciblée.
            if (bruts.Length == 1) { DialogueProteger(bruts); return; }
            // When nothing is left to protect, the first path is handled at once; the rest wait
            // their turn.
            if (chemins.Count > 0) { cheminsEnAttente.Remove(chemins[0]); TraiterChemin(chemins[0]); }
        }

        /// <summary>Un chemin venu du clic droit ou d'un glisser-déposer.</summary>
        public void TraiterChemin(string chemin)
        {
            // Queued while disconnected. During a task the path is dropped rather than queued.
            if (!CoffreFort.Connecte) { cheminsEnAttente.Add(chemin); return; }
            if (occupe) return;
            // Switching to the dashboard first means the dialog that follows opens over that page,
            // whatever page was showing before.
            Aller("tableau");
            if (Coffre.EstCoffre(chemin))
            {
                // Fichier chiffré : on rouvre un élément déjà confié à l'app, sinon on l'importe.
                var deja = Gestion.Trouver(chemin);
                // For a vault file, `Gestion.Trouver` decides between reopening a known item and
                // importing a new one.
                if (deja != null) DemanderOuverture(deja); else DemanderImport(chemin);
                return;
            }
            var connu = Gestion.Trouver(chemin);
            if (connu != null)
            {
                // A known item that is open is offered for relocking behind a confirmation. A
                // known locked item goes straight to the open request.
                if (connu.Deverrouille)
                    Confirmer(T("« ") + connu.Nom + T(" » est ouvert"),
                              T("Voulez-vous le reverrouiller maintenant ? Son contenu sera de nouveau chiffré et protégé par mot de passe."),
                              T("Reverrouiller"), () => DemanderReverrouillage(connu), false);
                else DemanderOuverture(connu);
                return;
            }
            // An unknown path that exists is offered for protection. A path that exists nowhere is
            // silently ignored.
            if (System.IO.File.Exists(chemin) || System.IO.Directory.Exists(chemin)) DialogueProteger(new[] { chemin });
        }

        /// <summary>
        /// Single-path view of the queue. Reading returns its head or null. Writing replaces the
        /// whole queue with at most that one path; assigning null empties it.
        /// </summary>
        private string cheminEnAttente
        {
            get { return cheminsEnAttente.Count > 0 ? cheminsEnAttente[0] : null; }
            set { cheminsEnAttente.Clear(); if (value != null) cheminsEnAttente.Add(value); }
        }

        // ---------- Requêtes depuis le menu contextuel ----------

        /// <summary>Regroupe les chemins arrivés à la suite avant de les traiter.</summary>
        private void Recevoir(string chemin)
        {
            // Debounces arrivals: every new path restarts a 450 ms timer. Example: three
            // right-click launches 100 ms apart produce one `TraiterChemins` call with the three
            // paths, about 450 ms after the last one.
            arrivees.Add(chemin);
            if (regroupement == null)
            {
                // The timer is created once, on first use, and then reused for every later batch.
                regroupement = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
                regroupement.Tick += (s, e) =>
                {
                    // Stopped on its first tick, so each batch is delivered exactly once.
                    regroupement.Stop();
                    // Duplicates are removed ignoring case, so the same path sent twice with
                    // different casing is handled once.
                    var tous = arrivees.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    arrivees.Clear();
                    TraiterChemins(tous);
                };
            }
            regroupement.Stop();
            regroupement.Start();
        }

        /// <summary>Depuis le lien « Mot de passe oublié » de l'écran de connexion.</summary>
        public void OublieDepuisDemande()
        {
            // While disconnected, the UI is rebuilt before the recovery screen is shown; once
            // connected, the user is pointed to the settings instead.
            if (!CoffreFort.Connecte) { Construire(); AfficherRecuperation(); }
            else Message(T("Mot de passe oublié"), T("Vous êtes déjà connecté : changez votre mot de passe dans Paramètres › Connexion et récupération."));
        }

        public void Commande(string[] args)
        {
            // The order of checks matters. `--securiser` on a target that `EstCibleVerrouillee`
            // accepts asks for the password without calling `Afficher`. `--arriere-plan` returns
            // before `Afficher`, so an instance already running stays hidden.
            if (args.Length >= 2 && args[0] == "--securiser" && EstCibleVerrouillee(args[1]))
            { DemanderMotDePasse(args[1]); return; }
            // (Re)lancement en tâche de fond : s'il tourne déjà, il reste tranquille.
            if (args.Length >= 1 && args[0] == "--arriere-plan") return;
            Afficher();
            // Ouverture directe d'un écran (clic droit sur un dossier).
            if (args.Length >= 2 && (args[0] == "--icone" || args[0] == "--apparence"))
            {
                // The folder is stored even when disconnected; the page is opened only if a
                // session is active.
                cheminPerso = new[] { args[1] };
                if (CoffreFort.Connecte) Aller("perso");
                return;
            }
            if (args.Length >= 2 && args[0] == "--masquer")
            {
                if (!CoffreFort.Connecte) return;
                var connu = Gestion.Trouver(args[1]);
                // A known item has its `Masque` flag flipped. For an unknown path, the target
                // state is "hidden" when the Hidden attribute is currently absent, and "not
                // hidden" when it is present.
                if (connu != null) Gestion.ChangerMasquage(connu, !connu.Masque);
                else Gestion.Masquage(args[1], (System.IO.File.GetAttributes(args[1]) & System.IO.FileAttributes.Hidden) == 0);
                Rafraichir(); return;
            }
            // Sinon c'est un chemin à traiter (clic droit) ; plusieurs arrivés à la suite se regroupent.
            string chemin = args.Length >= 2 ? args[1] : (args.Length == 1 && !args[0].StartsWith("--") ? args[0] : null);
            if (chemin != null) Recevoir(chemin);
        }

        // ---------- Fenêtre ----------

        /// <summary>Remet la fenêtre au premier plan (depuis la zone de notification par ex.).</summary>
        public void Afficher()
        {
            // When embedded, showing is delegated to the host through `AfficherHote`, and nothing
            // happens if no host callback is set.
            if (Integre) { if (AfficherHote != null) AfficherHote(); return; }
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            // Toggling `Topmost` on and then off brings the window in front without leaving it
            // permanently above other windows.
            Activate(); Topmost = true; Topmost = false; Focus();
        }

        /// <summary>Temps depuis la dernière action clavier ou souris de l'utilisateur.</summary>
        public static TimeSpan Inactivite()
        {
            // `cbSize` must hold the structure size before the call. `dwTime` is a tick count in
            // milliseconds.
            var info = new LASTINPUTINFO { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            // If the call fails, inactivity is reported as zero, so the user counts as active and
            // no idle lock triggers.
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
            // The subtraction is done on `uint` without overflow checking, so it stays correct
            // across the tick-count wrap. Example: a tick count of 5000 and a `dwTime` of
            // 4294967000 give 5296 ms.
            return TimeSpan.FromMilliseconds((uint)Environment.TickCount - info.dwTime);
        }

        // ---------- Cycle de vie ----------

        /// <summary>Une seconde qui passe : inactivité, préavis et surveillance des IA.</summary>
        private void Tic()
        {
            // Nothing is checked while disconnected, while a login waits for its second factor
            // (D is loaded once it is done) or while a task runs, so a relock never starts
            // during another job.
            if (!CoffreFort.Connecte || CoffreFort.D == null || occupe) return;
            var sec = CoffreFort.D.Securite;
            // The tray tooltip is updated on every pass that gets this far.
            MajZoneNotification();
            // Analyse détectée : session close.
            if (Durcissement.SousAnalyse())
            {
                // When analysis is detected, the event is logged and the session is closed without
                // waiting for any dialog or task.
                CoffreFort.Journaliser("Tentative d'analyse", "", T("débogueur détecté : session fermée"), true);
                CoffreFort.Deconnecter(); Construire(); return;
            }
            // Inactivité : un poste laissé sans surveillance ferme l'accès.
            if (sec.VerrouillageInactiviteMin > 0 && Inactivite().TotalMinutes >= sec.VerrouillageInactiviteMin)
            { VerrouillerSession(T("inactivité")); return; }

            // Avertissement à l'approche du verrouillage automatique.
            Preavis();

            // Chemins reçus ensemble : le suivant dès qu'aucune boîte n'est ouverte.
            if (cheminsEnAttente.Count > 0 && voile.Visibility != Visibility.Visible) { var c = cheminsEnAttente[0]; cheminsEnAttente.RemoveAt(0); TraiterChemin(c); }
            // `tics` counts only the passes that reach this point. Odd counts return, so the AI
            // scan runs on every second such pass: 1 skips, 2 scans, 3 skips.
            if (++tics % 2 != 0) return;
            bool ouverts = CoffreFort.D.Elements.Any(x => x.Deverrouille);
            // Bouclier anti-IA
            var ias = sec.BouclierIA == "aucun" ? new List<string>() : BouclierIA.Detecter();
            // A change is detected by comparing the joined names, so the same tools reported in a
            // different order also count as a change.
            bool changement = String.Join(",", ias) != String.Join(",", IAActives);
            IAActives = ias;
            if (ias.Count > 0 && ouverts)
            {
                string cle = String.Join(",", ias);
                // In "reverrouiller" mode, open items are relocked in the background on every scan
                // that finds both an AI and an open item. `ReverrouillerToutEnFond` does nothing
                // while a task is already running.
                if (sec.BouclierIA == "reverrouiller")
                {
                    CoffreFort.Journaliser("Bouclier anti-IA", String.Join(", ", ias), T("éléments ouverts reverrouillés"), false);
                    ReverrouillerToutEnFond(T("IA détectée : ") + cle,
                        () => Toast(T("Bouclier anti-IA"), T("IA détectée (") + cle + T(") : vos éléments ouverts ont été reverrouillés."), "alerte", null, null, 6));
                }
                else if (cle != iaSignalees)
                {
                    iaSignalees = cle;
                    CoffreFort.Journaliser("Bouclier anti-IA", cle, T("IA active pendant qu'un élément est ouvert"), false);
                    Toast(T("Bouclier anti-IA"), T("Une IA est active pendant que des éléments sont ouverts : ") + cle, "alerte", null, null, 10);
                }
            }
            // The dashboard is refreshed when the detected set changes, but only when it is the
            // current page and no dialog is open, so an open dialog is not rebuilt away.
            if (changement && pageCourante == "tableau" && voile.Visibility != Visibility.Visible) Rafraichir();
        }

        // ---------- Verrouillage ----------

        private void Evenement(string type)
        {
            // Each event type is gated by its own setting: "veille", "session" and "arret". Any
            // other value does nothing.
            if (!CoffreFort.Connecte) return;
            var sec = CoffreFort.D.Securite;
            bool fait = (type == "veille" && sec.VerrouillerEnVeille) ||
                        (type == "session" && sec.VerrouillerSessionWindows) ||
                        (type == "arret" && sec.VerrouillerArret);
            if (!fait) return;
            // The relock runs synchronously on the calling thread, without a progress dialog, and
            // its list of leftover items is not used here.
            Gestion.ReverrouillerTout(type == "veille" ? T("mise en veille") : type == "session" ? T("verrouillage de Windows") : T("arrêt du PC"));
            // Sleep and Windows-lock events also close the app session; a shutdown relocks only.
            if (type != "arret") { CoffreFort.Deconnecter(); Construire(); }
        }

        private void ReverrouillerToutEnFond(string raison, Action apres)
        {
            // Skipped while another task runs. Items left open are turned into an `ErreurCoffre`
            // whose lines name them, and with no error callback `Tache` shows that message.
            // `apres` runs only when everything relocked.
            if (occupe) return;
            Tache(T("Reverrouillage…"), p =>
            {
                var restes = Gestion.ReverrouillerTout(raison);
                if (restes.Count > 0) throw new ErreurCoffre(String.Join("\n", restes));
            }, apres, null);
        }

        /// <summary>Reverrouille tout et ferme la session sans quitter l'application.</summary>
        public void VerrouillerSession(string raison)
        {
            // No effect while disconnected or during a task.
            if (!CoffreFort.Connecte || occupe) return;
            bool ouverts = CoffreFort.D.Elements.Any(x => x.Deverrouille);
            Action fin = () =>
            {
                CoffreFort.Journaliser("Session verrouillée", "", raison, false);
                CoffreFort.Deconnecter();
                Construire();
            };
            // With nothing open, the session closes immediately, without a progress dialog.
            if (!ouverts) { fin(); return; }
            Tache(T("Reverrouillage de vos éléments…"), p =>
            {
                var restes = Gestion.ReverrouillerTout(raison);
                if (restes.Count > 0) throw new ErreurCoffre(String.Join("\n", restes));
            }, fin, ex =>
            {
                // Même en cas d'échec, la session est fermée : on ne laisse pas l'accès ouvert.
                fin();
                // Opened after `fin`, so the message appears once `Construire` has built the
                // logged-out screen.
                Message(T("Certains éléments sont restés ouverts"),
                        ex.Message + "\n\n" + T("Fermez les programmes qui les utilisent puis reverrouillez-les."), true);
            });
        }

        // ---------- Connexion ----------

        private void ApresConnexion()
        {
            // Startup steps run in order: capture protection, completion of interrupted operations
            // (each logged), the shell, and restored protection for locked in-place folders.
            ProtegerCapture();
            // Une opération coupée net (coupure, arrêt forcé) : on termine ou on annule proprement.
            foreach (var info in Coffre.Reprendre()) CoffreFort.Journaliser("Reprise après coupure", "", info, false);
            ConstruireCoque();
            // Dossiers verrouillés en place : signature et protection rétablies.
            foreach (var x in CoffreFort.D.Elements.Where(x => x.EnPlace && !x.Deverrouille && System.IO.Directory.Exists(x.Chemin)))
            { Apparence.SignatureVerrouille(x.Chemin, true); Durcissement.Proteger(x); }
            // Éléments restés ouverts sans clé propre connue : reverrouillés si l'option est active.
            var aClore = CoffreFort.D.Elements.Where(x => x.Deverrouille && !x.Propre && !Gestion.ClePropreConnue(x)).ToList();
            // `aClore` is used only to decide whether to relock. The call passes no list, so
            // `Gestion` decides what gets relocked. It happens only when the shutdown-relock
            // option is on.
            if (aClore.Count > 0 && CoffreFort.D.Securite.VerrouillerArret) ReverrouillerToutEnFond(T("reverrouillage au démarrage"), null);
            // Chemins reçus avant la connexion.
            if (cheminsEnAttente.Count > 0) { var tous = cheminsEnAttente.Distinct(StringComparer.OrdinalIgnoreCase).ToList(); cheminsEnAttente.Clear(); TraiterChemins(tous); }
            else if (!CoffreFort.QuestionsDefinies)
                Toast(T("Protégez-vous contre l'oubli"),
                      T("Définissez 3 questions de sécurité : elles permettront de retrouver l'accès si vous oubliez votre mot de passe."),
                      "alerte", T("Définir maintenant"), () => DialogueQuestions(false), 0);
        }

        // ---------- Zone de notification ----------

        private void CreerZoneNotification()
        {
            zoneNotif = new Forms.NotifyIcon { Text = "SELTARIX Sécurité", Visible = true };
            // If the custom icon cannot be drawn or converted, the error is ignored and the tray
            // icon keeps no custom image.
            try { zoneNotif.Icon = Drawing.Icon.FromHandle(Icones.Dessiner(32).GetHicon()); }
            catch { }
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add(T("Ouvrir SELTARIX Coffre"), null, (s, e) => Afficher());
            menu.Items.Add(T("Tout reverrouiller et verrouiller la session"), null, (s, e) =>
            { Afficher(); VerrouillerSession(T("manuel")); });
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(T("Quitter (reverrouille tout)"), null, (s, e) => Quitter());
            // The three entries plus the separator make the four fixed items that
            // `RemplirMenuNotification` keeps. Refilling on `Opening` makes the per-item entries
            // match the current state each time the menu opens.
            RemplirMenuNotification(menu);
            menu.Opening += (s, e) => RemplirMenuNotification(menu);
            zoneNotif.ContextMenuStrip = menu;
            zoneNotif.DoubleClick += (s, e) => Afficher();
        }

        public void Bulle(string titre, string texte)
        {
            // A success toast shown for 6 seconds.
            Toast(titre, texte, "succes", null, null, 6);
        }

        public void Quitter()
        {
            // With items open, the window is shown and a relock task runs. On success, the app
            // disconnects and exits. On failure, a danger-styled confirmation asks whether to quit
            // anyway; cancelling it leaves the app running and connected.
            if (CoffreFort.Connecte && CoffreFort.D.Elements.Any(x => x.Deverrouille))
            {
                Afficher();
                Tache(T("Reverrouillage avant de quitter…"),
                      p => { var restes = Gestion.ReverrouillerTout(T("fermeture de SELTARIX Coffre")); if (restes.Count > 0) throw new ErreurCoffre(String.Join("\n", restes)); },
                      () => { CoffreFort.Deconnecter(); FinQuitter(); },
                      ex => Confirmer(T("Certains éléments n'ont pas pu être reverrouillés"),
                                      ex.Message + "\n\n" + T("Quitter quand même ? Ils resteront ouverts jusqu'au prochain lancement."), T("Quitter"),
                                      () => { CoffreFort.Deconnecter(); FinQuitter(); }, true));
                return;
            }
            // With nothing open, the app disconnects and exits at once.
            CoffreFort.Deconnecter();
            FinQuitter();
        }
        private void FinQuitter()
        {
            quitter = true;
            // The icon is hidden before disposal so it leaves the notification area immediately
            // rather than lingering there.
            if (zoneNotif != null) { zoneNotif.Visible = false; zoneNotif.Dispose(); }
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>Copie un secret et l'efface du presse-papiers au bout de 60 s (réglable dans Paramètres).</summary>
        public void CopierTemporaire(string texte)
        {
            try
            {
                Clipboard.SetText(texte);
                // The clear-after-60-seconds timer is skipped only when a session exists and its
                // setting is off. Without loaded data, clearing is always scheduled.
                if (CoffreFort.D != null && !CoffreFort.D.Securite.ViderPressePapiers) return;
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                t.Tick += (s, e) =>
                {
                    t.Stop();
                    // The clipboard is cleared only if it still holds exactly this text, so
                    // anything copied since is kept. Clipboard errors are swallowed.
                    try { if (Clipboard.ContainsText() && Clipboard.GetText() == texte) Clipboard.Clear(); } catch { }
                };
                t.Start();
            }
            catch { }
        }
    }

    /// <summary>Couches d'expérience (notifications, dépôt), aides de mise en page et travail de fond.</summary>
    public partial class Fenetre : Window
    {
        /// <summary>
        /// Stays null until `CouchesExperience` runs; before that, in-window toasts are dropped.
        /// </summary>
        private StackPanel coucheToasts;
        private Grid voileDepot;
        /// <summary>
        /// Limits the idle warning to once per idle stretch; `Preavis` resets it when activity
        /// resumes.
        /// </summary>
        private bool preavisMontre;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO i);

        /// <summary>Petite notification en bas à droite ; bulle de la zone de notification quand la
        /// fenêtre n'est pas visible. <paramref name="secondes"/> = 0 : reste jusqu'à fermeture.</summary>
        public void Toast(string titre, string texte, string genre = "info", string action = null, Action sur = null, int secondes = 6)
        {
            // When embedded, a host that reports being hidden receives a balloon through
            // `BulleHote` instead. If no `HoteVisible` callback is set, or the host is visible,
            // the toast is drawn in the window.
            if (Integre)
            {
                if (HoteVisible != null && !HoteVisible()) { if (BulleHote != null) BulleHote(titre, texte); return; }
            }
            else if (!IsVisible || WindowState == WindowState.Minimized)
            {
                if (zoneNotif != null)
                {
                    // When standalone and hidden or minimised, a tray balloon is used instead.
                    // `secondes` 6 gives 6000 ms, and 0 gives 10000 ms. "alerte" shows the Warning
                    // icon. The action button is not available in a balloon.
                    try { zoneNotif.ShowBalloonTip(secondes > 0 ? secondes * 1000 : 10000, titre, texte, genre == "alerte" ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info); } catch { }
                    return;
                }
            }
            if (coucheToasts == null) return;
            Brush couleur = genre == "succes" ? Succes : genre == "alerte" ? AccentTexte : Info;
            var dp = new DockPanel();
            var ico = Glyphe(genre == "succes" ? "\uE73E" : genre == "alerte" ? "\uE7BA" : "\uE946", 18, couleur);
            ico.VerticalAlignment = VerticalAlignment.Top; ico.Margin = new Thickness(0, 2, 12, 0);
            DockPanel.SetDock(ico, Dock.Left); dp.Children.Add(ico);
            var carte = new Border
            {
                Background = Carte, BorderBrush = Bord, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 10, 12), Margin = new Thickness(0, 10, 0, 0), Width = 380, Child = dp
            };
            // Declared before `fermer` so the close action can stop the timer, whichever of the
            // timer or the close button fires first. It stays null for a persistent toast.
            DispatcherTimer minuterie = null;
            Action fermer = () => { if (minuterie != null) minuterie.Stop(); coucheToasts.Children.Remove(carte); };
            var x = Bouton("", "Fantome", fermer, "\uE711");
            x.VerticalAlignment = VerticalAlignment.Top; x.Padding = new Thickness(6, 4, 6, 4);
            AutomationNom(x, T("Fermer"));
            DockPanel.SetDock(x, Dock.Right); dp.Children.Add(x);
            var corps = new StackPanel();
            corps.Children.Add(Txt(titre, 14, FontWeights.SemiBold));
            if (!string.IsNullOrEmpty(texte)) { var t = Txt(texte, 13, FontWeights.Normal, Doux); t.Margin = new Thickness(0, 3, 0, 0); corps.Children.Add(t); }
            // The action button appears only when both its label and its callback are given, and
            // it closes the toast before running the callback.
            if (action != null && sur != null)
            {
                var b = Bouton(action, "Secondaire", () => { fermer(); sur(); });
                b.HorizontalAlignment = HorizontalAlignment.Left; b.Margin = new Thickness(0, 10, 0, 0); b.Padding = new Thickness(12, 6, 12, 6);
                corps.Children.Add(b);
            }
            dp.Children.Add(corps);
            coucheToasts.Children.Add(carte);
            // Pas plus de quatre à la fois : les plus anciennes laissent la place.
            while (coucheToasts.Children.Count > 4) coucheToasts.Children.RemoveAt(0);
            if (secondes > 0)
            {
                minuterie = new DispatcherTimer { Interval = TimeSpan.FromSeconds(secondes) };
                minuterie.Tick += (s, e) => fermer();
                minuterie.Start();
            }
        }

        /// <summary>Ajoute à la racine la pile des notifications et le voile de dépôt (à chaque Construire).</summary>
        private void CouchesExperience()
        {
            // Added after the existing children of `racine`, so both layers are drawn above the
            // page content.
            coucheToasts = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 24) };
            racine.Children.Add(coucheToasts);
            // Ignoring hit tests keeps the overlay from intercepting the drag, so drag and drop
            // events still reach the page underneath.
            voileDepot = new Grid { Visibility = Visibility.Collapsed, IsHitTestVisible = false, Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)) };
            var cadre = new Border
            {
                BorderBrush = Accent, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16), Background = Panneau,
                Padding = new Thickness(40, 30, 40, 30), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            var p = new StackPanel();
            var g = Glyphe("\uE898", 40, AccentTexte); g.HorizontalAlignment = HorizontalAlignment.Center; p.Children.Add(g);
            var t1 = Txt(T("Déposez pour sécuriser"), 20, FontWeights.SemiBold); t1.HorizontalAlignment = HorizontalAlignment.Center; t1.Margin = new Thickness(0, 12, 0, 6); p.Children.Add(t1);
            var t2 = Txt(T("Les dossiers restent à leur place ; un coffre .dortetro déposé sera ouvert."), 13.5, FontWeights.Normal, Doux); t2.TextAlignment = TextAlignment.Center; t2.MaxWidth = 420; p.Children.Add(t2);
            cadre.Child = p;
            voileDepot.Children.Add(cadre);
            racine.Children.Add(voileDepot);
            // Un glisser qui ressort sans déposer referme aussi le voile.
            racine.DragLeave += (s, e) => FinDepot();
        }

        private void SurSurvolDepot(object s, DragEventArgs e)
        {
            // Uses the same conditions `SurDepot` checks. Accepted drags show the copy cursor and
            // raise the overlay; refused ones show the no-drop cursor and leave it hidden.
            bool accepte = e.Data.GetDataPresent(DataFormats.FileDrop) && CoffreFort.Connecte && !occupe;
            e.Effects = accepte ? DragDropEffects.Copy : DragDropEffects.None;
            if (accepte && voileDepot != null) voileDepot.Visibility = Visibility.Visible;
            e.Handled = true;
        }

        private void FinDepot()
        {
            if (voileDepot != null) voileDepot.Visibility = Visibility.Collapsed;
        }

        private void AideRaccourcis()
        {
            var p = new StackPanel();
            p.Children.Add(Txt(T("Raccourcis clavier"), 18, FontWeights.SemiBold));
            var g = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var lignes = new List<string[]>
            {
                new[] { "Ctrl+1…" + Pages.Length, string.Join(", ", Pages.Select(x => T(x[1]))) },
                new[] { "Ctrl+D", T("Sécuriser un dossier") },
                new[] { "Ctrl+O", T("Sécuriser un fichier ou ouvrir un coffre") },
                new[] { "Ctrl+F", T("Rechercher dans le tableau de bord") },
                new[] { "Ctrl+L", T("Verrouiller la session") },
                new[] { T("Échap"), T("Fermer la fenêtre en cours") },
                new[] { "F1", T("Cette aide") }
            };
            for (int i = 0; i < lignes.Count; i++)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var k = Txt(lignes[i][0], 13.5, FontWeights.SemiBold); k.Margin = new Thickness(0, 0, 0, 8); Grid.SetRow(k, i); g.Children.Add(k);
                var v = Txt(lignes[i][1], 13.5, FontWeights.Normal, Doux); Grid.SetRow(v, i); Grid.SetColumn(v, 1); g.Children.Add(v);
            }
            p.Children.Add(g);
            var astuce = Txt(T("Dans l'explorateur : clic droit sur un dossier ou un fichier › « Sécuriser par mot de passe »."), 13, FontWeights.Normal, Doux);
            astuce.Margin = new Thickness(0, 10, 0, 0); p.Children.Add(astuce);
            var ok = Bouton(T("Fermer"), "Primaire", Fermer);
            // Both Enter and Escape close the help, because the button is default and cancel at
            // once.
            ok.HorizontalAlignment = HorizontalAlignment.Right; ok.Margin = new Thickness(0, 18, 0, 0); ok.IsDefault = true; ok.IsCancel = true;
            p.Children.Add(ok);
            Dialogue(p, 520); ok.Focus();
        }

        /// <summary>Choix d'un dossier (puis protection) ou de fichiers (protection ou ouverture d'un coffre).</summary>
        private void ChoisirEtProteger(bool dossier)
        {
            if (!CoffreFort.Connecte || occupe) return;
            if (dossier)
            {
                // A chosen folder goes straight to the protect dialog.
                using (var d = new Forms.FolderBrowserDialog { Description = T("Choisissez le dossier à protéger"), ShowNewFolderButton = false })
                    if (d.ShowDialog() == Forms.DialogResult.OK && !string.IsNullOrEmpty(d.SelectedPath)) DialogueProteger(new[] { d.SelectedPath });
                return;
            }
            var f = new Microsoft.Win32.OpenFileDialog { Title = T("Choisissez le fichier à protéger (ou un coffre .dortetro à ouvrir)"), Multiselect = true, CheckFileExists = true };
            // Files go through `TraiterChemins`, so vault files are routed to open or import, and
            // a single file takes the `TraiterChemin` path.
            if (f.ShowDialog() == true && f.FileNames.Length > 0) TraiterChemins(f.FileNames);
        }

        /// <summary>Titre de section, avec un sous-titre discret s'il n'est pas vide.</summary>
        private UIElement Titre2(string titre, string sousTitre)
        {
            var p = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            p.Children.Add(Txt(titre, 16, FontWeights.SemiBold));
            if (!string.IsNullOrEmpty(sousTitre)) { var s = Txt(sousTitre, 13, FontWeights.Normal, Doux); s.Margin = new Thickness(0, 2, 0, 0); p.Children.Add(s); }
            return p;
        }

        /// <summary>Champ de saisie avec une aide grisée, visible tant qu'il est vide.</summary>
        private FrameworkElement AvecAide(TextBox champ, string aide)
        {
            // The field becomes a child of the grid, so it must not already have a parent. The
            // returned grid is what gets placed in the layout.
            var g = new Grid();
            g.Children.Add(champ);
            // Ignoring hit tests lets clicks on the hint reach the text box underneath.
            var a = new TextBlock { Text = aide, Foreground = Doux, Opacity = .8, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            a.Visibility = string.IsNullOrEmpty(champ.Text) ? Visibility.Visible : Visibility.Collapsed;
            champ.TextChanged += (s, e) => a.Visibility = champ.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            g.Children.Add(a);
            return g;
        }

        /// <summary>Temps restant estimé, à placer après « NN % ».</summary>
        private string Restant(DateTime debut, double f)
        {
            double ecoule = (DateTime.Now - debut).TotalSeconds;
            // Nothing is shown until 2 seconds have passed and some progress is reported; this
            // also avoids dividing by zero when `f` is 0.
            if (f <= 0 || ecoule < 2) return "";
            if (f >= 0.95) return " · " + T("presque terminé");
            // Linear extrapolation: elapsed × (1 − f) / f. Example: after 30 s at f = 0.25, the
            // estimate is 90 s, shown as "environ 2 min restantes".
            double reste = ecoule * (1 - f) / f;
            // Under a minute, the value is rounded up and never shown as less than 1 s: 0.4 s
            // shows as 1 s.
            if (reste < 60) return " · " + T("environ ") + Math.Max(1, (int)Math.Ceiling(reste)) + T(" s restantes");
            return " · " + T("environ ") + (int)Math.Ceiling(reste / 60) + T(" min restantes");
        }

        /// <summary>Prévient une fois, une minute avant le verrouillage pour inactivité.</summary>
        private void Preavis()
        {
            int limite = CoffreFort.D.Securite.VerrouillageInactiviteMin;
            double inactif = Inactivite().TotalMinutes;
            // L'activité reprend : le prochain passage pourra prévenir de nouveau.
            if (limite <= 0 || inactif < limite - 1) { preavisMontre = false; return; }
            // The warning is shown once per stretch, and only when something is open. It is a
            // persistent toast that offers to lock at once.
            if (preavisMontre || !CoffreFort.D.Elements.Any(x => x.Deverrouille)) return;
            preavisMontre = true;
            Toast(T("Verrouillage dans 1 minute"),
                  T("Vos éléments ouverts seront reverrouillés. Enregistrez votre travail. ") + T("Bougez la souris ou touchez le clavier pour rester connecté."),
                  "alerte", T("Verrouiller maintenant"), () => VerrouillerSession(T("manuel")), 0);
        }

        private void MajZoneNotification()
        {
            if (zoneNotif == null || CoffreFort.D == null) return;
            int n = CoffreFort.D.Elements.Count(x => x.Deverrouille);
            string t = Textes.NomApp + " — " + (n > 0 ? n + T(" élément(s) ouvert(s)") : T("tout est verrouillé"));
            // NotifyIcon.Text refuse plus de 63 caractères.
            zoneNotif.Text = t.Length > 63 ? t.Substring(0, 63) : t;
        }

        /// <summary>Les 4 entrées fixes du menu, puis un « Reverrouiller » par élément ouvert.</summary>
        private void RemplirMenuNotification(Forms.ContextMenuStrip m)
        {
            while (m.Items.Count > 4) m.Items.RemoveAt(4);
            // Everything after the four fixed items is removed first. Nothing is added while
            // disconnected or when no item is open.
            if (!CoffreFort.Connecte || CoffreFort.D == null) return;
            var ouverts = CoffreFort.D.Elements.Where(x => x.Deverrouille).ToList();
            if (ouverts.Count == 0) return;
            m.Items.Add(new Forms.ToolStripSeparator());
            foreach (var e in ouverts)
            {
                // Each entry captures its own item, so it shows the window and then asks to relock
                // that item.
                m.Items.Add(T("Reverrouiller « ") + e.Nom + " »", null, (s, a) => { Afficher(); DemanderReverrouillage(e); });
            }
        }
    }
}
