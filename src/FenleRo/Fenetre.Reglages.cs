/*
 * Builds the settings page, the three-step first-run wizard, the system-guard and rootkit cards,
 * and a fixed set of sample collection results, all as WPF element trees created in code for the
 * main window. Each page or card reads the shared settings object Reglages.Actuel once while it is
 * built. Handlers change that object, call Enregistrer to save it, and then call Aller or
 * Reconstruire, because the text and colors already on screen were computed from the old values.
 * Password, exclusion, startup-disable, service and offline-scan actions return early when
 * Autoriser returns false. The version check and the rootkit search run on the thread pool and
 * come back to the UI thread through Dispatcher.BeginInvoke before touching any control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace FenleRo
{
    public partial class Fenetre : Window
    {
        // ===== Réglages =====

        private UIElement PageReglages()
        {
            Entete(T("Réglages"), T("Langue, apparence, mot de passe, exclusions, mises à jour et confidentialité"));
            // r is the shared settings instance. Every handler below edits it in place and then
            // calls Enregistrer, so a change is kept only once that call runs. Values shown on
            // this page are read from r while the tree is built and do not follow later edits,
            // which is why handlers that alter displayed state end with Aller("reglages") or
            // Reconstruire.
            var r = Reglages.Actuel;
            var page = new StackPanel();

            // Général
            var general = new StackPanel();
            general.Children.Add(Titre(T("Général"), 15));
            general.Children.Add(new Border { Height = 12 });
            var langue = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            langue.ColumnDefinitions.Add(new ColumnDefinition());
            langue.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            langue.Children.Add(Txt(T("Langue"), 13.5, Texte, true));
            // The keys fr and en are what gets stored in r.Langue. The labels are fixed native
            // names rather than wrapped like the theme labels, so each language stays recognizable
            // whatever language is active. Picking one saves and calls Reconstruire, because every
            // string on screen was produced under the old language.
            var choixLangue = Segmente(new[] { "fr", "en" }, new[] { "Français", "English" }, r.Langue,
                v => { r.Langue = v; r.Enregistrer(); Reconstruire(); }, 12);
            Grid.SetColumn(choixLangue, 1);
            langue.Children.Add(choixLangue);
            general.Children.Add(langue);
            var theme = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            theme.ColumnDefinitions.Add(new ColumnDefinition());
            theme.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            theme.Children.Add(Txt(T("Thème"), 13.5, Texte, true));
            // The stored keys are sombre and clair. Reconstruire reapplies the theme before
            // rebuilding, and it treats any value other than clair as the dark choice.
            var choix = Segmente(new[] { "sombre", "clair" }, new[] { T("Sombre"), T("Clair") }, r.Theme,
                v => { r.Theme = v; r.Enregistrer(); Reconstruire(); }, 12);
            Grid.SetColumn(choix, 1);
            theme.Children.Add(choix);
            general.Children.Add(theme);
            // Silent mode only flips and saves the flag. Nothing is rebuilt, because no text on
            // this page depends on it.
            general.Children.Add(Interrupteur(T("Mode silencieux"),
                T("Pour les jeux, les présentations et les appels : plus de notifications, sauf quand une décision est nécessaire. Tout reste noté dans le journal."),
                r.ModeSilencieux, v => { r.ModeSilencieux = v; r.Enregistrer(); }));
            // The switch starts from Demarrage(), the live registry state, not from
            // r.DemarrageWindows. It therefore shows what the Run entry actually holds even if the
            // two disagree.
            general.Children.Add(Interrupteur(T("Lancer VD Antivirus avec Windows"),
                T("Recommandé : la protection démarre dès l'ouverture de la session, dans la zone de notification."),
                Demarrage(), v =>
                {
                    // Only turning startup off asks for authorization. If that is refused, the
                    // handler returns after Aller("reglages") without touching the registry or r,
                    // so a page built afterwards from Demarrage() still shows the old state.
                    if (!v && !Autoriser()) { Aller("reglages"); return; }
                    // The registry is written before r is updated. If DefinirDemarrage throws,
                    // r.DemarrageWindows and the saved settings keep their previous value.
                    DefinirDemarrage(v);
                    r.DemarrageWindows = v;
                    r.Enregistrer();
                }));
            page.Children.Add(Carte(general));

            // Mot de passe
            var motdepasse = new StackPanel();
            motdepasse.Children.Add(Titre(T("Mot de passe administrateur"), 15));
            // The text is green when a password is set and orange when it is not. The same flag
            // picks the main button's label and decides whether Retirer is shown.
            var etatMp = Txt(r.ProtegeParMotDePasse
                ? T("Défini. Il est demandé pour désactiver la protection, changer les règles d'IA, restaurer un fichier ou quitter VD Antivirus.")
                : T("Aucun mot de passe : n'importe quel utilisateur de ce PC peut désactiver la protection ou le contrôle de l'IA."),
                12.5, r.ProtegeParMotDePasse ? Vert : Orange);
            etatMp.Margin = new Thickness(0, 4, 0, 12);
            motdepasse.Children.Add(etatMp);
            var actionsMp = new StackPanel { Orientation = Orientation.Horizontal };
            actionsMp.Children.Add(Bouton(r.ProtegeParMotDePasse ? T("Changer") : T("Définir un mot de passe"), () =>
            {
                if (!Autoriser()) return;
                // A null return is treated as cancel and ends the flow silently. Length is checked
                // before the second prompt, so a five-character entry such as abcde is rejected
                // without asking for confirmation.
                var premier = SaisirTexte(T("Nouveau mot de passe"), T("Au moins 6 caractères. Notez-le : il n'existe pas de récupération."), true);
                if (premier == null) return;
                if (premier.Length < 6) { Message(T("Trop court"), T("Au moins 6 caractères.")); return; }
                var confirme = SaisirTexte(T("Confirmer"), T("Saisissez à nouveau le mot de passe."), true);
                // The confirmation must be exactly equal to the first entry (ordinal string
                // comparison). Any difference shows the mismatch message and nothing is saved.
                if (confirme != premier) { Message(T("Différents"), T("Les deux saisies ne correspondent pas.")); return; }
                r.DefinirMotDePasse(premier);
                r.Enregistrer();
                // autoriseJusqua is moved to five minutes after the current local time, right
                // after the new password has been saved.
                autoriseJusqua = DateTime.Now.AddMinutes(5);
                Journal.Ajouter("info", "info", T("Mot de passe administrateur défini"), "");
                Aller("reglages");
            }, "primaire"));
            if (r.ProtegeParMotDePasse)
                actionsMp.Children.Add(Bouton(T("Retirer"), () =>
                {
                    if (!Autoriser()) return;
                    // Passing null is the removal path. The change is saved and then logged with
                    // moyenne rather than the info level used when a password is set.
                    r.DefinirMotDePasse(null);
                    r.Enregistrer();
                    Journal.Ajouter("info", "moyenne", T("Mot de passe administrateur retiré"), "");
                    Aller("reglages");
                }, "danger"));
            motdepasse.Children.Add(actionsMp);
            page.Children.Add(Carte(motdepasse));

            // Mises à jour
            var maj = new StackPanel();
            maj.Children.Add(Titre(T("Mises à jour"), 15));
            // DerniereMiseAJour is parsed with the current culture. A missing or unparseable value
            // shows the word for never, and a parsed one is shown in the short date-and-time
            // pattern g.
            var info = DateTime.TryParse(r.DerniereMiseAJour, out var d) ? d.ToString("g") : T("jamais");
            // Signature and malicious-site counts use N0, which adds group separators and no
            // decimals, so 12345 becomes 12,345 under an English culture. The heuristic rule count
            // is printed as a plain integer.
            var etat = Txt(T("Dernière mise à jour") + " : " + info + " · " + Moteur.Signatures.Count.ToString("N0") + " " + T("signatures") + " · " +
                Moteur.Regles.Count + " " + T("règles heuristiques") + " · " + ProtectionWeb.Domaines().Count.ToString("N0") + " " + T("sites malveillants"), 12.5, Doux);
            etat.Margin = new Thickness(0, 4, 0, 12);
            maj.Children.Add(etat);
            // MettreAJour is passed as a method group, so the update runs when the button is
            // clicked, not while the page is built.
            var maintenant = Bouton(T("Mettre à jour maintenant"), MettreAJour, "primaire");
            maintenant.HorizontalAlignment = HorizontalAlignment.Left;
            maj.Children.Add(maintenant);
            page.Children.Add(Carte(maj));

            // Exclusions
            var exclusions = new StackPanel();
            exclusions.Children.Add(Titre(T("Exclusions"), 15));
            var explication = Txt(T("Fichiers et dossiers jamais analysés. À utiliser avec prudence."), 12.5, Discret);
            explication.Margin = new Thickness(0, 4, 0, 10);
            exclusions.Children.Add(explication);
            // ToList iterates a snapshot of the exclusions. Each row's lambda captures its own ex,
            // so a row's Retirer button removes exactly that string from r.Exclusions.
            foreach (var ex in r.Exclusions.ToList())
            {
                var ligne = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                ligne.ColumnDefinitions.Add(new ColumnDefinition());
                ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ligne.Children.Add(new TextBlock { Text = ex, FontFamily = Mono, FontSize = 12, Foreground = Doux, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                // Removing and adding follow the same order: authorize, change the list, save,
                // call Moteur.ViderCache, then Aller("reglages").
                var retirer = Bouton(T("Retirer"), () => { if (!Autoriser()) return; r.Exclusions.Remove(ex); r.Enregistrer(); Moteur.ViderCache(); Aller("reglages"); }, "fantome");
                Grid.SetColumn(retirer, 1);
                ligne.Children.Add(retirer);
                exclusions.Children.Add(ligne);
            }
            var ajouter = Bouton(T("Ajouter un dossier…"), () =>
            {
                if (!Autoriser()) return;
                // The WinForms dialog is disposed by using. The list changes only when the user
                // confirms with OK.
                using (var dialogue = new WinForms.FolderBrowserDialog())
                {
                    if (dialogue.ShowDialog() == WinForms.DialogResult.OK)
                    {
                        // The chosen path is normalized to end in exactly one backslash. C:\Data
                        // and C:\Data\ both become C:\Data\, and a drive root C:\ stays C:\.
                        r.Exclusions.Add(dialogue.SelectedPath.TrimEnd('\\') + "\\");
                        r.Enregistrer(); Moteur.ViderCache(); Aller("reglages");
                    }
                }
            }, "secondaire");
            ajouter.HorizontalAlignment = HorizontalAlignment.Left;
            ajouter.Margin = new Thickness(0, 6, 0, 0);
            exclusions.Children.Add(ajouter);
            page.Children.Add(Carte(exclusions));

            page.Children.Add(CarteFurtif());

            // Confidentialité
            var confidentialite = new StackPanel();
            confidentialite.Children.Add(Titre(T("Confidentialité"), 15));
            string[] points =
            {
                T("Toutes les analyses se font sur ce PC. VD Antivirus n'envoie aucun fichier ni aucune donnée personnelle, et n'a pas de télémétrie."),
                T("La mise à jour télécharge seulement des listes publiques (abuse.ch). Microsoft Defender, s'il est sollicité, applique ses propres réglages d'envoi d'échantillons."),
                T("Le contenu du trafic chiffré n'est jamais inspecté : le contrôle de l'IA s'appuie sur les noms de domaine, les programmes et leur comportement."),
                T("Sur un poste partagé ou professionnel, informez les utilisateurs que le contrôle de l'IA est activé."),
            };
            foreach (var p in points)
            {
                var ligne = Txt("•  " + p, 12.5, Doux);
                ligne.Margin = new Thickness(0, 8, 0, 0);
                confidentialite.Children.Add(ligne);
            }
            page.Children.Add(Carte(confidentialite));

            // À propos
            var apropos = new StackPanel();
            apropos.Children.Add(Titre(T("À propos"), 15));
            var versionTexte = Txt("VD Sécurité 1.2 · " + Chemins.Racine, 12.5, Doux);
            versionTexte.Margin = new Thickness(0, 4, 0, 8);
            apropos.Children.Add(versionTexte);
            // When Connue returns null, no download button is added. Otherwise element 0 is the
            // version shown on the button and element 1 is the address that gets opened.
            var nouvelle = NouvelleVersion.Connue();
            if (nouvelle != null)
            {
                var url = nouvelle[1];
                var bouton = Bouton(T("Télécharger la version") + " " + nouvelle[0],
                    () => { try { if (NouvelleVersion.PageSure(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } },
                    "primaire");
                bouton.HorizontalAlignment = HorizontalAlignment.Left;
                bouton.Margin = new Thickness(0, 0, 0, 10);
                apropos.Children.Add(bouton);
            }
            // This switch only stores r.VerifierVersion. No check is started or stopped here.
            apropos.Children.Add(Interrupteur(T("Vérifier chaque jour s'il existe une nouvelle version"),
                T("Seuls le nom et le numéro de version du logiciel sont envoyés à vdtools.tech. Rien n'est installé sans vous : vous téléchargez vous-même depuis le site."),
                r.VerifierVersion, v => { r.VerifierVersion = v; r.Enregistrer(); }));
            // verif is declared as null first so the click lambda can refer to the button it
            // belongs to, disabling it and later re-enabling it.
            Button verif = null;
            verif = Bouton(T("Vérifier maintenant"), () =>
            {
                verif.IsEnabled = false;
                // Verifier runs on a thread-pool thread so the window stays responsive while the
                // network is contacted. The button stays disabled meanwhile, so it cannot start a
                // second check until this one reports.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    bool joint;
                    var res = NouvelleVersion.Verifier(out joint);
                    // Controls may only be touched on the UI thread, so the outcome is handed back
                    // through Dispatcher.BeginInvoke.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A non-null result calls Aller("reglages") and leaves the button
                        // disabled. A null result re-enables the button, and joint then chooses
                        // between the up-to-date message and the unreachable message.
                        if (res != null) { Aller("reglages"); return; }
                        verif.IsEnabled = true;
                        Message(T("Mise à jour du logiciel"), joint
                            ? T("Vous avez la dernière version.")
                            : T("Impossible de joindre vdtools.tech. Vérifiez votre connexion et réessayez plus tard."));
                    }));
                });
            }, "fantome");
            verif.HorizontalAlignment = HorizontalAlignment.Left;
            verif.Margin = new Thickness(0, 6, 0, 10);
            apropos.Children.Add(verif);
            apropos.Children.Add(Txt(T("Limites de cette version : pas de pilote noyau (il exige une signature Microsoft). Un programme peut donc s'exécuter un court instant avant d'être mis en pause, un rootkit noyau peut tromper les contrôles, et un malware administrateur peut arrêter la protection. VD Antivirus complète Microsoft Defender, il ne le remplace pas."),
                12, Discret));
            page.Children.Add(Carte(apropos));
            return page;
        }

        /// <summary>
        /// Reports whether the Run value that DefinirDemarrage writes exists under the current
        /// user's CleRun key. A missing key, a missing value or any exception all give false.
        /// </summary>
        private static bool Demarrage()
        {
            try
            {
                using (var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CleRun))
                    return cle != null && cle.GetValue("VD Antivirus") != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// The value holds the quoted executable path plus --demarrage, e.g. "C:\Program
        /// Files\SELTARIX\vd.exe" --demarrage. Deleting passes false so a missing value does not
        /// throw. Registry errors are left to the caller.
        /// </summary>
        internal static void DefinirDemarrage(bool oui)
        {
            // CreateSubKey opens the key or creates it when absent, so enabling still works if
            // CleRun does not yet exist.
            using (var cle = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CleRun))
            {
                if (oui) cle.SetValue("VD Antivirus", "\"" + Appli.CheminExe + "\" --demarrage");
                else cle.DeleteValue("VD Antivirus", false);
            }
        }

        private void Reconstruire()
        {
            // The theme is reapplied first, then the styles are reloaded, then the window is
            // rebuilt. The argument is true for every stored value except clair, so an unknown or
            // empty Theme takes the dark branch.
            Theme(Reglages.Actuel.Theme != "clair");
            ChargerStyles();
            Construire();
        }

        // ===== Premier lancement =====

        private void Assistant(int etape)
        {
            // Draws step etape of the first-run wizard directly into zone. Steps 0 and 1 write
            // choices into r as soon as they are picked, but nothing is saved until the last
            // step's Terminer calls Enregistrer. The header shows etape + 1, so step 0 reads 1 /
            // 3.
            var r = Reglages.Actuel;
            Entete(T("Bienvenue dans VD Antivirus"), T("Trois choix et votre PC est protégé") + " · " + (etape + 1) + " / 3");
            var page = new StackPanel { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
            var carte = new StackPanel();
            if (etape == 0)
            {
                carte.Children.Add(Titre(T("Niveau de protection"), 18));
                var expl = Txt(T("Standard convient à la plupart des usages. Renforcé analyse aussi chaque document modifié dans vos dossiers et garde des copies de secours."), 13, Doux);
                expl.Margin = new Thickness(0, 8, 0, 18);
                carte.Children.Add(expl);
                // The Standard or Renforcé choice is stored only as r.CopiesDeSecours. renforce
                // sets it true and standard sets it false, and the initial selection is derived
                // back from that flag.
                var valeur = r.CopiesDeSecours ? "renforce" : "standard";
                carte.Children.Add(Segmente(new[] { "standard", "renforce" }, new[] { T("Standard"), T("Renforcé") }, valeur,
                    v => r.CopiesDeSecours = v == "renforce", 14));
            }
            else if (etape == 1)
            {
                carte.Children.Add(Titre(T("Règles pour l'intelligence artificielle"), 18));
                var expl = Txt(T("Libre : l'IA est seulement signalée. Travail : les agents et IA locales demandent confirmation. Enfant : toute IA est empêchée sur ce PC."), 13, Doux);
                expl.Margin = new Thickness(0, 8, 0, 18);
                carte.Children.Add(expl);
                carte.Children.Add(Segmente(new[] { "libre", "travail", "enfant" }, new[] { T("Libre"), T("Travail"), T("Enfant") }, r.ProfilIA,
                    v => r.ProfilIA = v, 14));
            }
            else
            {
                carte.Children.Add(Titre(T("Démarrage et mot de passe"), 18));
                carte.Children.Add(new Border { Height = 16 });
                // demarrer and the password box exist only in this build of the last step. Going
                // back with Précédent and returning creates them again, so these two answers reset
                // to on and empty.
                bool demarrer = true;
                carte.Children.Add(Interrupteur(T("Lancer VD Antivirus avec Windows"), T("Recommandé."), true,
                    v => demarrer = v));
                var pw = new PasswordBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 14 };
                carte.Children.Add(Txt(T("Mot de passe administrateur (facultatif, conseillé pour le profil Enfant)"), 13, Texte, true));
                pw.Margin = new Thickness(0, 8, 0, 0);
                carte.Children.Add(pw);
                // The step's validation is stored in carte.Tag so the Terminer handler built below
                // can run it. Steps 0 and 1 leave Tag null, so they skip validation.
                carte.Tag = (Func<bool>)(() =>
                {
                    // An empty password is allowed and sets nothing. One to five characters is
                    // rejected and keeps the wizard open; six or more is set. For example, a
                    // four-character entry shows Trop court and returns false.
                    if (pw.Password.Length > 0 && pw.Password.Length < 6)
                    {
                        Message(T("Trop court"), T("Au moins 6 caractères."));
                        return false;
                    }
                    if (pw.Password.Length >= 6) r.DefinirMotDePasse(pw.Password);
                    // Registry failures are swallowed here so the wizard can still finish.
                    // r.DemarrageWindows then stays unchanged, because the assignment comes after
                    // the call.
                    try { DefinirDemarrage(demarrer); r.DemarrageWindows = demarrer; } catch { }
                    return true;
                });
            }
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 26, 0, 0) };
            // Précédent and Suivant just call Assistant with the neighboring step. Any etape other
            // than 0 or 1 builds the last step.
            if (etape > 0) actions.Children.Add(Bouton(T("Précédent"), () => Assistant(etape - 1), "secondaire"));
            actions.Children.Add(Bouton(etape < 2 ? T("Suivant") : T("Terminer"), () =>
            {
                // On the last step, validation runs first and can abort. Only then is the
                // first-run flag cleared, the settings saved and TempsReel.Demarrer called, in
                // that order, before the quick scan is offered.
                if (etape < 2) { Assistant(etape + 1); return; }
                var validation = carte.Tag as Func<bool>;
                if (validation != null && !validation()) return;
                r.PremierLancement = false;
                r.Enregistrer();
                TempsReel.Demarrer();
                Journal.Ajouter("info", "info", T("Configuration initiale terminée"), T("Profil IA") + " : " + NomProfil(r.ProfilIA));
                Aller("accueil");
                // Message returns the index of the chosen button, so 0 means Analyser. Any other
                // result leaves the scan for later.
                if (Message(T("Première analyse"), T("Lancer maintenant une analyse rapide ?"), new[] { T("Analyser"), T("Plus tard") }) == 0)
                    LancerAnalyse("rapide");
            }, "primaire"));
            carte.Children.Add(actions);
            page.Children.Add(Carte(carte, 28));
            // Unlike PageReglages, which returns its tree, the wizard places its page into
            // zone.Content itself.
            zone.Content = page;
        }

        // ===== Gardien, rootkits et analyse hors Windows =====

        private UIElement CarteGardien()
        {
            // Gardien.Etat returning null means not installed, Running means active, and any other
            // string means installed but stopped.
            var carte = new StackPanel();
            carte.Children.Add(Titre(T("Gardien système"), 15));
            var texte = Txt(T("Service Windows lancé avant l'ouverture de session. Il analyse le PC à chaque démarrage, met en pause chaque programme qui se lance le temps de l'analyser, et redémarre seul s'il est arrêté. Un programme ordinaire ne peut pas le couper."), 12.5, Discret);
            texte.Margin = new Thickness(0, 4, 0, 10);
            carte.Children.Add(texte);
            var etat = Gardien.Etat();
            bool installe = etat != null;
            bool actif = etat == "Running";
            // The badge is green when active, red when installed but stopped, and orange when not
            // installed. The install button is primary only in the not-installed case.
            carte.Children.Add(Pastille(!installe ? T("Non installé") : actif ? T("Actif") : T("Arrêté"),
                actif ? VertDoux : installe ? RougeDoux : OrangeDoux, actif ? Vert : installe ? Rouge : Orange));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(Bouton(installe ? T("Mettre à jour le service") : T("Installer le service"), () =>
            {
                if (!Autoriser()) return;
                if (Message(T("Gardien système"),
                        T("Windows va demander l'autorisation administrateur. VD Antivirus sera copié dans Program Files et le service sera installé avec vos exclusions actuelles. Pensez à le mettre à jour après chaque changement d'exclusions."),
                        new[] { T("Continuer"), T("Annuler") }) != 0) return;
                // The current settings are serialized with Json.Ecrire at this moment and sent
                // with the executable path, so exclusions changed later reach the service only
                // after another update. A return code of 0 is the only success.
                int code = Admin.Executer(new OperationAdmin { Action = "installer-service", Chemin = Appli.CheminExe, Valeur = Json.Ecrire(Reglages.Actuel) });
                Message(code == 0 ? T("Terminé") : T("Non appliqué"),
                    code == 0 ? T("Le gardien système est installé.") : T("L'autorisation administrateur a été refusée ou a échoué."));
                Aller("protection");
            }, installe ? "secondaire" : "primaire"));
            if (installe)
                actions.Children.Add(Bouton(T("Désinstaller"), () =>
                {
                    if (!Autoriser()) return;
                    // Uninstall asks for nothing beyond Autoriser. Like install, it reports
                    // success only on code 0 and then calls Aller("protection").
                    int code = Admin.Executer(new OperationAdmin { Action = "desinstaller-service" });
                    Message(code == 0 ? T("Terminé") : T("Non appliqué"),
                        code == 0 ? T("Le gardien système est désinstallé.") : T("L'autorisation administrateur a été refusée ou a échoué."));
                    Aller("protection");
                }, "danger"));
            carte.Children.Add(actions);
            return Carte(carte);
        }

        private UIElement CarteRootkits()
        {
            var carte = new StackPanel();
            carte.Children.Add(Titre(T("Rootkits et analyse hors Windows"), 15));
            var texte = Txt(T("La recherche compare plusieurs vues du système pour repérer ce qui se cache. Un rootkit noyau peut la tromper : en cas de doute, lancez l'analyse hors Windows de Microsoft Defender."), 12.5, Discret);
            texte.Margin = new Thickness(0, 4, 0, 12);
            carte.Children.Add(texte);
            var liste = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            var rangee = new StackPanel { Orientation = Orientation.Horizontal };
            // The button is created without an action and its Click handler is attached
            // afterwards, because the handler needs to disable and re-enable chercher itself.
            var chercher = Bouton(T("Rechercher les rootkits"), null, "primaire");
            chercher.Click += (s, e) =>
            {
                int mode = Message(T("Rechercher les rootkits"), T("La recherche complète demande les droits administrateur."),
                    new[] { T("Recherche complète"), T("Recherche limitée"), T("Annuler") });
                // Message returns the chosen index: 0 for full, 1 for limited and 2 for cancel. A
                // negative value is also treated as cancel.
                if (mode < 0 || mode == 2) return;
                chercher.IsEnabled = false;
                liste.Children.Clear();
                liste.Children.Add(Txt(T("Recherche en cours…"), 12.5, Discret));
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    List<Trouvaille> trouvees = null;
                    // A full search from a process that is not elevated launches an elevated copy
                    // with --rootkits and a temp file name built from a new GUID in N format (32
                    // hex digits), so each run gets its own file. Results are read only when that
                    // copy returns 0 and the file exists. The file is deleted afterwards, and read
                    // or delete errors are ignored.
                    if (mode == 0 && !Systeme.EstAdmin())
                    {
                        string fichier = Path.Combine(Path.GetTempPath(), "vdav-rootkits-" + Guid.NewGuid().ToString("N") + ".json");
                        if (Systeme.LancerAdmin("--rootkits \"" + fichier + "\"") == 0 && File.Exists(fichier))
                        {
                            try { trouvees = Json.Lire<List<Trouvaille>>(File.ReadAllText(fichier)); } catch { }
                            try { File.Delete(fichier); } catch { }
                        }
                    }
                    // The search runs in this process with Rootkits.Verifier when limited mode was
                    // chosen, when the process is already elevated, or when the elevated run gave
                    // no readable result.
                    if (trouvees == null) trouvees = Rootkits.Verifier();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        chercher.IsEnabled = true;
                        liste.Children.Clear();
                        // Only findings whose Gravite is not info count as alerts. Every finding
                        // is listed, and each alert is also written to Journal.
                        int alertes = trouvees.Count(x => x.Gravite != "info");
                        liste.Children.Add(Txt(alertes == 0 ? T("Aucune anomalie trouvée par ces contrôles.") : alertes + " " + T("anomalies à examiner"), 12.5, alertes == 0 ? Vert : Orange, true));
                        foreach (var x in trouvees)
                        {
                            var titre = Txt(x.Nom, 13, Texte, true);
                            titre.Margin = new Thickness(0, 8, 0, 0);
                            liste.Children.Add(titre);
                            liste.Children.Add(Txt(x.Detail, 11.5, Discret));
                            if (x.Gravite != "info")
                                Journal.Ajouter("menace", x.Gravite, T("Anomalie système") + " : " + x.Nom, x.Detail, null, T("À examiner"));
                        }
                    }));
                });
            };
            rangee.Children.Add(chercher);
            rangee.Children.Add(Bouton(T("Analyse hors Windows (Defender Offline)"), () =>
            {
                if (!Autoriser()) return;
                if (Message(T("Analyse hors Windows"),
                        T("Le PC va redémarrer et Microsoft Defender l'analysera avant le lancement de Windows (environ 15 minutes). Enregistrez votre travail et fermez vos applications d'abord."),
                        new[] { T("Redémarrer et analyser"), T("Annuler") }) != 0) return;
                // The offline scan runs only if the first button, Redémarrer et analyser, is
                // chosen. Nothing is shown on success; a non-zero code from Admin.Executer shows
                // the failure message.
                if (Admin.Executer(new OperationAdmin { Action = "defender-offline" }) != 0)
                    Message(T("Non appliqué"), T("L'analyse hors Windows n'a pas pu être lancée (autorisation refusée, ou Defender n'est pas l'antivirus actif)."));
            }, "secondaire"));
            carte.Children.Add(rangee);
            carte.Children.Add(liste);
            return Carte(carte);
        }

        // ===== Données d'exemple de la capture =====
        private void ExemplesCapture()
        {
            // Replaces resultatCollecte and dateCollecte with four fixed sample entries that share
            // the timestamp quand. f builds each Collecteur with an Id made of the category, a
            // colon and the name, so category micro with name a.exe gives micro:a.exe, and copies
            // the given proof strings into Preuves.
            var quand = new DateTime(2026, 11, 7, 9, 30, 0);
            Func<string, string, string, string, string, bool, string[], Collecteur> f = delegate (string cat, string niv, string nom, string ch, string ex, bool enc, string[] pr) {
                var c = new Collecteur { Id = cat + ":" + nom, Categorie = cat, Niveau = niv, Nom = nom, Chemin = ch, Explication = T(ex), EnCours = enc, Quand = quand };
                foreach (string p in pr) c.Preuves.Add(p);
                return c;
            };
            resultatCollecte = new List<Collecteur> {
                f("voleur", "haute", "facture_2026.exe", "C:\\Users\\Exemple\\AppData\\Roaming\\facture_2026.exe", "Programme capable de lire et déchiffrer les mots de passe, cookies ou portefeuilles enregistrés, et de les envoyer.", true,
                  new[] { T("Capacités : ") + T("mots de passe et cookies des navigateurs") + ", " + T("déchiffrement des secrets Windows") + ", " + T("envoi discret (Telegram, Discord, e-mail…)"), T("Non signé") }),
                f("extension", "moyenne", "Free VPN Proxy (Chrome)", null, "Extension qui peut lire toutes les pages que vous visitez", false,
                  new[] { T("Permissions : ") + "proxy, tabs, cookies, webRequest" }),
                f("micro", "info", "obs64.exe", "C:\\Program Files\\obs-studio\\bin\\64bit\\obs64.exe", "utilisé(e) par ce programme", false,
                  new[] { T("Dernière utilisation : ") + "01/11/2026 17:28" }),
                f("reglage", "info", T("Identifiant publicitaire de Windows"), null, "Les applications peuvent l'utiliser pour vous suivre et cibler la publicité.", false,
                  new[] { T("Activé") })
            };
            // dateCollecte takes the same quand as every sample entry, so the collection date
            // matches the entries' times.
            dateCollecte = quand;
        }
    }
}
