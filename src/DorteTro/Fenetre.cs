/*
 * Builds the main WPF window of a folder-protection vault and the small controls its pages reuse.
 * The constructor sets the theme brushes first, then compiles control styles from a XAML string
 * coloured with those brushes, then builds a root grid. That grid becomes the window content, or
 * is handed to a host page when Integre and PlacerRacine are set. Which screen fills the root
 * depends on whether CoffreFort reports a vault and a connection; once connected, a navigation
 * shell is built and Aller swaps pages into its content zone. The constructor also wires keyboard
 * shortcuts, hiding instead of closing, and power and session events. ChampMdp and Jauge are a
 * password field and a strength gauge that draw on the same static brushes and styles.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Windows.Shell;

namespace DorteTro
{
    // ---------------------------------------------------------------
    //  FENETRE
    // ---------------------------------------------------------------
    public partial class Fenetre : Window
    {
        /// <summary>
        /// Builds one ResourceDictionary from a XAML string, swaps each {NAME} placeholder for a
        /// current theme colour, and replaces the window's Resources with the result. Bouton and
        /// Aller pick the keyed styles Base, Primaire, Danger and Fantome by name. The unkeyed
        /// TextBox, PasswordBox, CheckBox, RadioButton, ProgressBar, ToolTip and ScrollBar styles
        /// apply to every such control below the window, or below racine once it shares these
        /// resources. Colours are baked in as text, so the styles only follow a theme change if
        /// this method runs again.
        /// </summary>
        void ChargerStyles()
        {
            // Primaire, Danger and Fantome are BasedOn Base, so they inherit its rounded template
            // and its hover, focus, press and disabled triggers, and only override colours or
            // padding. The TextBox and PasswordBox templates keep a ScrollViewer named
            // PART_ContentHost, which WPF needs to host the editable text. The CheckBox template
            // draws a switch whose knob slides right and whose track turns accent when checked.
            // ProgressBar keeps PART_Track and PART_Indicator so WPF can size the indicator
            // against the track. Horizontal scroll bars get zero height.
            string xaml = "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\n"
                + " <Style x:Key='Base' TargetType='Button'>\n"
                + "  <Setter Property='Foreground' Value='{TEXTE}'/><Setter Property='Background' Value='{CARTE}'/><Setter Property='BorderBrush' Value='{BORD}'/>\n"
                + "  <Setter Property='FontSize' Value='14'/><Setter Property='Padding' Value='16,9'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>\n"
                + "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>\n"
                + "   <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8' Padding='{TemplateBinding Padding}'>\n"
                + "    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>\n"
                + "   <ControlTemplate.Triggers>\n"
                + "    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.86'/></Trigger>\n"
                + "    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='{ACCENT}'/><Setter TargetName='b' Property='BorderThickness' Value='2'/></Trigger>\n"
                + "    <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.7'/></Trigger>\n"
                + "    <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.4'/></Trigger>\n"
                + "   </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n"
                + " </Style>\n"
                + " <Style x:Key='Primaire' TargetType='Button' BasedOn='{StaticResource Base}'><Setter Property='Background' Value='{ACCENT}'/><Setter Property='BorderBrush' Value='{ACCENT}'/><Setter Property='Foreground' Value='{SURACCENT}'/><Setter Property='FontWeight' Value='SemiBold'/></Style>\n"
                + " <Style x:Key='Danger' TargetType='Button' BasedOn='{StaticResource Base}'><Setter Property='Foreground' Value='{DANGER}'/></Style>\n"
                + " <Style x:Key='Fantome' TargetType='Button' BasedOn='{StaticResource Base}'><Setter Property='Background' Value='Transparent'/><Setter Property='BorderBrush' Value='Transparent'/><Setter Property='Padding' Value='8,6'/></Style>\n"
                + " <Style TargetType='TextBox'>\n"
                + "  <Setter Property='Foreground' Value='{TEXTE}'/><Setter Property='Background' Value='{FOND}'/><Setter Property='BorderBrush' Value='{BORD}'/><Setter Property='CaretBrush' Value='{TEXTE}'/>\n"
                + "  <Setter Property='FontSize' Value='14'/><Setter Property='Padding' Value='10,0'/><Setter Property='Height' Value='40'/><Setter Property='VerticalAlignment' Value='Top'/><Setter Property='VerticalContentAlignment' Value='Center'/><Setter Property='SelectionBrush' Value='{ACCENT}'/>\n"
                + "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'>\n"
                + "   <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8'>\n"
                + "    <ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}' VerticalAlignment='Center'/></Border>\n"
                + "   <ControlTemplate.Triggers><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='{ACCENT}'/></Trigger></ControlTemplate.Triggers>\n"
                + "  </ControlTemplate></Setter.Value></Setter>\n"
                + " </Style>\n"
                + " <Style TargetType='PasswordBox'>\n"
                + "  <Setter Property='Foreground' Value='{TEXTE}'/><Setter Property='Background' Value='{FOND}'/><Setter Property='BorderBrush' Value='{BORD}'/><Setter Property='CaretBrush' Value='{TEXTE}'/>\n"
                + "  <Setter Property='FontSize' Value='14'/><Setter Property='Padding' Value='10,0'/><Setter Property='Height' Value='40'/><Setter Property='VerticalAlignment' Value='Top'/><Setter Property='VerticalContentAlignment' Value='Center'/><Setter Property='SelectionBrush' Value='{ACCENT}'/>\n"
                + "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='PasswordBox'>\n"
                + "   <Border x:Name='b' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8'>\n"
                + "    <ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}' VerticalAlignment='Center'/></Border>\n"
                + "   <ControlTemplate.Triggers><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='{ACCENT}'/></Trigger></ControlTemplate.Triggers>\n"
                + "  </ControlTemplate></Setter.Value></Setter>\n"
                + " </Style>\n"
                + " <Style TargetType='CheckBox'>\n"
                + "  <Setter Property='Foreground' Value='{TEXTE}'/><Setter Property='FontSize' Value='14'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>\n"
                + "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>\n"
                + "   <Grid Background='Transparent'><Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>\n"
                + "    <Border x:Name='piste' Width='40' Height='22' CornerRadius='11' Background='{BORD}' VerticalAlignment='Top' Margin='0,1,10,0'>\n"
                + "     <Ellipse x:Name='bouton' Width='16' Height='16' Fill='{TEXTE}' HorizontalAlignment='Left' Margin='3,0,0,0'/></Border>\n"
                + "    <ContentPresenter Grid.Column='1' VerticalAlignment='Center'><ContentPresenter.Resources><Style TargetType='TextBlock'><Setter Property='TextWrapping' Value='Wrap'/></Style></ContentPresenter.Resources></ContentPresenter></Grid>\n"
                + "   <ControlTemplate.Triggers>\n"
                + "    <Trigger Property='IsChecked' Value='True'><Setter TargetName='piste' Property='Background' Value='{ACCENT}'/><Setter TargetName='bouton' Property='HorizontalAlignment' Value='Right'/><Setter TargetName='bouton' Property='Margin' Value='0,0,3,0'/><Setter TargetName='bouton' Property='Fill' Value='{SURACCENT}'/></Trigger>\n"
                + "    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='piste' Property='BorderBrush' Value='{ACCENT}'/><Setter TargetName='piste' Property='BorderThickness' Value='2'/></Trigger>\n"
                + "    <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger>\n"
                + "   </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n"
                + " </Style>\n"
                + " <Style TargetType='RadioButton'>\n"
                + "  <Setter Property='Foreground' Value='{TEXTE}'/><Setter Property='FontSize' Value='13.5'/><Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>\n"
                + "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'>\n"
                + "   <Border x:Name='b' Background='{CARTE}' BorderBrush='{BORD}' BorderThickness='1' CornerRadius='8' Padding='12,7' Margin='0,0,6,6'>\n"
                + "    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>\n"
                + "   <ControlTemplate.Triggers>\n"
                + "    <Trigger Property='IsChecked' Value='True'><Setter TargetName='b' Property='Background' Value='{ACCENT}'/><Setter TargetName='b' Property='BorderBrush' Value='{ACCENT}'/><Setter Property='Foreground' Value='{SURACCENT}'/></Trigger>\n"
                + "    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='{ACCENT}'/></Trigger>\n"
                + "    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderThickness' Value='2'/><Setter TargetName='b' Property='BorderBrush' Value='{ACCENT}'/></Trigger>\n"
                + "   </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n"
                + " </Style>\n"
                + " <Style TargetType='ProgressBar'>\n"
                + "  <Setter Property='Height' Value='6'/><Setter Property='Foreground' Value='{ACCENT}'/><Setter Property='Background' Value='{BORD}'/>\n"
                + "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ProgressBar'>\n"
                + "   <Grid><Border x:Name='PART_Track' CornerRadius='3' Background='{TemplateBinding Background}'/>\n"
                + "    <Border x:Name='PART_Indicator' CornerRadius='3' Background='{TemplateBinding Foreground}' HorizontalAlignment='Left'/></Grid>\n"
                + "  </ControlTemplate></Setter.Value></Setter>\n"
                + " </Style>\n"
                + " <Style TargetType='ToolTip'><Setter Property='Background' Value='{CARTE}'/><Setter Property='Foreground' Value='{TEXTE}'/><Setter Property='BorderBrush' Value='{BORD}'/></Style>\n"
                + " <Style TargetType='ScrollBar'>\n"
                + "  <Setter Property='Width' Value='10'/><Setter Property='MinWidth' Value='10'/>\n"
                + "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>\n"
                + "   <Track x:Name='PART_Track' IsDirectionReversed='True' Margin='2,4'>\n"
                + "    <Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'><Border CornerRadius='3' Background='{BORD}'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>\n"
                + "   </Track></ControlTemplate></Setter.Value></Setter>\n"
                + "  <Style.Triggers><Trigger Property='Orientation' Value='Horizontal'><Setter Property='Height' Value='0'/><Setter Property='Width' Value='Auto'/></Trigger></Style.Triggers>\n"
                + " </Style>\n"
                + "</ResourceDictionary>";
            // Each placeholder becomes Color.ToString of its brush, a #AARRGGBB string: a brush
            // made by B("#0C0D11") gives "#FF0C0D11". Hex casts and reads every brush named here,
            // so all of them must already be assigned. That is why AppliquerThemeChoisi runs
            // before this method in the constructor.
            xaml = xaml.Replace("{TEXTE}", Hex(Texte)).Replace("{CARTE}", Hex(Carte)).Replace("{BORD}", Hex(Bord))
                .Replace("{ACCENT}", Hex(Accent)).Replace("{SURACCENT}", Hex(SurAccent)).Replace("{DANGER}", Hex(Danger)).Replace("{FOND}", Hex(Fond));
            // Assigning Resources discards any dictionary set earlier. In integrated mode,
            // Construire later gives racine this same dictionary instance.
            this.Resources = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Null until Construire has run. Afterwards it is the grid holding the shell and the
        /// overlay, whether that grid sits in this window or in the host page.
        /// </summary>
        public System.Windows.Controls.Grid RacineCourante { get { return racine; } }

        /// <summary>
        /// Returns the handle used for capture protection. Standalone, or with no HandleHote
        /// delegate, it is this window's own handle from WindowInteropHelper, which stays zero
        /// until the window source exists; that is why it is called from SourceInitialized.
        /// Otherwise it is whatever the host delegate returns.
        /// </summary>
        nint Poignee()
        {
            if (!Integre || HandleHote == null) return new System.Windows.Interop.WindowInteropHelper(this).Handle;
            return HandleHote();
        }

        /// <summary>
        /// Call order matters here: BrancherDoubleAuth, then the theme brushes, then the styles
        /// that embed their colours, then Construire. Construire's buttons and navigation read
        /// styles from Resources and brushes from the static fields. Fields are reset here as well
        /// as in their initialisers.
        /// </summary>
        public Fenetre()
        {
            pageCourante = "tableau";
            // The timer is created with a five-second interval but only started further down,
            // after the capture-mode return.
            minuteur = new System.Windows.Threading.DispatcherTimer();
            minuteur.Interval = TimeSpan.FromSeconds(5);
            IAActives = new List<string>();
            iaSignalees = "";
            cheminsEnAttente = new List<string>();
            arrivees = new List<string>();
            recherche = "";
            filtre = "tous";
            cheminPerso = new string[0];
            pCouleur = "#3E7BFA";
            pEtiquettes = new List<string>();
            filtreJournal = "tous"; rechercheJournal = ""; rechercheMdp = "";
            // Keys compare without regard to case, so strings that differ only in letter case
            // share one entry.
            dejaDemande = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            // Instance points at the most recently constructed window.
            Instance = this;
            BrancherDoubleAuth();
            AppliquerThemeChoisi();
            ChargerStyles();
            Title = "SELTARIX Sécurité";
            // Minimum sizes keep the 232-pixel navigation rail plus content usable when the window
            // is shrunk.
            Width = 1120; Height = 740; MinWidth = 860; MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = Police; FontSize = 14;
            UseLayoutRounding = true;
            // Display formatting is set on the window here; Construire sets it again on racine for
            // integrated mode, where the window is not the visual parent.
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            // Any failure while drawing or converting the icon is swallowed, and the window keeps
            // its default icon.
            try { Icon = ImageDe(Icones.Dessiner(64)); } catch { }
            AllowDrop = true;
            // Drop and drag-over handlers are attached to the window here, and again to racine in
            // integrated mode, where the content does not live inside this window.
            Drop += new DragEventHandler(SurDepot);
            PreviewDragOver += new DragEventHandler(SurSurvolDepot);
            PreviewDragEnter += new DragEventHandler(SurSurvolDepot);
            // Invoking an empty action at Background priority returns only after queued UI-thread
            // work of higher priority, such as input, layout and rendering, has run. Calling
            // Hello.Pompe therefore lets that pending work go through.
            Hello.Pompe = delegate
            {
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)delegate { });
            };
            // Le protège-clé doit attendre que la FENÊTRE existe réellement
            // (Loaded arrive trop tard et laisse de courtes apparitions visibles).
            SourceInitialized += delegate { ProtegerCapture(); };
            // Shortcuts are read in the preview phase, before a focused text box handles the key.
            PreviewKeyDown += new System.Windows.Input.KeyEventHandler(Raccourcis);
            CoffreFort.Change += delegate { };
            Construire();
            if (ModeCapture) return; // simple capture d'écran : pas de protection ni de minuteur
            // Everything from here on is skipped in capture mode, including the Closing handler
            // below, so such a window closes normally.
            DemarrerProtectionSaisie();
            // Restoring the saved placement and creating the notification-area icon happen only
            // for a standalone window, never in integrated mode.
            if (!Integre) RestaurerFenetre();
            // Tic runs every five seconds on the UI thread, because DispatcherTimer ticks on its
            // own dispatcher.
            minuteur.Tick += delegate { Tic(); };
            minuteur.Start();
            if (!Integre) CreerZoneNotification();
            // Each system-event handler calls Evenement through Dispatcher.Invoke, so it runs on
            // the UI thread whatever thread raised the event. Only three cases trigger it: suspend
            // passes "veille", session lock passes "session", and any session ending passes
            // "arret".
            Microsoft.Win32.SystemEvents.PowerModeChanged += delegate(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
            {
                if (e.Mode == Microsoft.Win32.PowerModes.Suspend) Dispatcher.Invoke((Action)delegate { Evenement("veille"); });
            };
            Microsoft.Win32.SystemEvents.SessionSwitch += delegate(object s, Microsoft.Win32.SessionSwitchEventArgs e)
            {
                if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock) Dispatcher.Invoke((Action)delegate { Evenement("session"); });
            };
            Microsoft.Win32.SystemEvents.SessionEnding += delegate(object s, Microsoft.Win32.SessionEndingEventArgs e)
            {
                Dispatcher.Invoke((Action)delegate { Evenement("arret"); });
            };
            // Closing is cancelled unless quitter is set. The placement is saved first. The window
            // then only hides if CoffreFort is connected and some element of CoffreFort.D.Elements
            // has Deverrouille set, or if a vault exists and Publics.SurveillerExplorateur is
            // true; otherwise Quitter runs.
            Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                if (quitter) return;
                MemoriserFenetre();
                e.Cancel = true;
                if ((CoffreFort.Connecte && System.Linq.Enumerable.Any(CoffreFort.D.Elements, x => x.Deverrouille)) ||
                    (CoffreFort.Existe && CoffreFort.Publics.SurveillerExplorateur))
                {
                    Hide();
                    // dejaPrevenu makes the balloon appear only on the first hide during this
                    // window's lifetime.
                    if (!dejaPrevenu)
                    {
                        dejaPrevenu = true;
                        Bulle(T("SELTARIX Coffre reste actif"), T("Il protège vos dossiers et demande le mot de passe quand on les ouvre. Double-cliquez sur l'icône près de l'horloge pour revenir."));
                    }
                }
                else Quitter();
            };
        }

        /// <summary>
        /// Short alias for Textes.T; every visible string in this file passes through it, with the
        /// French text as the key.
        /// </summary>
        public static string T(string s) { return Textes.T(s); }

        /// <summary>
        /// Protection defaults to on when there is no connection or CoffreFort.D is null, and
        /// follows Securite.ProtegerCapture only once both are present. In capture mode BouclierIA
        /// is never called.
        /// </summary>
        void ProtegerCapture()
        {
            bool p = !CoffreFort.Connecte || CoffreFort.D == null || CoffreFort.D.Securite.ProtegerCapture;
            if (!ModeCapture) BouclierIA.ProtegerFenetre(Poignee(), p);
        }

        // --- gabarit : fenêtre autonome, ou ressources fusionnées dans la page hôte (Integre)
        public void Construire()
        {
            // Rebuilds the whole root. racine holds coque and then voile, a collapsed grid of
            // translucent black; voile is added second so it draws on top. The screen comes from
            // CoffreFort: no vault leads to AfficherAssistant, a vault without a connection leads
            // to AfficherConnexion, and a connected vault gets the navigation shell. With Integre
            // set but PlacerRacine null, racine simply becomes the window content.
            Background = Fond;
            racine = new System.Windows.Controls.Grid { Background = Fond };
            coque = new System.Windows.Controls.Grid();
            racine.Children.Add(coque);
            voile = new System.Windows.Controls.Grid { Visibility = Visibility.Collapsed,
                Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)) };
            racine.Children.Add(voile);
            CouchesExperience();
            // Outside this window, racine would not receive the window's resources, drop and key
            // handlers, text formatting or inherited font, size and colour. Each of these is
            // therefore set on racine itself before the host receives it; the TextElement values
            // inherit down to every text inside.
            if (Integre && PlacerRacine != null)
            {
                racine.Resources = Resources;
                racine.AllowDrop = true;
                racine.Drop += new DragEventHandler(SurDepot);
                racine.PreviewDragOver += new DragEventHandler(SurSurvolDepot);
                racine.PreviewDragEnter += new DragEventHandler(SurSurvolDepot);
                racine.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(Raccourcis);
                System.Windows.Media.TextOptions.SetTextFormattingMode(racine, TextFormattingMode.Display);
                racine.SetValue(System.Windows.Documents.TextElement.FontFamilyProperty, Police);
                racine.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, 14.0);
                racine.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, Texte);
                PlacerRacine(racine);
            }
            else Content = racine;
            if (!CoffreFort.Existe) AfficherAssistant();
            else if (!CoffreFort.Connecte) AfficherConnexion();
            else ConstruireCoque();
        }

        // --- coque : en-tête + navigation + contenu ------------------
        void ConstruireCoque()
        {
            // Both layouts create navigation and zone before calling Aller, which fills them.
            // pageCourante carries over, so a rebuild reopens the page that was showing.
            // Integrated mode uses a strip above the content instead of a side rail, with the lock
            // button docked right and the navigation filling the rest.
            if (Integre)
            {
                // bandeau horizontal : navigation + verrouiller, sans colonne latérale
                coque.Children.Clear(); coque.ColumnDefinitions.Clear(); coque.RowDefinitions.Clear();
                coque.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                coque.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
                var bandeau = new System.Windows.Controls.DockPanel { Margin = new Thickness(30, 18, 30, 0) };
                // Ctrl+L in Raccourcis makes the same VerrouillerSession call as this button.
                var verrouiller = Bouton(T("Verrouiller la session"), "Secondaire", delegate { VerrouillerSession(T("manuel")); }, "\uE72E");
                verrouiller.ToolTip = "Ctrl+L";
                DockPanel.SetDock(verrouiller, Dock.Right);
                bandeau.Children.Add(verrouiller);
                navigation = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                bandeau.Children.Add(navigation);
                coque.Children.Add(bandeau);
                zone = new System.Windows.Controls.ContentControl();
                // Row 0 sizes to the strip's height and row 1, a star row, gives the page content
                // all remaining space.
                System.Windows.Controls.Grid.SetRow(zone, 1);
                coque.Children.Add(zone);
                Aller(pageCourante);
                return;
            }
            // Standalone layout: a 232-pixel rail in column 0 and the content zone in column 1. In
            // the rail's DockPanel the brand is docked top and the lock button bottom. navigation
            // is added last, so it fills the space between them.
            coque.Children.Clear(); coque.ColumnDefinitions.Clear();
            coque.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(232) });
            coque.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
            var rail = new Border { Background = Panneau, BorderBrush = Bord, BorderThickness = new Thickness(0, 0, 1, 0) };
            var pile = new System.Windows.Controls.DockPanel { Margin = new Thickness(14, 18, 14, 14) };

            // marque en tête du rail
            var marque = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 22) };
            // The same drawn icon as the window icon, here without a try/catch.
            marque.Children.Add(new Image { Source = ImageDe(Icones.Dessiner(64)), Width = 34, Height = 34 });
            var titre = new System.Windows.Controls.StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            titre.Children.Add(Txt("SELTARIX Sécurité", 17, System.Windows.FontWeights.Bold));
            titre.Children.Add(Txt(T("Dossiers protégés"), 12, System.Windows.FontWeights.Normal, Doux));
            marque.Children.Add(titre);
            DockPanel.SetDock(marque, Dock.Top);
            pile.Children.Add(marque);

            // pied du rail : verrouiller
            var bas = new System.Windows.Controls.StackPanel();
            var verrou = Bouton(T("Verrouiller la session"), "Secondaire", delegate { VerrouillerSession(T("manuel")); }, "\uE72E");
            verrou.ToolTip = "Ctrl+L";
            bas.Children.Add(verrou);
            DockPanel.SetDock(bas, Dock.Bottom);
            pile.Children.Add(bas);

            navigation = new System.Windows.Controls.StackPanel();
            pile.Children.Add(navigation);
            rail.Child = pile;
            coque.Children.Add(rail);

            zone = new System.Windows.Controls.ContentControl();
            System.Windows.Controls.Grid.SetColumn(zone, 1);
            coque.Children.Add(zone);
            Aller(pageCourante);
        }

        /// <summary>
        /// Records the page, rebuilds every navigation button from Pages, then builds the page
        /// content anew. The counter n matches the Ctrl+digit mapping in Raccourcis: the third
        /// entry, "journal", shows Ctrl+3. An id missing from the switch is still stored in
        /// pageCourante, marks no entry active and shows the dashboard.
        /// </summary>
        public void Aller(string page)
        {
            pageCourante = page;
            navigation.Children.Clear();
            int n = 1;
            foreach (string[] p in Pages)
            {
                // id is declared inside the loop, so each Click handler captures its own page id
                // rather than the last one.
                string id = p[0];
                bool actif = (id == page);
                var ligne = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                ligne.Children.Add(new TextBlock { Text = p[2], FontFamily = Glyphes, FontSize = 16,
                    Foreground = actif ? AccentTexte : Doux, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0) });
                // The active entry gets SemiBold weight and Texte colour, and its icon gets
                // AccentTexte; the others use Doux for both.
                ligne.Children.Add(Txt(T(p[1]), 14, actif ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, actif ? Texte : Doux));
                Button menu = new System.Windows.Controls.Button();
                menu.Content = ligne;
                // Fantome supplies padding and colours, but the Template set a few lines below
                // replaces its control template with the left-aligned one.
                menu.Style = (Style)Resources["Fantome"];
                menu.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                menu.Padding = new Thickness(12, 10, 12, 10);
                menu.Margin = new Thickness(0, 0, 0, 4);
                // The active entry keeps the Survol background permanently; the others only show
                // it on hover through the template trigger.
                menu.Background = actif ? Survol : System.Windows.Media.Brushes.Transparent;
                menu.ToolTip = "Ctrl+" + n;
                menu.Template = GabaritGauche();
                AutomationNom(menu, T(p[1]));
                menu.Click += new System.Windows.RoutedEventHandler(delegate { Aller(id); });
                navigation.Children.Add(menu);
                n++;
            }
            switch (page)
            {
                case "mdp": zone.Content = PageMotsDePasse(); break;
                case "perso": zone.Content = PagePersonnalisation(); break;
                case "journal": zone.Content = PageJournal(); break;
                case "parametres": zone.Content = PageParametres(); break;
                default: zone.Content = PageTableau(); break;
            }
        }

        /// <summary>
        /// Parsed from a string on every call, so the hover and focus colours come from the current
        /// theme. Unlike the Base template, content is left-aligned and the border stays
        /// transparent until the button has keyboard focus.
        /// </summary>
        ControlTemplate GabaritGauche()
        {
            string xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>\n"
                + "<Border x:Name='b' Background='{TemplateBinding Background}' CornerRadius='8' Padding='{TemplateBinding Padding}' BorderThickness='1' BorderBrush='Transparent'><ContentPresenter HorizontalAlignment='Left' VerticalAlignment='Center'/></Border>\n"
                + "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='" + Hex(Survol) + "'/></Trigger>\n"
                + "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='" + Hex(Accent) + "'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Shortcuts do nothing before connection, while occupe is set, or while the voile overlay
        /// is showing. F1 works only with no modifier held.
        /// </summary>
        void Raccourcis(object s, System.Windows.Input.KeyEventArgs e)
        {
            if (!CoffreFort.Connecte || occupe || voile.Visibility == Visibility.Visible) return;
            if (e.Key == System.Windows.Input.Key.F1 && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
            { AideRaccourcis(); e.Handled = true; return; }
            // Every other shortcut needs Control alone, so Ctrl+Shift+D is ignored. Digit keys are
            // consecutive in the Key enum: Ctrl+2 gives index Key.D2 − Key.D1 = 1, the "perso"
            // page. Digits past Pages.Length fall through to the later tests.
            if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Control) return;
            // Ctrl+D calls ChoisirEtProteger with true and Ctrl+O with false.
            if (e.Key == System.Windows.Input.Key.D) { ChoisirEtProteger(true); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.F)
            {
                // Switching to the dashboard first rebuilds its page. If champRecherche is still
                // null afterwards, only the page change happens.
                if (pageCourante != "tableau") Aller("tableau");
                if (champRecherche != null) { champRecherche.Focus(); champRecherche.SelectAll(); }
                e.Handled = true;
            }
            else if (e.Key >= System.Windows.Input.Key.D1 && e.Key < System.Windows.Input.Key.D1 + Pages.Length)
            { Aller(Pages[e.Key - System.Windows.Input.Key.D1][0]); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.L) { VerrouillerSession(T("manuel")); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.O) { ChoisirEtProteger(false); e.Handled = true; }
        }

        // --- mini-boîte à outils d'interface --------------------------
        public static TextBlock Txt(
            string t,
            double taille = 14,
            FontWeight? poids = null,
            Brush couleur = null)
        {
            // poids defaults to Normal and couleur to Texte, which is read at call time, so text
            // built after a theme change uses the new colour. The text always wraps.
            return new TextBlock
            {
                Text = t,
                FontSize = taille,

                // C# 7.3 compatible :
                // FontWeight n’est pas nullable directement.
                FontWeight = poids.HasValue ? poids.Value : FontWeights.Normal,

                Foreground = couleur ?? Texte,
                TextWrapping = TextWrapping.Wrap
            };
        }
        /// <summary>
        /// Builds an icon text in the Glyphes font, centred vertically; unlike Txt, the colour has
        /// no default.
        /// </summary>
        public static TextBlock Glyphe(string g, double taille, Brush couleur)
        { return new TextBlock { Text = g, FontFamily = Glyphes, FontSize = taille, Foreground = couleur, VerticalAlignment = VerticalAlignment.Center }; }
        /// <summary>
        /// With a glyph, the content becomes the icon followed by the text. The icon colour
        /// contrasts with the style: SurAccent on Primaire, Danger on Danger, Texte otherwise.
        /// "Secondaire" maps to the Base style; a name missing from Resources gives a null Style
        /// and the default WPF look. texte must not be null, because its Length is read.
        /// </summary>
        public Button Bouton(string texte, string style, System.Action action, string glyphe = null)
        {
            object contenu = texte;
            if (glyphe != null)
            {
                var pile = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var gl = Glyphe(glyphe, 14, style == "Primaire" ? SurAccent : (style == "Danger" ? Danger : Texte));
                // With empty text the icon stands alone, with no right margin.
                gl.Margin = new Thickness(0, 0, texte.Length > 0 ? 8 : 0, 0);
                pile.Children.Add(gl);
                if (texte.Length > 0) pile.Children.Add(new TextBlock { Text = texte, VerticalAlignment = VerticalAlignment.Center });
                contenu = pile;
            }
            // gris neutre au lieu du gabarit blanc par défaut WPF
            var b = new System.Windows.Controls.Button { Content = contenu, Style = (Style)Resources[style == "Secondaire" ? "Base" : style] };
            // Screen readers get the text, or the glyph string when the text is empty.
            AutomationNom(b, texte.Length > 0 ? texte : glyphe);
            if (action != null) b.Click += new System.Windows.RoutedEventHandler(delegate { action(); });
            return b;
        }

        /// <summary>
        /// A null name is stored as an empty string.
        /// </summary>
        private static void AutomationNom(System.Windows.UIElement e, string nom)
        {
            System.Windows.Automation.AutomationProperties.SetName(e, nom ?? "");
        }

        // --- crochets posés par l'hôte (antivirus) et par Programme ---
        public static bool Integre;
        /// <summary>
        /// Integre, ModeCapture and PlacerRacine are read in the constructor, so they take effect
        /// only if set before construction. HandleHote is read later, whenever Poignee runs.
        /// </summary>
        public static bool ModeCapture;
        public static Action<Grid> PlacerRacine;
        public static Func<IntPtr> HandleHote;
        public static Action AfficherHote;
        public static Func<bool> HoteVisible;
        public static Action<string, string> BulleHote;
        public static Fenetre Instance;

        /// <summary>
        /// Per-user Run key that DemarrageAuto reads and writes; ValeurRun names the entry inside
        /// it.
        /// </summary>
        const string CleRun = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string ValeurRun = "SELTARIX Coffre";
        /// <summary>
        /// Lancement du coffre à l'ouverture de session (valeur HKCU Run). Lire ne lève jamais ;
        /// écrire laisse les erreurs du registre à l'appelant.
        /// </summary>
        public static bool DemarrageAuto
        {
            // Returns true whenever the value exists, whatever command it holds.
            get
            {
                try
                {
                    using (var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CleRun))
                        return cle != null && cle.GetValue(ValeurRun) != null;
                }
                catch { return false; }
            }
            // CreateSubKey opens the key, or creates it if it is absent. Disabling passes false to
            // DeleteValue, so an absent value raises no error.
            set
            {
                using (var cle = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CleRun))
                {
                    // The executable path is quoted so a path containing spaces stays one
                    // argument, followed by the --arriere-plan switch.
                    if (value) cle.SetValue(ValeurRun, "\"" + Explorateur.Exe + "\" --arriere-plan");
                    else cle.DeleteValue(ValeurRun, false);
                }
            }
        }

        // --- thème : pinceaux figés, remplacés en bloc par AppliquerThemeChoisi ---
        public static SolidColorBrush Doux, Texte, Fond, Panneau, Carte, Bord, Survol, Accent, SurAccent, AccentTexte, Succes, Danger, Info, Blanc;
        /// <summary>
        /// The fourteen brushes above are static and frozen. Elements built earlier keep the old
        /// brush objects, so a theme change shows only in UI and styles rebuilt afterwards.
        /// </summary>
        public static bool Sombre = true;
        /// <summary>
        /// Each font family string lists a preferred family first and a fallback second.
        /// </summary>
        public static readonly FontFamily Police = new FontFamily("Segoe UI Variable Text, Segoe UI");
        public static readonly FontFamily Glyphes = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        // id, libellé (clé de Textes), glyphe ; l'ordre donne Ctrl+1…Ctrl+5.
        static readonly string[][] Pages =
        {
            new[] { "tableau", "Tableau de bord", "\uE80F" },
            new[] { "perso", "Personnalisation", "\uE790" },
            new[] { "journal", "Journal d'activité", "\uE81C" },
            new[] { "parametres", "Paramètres", "\uE713" },
            new[] { "mdp", "Mots de passe", "\uE8D7" }
        };

        /// <summary>
        /// A brush that is not a SolidColorBrush fails the cast. The output format is #AARRGGBB, as
        /// used in the XAML strings.
        /// </summary>
        public static string Hex(Brush b) { return ((SolidColorBrush)b).Color.ToString(); }

        /// <summary>Pinceau figé ; une couleur invalide lève (Pinceau s'en sert pour se replier sur Doux).</summary>
        public static Brush B(string hex)
        {
            // ColorConverter accepts any WPF colour string. Freezing makes the brush immutable and
            // usable from any thread.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>Thème « systeme » (réglage de Windows), « sombre » ou « clair ». Doit précéder ChargerStyles.</summary>
        void AppliquerThemeChoisi()
        {
            // "sombre" forces dark and "clair" forces light. Any other value, including null,
            // follows Windows: dark unless WindowsClair reports light apps. Example: "systeme"
            // with AppsUseLightTheme set to 1 gives Sombre false and the second palette.
            string choix = CoffreFort.Publics.Theme;
            Sombre = choix == "sombre" || (choix != "clair" && !WindowsClair());
            // Both palettes list colours in the order of the assignments below, Doux first and
            // Info thirteenth; Blanc is the same in both themes. Reordering one array without the
            // other swaps colour roles.
            string[] s = Sombre
                ? new[] { "#A3A8B8", "#EEF0F6", "#0C0D11", "#121318", "#191B22", "#252833", "#20232C", "#FF7A1A", "#0C0D11", "#F5A524", "#3DD68C", "#E64646", "#4C9AFF" }
                : new[] { "#4A5060", "#15171C", "#F3F4F7", "#FFFFFF", "#FFFFFF", "#E2E4EA", "#F0F1F5", "#E8650A", "#FFFFFF", "#B86E00", "#12A55B", "#D9363E", "#2F6FEB" };
            Doux = (SolidColorBrush)B(s[0]); Texte = (SolidColorBrush)B(s[1]); Fond = (SolidColorBrush)B(s[2]);
            Panneau = (SolidColorBrush)B(s[3]); Carte = (SolidColorBrush)B(s[4]); Bord = (SolidColorBrush)B(s[5]);
            Survol = (SolidColorBrush)B(s[6]); Accent = (SolidColorBrush)B(s[7]); SurAccent = (SolidColorBrush)B(s[8]);
            AccentTexte = (SolidColorBrush)B(s[9]); Succes = (SolidColorBrush)B(s[10]); Danger = (SolidColorBrush)B(s[11]);
            Info = (SolidColorBrush)B(s[12]); Blanc = (SolidColorBrush)B("#FFFFFF");
        }

        static bool WindowsClair()
        {
            try
            {
                // Reports light only when AppsUseLightTheme is a non-zero DWORD, which GetValue
                // returns as int. A missing key, missing value, other type or registry error all
                // report dark.
                using (var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
                {
                    object v = cle == null ? null : cle.GetValue("AppsUseLightTheme");
                    return v is int && (int)v != 0;
                }
            }
            catch { return false; }
        }

        // --- état de la fenêtre ---
        Grid racine, coque, voile;
        /// <summary>
        /// zone receives each page's content from Aller; navigation receives the rebuilt menu
        /// buttons.
        /// </summary>
        ContentControl zone;
        StackPanel navigation;
        /// <summary>
        /// occupe and a visible voile both block shortcuts; quitter lets Closing through;
        /// dejaPrevenu limits the hide balloon to once.
        /// </summary>
        bool occupe, quitter, dejaPrevenu;
        /// <summary>
        /// pageCourante survives shell rebuilds, so Aller can reopen the same page.
        /// </summary>
        string pageCourante = "tableau";
        string recherche = "";
        string filtre = "tous";
        string filtreJournal = "tous", rechercheJournal = "", rechercheMdp = "";
        List<string> cheminsEnAttente = new List<string>(), arrivees = new List<string>();
        System.Windows.Threading.DispatcherTimer regroupement;
        System.Windows.Threading.DispatcherTimer minuteur;
        int tics;
        List<string> IAActives = new List<string>();
        string iaSignalees = "";
        Dictionary<string, DateTime> dejaDemande;
        TextBox champRecherche;
        System.Windows.Forms.NotifyIcon zoneNotif;
        string[] cheminPerso = new string[0];
        string pCouleur = "#3E7BFA";
        string pIcone, pEmbleme;
        List<string> pEtiquettes = new List<string>();
        bool pSous;
    }

    /// <summary>Champ de mot de passe : masqué par défaut, bouton « œil » pour l'afficher,
    /// avertissement Verr. Maj. Le texte en clair n'existe que pendant l'affichage.</summary>
    public class ChampMdp : StackPanel
    {
        /// <summary>
        /// A PasswordBox and a TextBox share one grid cell, and the eye button sits over their
        /// right edge; the 44-pixel right padding keeps typed text clear of that 40-pixel button.
        /// Only one box is visible at a time, and only that box holds the text.
        /// </summary>
        readonly PasswordBox cache;
        readonly TextBox clair;
        readonly TextBlock majuscules;
        bool enClair, interne;
        /// <summary>À chaque frappe ; pas quand Texte est écrit par le code.</summary>
        public event Action Change;

        /// <summary>
        /// libelle becomes the automation name of both boxes. The eye button finds Fantome by
        /// resource reference, resolved from the nearest Resources up the tree, so it also works
        /// under racine in a host page.
        /// </summary>
        public ChampMdp(string libelle = null)
        {
            var g = new Grid();
            cache = new PasswordBox { Padding = new Thickness(10, 0, 44, 0) };
            clair = new TextBox { Padding = new Thickness(10, 0, 44, 0), Visibility = Visibility.Collapsed };
            System.Windows.Automation.AutomationProperties.SetName(cache, libelle ?? "");
            System.Windows.Automation.AutomationProperties.SetName(clair, libelle ?? "");
            var oeil = new Button { Content = Fenetre.Glyphe("\uE7B3", 15, Fenetre.Doux), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Height = 40, Width = 40, Padding = new Thickness(0), ToolTip = Fenetre.T("Afficher / masquer") };
            oeil.SetResourceReference(StyleProperty, "Fantome");
            System.Windows.Automation.AutomationProperties.SetName(oeil, Fenetre.T("Afficher le mot de passe"));
            // Toggling moves focus to whichever box becomes visible.
            oeil.Click += delegate { Afficher = !enClair; Focaliser(); };
            g.Children.Add(cache); g.Children.Add(clair); g.Children.Add(oeil);
            Children.Add(g);
            majuscules = Fenetre.Txt(Fenetre.T("Verr. Maj est activé"), 12, FontWeights.Normal, Fenetre.AccentTexte);
            majuscules.Margin = new Thickness(2, 4, 0, 0); majuscules.Visibility = Visibility.Collapsed;
            Children.Add(majuscules);
            // interne is true during writes made by code, so Change fires only for edits typed by
            // the user.
            cache.PasswordChanged += delegate { if (!interne && Change != null) Change(); };
            clair.TextChanged += delegate { if (!interne && Change != null) Change(); };
            // The Caps Lock warning is rechecked on every key press and release, and whenever
            // focus enters or leaves the field.
            System.Windows.Input.KeyEventHandler maj = delegate { Majuscules(); };
            PreviewKeyDown += maj; PreviewKeyUp += maj;
            IsKeyboardFocusWithinChanged += delegate { Majuscules(); };
        }

        /// <summary>
        /// The warning shows only while focus is inside the field and Caps Lock is toggled on.
        /// </summary>
        void Majuscules()
        {
            majuscules.Visibility = IsKeyboardFocusWithin && System.Windows.Input.Keyboard.IsKeyToggled(System.Windows.Input.Key.CapsLock)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads and writes whichever box is visible. Null is written as an empty string, and
        /// writes never raise Change.
        /// </summary>
        public string Texte
        {
            get { return enClair ? clair.Text : cache.Password; }
            set
            {
                interne = true;
                if (enClair) clair.Text = value ?? ""; else cache.Password = value ?? "";
                interne = false;
            }
        }

        /// <summary>true : texte en clair ; false : masqué (la copie en clair est effacée).</summary>
        public bool Afficher
        {
            // Moves the text into the other box and clears the one it came from, so the plain copy
            // in the TextBox exists only while shown. Example: with "abc" masked, setting true
            // puts "abc" in clair, clears cache and raises no Change. Setting true a second time
            // returns at once.
            set
            {
                if (value == enClair) return;
                string t = Texte;
                interne = true;
                if (value) { clair.Text = t; cache.Clear(); }
                else { cache.Password = t; clair.Clear(); }
                interne = false;
                enClair = value;
                clair.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                cache.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Clears both boxes without raising Change; enClair is left as it is.
        /// </summary>
        public void Vider() { interne = true; cache.Clear(); clair.Clear(); interne = false; }

        /// <summary>Écrit le texte comme une frappe : Change part (saisie protégée).</summary>
        public void Remplir(string valeur) { Texte = valeur; if (Change != null) Change(); }

        /// <summary>
        /// In the TextBox the caret moves to the end of the existing text. The PasswordBox is only
        /// focused.
        /// </summary>
        public void Focaliser() { if (enClair) { clair.Focus(); clair.CaretIndex = clair.Text.Length; } else cache.Focus(); }
    }

    /// <summary>Jauge de force (ForceMdp) : barre de 5 segments, libellé et premier problème.</summary>
    public class Jauge : StackPanel
    {
        /// <summary>
        /// Eval always reflects the last text given to Maj, starting from the evaluation of an
        /// empty string.
        /// </summary>
        public ForceMdp.Evaluation Eval = ForceMdp.Evaluer("");
        /// <summary>
        /// Five equal columns, each holding a thin rounded bar.
        /// </summary>
        readonly Border[] segments = new Border[5];
        readonly TextBlock texte;

        public Jauge()
        {
            Margin = new Thickness(0, 8, 0, 0);
            var barre = new Grid();
            for (int i = 0; i < segments.Length; i++)
            {
                barre.ColumnDefinitions.Add(new ColumnDefinition());
                // Every segment except the first gets a 4-pixel left gap, so the gaps fall only
                // between segments.
                segments[i] = new Border { Height = 5, CornerRadius = new CornerRadius(2.5), Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0) };
                Grid.SetColumn(segments[i], i); barre.Children.Add(segments[i]);
            }
            Children.Add(barre);
            texte = Fenetre.Txt("", 12.5, FontWeights.Normal, Fenetre.Doux);
            texte.Margin = new Thickness(0, 6, 0, 0);
            Children.Add(texte);
            // Sets the empty state at construction: all segments in Bord and the hint text in
            // Doux.
            Maj("");
        }

        /// <summary>
        /// A null text counts as empty. The colour follows the score: 1 or less gives Danger, 2
        /// gives AccentTexte, anything higher gives Succes. Segment i lights when the text is
        /// non-empty and i ≤ Score, so a score of 2 lights indices 0, 1 and 2 and leaves 3 and 4 in
        /// Bord.
        /// </summary>
        public void Maj(string m)
        {
            m = m ?? "";
            Eval = ForceMdp.Evaluer(m);
            Brush couleur = Eval.Score <= 1 ? Fenetre.Danger : Eval.Score == 2 ? Fenetre.AccentTexte : Fenetre.Succes;
            for (int i = 0; i < segments.Length; i++) segments[i].Background = m.Length > 0 && i <= Eval.Score ? couleur : Fenetre.Bord;
            if (m.Length == 0) { texte.Text = Fenetre.T("8 caractères minimum. Évitez mots, prénoms, dates et suites : une IA les devine en premier."); texte.Foreground = Fenetre.Doux; return; }
            // Non-empty text shows the label and, if there are any problems, only the first one
            // listed.
            texte.Text = Eval.Libelle + (Eval.Problemes.Count > 0 ? " — " + Eval.Problemes[0] : "");
            texte.Foreground = couleur;
        }
    }
}
