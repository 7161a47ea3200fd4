using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace FenleRo
{
    public partial class Fenetre : Window
    {
        // ------------------------------------------------------------- fenêtre

        internal void Capturer(string dossier, string suffixe)
        {
            Directory.CreateDirectory(dossier);
            // On first launch Aller returns without switching pages, so the only thing that can be
            // photographed is the wizard already on screen; otherwise one image is taken per entry
            // in pages.
            string[] dest = Reglages.Actuel.PremierLancement
                ? new[] { "assistant" }
                : pages.Select(p => p[0]).ToArray();
            foreach (string id in dest)
            {
                if (id != "assistant") Aller(id);
                // Waiting at ApplicationIdle lets the freshly built page finish layout and
                // rendering before it is measured; without it ActualWidth and ActualHeight can
                // still be zero and the PNG comes out empty or clipped.
                Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                // A page that registered a refresh callback fills its live data here, so the
                // capture shows current values rather than the placeholders the page was built
                // with.
                if (actualiser != null) actualiser();
                UpdateLayout();
                // The second idle wait lets the refreshed content lay out again before the
                // snapshot, since the refresh can change the page's size.
                Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

                // Capture de la zone de contenu seule, sous l'en-tête des pages.
                FrameworkElement cadre = (FrameworkElement)zone.Content;
                if (id == "coffre") cadre = racine; // le coffre : fenêtre entière
                double haut = cadre.ActualHeight;
                // The bitmap is sized from the element's own size at 96 DPI, so one pixel equals
                // one device-independent unit; a fractional width such as 843.6 is truncated to
                // 843.
                var rendu = new RenderTargetBitmap((int)cadre.ActualWidth, (int)haut, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                var fond = new DrawingVisual();
                using (DrawingContext dc = fond.RenderOpen())
                    dc.DrawRectangle(Fond, null, new Rect(0, 0, cadre.ActualWidth, haut));
                rendu.Render(fond);
                rendu.Render(cadre);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rendu));
                // The file name is the page id plus the suffix, for example "journal" with
                // "_sombre" gives journal_sombre.png; an existing file of that name is
                // overwritten.
                using (FileStream fs = File.Create(System.IO.Path.Combine(dossier, id + suffixe + ".png")))
                    enc.Save(fs);
            }
        }

        /// <summary>
        /// demarrage is kept in enArrierePlan; the constructor builds the whole window, wires the
        /// background events and the timer, and starts protection unless a capture is running.
        /// </summary>
        public Fenetre(bool demarrage)
        {
            enArrierePlan = demarrage;
            Reglages reg = Reglages.Actuel;
            // Any theme value other than "clair", including an empty or unknown one, selects the
            // dark theme.
            Theme(reg.Theme != "clair");
            ChargerStyles();
            Title = NomProduit;
            Width = 1180; Height = 780; MinWidth = 900; MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = Police;
            try
            {
                // Failing to load the icon is ignored so that the window still opens without one.
                Icon = Imaging.CreateBitmapSourceFromHIcon(Icones.Icone(64).Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch { }

            Construire();
            InitialiserCoffre();
            PreviewKeyDown += Raccourcis;

            // These events are raised away from the UI thread; every handler is marshalled through
            // the Dispatcher before it touches controls.
            TempsReel.AlerteLevee += a => Dispatcher.BeginInvoke(new Action(() => Notifier(a)));
            IA.DemandeDecision += d => Dispatcher.BeginInvoke(new Action(() => DemanderIA(d)));
            // A scheduled scan is skipped while another session is still running, so two scans
            // never run at the same time from this trigger.
            TempsReel.AnalysePlanifieeDue += t => Dispatcher.BeginInvoke(new Action(() => { if (session == null || session.Termine) LancerAnalyse(t, null); }));
            // The update runs on a pool thread to keep the interface responsive;
            // MiseAJourAutoFinie is in finally so the scheduler is always told the run ended, even
            // when Executer throws.
            TempsReel.MiseAJourAutoDue += () => System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string res;
                bool echec = false;
                // A failed update is not rethrown: its message becomes the text shown in the
                // notification below.
                try { res = MiseAJour.Executer(); } catch (Exception ex) { res = ex.Message; echec = true; }
                finally { TempsReel.MiseAJourAutoFinie(); }
                // Suivi du produit : la version annoncée n'est signalée qu'une fois.
                string[] nv = Reglages.Actuel.VerifierVersion ? NouvelleVersion.Verifier() : null;
                // VersionSignalee is saved before the notice is posted, so a given announced
                // version triggers at most one notification across restarts.
                if (nv != null && Reglages.Actuel.VersionSignalee != nv[0])
                {
                    Reglages.Actuel.VersionSignalee = nv[0]; Reglages.Actuel.Enregistrer();
                    Dispatcher.BeginInvoke(new Action(() => Notifier(new Alerte { Type = "info",
                        Titre = T("Nouvelle version disponible") + " : " + nv[0],
                        Detail = T("Téléchargez-la depuis Réglages › À propos.") })));
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Les signatures sont à jour : l'affichage de la page qui les
                    // montre est rafraîchi.
                    if (pageCourante == "reglages" || pageCourante == "accueil") Aller(pageCourante);
                    if (!Reglages.Actuel.ModeSilencieux)
                        Notifier(new Alerte { Type = "info", Titre = echec ? T("Échec de la mise à jour des signatures") : T("Bases de signatures à jour"), Detail = res.Replace("\n", " · ") });
                }));
            });

            // Le tic régulier de la fenêtre (Pulsation) : journal du service, page vivante, fuites, état, connexions.
            minuteur.Tick += new Pulsation { fenetre = this }.Tic;
            minuteur.Start();
            // The clipboard hook is attached only after Loaded, when the window has a handle, and
            // never during a capture.
            Loaded += (s, e) => { if (!ModeCapture) BrancherPressePapiers(); };

            Closing += (s, e) =>
            {
                // La croix ne ferme pas : la protection tourne toujours, la fenêtre
                // se réduit en zone de notification. Quitter = bouton Quitter.
                if (quitterDemande || ModeCapture) return;
                e.Cancel = true;
                Hide();
                // The "still active" notice is shown on the first hide only for the life of this
                // window.
                if (!dejaPrevenu)
                {
                    dejaPrevenu = true;
                    Notifier(new Alerte { Type = "info", Titre = T("SELTARIX Antivirus reste actif"),
                        Detail = Reglages.Actuel.ModeFurtif
                            ? T("La protection continue en arrière-plan. Pour rouvrir : ") + TexteRaccourci(LettreValide(Reglages.Actuel.LettreFurtif) ? Reglages.Actuel.LettreFurtif : "V")
                            : T("La protection continue en arrière-plan. Double-cliquez sur l'icône près de l'horloge pour rouvrir.") });
                }
            };
            // Une capture ne touche ni à la zone de notification ni à la
            // protection : elle ouvre juste la fenêtre, la photographie, et se ferme.
            if (ModeCapture) return;

            CreerZoneNotification();
            AppliquerFurtif();
            DemarrerProtection();
        }

        /// <summary>Remet la fenêtre au premier plan (zone de notification, raccourci, seconde instance).</summary>
        internal void Afficher()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            // Toggling Topmost on and off brings the window to the front without leaving it
            // always on top.
            Activate(); Topmost = true; Topmost = false;
        }

        // ------------------------------------------------- zone de notification

        private void CreerZoneNotification()
        {
            zoneNotif = new Forms.NotifyIcon { Text = NomProduit, Visible = true };
            // If the icon cannot be drawn, the tray entry still works without one.
            try { zoneNotif.Icon = Icones.Icone(32); }
            catch { }
            var menu = new Forms.ContextMenuStrip();
            // The menu is refilled each time it opens, so its labels follow the language and the
            // silent-mode tick follows the setting.
            Action remplir = () =>
            {
                menu.Items.Clear();
                menu.Items.Add(T("Ouvrir VD Antivirus"), null, (s, e) => Afficher());
                menu.Items.Add(T("Coffre-fort"), null, (s, e) => OuvrirCoffre());
                menu.Items.Add(T("Analyse rapide"), null, (s, e) => { Afficher(); LancerAnalyse("rapide"); });
                var silencieux = new Forms.ToolStripMenuItem(T("Mode silencieux")) { Checked = Reglages.Actuel.ModeSilencieux };
                silencieux.Click += (s, e) =>
                {
                    Reglages.Actuel.ModeSilencieux = !Reglages.Actuel.ModeSilencieux;
                    Reglages.Actuel.Enregistrer();
                    if (pageCourante == "reglages") Aller("reglages");
                };
                menu.Items.Add(silencieux);
                menu.Items.Add(new Forms.ToolStripSeparator());
                menu.Items.Add(T("Quitter"), null, (s, e) => Quitter());
            };
            remplir();
            menu.Opening += (s, e) => remplir();
            zoneNotif.ContextMenuStrip = menu;
            zoneNotif.DoubleClick += (s, e) => Afficher();
        }

        /// <summary>Quitter depuis la zone de notification : mot de passe, confirmation, puis arrêt.</summary>
        internal void Quitter()
        {
            if (!Autoriser()) return;
            if (Message(T("Quitter VD Antivirus"), T("La protection en temps réel et le contrôle de l'IA seront arrêtés jusqu'au prochain lancement."),
                T("Quitter"), T("Annuler")) != 0) return;
            Journal.Ajouter("info", "moyenne", T("VD Antivirus arrêté par l'utilisateur"), "");
            FinQuitter();
        }

        /// <summary>Fin de Quitter, commune avec la commande --quitter : la fermeture n'est plus prise pour un masquage.</summary>
        internal void FinQuitter()
        {
            quitterDemande = true;
            if (zoneNotif != null) { zoneNotif.Visible = false; zoneNotif.Dispose(); zoneNotif = null; }
            Application.Current.Shutdown();
        }

        // ------------------------------------------------------------ alertes

        /// <summary>
        /// Alerte en petite fenêtre près de l'horloge, même quand la fenêtre principale est cachée.
        /// Une alerte qui attend une décision reste ouverte jusqu'à la réponse ; les autres se
        /// referment seules. Le journal est déjà écrit par l'émetteur.
        /// </summary>
        internal void Notifier(Alerte a)
        {
            if (a == null || ModeCapture) return;
            // Silent mode: only alerts that need a decision are shown; everything stays in the log.
            if (Reglages.Actuel.ModeSilencieux && !a.Demande) return;
            string page = a.Type == "ia" ? "ia" : a.Type == "fuite" ? "confidentialite" : a.Type == "usb" ? "analyses"
                : a.Type == "menace" ? (a.Verdict != null ? "quarantaine" : "journal")
                : a.Type == "ransomware" || a.Type == "distance" ? "journal" : null;
            if (!a.Demande)
            {
                // A burst (more than three alerts within ten seconds) ends in one grouped notice;
                // the rest of it is only in the log.
                if ((DateTime.Now - debutRafale).TotalSeconds > 10) { debutRafale = DateTime.Now; alertesRegroupees = 0; }
                alertesRegroupees++;
                if (alertesRegroupees > 4) return;
                if (alertesRegroupees == 4)
                {
                    a = new Alerte { Type = "info", Titre = T("Plusieurs alertes"), Detail = T("D'autres événements ont été enregistrés dans le journal.") };
                    page = "journal";
                }
            }

            Brush couleur = a.Type == "menace" || a.Type == "ransomware" ? Rouge
                : a.Type == "info" ? Accent : Orange;
            Window w = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, Topmost = true, ShowActivated = false, ShowInTaskbar = false,
                Width = 380, SizeToContent = SizeToContent.Height, FontFamily = Police,
                Left = SystemParameters.WorkArea.Right - 380, Top = SystemParameters.WorkArea.Bottom
            };
            var pile = new StackPanel();
            var haut = new StackPanel { Orientation = Orientation.Horizontal };
            haut.Children.Add(Icone(a.Type == "info" ? IcBouclier : IcAlerte, couleur, 20, 1.8));
            var titre = Titre(a.Titre, 14);
            titre.Margin = new Thickness(10, 0, 0, 0);
            titre.MaxWidth = 300;
            titre.VerticalAlignment = VerticalAlignment.Center;
            haut.Children.Add(titre);
            pile.Children.Add(haut);
            if (!string.IsNullOrEmpty(a.Detail))
            {
                var detail = Txt(a.Detail, 12.5, Doux);
                detail.Margin = new Thickness(30, 6, 0, 0);
                pile.Children.Add(detail);
            }
            var actions = new WrapPanel { Margin = new Thickness(30, 12, 0, 0) };
            pile.Children.Add(actions);
            w.Content = new Border
            {
                Background = CarteB, BorderBrush = couleur, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 6, 0, 0), Child = pile
            };

            Action fermer = () => { if (w.IsVisible) w.Close(); };
            if (a.Demande && a.Choix != null && a.Choix.Length > 0)
            {
                // The process in question is held until the user answers, so this notice has no
                // timeout and no close button: only a choice closes it.
                Alerte question = a;
                for (int i = 0; i < a.Choix.Length; i++)
                {
                    string code = a.Choix[i];
                    Button b = Bouton(LibelleChoix(code), () => { fermer(); if (question.Reponse != null) question.Reponse(code); }, i == 0 ? "primaire" : "secondaire");
                    b.Margin = new Thickness(0, 0, 8, 6);
                    actions.Children.Add(b);
                }
            }
            else
            {
                actions.Children.Add(Bouton(T("Ouvrir"), () => { fermer(); Afficher(); if (page != null) Aller(page); }, "primaire"));
                actions.Children.Add(Bouton(T("Fermer"), fermer));
                var fin = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                fin.Tick += delegate { fin.Stop(); fermer(); };
                fin.Start();
            }
            w.SizeChanged += delegate { PlacerNotifications(); };
            w.Closed += delegate { notifications.Remove(w); PlacerNotifications(); };
            notifications.Add(w);
            w.Show();
            PlacerNotifications();
        }

        /// <summary>Empile les alertes ouvertes depuis le coin bas droit de l'écran, la plus ancienne en bas.</summary>
        private void PlacerNotifications()
        {
            Rect ecran = SystemParameters.WorkArea;
            double bas = ecran.Bottom - 8;
            foreach (Window n in notifications)
            {
                bas -= n.ActualHeight;
                n.Left = ecran.Right - n.ActualWidth - 8;
                n.Top = bas;
            }
        }

        private static string LibelleChoix(string code)
        {
            switch (code)
            {
                case "quarantaine": return T("Mettre en quarantaine");
                case "ignorer": return T("Ignorer");
                case "exclure": return T("Toujours autoriser");
                case "arreter": return T("Arrêter et isoler");
                case "reprendre": return T("C'est moi, reprendre");
                case "autoriser": return T("Autoriser cette fois");
                case "bloquer": return T("Bloquer");
                case "autoriser-toujours": return T("Toujours autoriser");
                case "bloquer-toujours": return T("Toujours bloquer");
                default: return code;
            }
        }

        // ----------------------------------------------------------- protection

        internal void DemarrerProtection()
        {
            TempsReel.Demarrer();
            IA.Demarrer();
            DemarrerSurveillanceCollecte();
            // Hardening runs every time; process protection is added only when the setting asks
            // for it.
            AutoProtection.Durcir();
            if (Reglages.Actuel.AutoProtection) AutoProtection.Proteger();
            Journal.Ajouter("info", "info", T("Protection démarrée"),
                T("Temps réel") + " : " + (Reglages.Actuel.TempsReel ? T("activé") : T("désactivé")) + " · " + T("Profil IA") + " : " + NomProfil(Reglages.Actuel.ProfilIA));
        }

        // ---------------------------------------------------------------- pages

        private void Construire()
        {
            Background = Fond;
            racine = new Grid();
            racine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
            racine.ColumnDefinitions.Add(new ColumnDefinition());

            // barre de navigation de gauche, fixe sur toutes les pages
            var nav = new Grid { Background = Panneau };
            nav.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            nav.RowDefinitions.Add(new RowDefinition());
            nav.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titre = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 22, 16, 22) };
            var logo = new System.Windows.Controls.Image { Width = 34, Height = 34 };
            try { logo.Source = Imaging.CreateBitmapSourceFromHIcon(Icones.Icone(64).Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); }
            catch { }
            titre.Children.Add(logo);
            var textes = new StackPanel { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            textes.Children.Add(Titre(NomProduit, 16));
            textes.Children.Add(Txt(T("Antivirus · coffre-fort"), 11, Discret));
            titre.Children.Add(textes);
            nav.Children.Add(titre);

            navigation = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
            Grid.SetRow(navigation, 1);
            nav.Children.Add(navigation);

            etatNav = new Border { Margin = new Thickness(12, 0, 12, 16), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 14, 12) };
            Grid.SetRow(etatNav, 2);
            nav.Children.Add(etatNav);

            racine.Children.Add(nav);
            nav.Children.Add(new Border { Width = 1, Background = Bord, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Stretch });
            // The 1-pixel separator spans all three nav rows so it runs the full height of the
            // menu.
            Grid.SetRowSpan(nav.Children[nav.Children.Count - 1], 3);

            // zone de contenu
            var contenu = new Grid();
            contenu.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contenu.RowDefinitions.Add(new RowDefinition());

            var entete = new StackPanel { Margin = new Thickness(36, 26, 36, 16) };
            titrePage = Titre("", 24);
            sousTitrePage = Txt("", 13, Discret, false);
            sousTitrePage.Margin = new Thickness(0, 4, 0, 0);
            entete.Children.Add(titrePage);
            entete.Children.Add(sousTitrePage);
            contenu.Children.Add(entete);

            zone = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(36, 0, 28, 24), Focusable = false };
            Grid.SetRow(zone, 1);
            contenu.Children.Add(zone);
            Grid.SetColumn(contenu, 1);
            racine.Children.Add(contenu);

            // HebergerCoffre receives the content grid and the page header so the vault can be
            // placed over them.
            HebergerCoffre(contenu, entete);

            Content = racine;

            ConstruireNavigation();
            // Premier démarrage : l'assistant s'ouvre à la place des pages.
            if (Reglages.Actuel.PremierLancement) Assistant(0); else Aller(pageCourante);
            RafraichirEtatNav();
        }

        private void ConstruireNavigation()
        {
            navigation.Children.Clear();
            int i = 0;
            foreach (string[] p in pages)
            {
                string id = p[0];
                i++;
                // The menu is rebuilt on every page change so the active entry gets the highlight
                // colours.
                bool actif = id == pageCourante;
                var contenu = new StackPanel { Orientation = Orientation.Horizontal };
                contenu.Children.Add(Icone(p[2], actif ? Accent : Doux, 18, 1.8));
                var lib = Txt(T(p[1]), 13.5, actif ? Texte : Doux, actif);
                lib.Margin = new Thickness(12, 0, 0, 0);
                lib.VerticalAlignment = VerticalAlignment.Center;
                contenu.Children.Add(lib);

                var bouton = new Button
                {
                    Content = contenu,
                    Style = (Style)Resources["Nav"],
                    Background = actif ? Actif : Brushes.Transparent,
                    Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(0, 0, 0, 3),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
                };
                // La barre de navigation est entièrement dessinée : sans ce nom, un
                // lecteur d'écran annonce une liste de boutons sans titre.
                AutomationProperties.SetName(bouton, T(p[1]));
                // i counts from 1, matching the Ctrl+number shortcuts handled in Raccourcis;
                // entries past the ninth still show a number that no key reaches.
                bouton.ToolTip = T(p[1]) + "  ·  Ctrl+" + i;
                bouton.Click += (s, e) => Aller(id);
                navigation.Children.Add(bouton);
            }
        }

        internal void Aller(string id)
        {
            // No page change is allowed before the first-launch wizard is finished.
            if (Reglages.Actuel.PremierLancement) return;
            // AllerSuite may handle some ids itself; when it returns true, nothing here changes,
            // including pageCourante.
            if (AllerSuite(id)) return;
            pageCourante = id;
            // The previous page's refresh callback is dropped; the new page sets its own while it
            // is built.
            actualiser = null;
            ConstruireNavigation();
            switch (id)
            {
                case "analyses": zone.Content = PageAnalyses(); break;
                case "protection": zone.Content = PageProtection(); break;
                case "ia": zone.Content = PageIA(); break;
                case "confidentialite": zone.Content = PageConfidentialite(); break;
                case "failles": zone.Content = PageFailles(); break;
                case "parefeu": zone.Content = PageParefeu(); break;
                case "quarantaine": zone.Content = PageQuarantaine(); break;
                case "journal": zone.Content = PageJournal(); break;
                case "reglages": zone.Content = PageReglages(); break;
                // Any unknown id, including "accueil", shows the home page.
                default: zone.Content = PageAccueil(); break;
            }
            zone.ScrollToTop();
        }

        private void Entete(string titre, string sous)
        {
            titrePage.Text = titre;
            sousTitrePage.Text = sous;
        }

        // ------------------------------------------------------ raccourcis

        private void Raccourcis(object s, KeyEventArgs e)
        {
            if (Reglages.Actuel.PremierLancement) return;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            int idx = -1;
            // Ctrl+1 .. Ctrl+9 : accueil, coffre, analyses, protection, IA, confidentialité, failles, pare-feu, quarantaine
            if (e.Key >= Key.D1 && e.Key <= Key.D9) idx = e.Key - Key.D1;
            else if (e.Key >= Key.NumPad1 && e.Key <= Key.NumPad9) idx = e.Key - Key.NumPad1;
            // The bounds check ignores digits beyond the number of pages.
            if (ctrl && idx >= 0 && idx < pages.Length) { Aller(pages[idx][0]); e.Handled = true; return; }
            // F5 needs no Ctrl: it starts a quick scan when none is running, otherwise it only
            // shows the scans page.
            if (e.Key == Key.F5) { if (session == null || session.Termine) LancerAnalyse("rapide", null); else Aller("analyses"); e.Handled = true; return; }
            if (ctrl && e.Key == Key.U) { MettreAJour(); e.Handled = true; return; }
        }

        // ------------------------------------------------------------- état

        internal Etat EtatGlobal(out string titre, out string detail)
        {
            Reglages r = Reglages.Actuel;
            // Only ransomware entries from the last hour count; older ones no longer affect the
            // state.
            int ransom = Enumerable.Count(Journal.Tous(), e => e.Type == "ransomware" && (DateTime.Now - e.Quand).TotalHours < 1);

            // The checks run in order of severity: protection off, then a recent attack, both
            // Danger, before the partial-protection checks.
            if (!r.TempsReel)
            {
                titre = T("Protection désactivée");
                detail = T("La protection en temps réel est coupée. Votre PC n'est pas protégé.");
                return Etat.Danger;
            }
            if (ransom > 0)
            {
                titre = T("Attaque récente détectée");
                detail = T("Un comportement de rançongiciel a été détecté il y a moins d'une heure. Consultez le journal.");
                return Etat.Danger;
            }

            var problemes = new List<string>();
            DateTime d;
            // A date that is missing or unreadable counts as overdue, the same as one older than 7
            // days; signatures use a 3-day limit.
            if (string.IsNullOrEmpty(r.DerniereAnalyse) || !DateTime.TryParse(r.DerniereAnalyse, out d) || (DateTime.Now - d).TotalDays > 7)
                problemes.Add(T("aucune analyse depuis 7 jours"));
            if (string.IsNullOrEmpty(r.DerniereMiseAJour) || !DateTime.TryParse(r.DerniereMiseAJour, out d) || (DateTime.Now - d).TotalDays > 3)
                problemes.Add(T("signatures à mettre à jour"));
            if (!r.AntiRansomware) problemes.Add(T("anti-rançongiciel désactivé"));
            // This is the same rule as the AI-blocking fix in Corrections.
            if (IA.DomainesABloquer().Count > 0 && !r.BlocageReseauApplique)
                problemes.Add(T("blocage réseau de l'IA non appliqué"));

            if (problemes.Count > 0)
            {
                titre = T("Protection partielle");
                detail = T("À faire") + " : " + string.Join(", ", problemes.ToArray()) + ".";
                return Etat.Partiel;
            }
            titre = T("Votre PC est protégé");
            detail = T("Protection en temps réel active, signatures à jour, contrôle de l'IA en place.");
            return Etat.Protege;
        }

        internal List<Correction> Corrections()
        {
            // Every condition here mirrors one in EtatGlobal, so each problem reported there comes
            // with a matching one-click fix.
            Reglages r = Reglages.Actuel;
            var c = new List<Correction>();
            int ransom = Enumerable.Count(Journal.Tous(), e => e.Type == "ransomware" && (DateTime.Now - e.Quand).TotalHours < 1);

            if (!r.TempsReel)
                c.Add(new Correction { Libelle = T("Activer la protection en temps réel"), Faire = () =>
                {
                    // Turning a protection on asks Autoriser first; if it is refused, nothing is
                    // changed or saved.
                    if (!Autoriser()) return;
                    r.TempsReel = true; r.Enregistrer(); TempsReel.Demarrer();
                    Journal.Ajouter("info", "info", T("Protection en temps réel activée"), "");
                    Aller("accueil");
                } });
            if (ransom > 0) c.Add(new Correction { Libelle = T("Voir le journal"), Faire = () => Aller("journal") });
            DateTime d;
            if (string.IsNullOrEmpty(r.DerniereAnalyse) || !DateTime.TryParse(r.DerniereAnalyse, out d) || (DateTime.Now - d).TotalDays > 7)
                c.Add(new Correction { Libelle = T("Lancer une analyse"), Faire = () => LancerAnalyse("rapide", null) });
            if (string.IsNullOrEmpty(r.DerniereMiseAJour) || !DateTime.TryParse(r.DerniereMiseAJour, out d) || (DateTime.Now - d).TotalDays > 3)
                c.Add(new Correction { Libelle = T("Mettre à jour les signatures"), Faire = MettreAJour });
            if (!r.AntiRansomware) c.Add(new Correction { Libelle = T("Activer l'anti-rançongiciel"), Faire = () => { if (!Autoriser()) return; r.AntiRansomware = true; r.Enregistrer(); TempsReel.Demarrer(); Aller("accueil"); } });
            // Pare-feu Windows désactivé : la correction mène à sa page.
            if (Parefeu.Desactive)
                c.Add(new Correction { Libelle = T("Activer le pare-feu Windows"), Faire = () => Aller("parefeu") });
            if (IA.DomainesABloquer().Count > 0 && !r.BlocageReseauApplique) c.Add(new Correction { Libelle = T("Appliquer le blocage réseau de l'IA"), Faire = () => AppliquerFiltrage(true) });
            return c;
        }

        private void RafraichirEtatNav()
        {
            if (etatNav == null) return;
            string titre, detail;
            Etat e = EtatGlobal(out titre, out detail);
            if (zoneNotif != null)
            {
                // The tray tooltip is cut to 62 characters; errors while setting it are ignored so
                // the status panel still refreshes.
                try { string court = ("SELTARIX Sécurité — " + titre); zoneNotif.Text = court.Length > 62 ? court.Substring(0, 62) : court; } catch { }
            }
            Brush couleur = e == Etat.Danger ? Rouge : (e == Etat.Partiel ? Orange : Vert);
            etatNav.Background = e == Etat.Danger ? RougeDoux : (e == Etat.Partiel ? OrangeDoux : VertDoux);
            var contenu = new StackPanel();
            var haut = new StackPanel { Orientation = Orientation.Horizontal };
            haut.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = couleur, VerticalAlignment = VerticalAlignment.Center });
            var lib = Txt(titre, 12.5, couleur, true);
            lib.Margin = new Thickness(8, 0, 0, 0);
            haut.Children.Add(lib);
            contenu.Children.Add(haut);
            var sous = Txt("v1.2" + (session != null && !session.Termine ? " · " + T("analyse en cours") : ""), 11, Discret);
            sous.Margin = new Thickness(16, 3, 0, 0);
            contenu.Children.Add(sous);
            etatNav.Child = contenu;
        }

        private static string NomProfil(string p)
        {
            // Any profile value not listed, including null, is shown as "Libre".
            switch (p) { case "enfant": return T("Enfant"); case "travail": return T("Travail"); case "strict": return T("Strict"); default: return T("Libre"); }
        }
    }
}
