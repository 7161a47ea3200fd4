/*
 * Builds the main window of a security application and the shared pieces its pages are made from:
 * theme colours, XAML styles, small factories for text, cards, buttons, toggles and icons, modal
 * dialogs, a password gate and the stealth mode. Theme fills the couleurs map and the static
 * brushes. ChargerStyles then writes those colours into StylesXaml and merges the result into the
 * window resources. The factories read both the brushes and the keyed styles "Btn" and "Inter", so
 * Theme and ChargerStyles must run before any element is built. In stealth mode, CarteFurtif saves
 * the choice in Reglages and calls AppliquerFurtif, which hooks the window procedure and registers
 * a global hotkey; RaccourciRecu catches that hotkey and calls Afficher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace FenleRo
{
    /// <summary>Application principale : interface + logique.</summary>
    public partial class Fenetre : Window
    {
        /// <summary>
        /// Stroke-only path data drawn on a 24 × 24 grid, which Icone scales to the size it is
        /// asked for; the pages table below takes its navigation icons from these constants.
        /// </summary>
        internal const string IcBouclier = "M12,2.5 L19.5,5.5 V11 C19.5,16 16.2,20 12,21.5 C7.8,20 4.5,16 4.5,11 V5.5 Z";
        internal const string IcVerif = "M8.5,12 L11,14.5 L15.5,9.5";
        internal const string IcLoupe = "M4,10.5 A6.5,6.5 0 1 1 17,10.5 A6.5,6.5 0 1 1 4,10.5 Z M15.3,15.3 L20.5,20.5";
        internal const string IcCadenas = "M6,11 H18 V20.5 H6 Z M8.5,11 V8 A3.5,3.5 0 0 1 15.5,8 V11";
        internal const string IcIA = "M12,3 L13.8,10.2 L21,12 L13.8,13.8 L12,21 L10.2,13.8 L3,12 L10.2,10.2 Z";
        internal const string IcBoite = "M3.5,7.5 L12,3.5 L20.5,7.5 V16.5 L12,20.5 L3.5,16.5 Z M3.5,7.5 L12,11.5 L20.5,7.5 M12,11.5 V20.5";
        internal const string IcJournal = "M5,5.5 H19 M5,10 H19 M5,14.5 H15 M5,19 H11";
        internal const string IcReglages = "M4,6 H20 M4,12 H20 M4,18 H20 M9,4 V8 M15,10 V14 M7,16 V20";
        internal const string IcAlerte = "M12,3.5 L21,19.5 H3 Z M12,9.5 V13.5 M12,16.5 V16.8";
        private const string CleRun = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        internal const string IcOeil = "M2.5,12 C5,7 8.5,5 12,5 C15.5,5 19,7 21.5,12 C19,17 15.5,19 12,19 C8.5,19 5,17 2.5,12 Z M9,12 A3,3 0 1 0 15,12 A3,3 0 1 0 9,12 Z";
        internal const string IcFaille = "M12,3 L21.5,19.5 H2.5 Z M12,9.5 V14 M12,16.6 V16.8";
        internal const string IcMur = "M3,5.5 H21 V18.5 H3 Z M3,9.8 H21 M3,14.2 H21 M9,5.5 V9.8 M15,5.5 V9.8 M6,9.8 V14.2 M12,9.8 V14.2 M18,9.8 V14.2 M9,14.2 V18.5 M15,14.2 V18.5";
        internal const string NomProduit = "SELTARIX Sécurité";

        /// <summary>
        /// End of the grace period that Autoriser grants after a correct password; its default of
        /// DateTime.MinValue means the first protected action always prompts.
        /// </summary>
        private DateTime autoriseJusqua;
        private readonly List<Window> notifications = new List<Window>();
        private int alertesRegroupees;
        private DateTime debutRafale;
        /// <summary>
        /// Tray icon; AppliquerFurtif hides it while stealth mode is on and checks it for null
        /// first.
        /// </summary>
        private System.Windows.Forms.NotifyIcon zoneNotif;
        private bool quitterDemande;
        private string sensibleEnAttente;
        private List<string> typesSensibles;
        private DateTime sensibleDepuis;
        private IntPtr fenetreSource;
        private Grid racine;
        private StackPanel navigation;
        private ScrollViewer zone;
        private TextBlock titrePage;
        private TextBlock sousTitrePage;
        private Border etatNav;
        /// <summary>
        /// Id of the page now shown, taken from the pages table; CarteFurtif passes it to Aller to
        /// rebuild the same page after a setting changes.
        /// </summary>
        private string pageCourante = "accueil";
        private Action actualiser;
        private SessionAnalyse session;
        // Un tic par seconde : la progression des analyses, et SurveillerConnexions agit tous les 60 tics.
        private readonly System.Windows.Threading.DispatcherTimer minuteur = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly bool enArrierePlan;
        private bool dejaPrevenu;
        internal static bool ModeCapture;
        // Table de navigation {id, libellé, icône}, dans l'ordre des raccourcis Ctrl+1..9.
        private readonly string[][] pages =
        {
            new[] { "accueil", "Tableau de bord", IcBouclier },
            new[] { "coffre", "Coffre-fort", IcCadenas },
            new[] { "analyses", "Analyses", IcLoupe },
            new[] { "protection", "Protection", IcVerif },
            new[] { "ia", "Contrôle de l'IA", IcIA },
            new[] { "confidentialite", "Confidentialité", IcOeil },
            new[] { "failles", "Failles et réseau", IcFaille },
            new[] { "parefeu", "Pare-feu", IcMur },
            new[] { "quarantaine", "Quarantaine", IcBoite },
            new[] { "journal", "Journal", IcJournal },
            new[] { "reglages", "Réglages", IcReglages }
        };
        private string filtreJournal = "tout";
        private List<Collecteur> resultatCollecte;
        private DateTime dateCollecte;
        /// <summary>
        /// Marked volatile because it is read and written from more than one thread, for example
        /// from callbacks of the thread-pool timer minuteurCollecte; each read then sees the latest
        /// write.
        /// </summary>
        private volatile bool collecteEnCours;
        private double progresCollecte;
        private string etapeCollecte;
        private readonly HashSet<string> dejaSignales = new HashSet<string>();
        private System.Threading.Timer minuteurCollecte;
        private List<LogicielObsolete> resLogiciels;
        private string errLogiciels;
        private bool chercheLogiciels;
        private Vulnerabilites.EtatWindows resWindows;
        private bool chercheWindows;
        private List<PointReseau> resReseau;
        private bool chercheReseau;
        private List<ProgrammeReseau> resParefeu;
        private bool chercheParefeu;
        private int ticsConnexions;
        private Grid hoteCoffre;
        private UIElement enteteAntivirus;
        private UIElement zoneAntivirus;
        private DorteTro.Fenetre coffre;

        // ================================================================
        //  RACCOURCI GLOBAL ET MODE FURTIF
        // ================================================================
        private const int IdRaccourci = 0x5644;
        /// <summary>
        /// Win32 modifier flags for Alt, Ctrl and Shift, combined with a bitwise OR when the hotkey
        /// is registered.
        /// </summary>
        private const uint ModAlt = 0x0001, ModCtrl = 0x0002, ModMaj = 0x0004;
        /// <summary>
        /// Win32 no-repeat flag: holding the combination down produces one hotkey message, not a
        /// stream of them.
        /// </summary>
        private const uint ModSansRepetition = 0x4000;
        /// <summary>
        /// RegisterHotKey returns false when the combination cannot be registered, for example when
        /// another program already holds it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mod, uint vk);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        /// <summary>
        /// Window handle used for the hotkey; it stays zero until the first AppliquerFurtif, and
        /// its being non-zero also records that the message hook is already attached.
        /// </summary>
        private IntPtr hwndFurtif;
        /// <summary>
        /// True while a hotkey is registered, so the old one can be released before a new letter is
        /// bound.
        /// </summary>
        private bool raccourciActif;

        /// <summary>En mode furtif, l'application n'a plus d'icône dans la zone de notification.</summary>
        private void AppliquerFurtif()
        {
            // AppliquerFurtif reads the saved settings rather than taking arguments, so callers
            // must store the new values in Reglages.Actuel before calling it.
            Reglages r = Reglages.Actuel;
            if (zoneNotif != null) zoneNotif.Visible = !r.ModeFurtif;
            // The handle is created and the hook added only on the first call; later calls only
            // re-register the hotkey, so RaccourciRecu is never attached twice.
            if (hwndFurtif == IntPtr.Zero)
            {
                // EnsureHandle creates the Win32 window even if it has never been shown, which
                // matters when the application starts in the tray; RegisterHotKey needs that
                // handle.
                hwndFurtif = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
                System.Windows.Interop.HwndSource src = System.Windows.Interop.HwndSource.FromHwnd(hwndFurtif);
                if (src != null) src.AddHook(RaccourciRecu);
            }
            // The previous registration is released first, so a change of letter, or turning
            // stealth off, leaves no old combination active.
            if (raccourciActif) { UnregisterHotKey(hwndFurtif, IdRaccourci); raccourciActif = false; }
            if (r.ModeFurtif)
            {
                // A stored letter that fails LettreValide falls back to V. The character is passed
                // as the virtual-key code, which works because the Win32 key codes for A–Z and 0–9
                // equal their uppercase ASCII codes.
                string lettre = LettreValide(r.LettreFurtif) ? r.LettreFurtif : "V";
                raccourciActif = RegisterHotKey(hwndFurtif, IdRaccourci, ModCtrl | ModAlt | ModMaj | ModSansRepetition,
                    lettre[0]);
                // A failed registration is written to the journal here; callers read
                // raccourciActif afterwards to decide whether to warn the user in a dialog.
                if (!raccourciActif)
                    Journal.Ajouter("info", "moyenne", T("Raccourci du mode furtif indisponible"),
                        TexteRaccourci(lettre), null, T("Un autre programme l'utilise déjà : choisissez une autre lettre."));
            }
        }

        /// <summary>
        /// Readable form of the combination, e.g. "Ctrl + Alt + Maj + V" in French and "Ctrl + Alt
        /// + Shift + V" in English.
        /// </summary>
        internal static string TexteRaccourci(string lettre)
        {
            return "Ctrl + Alt + " + (Textes.Anglais ? "Shift" : "Maj") + " + " + lettre;
        }
        /// <summary>
        /// Accepts exactly one character, A–Z or 0–9. So null, "", "VV" and lowercase "v" are all
        /// rejected; the letter box forces upper case so that typed letters pass.
        /// </summary>
        internal static bool LettreValide(string l)
        {
            return l != null && l.Length == 1
                && ((l[0] >= 'A' && l[0] <= 'Z') || (l[0] >= '0' && l[0] <= '9'));
        }

        /// <summary>
        /// Window-procedure hook: 0x0312 is the Win32 WM_HOTKEY message, and wParam carries the id
        /// given at registration. Setting traite stops WPF from handling the message further; every
        /// other message passes through untouched.
        /// </summary>
        private IntPtr RaccourciRecu(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool traite)
        {
            if (msg == 0x0312 && wParam.ToInt32() == IdRaccourci)
            {
                traite = true;
                Afficher();
            }
            return IntPtr.Zero;
        }

        // ================================================================
        //  FENÊTRE
        // ================================================================
        /// <summary>Masque ou restaure le programme dans « Applications installées » et le menu Démarrer,
        /// en élevant privilèges : HKLM, vue 64 bits du Registre. Le programme reste visible dans le Gestionnaire des tâches.</summary>
        private static int MasquerDesProgrammes(bool masquer)
        {
            List<OperationAdmin> ops = new List<OperationAdmin>();
            if (masquer)
                ops.Add(new OperationAdmin { Action = "reg-dword", Ruche = "LocalMachine", Vue = "Registry64",
                    Cle = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SELTARIX Securite", Nom = "SystemComponent", Valeur = "1" });
            else
                ops.Add(new OperationAdmin { Action = "reg-supprimer", Ruche = "LocalMachine", Vue = "Registry64",
                    Cle = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SELTARIX Securite", Nom = "SystemComponent" });
            // The shortcut operation runs in the same batch as the registry change, in either
            // direction.
            ops.Add(new OperationAdmin { Action = "raccourcis", Valeur = masquer ? "masquer" : "afficher" });
            return Admin.ExecuterLot(ops);
        }

        /// <summary>Carte de configuration du mode furtif (page Réglages uniquement).</summary>
        private UIElement CarteFurtif()
        {
            // r is captured by every handler below, so each one saves straight into the current
            // settings object.
            Reglages r = Reglages.Actuel;
            StackPanel p = new StackPanel();
            p.Children.Add(Titre(T("Mode furtif"), 15));

            // Shows the letter in use. MaxLength 1 and upper-casing keep typed input within what
            // LettreValide accepts.
            TextBox lettre = new TextBox
            {
                Text = LettreValide(r.LettreFurtif) ? r.LettreFurtif : "V", MaxLength = 1, Width = 38,
                CharacterCasing = CharacterCasing.Upper, Background = Saisie, Foreground = Texte,
                BorderBrush = Bord, CaretBrush = Texte, HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(4, 3, 4, 3), FontWeight = FontWeights.SemiBold
            };
            AutomationProperties.SetName(lettre, T("Lettre du raccourci"));
            // Letter to use, in order of priority: the typed letter if valid, else the saved one
            // if valid, else V.
            Func<string> actuel = () => LettreValide(lettre.Text) ? lettre.Text : (LettreValide(r.LettreFurtif) ? r.LettreFurtif : "V");
            TextBlock exp = Txt("", 12.5, Doux, false);
            exp.TextWrapping = TextWrapping.Wrap;
            exp.Margin = new Thickness(0, 6, 0, 8);
            // Refreshes the explanatory text with the current combination; it runs once here and
            // again after each valid letter.
            Action maj = delegate
            {
                exp.Text = T("Raccourci pour rouvrir l'application : ") + TexteRaccourci(actuel())
                    + ". " + T("Retenez-le : en mode furtif, c'est le moyen de revenir ici.");
            };
            maj();

            // When the toggle is turned on, a confirmation shows the combination. Any answer other
            // than index 0 (Annuler, or -1 when the dialog is closed) returns early, and
            // rebuilding the page puts the toggle back to off, because r.ModeFurtif was never
            // changed.
            p.Children.Add(Interrupteur(T("Activer le mode furtif"),
                T("Plus d'icône près de l'horloge. La protection continue en arrière-plan et les alertes importantes s'affichent toujours."),
                r.ModeFurtif, delegate(bool v)
                {
                    if (v)
                    {
                        if (Message(T("Mode furtif"), T("Retenez ce raccourci : ") + TexteRaccourci(actuel())
                            + "\n\n" + T("Pour revenir ici, il suffit de l'appuyer n'importe où dans Windows."),
                            new string[] { T("Activer"), T("Annuler") }) != 0)
                        { Aller(pageCourante); return; }
                    }
                    // The mode and the letter are saved before AppliquerFurtif runs, because that
                    // method reads them back from Reglages.Actuel.
                    r.ModeFurtif = v;
                    r.LettreFurtif = actuel();
                    r.Enregistrer();
                    AppliquerFurtif();
                    // If registration failed, the user is told to pick another letter; the saved
                    // stealth setting itself is not rolled back here.
                    if (v && !raccourciActif)
                        Message(T("Mode furtif"), T("Ce raccourci est déjà utilisé par un autre programme. Choisissez une autre lettre."), new string[0]);
                    Aller(pageCourante);
                }, true));
            StackPanel ligneLettre = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            ligneLettre.Children.Add(Txt(T("Lettre du raccourci") + "  Ctrl + Alt + "
                + (Textes.Anglais ? "Shift" : "Maj") + " + ", 13, Texte));
            ligneLettre.Children.Add(lettre);
            // Empty or invalid text, as when the letter is erased before a new one is typed, is
            // ignored. Each valid letter is saved at once, and the hotkey is re-registered only
            // while stealth mode is on.
            lettre.TextChanged += delegate
            {
                if (!LettreValide(lettre.Text)) return;
                maj();
                r.LettreFurtif = actuel();
                r.Enregistrer();
                if (r.ModeFurtif)
                {
                    AppliquerFurtif();
                    if (!raccourciActif)
                        Message(T("Mode furtif"), T("Ce raccourci est déjà utilisé par un autre programme. Choisissez une autre lettre."), new string[0]);
                }
            };
            p.Children.Add(ligneLettre);
            p.Children.Add(exp);

            WrapPanel actions = new WrapPanel();
            // Only a return code of 0 counts as success. Setting FurtifProgrammes then makes the
            // rebuilt page offer the Réafficher button.
            actions.Children.Add(Bouton(T("Masquer de la liste des programmes et du menu Démarrer"), delegate
            {
                int code = MasquerDesProgrammes(true);
                if (code == 0)
                {
                    r.FurtifProgrammes = true;
                    r.Enregistrer();
                    Message(T("Mode furtif"), T("SELTARIX Antivirus n'apparaît plus dans « Applications installées » ni dans le menu Démarrer."), new string[0]);
                    Aller(pageCourante);
                }
                else Message(T("Mode furtif"), T("Opération annulée ou refusée par Windows."), new string[0]);
            }, "fantome"));
            // The restore button appears only after a successful hide. If restoring fails, the
            // flag stays set and no message is shown.
            if (r.FurtifProgrammes)
                actions.Children.Add(Bouton(T("Réafficher"), delegate
                {
                    if (MasquerDesProgrammes(false) == 0)
                    {
                        r.FurtifProgrammes = false; r.Enregistrer(); Aller(pageCourante);
                    }
                }, "fantome"));
            p.Children.Add(actions);
            TextBlock limite = Txt(T("Le programme reste visible dans le Gestionnaire des tâches : le cacher demanderait des techniques de logiciel malveillant, que SELTARIX Antivirus n'utilise pas."),
                12, Discret, false);
            limite.TextWrapping = TextWrapping.Wrap;
            limite.Margin = new Thickness(0, 8, 0, 0);
            p.Children.Add(limite);
            return Carte(p);
        }

        // ================================================================
        //  COULEURS DES THÈMES (Sombre / Clair)
        // ================================================================
        private static Brush B(string hex)
        {
            SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        // Couleurs exposées (Brush) : utilisées par les fenêtres du coffre-fort.
        internal static Brush Fond, Panneau, CarteB, Survol, Actif, Saisie, Bord, BordFort, Texte, Doux, Discret;
        internal static Brush Accent, SurAccent, Vert, Orange, Rouge, VertDoux, OrangeDoux, RougeDoux, AccentDoux;

        /// <summary>Applique un thème et régénère toutes les couleurs et tous les styles.</summary>
        internal static void Theme(bool sombre)
        {
            // The two arrays hold the colours of the dark and the light theme, each with 20
            // entries in the same order as cles.
            string[] s = sombre
                ? new string[] {
                    "#0C0D11", "#121318", "#191B22", "#20232C", "#282C37", "#0E0F14", "#252833", "#353A48",
                    "#EEF0F6", "#A3A8B8", "#6E7486", "#FF7A1A", "#0C0D11", "#2BD47D", "#FFB020", "#FF5A5F", "#1A2E25", "#33291A", "#351C1F", "#33231A"
                }
                : new string[] {
                    "#F3F4F7", "#FFFFFF", "#FFFFFF", "#F0F1F5", "#E6E8EE", "#F7F8FA", "#E2E4EA", "#CDD1DA",
                    "#15171C", "#4A5060", "#7A8090", "#E8650A", "#FFFFFF", "#12A55B", "#C27A00", "#D9363E", "#E3F5EA", "#FBF0DC", "#FBE4E5", "#FDEBDD"
                };
            // Placeholder names written in braces inside StylesXaml. Index i ties cles[i], s[i]
            // and the brush set below, e.g. index 11 is ACC and becomes Accent, so the three lists
            // must keep one order.
            string[] cles = new string[] {
                "FOND", "PAN", "CARTE", "SURV", "ACT", "SAIS", "BORD", "BORDF", "TXT", "DOUX",
                "DISC", "ACC", "SURACC", "VERT", "ORANGE", "ROUGE", "VERTD", "ORANGED", "ROUGED", "ACCD"
            };
            // Overwrites each key, so calling Theme again with the other theme replaces the map's
            // colour values rather than adding new entries.
            for (int i = 0; i < cles.Length; i++) couleurs[cles[i]] = s[i];

            // Couleurs exposées en Brush, pour les fenêtres du coffre-fort : elles doivent
            // suivre le même thème que l'application, et non rester figées en mode sombre.
            Fond = B(s[0]);       Panneau = B(s[1]);     CarteB = B(s[2]);   Survol = B(s[3]);
            Actif = B(s[4]);      Saisie = B(s[5]);      Bord = B(s[6]);     BordFort = B(s[7]);
            Texte = B(s[8]);      Doux = B(s[9]);        Discret = B(s[10]);
            Accent = B(s[11]);    SurAccent = B(s[12]);  Vert = B(s[13]);    Orange = B(s[14]);
            Rouge = B(s[15]);     VertDoux = B(s[16]);   OrangeDoux = B(s[17]);
            RougeDoux = B(s[18]); AccentDoux = B(s[19]);
        }

        /// <summary>
        /// Style template with {KEY} placeholders. It only parses after ChargerStyles replaces
        /// them, because XAML would otherwise read each {KEY} as a markup extension. The keyed
        /// styles Btn, Nav and Inter are fetched by name; the styles without a key apply to every
        /// ScrollBar, TextBox, PasswordBox, ProgressBar and ToolTip in the window.
        /// </summary>
        private const string StylesXaml = "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\n"
            + "<Style TargetType='ScrollBar'>\n"
            + " <Setter Property='Width' Value='8'/><Setter Property='MinWidth' Value='8'/><Setter Property='Background' Value='Transparent'/>\n"
            + " <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>\n"
            + "  <Grid Background='Transparent'><Track x:Name='PART_Track' IsDirectionReversed='True'>\n"
            + "   <Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand' Opacity='0'/></Track.DecreaseRepeatButton>\n"
            + "   <Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand' Opacity='0'/></Track.IncreaseRepeatButton>\n"
            + "   <Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'><Border CornerRadius='4' Background='{BORDF}' Margin='1,0'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>\n"
            + "  </Track></Grid></ControlTemplate></Setter.Value></Setter>\n"
            + "</Style>\n"
            + "<Style x:Key='Btn' TargetType='Button'>\n"
            + " <Setter Property='FocusVisualStyle' Value='{x:Null}'/><Setter Property='HorizontalContentAlignment' Value='Center'/>\n"
            + " <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>\n"
            + "  <Border x:Name='b' CornerRadius='8' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' Padding='{TemplateBinding Padding}'>\n"
            + "   <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border>\n"
            + "  <ControlTemplate.Triggers>\n"
            + "   <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.86'/></Trigger>\n"
            + "   <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='Opacity' Value='0.7'/></Trigger>\n"
            + "   <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.4'/></Trigger>\n"
            + "   <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='{ACC}'/></Trigger>\n"
            + "  </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n"
            + "</Style>\n"
            + "<Style x:Key='Nav' TargetType='Button'>\n"
            + " <Setter Property='FocusVisualStyle' Value='{x:Null}'/>\n"
            + " <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>\n"
            + "  <Border x:Name='b' CornerRadius='9' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}' BorderThickness='1' BorderBrush='Transparent'>\n"
            + "   <ContentPresenter HorizontalAlignment='Left' VerticalAlignment='Center'/></Border>\n"
            + "  <ControlTemplate.Triggers>\n"
            + "   <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='{SURV}'/></Trigger>\n"
            + "   <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='{ACC}'/></Trigger>\n"
            + "  </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n"
            + "</Style>\n"
            + "<Style x:Key='Inter' TargetType='CheckBox'>\n"
            + " <Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>\n"
            + " <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>\n"
            + "  <Border x:Name='piste' Width='40' Height='22' CornerRadius='11' Background='{ACT}' BorderBrush='{BORDF}' BorderThickness='1'>\n"
            + "   <Ellipse x:Name='rond' Width='16' Height='16' Fill='{DOUX}' HorizontalAlignment='Left' Margin='2,0,0,0'/></Border>\n"
            + "  <ControlTemplate.Triggers>\n"
            + "   <Trigger Property='IsChecked' Value='True'><Setter TargetName='piste' Property='Background' Value='{ACC}'/><Setter TargetName='piste' Property='BorderBrush' Value='{ACC}'/><Setter TargetName='rond' Property='Fill' Value='{SURACC}'/><Setter TargetName='rond' Property='HorizontalAlignment' Value='Right'/><Setter TargetName='rond' Property='Margin' Value='0,0,2,0'/></Trigger>\n"
            + "   <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='piste' Property='BorderBrush' Value='{ACC}'/></Trigger>\n"
            + "   <Trigger Property='IsEnabled' Value='False'><Setter TargetName='piste' Property='Opacity' Value='0.4'/></Trigger>\n"
            + "  </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n"
            + "</Style>\n"
            + "<Style TargetType='TextBox'>\n"
            + " <Setter Property='Background' Value='{SAIS}'/><Setter Property='Foreground' Value='{TXT}'/><Setter Property='CaretBrush' Value='{TXT}'/><Setter Property='BorderBrush' Value='{BORDF}'/><Setter Property='Padding' Value='8,6'/><Setter Property='SelectionBrush' Value='{ACC}'/>\n"
            + " <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='TextBox'>\n"
            + "  <Border x:Name='b' CornerRadius='7' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1'><ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}'/></Border>\n"
            + "  <ControlTemplate.Triggers><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='{ACC}'/></Trigger></ControlTemplate.Triggers>\n"
            + " </ControlTemplate></Setter.Value></Setter>\n"
            + "</Style>\n"
            + "<Style TargetType='PasswordBox'>\n"
            + " <Setter Property='Background' Value='{SAIS}'/><Setter Property='Foreground' Value='{TXT}'/><Setter Property='CaretBrush' Value='{TXT}'/><Setter Property='BorderBrush' Value='{BORDF}'/><Setter Property='Padding' Value='8,6'/>\n"
            + " <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='PasswordBox'>\n"
            + "  <Border x:Name='b' CornerRadius='7' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1'><ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}'/></Border>\n"
            + "  <ControlTemplate.Triggers><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='{ACC}'/></Trigger></ControlTemplate.Triggers>\n"
            + " </ControlTemplate></Setter.Value></Setter>\n"
            + "</Style>\n"
            + "<Style TargetType='ProgressBar'>\n"
            + " <Setter Property='Height' Value='6'/>\n"
            + " <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ProgressBar'>\n"
            + "  <Grid><Border CornerRadius='3' Background='{ACT}'/><Border x:Name='PART_Track'/><Border x:Name='PART_Indicator' CornerRadius='3' Background='{ACC}' HorizontalAlignment='Left'/></Grid>\n"
            + " </ControlTemplate></Setter.Value></Setter>\n"
            + "</Style>\n"
            + "<Style TargetType='ToolTip'><Setter Property='Background' Value='{CARTE}'/><Setter Property='Foreground' Value='{TXT}'/><Setter Property='BorderBrush' Value='{BORDF}'/><Setter Property='Padding' Value='8,5'/></Style>\n"
            + "</ResourceDictionary>";

        /// <summary>
        /// Replaces each placeholder with its colour, then swaps the merged dictionary. Clear comes
        /// first so a theme change replaces the styles instead of stacking them. Elements built
        /// earlier keep the Style objects and brushes they were given, so only elements created
        /// afterwards take the new theme.
        /// </summary>
        private void ChargerStyles()
        {
            string x = StylesXaml;
            foreach (KeyValuePair<string, string> c in couleurs) x = x.Replace("{" + c.Key + "}", c.Value);
            Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(x));
        }

        // ================================================================
        //  FABRIQUES DE COMPOSANTS (style carte arrondie)
        // ================================================================
        internal static TextBlock Txt(string t, double taille, Brush c, bool gras = false)
        {
            // Null text becomes an empty string. Text wraps by default, and gras switches the
            // weight to SemiBold.
            TextBlock x = new TextBlock { Text = t ?? "", FontSize = taille, Foreground = c, TextWrapping = TextWrapping.Wrap, FontFamily = Police };
            if (gras) x.FontWeight = FontWeights.SemiBold;
            return x;
        }
        internal static TextBlock Titre(string t, double taille)
        {
            return new TextBlock { Text = t, FontSize = taille, Foreground = Texte, FontWeight = FontWeights.SemiBold, FontFamily = PoliceTitre, TextWrapping = TextWrapping.Wrap };
        }
        /// <summary>
        /// The bottom margin of 14 spaces out cards that are stacked one under another.
        /// </summary>
        internal static Border Carte(UIElement contenu, double marge = 18)
        {
            return new Border
            {
                Background = CarteB, BorderBrush = Bord, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(marge), Child = contenu,
                Margin = new Thickness(0, 0, 0, 14)
            };
        }
        /// <summary>
        /// An instance method because it reads Resources["Btn"] from this window; if ChargerStyles
        /// has not run, that lookup yields null and the button keeps its default style.
        /// </summary>
        internal Button Bouton(string texte, Action clic, string genre = "secondaire")
        {
            Button b = new Button
            {
                Content = texte, Style = (Style)Resources["Btn"], Cursor = Cursors.Hand,
                Padding = new Thickness(14, 7, 14, 7), FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                FontFamily = Police, Margin = new Thickness(0, 0, 8, 0)
            };
            Peindre(b, genre);
            // An exception thrown by the click action is shown in an error dialog instead of
            // escaping from the event handler.
            if (clic != null) b.Click += delegate { try { clic(); } catch (Exception ex) { Message(T("Erreur"), ex.Message, new string[0]); } };
            return b;
        }

        /// <summary>
        /// Shorthand for Textes.T, through which every visible string is translated.
        /// </summary>
        internal static string T(string s) => Textes.T(s);

        /// <summary>Couleurs d'un bouton selon son genre : primaire, secondaire (par défaut), danger ou fantome.</summary>
        private void Peindre(Button b, string genre)
        {
            // Any genre not listed, including a misspelt one, gets the secondary colours.
            switch (genre)
            {
                case "primaire": b.Background = Accent; b.Foreground = SurAccent; b.BorderBrush = Accent; break;
                case "danger": b.Background = RougeDoux; b.Foreground = Rouge; b.BorderBrush = RougeDoux; break;
                case "fantome": b.Background = Brushes.Transparent; b.Foreground = Texte; b.BorderBrush = Bord; break;
                default: b.Background = Actif; b.Foreground = Texte; b.BorderBrush = Bord; break;
            }
        }

        /// <summary>Petite étiquette arrondie, posée devant un texte ou seule dans une pile.</summary>
        private Border Pastille(string texte, Brush fond, Brush couleur)
        {
            return new Border
            {
                Background = fond, CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 8, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = texte ?? "", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = couleur, FontFamily = Police }
            };
        }

        /// <summary>Ligne titre + détail avec un interrupteur (style « Inter »). Un conseil s'affiche dans la couleur d'accent.</summary>
        private UIElement Interrupteur(string titre, string detail, bool valeur, Action<bool> change, bool conseil = false)
        {
            // Two columns: the texts take the remaining width, and the toggle sits in an
            // auto-sized column on the right.
            Grid g = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel textes = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            textes.Children.Add(Txt(titre, 13.5, Texte, true));
            if (!string.IsNullOrEmpty(detail))
            {
                // With conseil set, the detail is drawn in the accent colour instead of the muted
                // one.
                TextBlock d = Txt(detail, 12, conseil ? Accent : Discret);
                d.Margin = new Thickness(0, 3, 0, 0);
                textes.Children.Add(d);
            }
            g.Children.Add(textes);
            CheckBox c = new CheckBox { Style = (Style)Resources["Inter"], IsChecked = valeur, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(c, titre);
            // IsChecked is set before the handlers are attached, so only a user's toggle calls
            // change; an exception is shown in a dialog, as Bouton does.
            Action<bool> basculer = v => { try { change(v); } catch (Exception ex) { Message(T("Erreur"), ex.Message); } };
            c.Checked += delegate { basculer(true); };
            c.Unchecked += delegate { basculer(false); };
            Grid.SetColumn(c, 1);
            g.Children.Add(c);
            return g;
        }

        /// <summary>Choix segmenté : un bouton par valeur, celui de la valeur actuelle en couleur d'accent.</summary>
        private Border Segmente(string[] valeurs, string[] libelles, string actuel, Action<string> choix, double taille)
        {
            StackPanel rang = new StackPanel { Orientation = Orientation.Horizontal };
            List<Button> boutons = new List<Button>();
            // The segment re-highlights itself on a click, for the callers that do not rebuild the
            // page (first-run wizard).
            Action<string> surligner = delegate(string v)
            {
                for (int i = 0; i < boutons.Count; i++)
                {
                    // Exact string comparison, so if actuel matches no value, no segment is
                    // highlighted.
                    bool choisi = valeurs[i] == v;
                    boutons[i].Background = choisi ? Accent : Brushes.Transparent;
                    boutons[i].Foreground = choisi ? SurAccent : Doux;
                }
            };
            for (int i = 0; i < valeurs.Length; i++)
            {
                string v = valeurs[i];
                Button b = new Button
                {
                    Content = i < libelles.Length ? libelles[i] : v, Style = (Style)Resources["Btn"], Cursor = Cursors.Hand,
                    FontSize = taille, FontWeight = FontWeights.SemiBold, FontFamily = Police, BorderBrush = Brushes.Transparent,
                    Padding = new Thickness(taille, taille / 3, taille, taille / 3), Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0)
                };
                // The highlight changes before choix runs, so it stays on the clicked segment even
                // if choix throws and the error dialog appears.
                b.Click += delegate { surligner(v); try { choix(v); } catch (Exception ex) { Message(T("Erreur"), ex.Message); } };
                boutons.Add(b);
                rang.Children.Add(b);
            }
            // Initial highlight once every button exists, since surligner loops over the boutons
            // list.
            surligner(actuel);
            return new Border
            {
                Background = Saisie, BorderBrush = Bord, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(3), Child = rang, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>Champ de saisie d'une ligne ; le style implicite des TextBox lui donne les couleurs du thème.</summary>
        private TextBox Champ(string texte, double largeur)
        {
            // Null text becomes empty. The width is fixed and the field is left-aligned, so it
            // does not stretch across its container.
            return new TextBox { Text = texte ?? "", Width = largeur, FontSize = 13, FontFamily = Police,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        }

        private UIElement Separateur()
        {
            // One-pixel rule in the border colour, with 12 above and 12 below.
            return new Border { Height = 1, Background = Bord, Margin = new Thickness(0, 12, 0, 12) };
        }

        /// <summary>
        /// Icône tracée (sans remplissage) d'après un chemin de la grille 24 × 24. La géométrie est
        /// mise à l'échelle, pas l'élément : l'épaisseur du trait reste celle demandée et deux icônes
        /// superposées gardent leurs positions relatives.
        /// </summary>
        private Path Icone(string donnees, Brush couleur, double taille, double epaisseur)
        {
            // A scale of taille/24 maps the grid to the requested size: for taille 18 the factor
            // is 0.75, so the point 24,24 lands at 18,18. The stroke thickness is not scaled.
            Geometry g = Geometry.Parse(donnees).Clone();
            g.Transform = new ScaleTransform(taille / 24, taille / 24);
            return new Path
            {
                Data = g, Stroke = couleur, StrokeThickness = epaisseur, Width = taille, Height = taille,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>Temps écoulé depuis une date : « à l'instant », « il y a 5 min », « il y a 3 h », « il y a 2 j », sinon la date.</summary>
        private string Duree(DateTime d)
        {
            // DateTime.MinValue is taken to mean that the event never happened.
            if (d == DateTime.MinValue) return T("jamais");
            // Worked values: 90 s gives TotalMinutes 1.5, shown as 1 min; 3 h 20 gives 3 h; 45
            // days is past the 30-day limit and falls to the date.
            TimeSpan e = DateTime.Now - d;
            if (e.TotalMinutes < 1) return T("à l'instant");
            // In English "il y a" has an empty translation, hence the Trim.
            if (e.TotalHours < 1) return (T("il y a") + " " + (int)e.TotalMinutes + " min").Trim();
            if (e.TotalDays < 1) return (T("il y a") + " " + (int)e.TotalHours + " h").Trim();
            if (e.TotalDays < 30) return (T("il y a") + " " + (int)e.TotalDays + " " + T("j")).Trim();
            // "d" is the short date pattern of the current culture.
            return d.ToString("d");
        }

        /// <summary>
        /// Byte sizes are formatted by DorteTro.Coffre.Taille, so both parts of the application
        /// write sizes the same way.
        /// </summary>
        private static string Taille(long o) => DorteTro.Coffre.Taille(o);

        // ================================================================
        //  DIALOGUES
        // ================================================================
        /// <summary>
        /// Fenêtre modale aux couleurs du thème : titre, texte, saisie facultative, boutons à droite.
        /// Échap la ferme.
        /// </summary>
        private Window Dialogue(string titre, string texte, UIElement saisie, StackPanel actions)
        {
            // The caller passes an actions panel and fills it only after this returns, so the
            // buttons' handlers can close the window d.
            StackPanel p = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            p.Children.Add(Titre(titre, 17));
            TextBlock t = Txt(texte, 13.5, Doux);
            t.Margin = new Thickness(0, 10, 0, 18);
            p.Children.Add(t);
            if (saisie != null) p.Children.Add(saisie);
            actions.Orientation = Orientation.Horizontal;
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            p.Children.Add(actions);
            // The owner is set only while this window is on screen: setting Owner to a window
            // never shown throws, and a dialog owned by a minimised window would stay hidden. The
            // window often sits in the tray, so the dialog then stands on its own, on top.
            bool visible = IsVisible && WindowState != WindowState.Minimized;
            Window d = new Window
            {
                Title = titre, Content = p, Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                Background = Panneau, FontFamily = Police, Icon = Icon, ShowInTaskbar = !visible, Topmost = !visible,
                WindowStartupLocation = visible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            if (visible) d.Owner = this;
            // Escape closes without a choice, so Message returns -1 and SaisirTexte returns null.
            d.PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) d.Close(); };
            return d;
        }

        /// <summary>Message modal. Renvoie l'indice du bouton choisi (le premier est le principal), -1 si la fenêtre est fermée.</summary>
        internal int Message(string titre, string texte, params string[] boutons)
        {
            // A null or empty list of buttons gets a single OK button, so every dialog has a way
            // to answer.
            if (boutons == null || boutons.Length == 0) boutons = new string[] { T("OK") };
            int choix = -1;
            StackPanel actions = new StackPanel();
            Window d = Dialogue(titre, texte, null, actions);
            for (int i = 0; i < boutons.Length; i++)
            {
                // A copy of i for the lambda; a C# for loop shares one variable across iterations,
                // so without it every button would report boutons.Length.
                int n = i;
                actions.Children.Add(Bouton(boutons[i], () => { choix = n; d.Close(); }, i == 0 ? "primaire" : "secondaire"));
            }
            // ShowDialog blocks until the window closes; choix then holds the index of the clicked
            // button, or -1.
            d.ShowDialog();
            return choix;
        }

        /// <summary>Demande un texte (masqué pour un mot de passe). Renvoie null si l'utilisateur annule.</summary>
        private string SaisirTexte(string titre, string texte, bool masque)
        {
            // Stays null unless Valider runs, so a cancel can be told apart from a validated empty
            // string, which comes back as "".
            string resultat = null;
            // The implicit styles are looked up by type and set explicitly, so only the control
            // for the chosen mode is built and styled.
            PasswordBox mdp = masque ? new PasswordBox { Style = (Style)Resources[typeof(PasswordBox)] } : null;
            TextBox ligne = masque ? null : new TextBox { Style = (Style)Resources[typeof(TextBox)] };
            Control saisie = masque ? mdp : ligne;
            saisie.FontSize = 14;
            saisie.Margin = new Thickness(0, 0, 0, 18);
            StackPanel actions = new StackPanel();
            Window d = Dialogue(titre, texte, saisie, actions);
            Action valider = () => { resultat = masque ? mdp.Password : ligne.Text; d.Close(); };
            actions.Children.Add(Bouton(T("Valider"), valider, "primaire"));
            actions.Children.Add(Bouton(T("Annuler"), d.Close));
            // Enter in the field validates, just as the Valider button does.
            saisie.KeyDown += (s, e) => { if (e.Key == Key.Enter) valider(); };
            // Focus is given once the window has loaded, so typing can start at once.
            d.Loaded += delegate { saisie.Focus(); };
            d.ShowDialog();
            return resultat;
        }

        /// <summary>
        /// Barrière du mot de passe administrateur : libre sans mot de passe ou dans les 5 minutes
        /// qui suivent une autorisation, sinon le mot de passe est demandé.
        /// </summary>
        internal bool Autoriser()
        {
            // Without password protection every action is allowed, and so is any action before
            // autoriseJusqua expires.
            Reglages r = Reglages.Actuel;
            // Worked example: a correct password at 10:00 sets the limit to 10:05, and any call
            // before then passes without a prompt.
            if (!r.ProtegeParMotDePasse || DateTime.Now < autoriseJusqua) return true;
            string mdp = SaisirTexte(T("Mot de passe administrateur"), T("Cette action est protégée. Saisissez le mot de passe administrateur de VD Antivirus."), true);
            // Cancelling the prompt refuses the action without the wrong-password message.
            if (mdp == null) return false;
            // Only a successful check sets the limit; each new correct entry restarts the five
            // minutes, while actions taken during the grace period do not extend it.
            if (r.VerifierMotDePasse(mdp))
            {
                autoriseJusqua = DateTime.Now.AddMinutes(5);
                return true;
            }
            // A wrong password refuses the action and leaves the earlier limit as it was.
            Message(T("Mot de passe incorrect"), T("L'action n'a pas été effectuée."));
            return false;
        }
    }
}
