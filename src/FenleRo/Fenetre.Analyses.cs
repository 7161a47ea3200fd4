/*
 * Builds the Analyses page of the window and the result rows it shows. The page has three
 * scan-type cards that call LancerAnalyse, a progress card and a results card, then cards for
 * scheduled scans, signature bases and recent scan history. The progress and results cards are
 * driven by the `actualiser` delegate, which reads the window's shared `session` on each call and
 * rebuilds the results through RemplirResultats only when they have changed. Each result row is
 * built by LigneVerdict, and its quarantine and exclude buttons call back into RemplirResultats so
 * the card reflects the new file state. BacASable writes a Windows Sandbox configuration for a
 * flagged file's folder and launches it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Win32 = Microsoft.Win32;

namespace FenleRo
{
    public partial class Fenetre
    {
        private UIElement PageAnalyses()
        {
            Entete(T("Analyses"), T("Recherchez les menaces sur ce PC, à la demande ou à heure fixe"));
            var r = Reglages.Actuel;
            var p = new StackPanel();

            var types = new Grid();
            // Five columns: even indexes 0, 2 and 4 take equal star widths for the cards, and odd
            // indexes 1 and 3 are fixed 14-pixel gutters between them.
            for (int i = 0; i < 5; i++)
                types.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 1 ? new GridLength(14) : new GridLength(1, GridUnitType.Star) });
            // Local helper that builds one card and places it in the given column; only the card
            // in column 0 gets the "primaire" button style.
            Action<int, string, string, string, Action> type = (col, titre, texte, bouton, act) =>
            {
                var b = new StackPanel();
                b.Children.Add(Titre(titre, 15));
                var info = Txt(texte, 12.5, Doux); info.Margin = new Thickness(0, 6, 0, 14); info.MinHeight = 52;
                b.Children.Add(info);
                var btn = Bouton(bouton, act, col == 0 ? "primaire" : "secondaire");
                btn.HorizontalAlignment = HorizontalAlignment.Left;
                b.Children.Add(btn);
                var c = Carte(b, 18);
                Grid.SetColumn(c, col);
                types.Children.Add(c);
            };
            type(0, T("Analyse rapide"), T("Programmes en cours, démarrage automatique, Téléchargements, Bureau, dossiers temporaires. Quelques minutes."), T("Lancer"), () => LancerAnalyse("rapide", null));
            type(2, T("Analyse complète"), T("Tous les disques et les programmes en mémoire. Ralentit quand vous utilisez le PC."), T("Lancer"), () => LancerAnalyse("complète", null));
            type(4, T("Analyse personnalisée"), T("Un dossier ou un fichier de votre choix, tous types de fichiers."), T("Choisir…"), () =>
            {
                // Petit menu de choix.
                var choix = Message(T("Analyse personnalisée"), T("Que voulez-vous analyser ?"), new[] { T("Un dossier"), T("Un fichier"), T("Annuler") });
                // Message returns the index of the clicked button, so 0 is folder, 1 is file, and
                // "Annuler" or any other value launches nothing.
                if (choix == 0)
                {
                    // The WinForms folder dialog is disposable, hence the using block; the scan
                    // starts only when it returns OK.
                    using (var dlg = new Forms.FolderBrowserDialog())
                        if (dlg.ShowDialog() == Forms.DialogResult.OK) LancerAnalyse("personnalisée", dlg.SelectedPath);
                }
                else if (choix == 1)
                {
                    var dlg = new Win32.OpenFileDialog();
                    // The WPF dialog returns a nullable bool, so comparing with true treats both
                    // false and null as a cancel.
                    if (dlg.ShowDialog(this) == true) LancerAnalyse("personnalisée", dlg.FileName);
                }
            });
            p.Children.Add(types);

            // Carte de progression (visible seulement pendant l'analyse / après).
            var progression = new StackPanel();
            var pTitre = Titre("", 15);
            progression.Children.Add(pTitre);
            var pInfo = Txt("", 12.5, Doux); pInfo.Margin = new Thickness(0, 6, 0, 10);
            progression.Children.Add(pInfo);
            var barre = new ProgressBar { Minimum = 0, Maximum = 1, Margin = new Thickness(0, 0, 0, 10) };
            progression.Children.Add(barre);
            var pFich = new TextBlock { FontSize = 11.5, Foreground = Discret, FontFamily = Mono, TextTrimming = TextTrimming.CharacterEllipsis };
            progression.Children.Add(pFich);
            var pActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            // Stopping only sets the Annule flag on the current session, and does nothing when
            // there is none; the scan itself must notice the flag.
            var annuler = Bouton(T("Arrêter l'analyse"), () => { if (session != null) session.Annule = true; }, "danger");
            pActions.Children.Add(annuler);
            progression.Children.Add(pActions);
            var cProg = Carte(progression, 18);
            p.Children.Add(cProg);

            // Carte des résultats (remplie par RemplirResultats).
            var res = new StackPanel();
            var cRes = Carte(res, 18);
            p.Children.Add(cRes);

            // Captured by the closure below; starting at -1 means the first call with a session
            // always renders the results, since the computed size is never negative.
            int resultatsVus = -1;
            // Stored in the window's field, so any later call to `actualiser` refreshes the
            // controls of this page instance.
            actualiser = () =>
            {
                // Copies the shared session once so the whole refresh works on the same object
                // even if the field is replaced meanwhile.
                var s = session;
                cProg.Visibility = s == null ? Visibility.Collapsed : Visibility.Visible;
                if (s == null) { cRes.Visibility = Visibility.Collapsed; return; }
                pTitre.Text = (s.Termine ? T("Analyse terminée") : T("Analyse en cours")) + " — " + T(s.Type);
                var duree = DateTime.Now - s.Debut;
                // Progress counts scan roots, not files: a finished scan gives 1, zero roots gives
                // 0, and 3 of 12 roots done gives 0.25, shown as 25 %.
                double frac = s.Termine ? 1 : (s.RacinesTotal == 0 ? 0 : (double)s.RacinesFaites / s.RacinesTotal);
                // Dividing by at least one second avoids a zero divisor at start; for example 4
                // 500 files after 90 s gives 50 files/s.
                int vitesse = (int)(s.Analyses / Math.Max(1, duree.TotalSeconds));
                // Percentage and speed are shown only while running; the duration uses truncated
                // total minutes plus the seconds part, so 125 s shows as "2 min 5 s".
                pInfo.Text = (s.Termine ? "" : (int)(frac * 100) + " %  ·  ")
                              + s.Analyses.ToString("N0") + " " + T("fichiers analysés") + " · "
                              + s.Menaces + " " + T("menaces") + " · " + s.Suspects + " " + T("suspects")
                              + (s.Termine ? "" : " · " + vitesse + " " + T("fichiers/s"))
                              + " · " + (int)duree.TotalMinutes + " min " + duree.Seconds + " s";
                barre.Value = frac;
                pFich.Text = s.Termine ? "" : s.Courant;
                annuler.Visibility = s.Termine ? Visibility.Collapsed : Visibility.Visible;
                int taille;
                // A cheap change fingerprint: threat count plus 1000 per AI model file, so 3
                // results and 2 model files give 2003; both counts are read while holding the
                // Resultats lock.
                lock (s.Resultats) taille = s.Resultats.Count + s.FichiersIA.Count * 1000;
                // While the scan runs, an unchanged fingerprint means the results card is left as
                // is.
                if (taille == resultatsVus && !s.Termine) return;         // rien de nouveau
                // Once finished, the card is rebuilt one more time even with an unchanged
                // fingerprint, so the empty-state text switches to its finished wording; after
                // that, the Tag stops further rebuilds.
                if (taille == resultatsVus && s.Termine && resultatsVus >= 0 && res.Tag != null) return;
                resultatsVus = taille;
                // Marks that the final rebuild has been done, which the check above relies on.
                if (s.Termine) res.Tag = "fini";
                RemplirResultats(res, s);
                cRes.Visibility = Visibility.Visible;
            };
            // Sets the initial visibility of both cards for the current state when the page is
            // built.
            actualiser();

            // Planification.
            var plan = new StackPanel();
            plan.Children.Add(Titre(T("Analyse planifiée"), 15));
            plan.Children.Add(new Border { Height = 10 });
            var champH = Champ(r.HeurePlanifiee, 80);
            plan.Children.Add(Interrupteur(T("Analyse rapide chaque jour"),
                                           T("Lancée automatiquement à l'heure choisie, en arrière-plan."),
                                           r.AnalysePlanifiee, v => { r.AnalysePlanifiee = v; r.Enregistrer(); }));
            var ligne = new StackPanel { Orientation = Orientation.Horizontal };
            var lab = Txt(T("Heure (HH:MM)") + "   ", 13, Doux); lab.VerticalAlignment = VerticalAlignment.Center;
            ligne.Children.Add(lab);
            ligne.Children.Add(champH);
            var save = Bouton(T("Enregistrer"), () =>
            {
                TimeSpan t;
                // A parsed time is normalised to two-digit hours and minutes, so "9:5" is stored
                // as "09:05"; DernierePlanifiee is cleared before saving.
                if (TimeSpan.TryParse(champH.Text, out t)) { r.HeurePlanifiee = t.ToString(@"hh\:mm"); r.DernierePlanifiee = null; r.Enregistrer(); Message(T("Analyse planifiée"), T("Heure enregistrée") + " : " + r.HeurePlanifiee); }
                else Message(T("Heure invalide"), T("Écrivez l'heure sous la forme 12:30."));
            }, "secondaire");
            save.Margin = new Thickness(10, 0, 0, 0);
            ligne.Children.Add(save);
            plan.Children.Add(ligne);
            p.Children.Add(Carte(plan, 18));

            // Bases de signatures.
            var sigs = new StackPanel();
            sigs.Children.Add(Titre(T("Bases de signatures"), 15));
            sigs.Children.Add(new Border { Height = 8 });
            sigs.Children.Add(Txt(T("Empreintes intégrées et MalwareBazaar") + " : " + Moteur.Signatures.Count.ToString("N0"), 12.5, Doux));
            sigs.Children.Add(Txt("VirusShare : " + BaseVirale.NombreVirusShare.ToString("N0") + " " + T("empreintes"), 12.5, Doux));
            // A zero ClamAV count falls back to a hint: Freshclam() returning null yields the "not
            // installed" text, anything else yields the prompt to update.
            long cl = BaseVirale.NombreClamAV;
            sigs.Children.Add(Txt("ClamAV : " + (cl > 0 ? cl.ToString("N0") + " " + T("signatures")
                                    : (BaseVirale.Freshclam() == null ? T("non installé. Installez ClamAV (gratuit) pour ajouter ses millions de signatures.") : T("installé : cliquez sur Mettre à jour."))), 12.5, Doux));
            sigs.Children.Add(new Border { Height = 10 });
            var liCle = new StackPanel { Orientation = Orientation.Horizontal };
            var lCle = Txt(T("Clé abuse.ch (gratuite)") + "   ", 13, Doux); lCle.VerticalAlignment = VerticalAlignment.Center;
            liCle.Children.Add(lCle);
            // A null key is shown as an empty field.
            var champCle = Champ(r.CleAbuseCh ?? "", 300);
            liCle.Children.Add(champCle);
            var enregistrerCle = Bouton(T("Enregistrer"), () =>
            {
                // The key is trimmed before saving; an empty value is saved as well.
                r.CleAbuseCh = champCle.Text.Trim(); r.Enregistrer();
                Message(T("Bases de signatures"), T("Clé enregistrée."));
            }, "secondaire");
            enregistrerCle.Margin = new Thickness(10, 0, 0, 0);
            liCle.Children.Add(enregistrerCle);
            sigs.Children.Add(liCle);
            sigs.Children.Add(Txt(T("Créez-la sur auth.abuse.ch (compte gratuit) : elle donne accès aux nouveaux malwares et sites malveillants du jour."), 11.5, Discret));
            sigs.Children.Add(new Border { Height = 8 });
            var liVs = new StackPanel { Orientation = Orientation.Horizontal };
            var lVs = Txt(T("Listes VirusShare (131 000 empreintes chacune)") + "   ", 13, Doux); lVs.VerticalAlignment = VerticalAlignment.Center;
            liVs.Children.Add(lVs);
            var champVs = Champ(r.VirusShareFichiers.ToString(), 60);
            liVs.Children.Add(champVs);
            var enregistrerVs = Bouton(T("Enregistrer"), () =>
            {
                int nb;
                // Only whole numbers from 0 to 600 are accepted; anything else shows an error and
                // leaves the setting unchanged.
                if (int.TryParse(champVs.Text.Trim(), out nb) && nb >= 0 && nb <= 600) { r.VirusShareFichiers = nb; r.Enregistrer(); Message(T("Bases de signatures"), T("Nombre de listes enregistré.")); }
                else Message(T("Valeur invalide"), T("Indiquez un nombre entre 0 et 600."));
            }, "secondaire");
            enregistrerVs.Margin = new Thickness(10, 0, 0, 0);
            liVs.Children.Add(enregistrerVs);
            sigs.Children.Add(liVs);
            sigs.Children.Add(new Border { Height = 6 });
            sigs.Children.Add(Interrupteur(T("Mise à jour automatique chaque jour"),
                                           T("Télécharge les nouvelles signatures une fois par jour, en arrière-plan."),
                                           r.MajAutomatique, v => { r.MajAutomatique = v; r.Enregistrer(); }));
            // An empty or null last-update value is displayed as "jamais".
            string maj = string.IsNullOrEmpty(r.DerniereMajAuto) ? T("jamais") : r.DerniereMajAuto;
            sigs.Children.Add(Txt(T("Dernière mise à jour automatique") + " : " + maj, 11.5, Discret));
            var majBtn = Bouton(T("Mettre à jour maintenant"), () => MettreAJour(), "secondaire");
            majBtn.Margin = new Thickness(0, 12, 0, 0); majBtn.HorizontalAlignment = HorizontalAlignment.Left;
            sigs.Children.Add(majBtn);
            p.Children.Add(Carte(sigs, 18));

            // Historique des analyses passées.
            var hist = new StackPanel();
            hist.Children.Add(Titre(T("Historique des analyses"), 15));
            hist.Children.Add(new Border { Height = 8 });
            // Keeps scan entries only, reverses the journal's order and shows the first eight of
            // that reversed list.
            var analyses = Journal.Tous().Where(e => e.Type == "analyse").Reverse().Take(8).ToList();
            if (analyses.Count == 0) hist.Children.Add(Txt(T("Aucune analyse effectuée pour l'instant."), 12.5, Discret));
            foreach (var e in analyses) hist.Children.Add(LigneEvenement(e));
            p.Children.Add(Carte(hist, 18));

            return p;
        }

        /// <summary>Remplit la carte des résultats : menaces trouvées + modèles de langage détectés.</summary>
        private void RemplirResultats(StackPanel res, SessionAnalyse s)
        {
            // The card is always rebuilt from scratch, both from `actualiser` and from the row
            // action callbacks.
            res.Children.Clear();
            // Snapshots are taken under each list's lock so the scan can keep adding entries while
            // the rows are built; threats are sorted by descending score.
            List<Verdict> liste; lock (s.Resultats) liste = s.Resultats.OrderByDescending(v => v.Score).ToList();
            List<Verdict> ia; lock (s.FichiersIA) ia = s.FichiersIA.ToList();
            var reg = Reglages.Actuel;

            var tete = new Grid();
            tete.ColumnDefinitions.Add(new ColumnDefinition());
            tete.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tete.Children.Add(Titre(liste.Count == 0 ? T("Aucune menace trouvée") : (liste.Count + " " + T("éléments à examiner")), 15));
            // Only results whose file still exists count for the group action, and its button
            // appears only when there are at least two.
            var tout = liste.Where(v => File.Exists(v.Chemin)).ToList();
            if (tout.Count > 1)
            {
                var tbtn = Bouton(T("Tout mettre en quarantaine"), () =>
                {
                    int n = 0;
                    // Counts only files for which MettreFichier returns non-null, and logs that
                    // count as one journal entry; the card is then rebuilt, so each row checks
                    // File.Exists again.
                    foreach (var v in tout) if (Quarantaine.MettreFichier(v.Chemin, v.Nom, v.Resume) != null) n++;
                    Journal.Ajouter("menace", "moyenne", T("Mise en quarantaine groupée"), n + " " + T("éléments"), null, T("Quarantaine"));
                    RemplirResultats(res, s);
                }, "danger");
                Grid.SetColumn(tbtn, 1);
                tete.Children.Add(tbtn);
            }
            res.Children.Add(tete);

            if (liste.Count == 0)
            {
                // The empty-state text depends on whether the scan is finished.
                var vide = Txt(s.Termine ? T("Les fichiers analysés ne présentent pas de danger connu.")
                                         : T("Pour l'instant, rien de suspect."), 12.5, Discret);
                vide.Margin = new Thickness(0, 6, 0, 0);
                res.Children.Add(vide);
            }
            // At most 200 threat rows are built; each row's callback rebuilds this same card for
            // the same session.
            foreach (var v in liste.Take(200))
                res.Children.Add(LigneVerdict(v, () => RemplirResultats(res, s)));

            if (ia.Count > 0)
            {
                res.Children.Add(Separateur());
                res.Children.Add(Titre(T("Modèles d'IA trouvés sur le disque"), 14));
                var sous = Txt(T("Ces fichiers ne sont pas dangereux en eux-mêmes : ils permettent de faire tourner une IA hors ligne sur ce PC."), 12, Discret);
                sous.Margin = new Thickness(0, 4, 0, 8);
                res.Children.Add(sous);
                // At most 50 AI model files are listed.
                foreach (var f in ia.Take(50))
                    res.Children.Add(LigneFichierSimple(f.Chemin, f.Resume));
            }
        }

        /// <summary>Une ligne de menace avec ses boutons d'action.</summary>
        private UIElement LigneVerdict(Verdict v, Action apres)
        {
            var g = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var milieu = new StackPanel();
            var ligne = new StackPanel { Orientation = Orientation.Horizontal };
            // Any level other than Niveau.Menace is shown with the orange "Suspect" pill.
            ligne.Children.Add(v.Niveau == Niveau.Menace ? Pastille(T("Menace"), RougeDoux, Rouge)
                                                         : Pastille(T("Suspect"), OrangeDoux, Orange));
            // The displayed score is capped at 100, so a raw score of 140 shows as 100.
            ligne.Children.Add(Txt(v.Nom + "  ·  " + T("score") + " " + Math.Min(100, v.Score), 13, Texte, true));
            milieu.Children.Add(ligne);
            var chemin = new TextBlock
            {
                Text = v.Chemin, FontSize = 11.5, Foreground = Doux, FontFamily = Mono,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 2),
                ToolTip = v.Chemin
            };
            milieu.Children.Add(chemin);
            // MITRE ATT&CK identifiers are appended in brackets only when the verdict has any.
            milieu.Children.Add(Txt(v.Resume + (v.Mitre.Count > 0 ? "   [MITRE ATT&CK : " + string.Join(", ", v.Mitre.ToArray()) + "]" : ""), 12, Discret));
            g.Children.Add(milieu);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            // Existence is checked once, when the row is built; a file that no longer exists gets
            // a "Traité" pill instead of action buttons.
            bool encore = File.Exists(v.Chemin);
            if (encore)
            {
                actions.Children.Add(Bouton(T("Quarantaine"), () =>
                {
                    var qe = Quarantaine.MettreFichier(v.Chemin, v.Nom, v.Resume);
                    // A null result from MettreFichier is treated as failure and nothing is
                    // logged; `apres` runs in both cases so the list is refreshed.
                    if (qe == null) Message(T("Quarantaine impossible"), T("Le fichier est verrouillé ou protégé. Relancez l'analyse après un redémarrage."));
                    else Journal.Ajouter("menace", "moyenne", T("Mis en quarantaine par l'utilisateur"), v.Nom, v.Chemin, T("Quarantaine"));
                    apres();
                }, v.Niveau == Niveau.Menace ? "danger" : "secondaire"));
                actions.Children.Add(Bouton(T("Bac à sable"), () => BacASable(v.Chemin), "fantome"));
                actions.Children.Add(Bouton(T("Exclure"), () =>
                {
                    // Excluding is gated by Autoriser; a refusal returns without changing settings
                    // or logging.
                    if (!Autoriser()) return;
                    var rr = Reglages.Actuel;
                    // The path is added and saved only if absent, but the journal entry is written
                    // either way.
                    if (!rr.Exclusions.Contains(v.Chemin)) { rr.Exclusions.Add(v.Chemin); rr.Enregistrer(); }
                    Journal.Ajouter("info", "info", T("Ajouté aux exclusions"), v.Nom, v.Chemin, T("Exclu"));
                    apres();
                }, "fantome"));
            }
            else
            {
                actions.Children.Add(Pastille(T("Traité"), VertDoux, Vert));
            }
            Grid.SetColumn(actions, 1);
            g.Children.Add(actions);
            return g;
        }

        /// <summary>Une ligne des modèles de langage trouvés : chemin + détail.</summary>
        private UIElement LigneFichierSimple(string chemin, string detail)
        {
            // The path takes the stretching first column and is trimmed with an ellipsis, with the
            // full path in the tooltip; the detail sits in the auto-sized column on the right.
            var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(new TextBlock
            {
                Text = chemin, FontSize = 11.5, Foreground = Doux, FontFamily = Mono,
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = chemin,
                VerticalAlignment = VerticalAlignment.Center
            });
            var t = Txt(detail, 11.5, Discret); t.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(t, 1);
            g.Children.Add(t);
            return g;
        }

        // Bac à sable : ouvre le dossier du fichier dans un bac à sable Windows jetable, sans réseau, en lecture seule.
        private void BacASable(string fichier)
        {
            // Windows Sandbox is detected only by the presence of WindowsSandbox.exe in the system
            // directory.
            string exe = Path.Combine(Environment.SystemDirectory, "WindowsSandbox.exe");
            if (!File.Exists(exe))
            {
                Message(T("Bac à sable indisponible"),
                        T("Le bac à sable Windows n'est pas activé sur ce PC (il existe sur Windows 10/11 Professionnel et Entreprise : « Activer ou désactiver des fonctionnalités Windows » > « Bac à sable Windows »). En attendant, gardez le fichier en quarantaine."));
                return;
            }
            // The whole folder containing the file is mapped, not the file alone.
            string dossier = Path.GetDirectoryName(fichier);
            // A fixed file name in the temp folder is used, so each call overwrites the previous
            // configuration.
            string wsb = Path.Combine(Path.GetTempPath(), "vdav-bac-a-sable.wsb");
            // SecurityElement.Escape escapes XML special characters in the path. The configuration
            // turns networking off, maps the folder read-only to C:\Echantillon and opens Explorer
            // on it at logon.
            var xml = "<Configuration><Networking>Disable</Networking>" +
                      "<MappedFolders><MappedFolder><HostFolder>" + System.Security.SecurityElement.Escape(dossier) + "</HostFolder>" +
                      "<SandboxFolder>C:\\Echantillon</SandboxFolder><ReadOnly>true</ReadOnly></MappedFolder></MappedFolders>" +
                      "<LogonCommand><Command>explorer.exe C:\\Echantillon</Command></LogonCommand></Configuration>";
            File.WriteAllText(wsb, xml, System.Text.Encoding.UTF8);
            // Shell execution opens the .wsb file through its file association instead of running
            // it as a program.
            Process.Start(new ProcessStartInfo(wsb) { UseShellExecute = true });
            // Logs the file name and full path together with the sandbox settings that were
            // applied.
            Journal.Ajouter("info", "info", T("Fichier ouvert dans le bac à sable"), Path.GetFileName(fichier), fichier, T("Bac à sable, réseau coupé, lecture seule"));
        }
    }
}
