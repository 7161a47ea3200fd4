/*
 * Builds the Protection page as a stack of cards. They cover real-time options, anti-ransomware,
 * web blocking, two cards from CarteGardien and CarteRootkits, and a review of programs launched
 * automatically. Every switch reads its initial state from the live settings object
 * Reglages.Actuel. Every change goes through the Prot gate, which asks for authorisation, saves
 * the settings and restarts TempsReel. The startup review gathers entries on a thread-pool thread.
 * It then hands them to RemplirDemarrage on the UI thread, which draws one row per entry and
 * redraws the whole list after each successful deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace FenleRo
{
    public partial class Fenetre
    {
        // ==================================================================
        // Protection : temps réel, anti-rançongiciel, web, démarrage
        // ==================================================================
        private UIElement PageProtection()
        {
            Entete(T("Protection"),
                T("Temps réel, rançongiciels, web, clés USB et programmes lancés au démarrage"));
            // r is the shared settings instance. Switches and lists are filled from it when the
            // page is built, and the Prot callbacks mutate it in place before saving.
            var r = Reglages.Actuel;
            var pile = new StackPanel();

            // Changer un réglage protecteur exige d'abord une autorisation.
            Action<Action> Prot = a =>
            {
                // The change, the save and the TempsReel restart happen only after Autoriser
                // returns true. Aller("protection") runs in both cases, so the page is revisited
                // even when the change was refused and r was left untouched.
                if (Autoriser()) { a(); r.Enregistrer(); TempsReel.Demarrer(); }
                Aller("protection");
            };

            var t = new StackPanel();
            t.Children.Add(Titre(T("Protection en temps réel"), 15));
            t.Children.Add(new Border { Height = 12 });
            t.Children.Add(Interrupteur(T("Analyse en temps réel"),
                T("Chaque fichier créé, téléchargé ou modifié dans les dossiers surveillés est analysé."),
                r.TempsReel, v => Prot(() => { r.TempsReel = v;
                    // The log severity follows the new value: enabling is logged as "info", while
                    // disabling is logged as "haute".
                    Journal.Ajouter("info", v ? "info" : "haute",
                        v ? T("Protection en temps réel activée") : T("Protection en temps réel désactivée"),
                        ""); })));
            t.Children.Add(Interrupteur(T("Surveillance des processus"),
                T("Analyse chaque programme lancé et les commandes PowerShell, cmd, mshta… (attaques sans fichier)."),
                r.SurveillerProcessus, v => Prot(() => r.SurveillerProcessus = v)));
            t.Children.Add(Interrupteur(T("Quarantaine automatique"),
                T("Les menaces certaines sont isolées sans attendre ; les fichiers seulement suspects vous sont présentés."),
                r.AutoQuarantaine, v => Prot(() => r.AutoQuarantaine = v)));
            t.Children.Add(Interrupteur(T("Moteur antimalware de Windows (AMSI)"),
                T("Demande un second avis au moteur antivirus installé dans Windows, sans envoi sur Internet."),
                r.Amsi, v => Prot(() => r.Amsi = v)));
            t.Children.Add(Interrupteur(T("Confirmation par Microsoft Defender"),
                T("Les fichiers douteux sont vérifiés par Defender en ligne de commande (s'il est présent)."),
                r.AvisDefender, v => Prot(() => r.AvisDefender = v)));
            t.Children.Add(Interrupteur(T("Analyse des clés USB"),
                T("Une clé ou un disque amovible est analysé dès sa connexion."),
                r.Usb, v => Prot(() => r.Usb = v)));
            t.Children.Add(Interrupteur(T("Auto-protection"),
                T("Bloque l'injection de DLL, empêche un programme ordinaire d'arrêter SELTARIX Antivirus, surveille son fichier, sa base de signatures et son lancement."),
                r.AutoProtection, v => Prot(() => { r.AutoProtection = v;
                    // The self-protection flag and the AutoProtection calls are applied together
                    // inside the authorised block. Proteger runs on enable and Arreter runs on
                    // disable.
                    if (v) AutoProtection.Proteger(); else AutoProtection.Arreter(); })));
            t.Children.Add(Interrupteur(T("Détection de prise de contrôle à distance"),
                T("Alerte si un logiciel de contrôle à distance (TeamViewer, AnyDesk, Bureau à distance…) ou une session distante est actif, surtout pendant que vous n'utilisez pas le PC."),
                r.ControleADistance, v => Prot(() => { r.ControleADistance = v;
                    // ControleADistance.Oublier is called only when the detection is switched on.
                    // Switching it off just clears the setting.
                    if (v) ControleADistance.Oublier(); })));
            // Only the last path segment of each watched folder is shown. Trailing backslashes are
            // trimmed first, so "C:\Users\x\Documents\" is displayed as "Documents".
            var surv = Txt(T("Dossiers surveillés") + " : "
                           + string.Join(" · ", r.DossiersSurveilles.Select(d => Path.GetFileName(d.TrimEnd('\\'))).ToArray()),
                12, Discret);
            t.Children.Add(surv);
            pile.Children.Add(Carte(t));

            // Anti-rançongiciel
            var ar = new StackPanel();
            ar.Children.Add(Titre(T("Anti-rançongiciel"), 15));
            ar.Children.Add(new Border { Height = 12 });
            ar.Children.Add(Interrupteur(T("Détection du chiffrement massif"),
                T("Si un programme modifie des dizaines de fichiers en quelques secondes avec un contenu chiffré, il est suspendu et vous décidez."),
                r.AntiRansomware, v => Prot(() => r.AntiRansomware = v)));
            ar.Children.Add(Interrupteur(T("Fichiers sentinelles"),
                T("Un fichier caché est placé dans chaque dossier protégé ; s'il est touché, l'alerte est immédiate."),
                r.Canaris, v => Prot(() => { r.Canaris = v; if (!v) Ransomware.RetirerCanaris(); })));
            ar.Children.Add(Interrupteur(T("Copies de secours des documents"),
                T("Garde une copie des documents modifiés (25 Mo max par fichier) pour les restaurer après une attaque."),
                r.CopiesDeSecours, v => Prot(() => r.CopiesDeSecours = v)));
            ar.Children.Add(Txt(T("Dossiers protégés"), 13, Texte, true));
            var listeProteges = new StackPanel { Margin = new Thickness(0, 6, 0, 8) };
            // Each row captures its own folder string d. The Retirer button therefore removes
            // exactly the path shown on its row.
            foreach (var dossier in r.DossiersProteges.ToList()) { var d = dossier;
                var l = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                l.ColumnDefinitions.Add(new ColumnDefinition());
                l.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                l.Children.Add(new TextBlock { Text = d, FontFamily = Mono, FontSize = 12, Foreground = Doux,
                                               VerticalAlignment = VerticalAlignment.Center });
                // Removal goes through Prot, so it is authorised and saved like any switch change.
                var rm = Bouton(T("Retirer"), () => Prot(() => r.DossiersProteges.Remove(d)), "fantome");
                Grid.SetColumn(rm, 1);
                l.Children.Add(rm);
                listeProteges.Children.Add(l);
            }
            ar.Children.Add(listeProteges);
            var brs = new StackPanel { Orientation = Orientation.Horizontal };
            brs.Children.Add(Bouton(T("Ajouter un dossier…"), () => {
                // Duplicates are rejected before Prot is called, so no authorisation is requested
                // for a path already in the list. The WinForms dialog is disposed by the using
                // block.
                using (var d = new System.Windows.Forms.FolderBrowserDialog())
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK
                        && !r.DossiersProteges.Contains(d.SelectedPath))
                        Prot(() => r.DossiersProteges.Add(d.SelectedPath));
            }, "secondaire"));
            brs.Children.Add(Bouton(T("Restaurer les copies de secours…"), () => {
                // Authorisation is asked before the folder dialog opens, so a refused user never
                // reaches the picker.
                if (!Autoriser()) return;
                using (var d = new System.Windows.Forms.FolderBrowserDialog {
                    Description = T("Dossier à restaurer (les fichiers seront remplacés par leur dernière copie de secours)") })
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                        // n is the count returned by RestaurerCopies, and it is shown as is in the
                        // result message.
                        int n = Ransomware.RestaurerCopies(d.SelectedPath);
                        Message(T("Restauration"), n + " " + T("fichiers restaurés."));
                    }
            }, "fantome"));
            ar.Children.Add(brs);
            pile.Children.Add(Carte(ar));

            // Web
            var web = new StackPanel();
            web.Children.Add(Titre(T("Protection web"), 15));
            web.Children.Add(new Border { Height = 12 });
            // The domain count is read once when the page is built and inserted into the switch
            // description.
            int nbDoms = ProtectionWeb.Domaines().Count;
            web.Children.Add(Interrupteur(T("Bloquer les sites malveillants et d'hameçonnage"),
                nbDoms + " " + T("domaines dans la liste (abuse.ch URLhaus). Le blocage s'applique avec le filtrage réseau (droits administrateur).")
                , r.ProtectionWeb,
                v => Prot(() => r.ProtectionWeb = v)));
            var brw = new StackPanel { Orientation = Orientation.Horizontal };
            brw.Children.Add(Bouton(T("Mettre à jour la liste"), MettreAJour, "secondaire"));
            // The label depends on whether network filtering was already applied. Both labels
            // trigger AppliquerFiltrage(true).
            brw.Children.Add(Bouton(r.BlocageReseauApplique
                ? T("Réappliquer le filtrage réseau") : T("Appliquer le filtrage réseau"),
                () => AppliquerFiltrage(true), "primaire"));
            web.Children.Add(brw);
            pile.Children.Add(Carte(web));

            pile.Children.Add(CarteGardien());

            // Rootkits
            pile.Children.Add(CarteRootkits());

            // Démarrage
            var dem = new StackPanel();
            var dt = new Grid(); dt.ColumnDefinitions.Add(new ColumnDefinition());
            dt.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var ztx = new StackPanel();
            ztx.Children.Add(Titre(T("Programmes lancés automatiquement"), 15));
            ztx.Children.Add(Txt(T("Démarrage de Windows, tâches planifiées, services, abonnements WMI, détournements : là où les malwares se cachent pour revenir."),
                                 12.5, Discret, false));
            dt.Children.Add(ztx);
            var liste = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            // The handler is attached after creation because it must refer to bch itself to
            // disable and re-enable it.
            var bch = Bouton(T("Examiner"), null, "primaire");
            bch.Click += (s, e) => {
                // The button stays disabled until results arrive, which prevents a second scan
                // from starting over the first.
                bch.IsEnabled = false;
                liste.Children.Clear();
                liste.Children.Add(Txt(T("Examen en cours…"), 12.5, Discret));
                ThreadPool.QueueUserWorkItem(_ => {
                    // Entries are gathered off the UI thread and sorted by Score, highest first.
                    // Higher-scored entries therefore appear at the top of the list.
                    var entrees = Nettoyage.Entrees().OrderByDescending(x => x.Score).ToList();
                    // The UI elements can be touched only from the dispatcher thread, so the
                    // refill is marshalled back with BeginInvoke.
                    Dispatcher.BeginInvoke(new Action(() => {
                        bch.IsEnabled = true;
                        RemplirDemarrage(liste, entrees);
                    }));
                });
            };
            Grid.SetColumn(bch, 1); dt.Children.Add(bch);
            dem.Children.Add(dt);
            dem.Children.Add(liste);
            pile.Children.Add(Carte(dem));

            return pile;
        }

        /// <summary>
        /// Clears and rebuilds the list from l, which is the same list object that deletions
        /// shrink. After a deletion, the method calls itself to redraw the reduced list.
        /// </summary>
        private void RemplirDemarrage(StackPanel liste, List<EntreeDemarrage> l)
        {
            liste.Children.Clear();
            // Any entry whose level is not Sain counts as one to examine. The summary is orange
            // when at least one exists and green when there are none.
            int suspects = l.Count(x => x.Niveau != Niveau.Sain);
            liste.Children.Add(Txt(l.Count + " " + T("entrées") + " · " + suspects + " " + T("à examiner"),
                12.5, suspects > 0 ? Orange : Vert, true));
            liste.Children.Add(new Border { Height = 6 });
            foreach (var x in l) {
                var lig = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                lig.ColumnDefinitions.Add(new ColumnDefinition());
                lig.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var gch = new StackPanel();
                var badge = new StackPanel { Orientation = Orientation.Horizontal };
                // Only Menace and Suspect entries get a level badge. Sain entries show just the
                // type pill and the name.
                if (x.Niveau == Niveau.Menace) badge.Children.Add(Pastille(T("Menace"), RougeDoux, Rouge));
                else if (x.Niveau == Niveau.Suspect) badge.Children.Add(Pastille(T("Suspect"), OrangeDoux, Orange));
                badge.Children.Add(Pastille(TypeEntree(x.Type), Actif, Doux));
                badge.Children.Add(Txt(x.Nom, 13, Texte, true));
                gch.Children.Add(badge);
                // Long commands are cut with an ellipsis, and the tooltip carries the full text.
                gch.Children.Add(new TextBlock {
                    Text = x.Commande, FontSize = 11.5, Foreground = Doux, FontFamily = Mono,
                    TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = x.Commande,
                    Margin = new Thickness(0, 3, 0, 1) });
                // The editor part is added only when Editeur is not null, and the summary only
                // when Raisons has at least one reason. An entry with neither shows just its
                // location.
                string ligne = x.Emplacement + (x.Editeur != null ? " · " + T("éditeur") + " : " + x.Editeur : "")
                               + (x.Raisons.Count > 0 ? " · " + x.Resume : "");
                gch.Children.Add(Txt(ligne, 11.5, Discret, false));
                lig.Children.Add(gch);
                // WMI entries are listed but get no delete button.
                if (x.Type != "wmi") {
                    var supp = Bouton(T("Supprimer"), () => {
                        if (!Autoriser()) return;
                        // Sain entries need an explicit confirmation. Message returns the index of
                        // the chosen button, and anything other than 0 ("Supprimer") cancels.
                        if (x.Niveau == Niveau.Sain &&
                            Message(T("Supprimer cette entrée ?"),
                                    T("Cette entrée ne paraît pas dangereuse. La supprimer peut empêcher un programme légitime de démarrer. Elle restera restaurable depuis la quarantaine."),
                                    new[] { T("Supprimer"), T("Annuler") }) != 0) return;
                        // Non-Sain entries are recorded as "Persistance." followed by their first
                        // Mitre value. When Mitre is empty, the reason is "Persistance." alone.
                        string raison = x.Niveau == Niveau.Sain ? T("Retiré par l'utilisateur")
                                        : ("Persistance." + (x.Mitre.Count > 0 ? x.Mitre[0] : ""));
                        string err;
                        // The row is dropped from l only on success. On failure, the message shows
                        // err, or an empty string if it is null.
                        if (Nettoyage.Supprimer(x, raison, out err)) { l.Remove(x); RemplirDemarrage(liste, l); }
                        else Message(T("Suppression impossible"), err ?? "");
                    }, x.Niveau == Niveau.Sain ? "fantome" : "danger");
                    supp.VerticalAlignment = VerticalAlignment.Top;
                    Grid.SetColumn(supp, 1);
                    lig.Children.Add(supp);
                }
                liste.Children.Add(lig);
            }
        }

        /// <summary>
        /// Maps entry type codes to display labels. "wmi" is returned untranslated, and an unknown
        /// code is returned unchanged, so it still shows in the pill.
        /// </summary>
        private static string TypeEntree(string t)
        {
            switch (t) {
                case "registre": return T("Registre");
                case "raccourci": return T("Dossier Démarrage");
                case "tache": return T("Tâche planifiée");
                case "service": return T("Service");
                case "wmi": return "WMI";
                case "detournement": return T("Détournement");
            }
            return t;
        }
    }
}
