/*
 * Builds the window's password, PIN, backup-import and recovery-key dialogs, the first-run wizard,
 * the lock screen, the access-recovery screen and the second-factor prompt, and wires each one to
 * CoffreFort. Full screens (the wizard and each card made by CarteEcran) empty the children and
 * columns of coque and refill it. The smaller panels are shown through Dialogue and dismissed with
 * Fermer. Each ChampMdp is emptied with Vider once its text has been taken for submission, either
 * just before or just after the call that uses it. The wizard runs Creer, then the recovery-key
 * screen, then DialogueQuestions(true). The recovery screen signs in by questions or by key, then
 * opens DialogueNouveauMdp, whose callback runs ChangerMdp and ApresConnexion.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorteTro
{
    /// <summary>
    /// Assistant de premier demarrage : mot de passe principal, option clic droit.
    /// </summary>
    public partial class Fenetre
    {
        // ------------------------------------------------------------------ dialogues

        /// <summary>Definir un nouveau mot de passe (avec jauge et confirmation).</summary>
        private void DialogueNouveauMdp(string titre, Action<string> valider)
        {
            StackPanel panneau = new StackPanel();
            panneau.Children.Add(Txt(titre, 18, FontWeights.SemiBold, null));

            ChampMdp c1 = new ChampMdp(T("Nouveau mot de passe")) { Margin = new Thickness(0, 14, 0, 0) };
            panneau.Children.Add(c1);

            Jauge jauge = new Jauge();
            panneau.Children.Add(jauge);

            TextBlock etiq2 = Txt(T("Confirmez le mot de passe"), 12.5, FontWeights.Normal, Doux);
            etiq2.Margin = new Thickness(0, 10, 0, 6);
            panneau.Children.Add(etiq2);

            ChampMdp c2 = new ChampMdp(T("Confirmation"));
            panneau.Children.Add(c2);

            // The fields and their labels go in as two parallel arrays in the same order, so the
            // first label belongs to c1 and the second to c2; keep both arrays aligned if a field
            // is added.
            panneau.Children.Add(BoutonSaisieProtegee(titre, null, new ChampMdp[] { c1, c2 },
                new string[] { T("Nouveau mot de passe"), T("Confirmez le mot de passe") }));

            // Starts empty; verifier writes the mismatch message here and clears it again as
            // either field changes.
            TextBlock err = Txt("", 13, FontWeights.Normal, Danger);
            err.Margin = new Thickness(0, 8, 0, 0);
            panneau.Children.Add(err);

            StackPanel boutons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // Annuler, and Escape through IsCancel, close the panel with Fermer without calling
            // valider, so the caller's callback never runs on cancel.
            Button annuler = Bouton(T("Annuler"), "Secondaire", Fermer, null);
            annuler.IsCancel = true;
            // No action is passed here; the click handler is attached further down, once verifier
            // exists. IsDefault lets Enter press the button, but only while verifier keeps it
            // enabled.
            Button ok = Bouton(T("Valider"), "Primaire", null, null);
            ok.IsDefault = true;
            ok.Margin = new Thickness(8, 0, 0, 0);

            // Both conditions must hold to enable Valider: ForceMdp accepts the gauge's evaluation
            // of the first field, and the two entries are equal. The mismatch message is held back
            // while the confirmation is still empty. For example, "abc" and "" gives no message
            // but a disabled button; "abc" and "ab" shows the message.
            Action verifier = () =>
            {
                // The gauge is updated first because the next line reads jauge.Eval; reversing the
                // two would judge the new text against the previous evaluation.
                jauge.Maj(c1.Texte);
                bool accepte = ForceMdp.Acceptable(jauge.Eval, c1.Texte) && c1.Texte == c2.Texte;
                ok.IsEnabled = accepte;
                err.Text = (c2.Texte.Length > 0 && c1.Texte != c2.Texte)
                    ? T("Les deux mots de passe ne correspondent pas.") : "";
            };
            // Both fields trigger the same check, so editing either the password or its
            // confirmation re-evaluates the button and the message.
            c1.Change += new Action(verifier);
            c2.Change += new Action(verifier);

            ok.Click += (s, e) =>
            {
                // The text is copied before the fields are emptied. The dialog is then closed
                // before valider runs, so the callback is free to change the screen or open
                // another panel.
                string nouveau = c1.Texte;
                c1.Vider();
                c2.Vider();
                Fermer();
                // Because the dialog is already closed, any exception from valider appears in a
                // separate Message rather than in err, and the user must reopen the dialog to try
                // again.
                try { valider(nouveau); }
                catch (Exception ex) { Message(T("Erreur"), ex.Message, true); }
            };

            boutons.Children.Add(annuler);
            boutons.Children.Add(ok);
            panneau.Children.Add(boutons);

            // Runs once by hand so the gauge, the button state and the message match the empty
            // fields before any Change event has fired.
            verifier();
            Dialogue(panneau, 480);
            // Focus is requested only after Dialogue has received the panel.
            c1.Focaliser();
        }

        /// <summary>Definir un code PIN de deverrouillage rapide.</summary>
        private void DialoguePin()
        {
            // The PIN panel is built inside the callback handed to ConfirmerAvecMdp, so nothing
            // below is shown until that method invokes it.
            ConfirmerAvecMdp(T("Définir un code PIN"), T("Le PIN permet d'ouvrir SELTARIX Coffre rapidement sur ce PC."), () =>
            {
                StackPanel panneau = new StackPanel();
                panneau.Children.Add(Txt(T("Nouveau code PIN"), 18, FontWeights.SemiBold, null));

                // Both boxes cap input at six characters.
                PasswordBox p1 = new PasswordBox { MaxLength = 6, Margin = new Thickness(0, 14, 0, 8) };
                AutomationNom(p1, "PIN");
                PasswordBox p2 = new PasswordBox { MaxLength = 6 };
                AutomationNom(p2, T("Confirmation du PIN"));
                panneau.Children.Add(p1);
                panneau.Children.Add(Txt(T("Confirmez le PIN"), 12.5, FontWeights.Normal, Doux));
                panneau.Children.Add(p2);

                TextBlock err = Txt("", 13, FontWeights.Normal, Danger);
                err.Margin = new Thickness(0, 8, 0, 0);
                panneau.Children.Add(err);

                StackPanel boutons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0)
                };
                Button annuler = Bouton(T("Annuler"), "Secondaire", Fermer, null);
                annuler.IsCancel = true;
                Button ok = Bouton(T("Valider"), "Primaire", () =>
                {
                    // A mismatch is reported in err and the handler returns, leaving the dialog
                    // open with both entries as typed.
                    if (p1.Password != p2.Password) { err.Text = T("Les deux PIN ne correspondent pas."); return; }
                    string pin = p1.Password;
                    // The PIN is refused if it appears in this list or if it is one repeated
                    // character: "7777" has one distinct character and is refused, "2580" is in
                    // the list. An empty PIN has zero distinct characters, so this check does not
                    // catch it.
                    string[] suites = { "1234", "0000", "1111", "123456", "000000", "4321", "1212", "2580" };
                    if (suites.Contains(pin) || pin.Distinct().Count() == 1)
                    {
                        err.Text = T("Ce PIN est trop facile à deviner.");
                        return;
                    }

                    // Fermer and Rafraichir run only after DefinirPin returns. If DefinirPin
                    // throws, its message goes to err and the dialog stays open.
                    try
                    {
                        CoffreFort.DefinirPin(pin);
                        Fermer();
                        Rafraichir();
                    }
                    catch (Exception ex) { err.Text = ex.Message; }
                }, null);
                ok.IsDefault = true;
                ok.Margin = new Thickness(8, 0, 0, 0);

                boutons.Children.Add(annuler);
                boutons.Children.Add(ok);
                panneau.Children.Add(boutons);

                // Width 400, narrower than the password dialogs.
                Dialogue(panneau, 400);
                p1.Focus();
            });
        }

        /// <summary>Import d'une sauvegarde : mot de passe de la sauvegarde.</summary>
        private void DialogueImportSauvegarde(string fichier)
        {
            StackPanel panneau = new StackPanel();
            panneau.Children.Add(Txt(T("Importer une sauvegarde"), 18, FontWeights.SemiBold, null));

            // The text warns that the current configuration will be replaced; the import itself
            // happens in CoffreFort.Importer.
            TextBlock info = Txt(
                T("La configuration actuelle sera remplacée. Saisissez le mot de passe principal de la sauvegarde."),
                13.5, FontWeights.Normal, Doux);
            info.Margin = new Thickness(0, 8, 0, 14);
            panneau.Children.Add(info);

            ChampMdp champ = new ChampMdp(T("Mot de passe de la sauvegarde"));
            panneau.Children.Add(champ);

            TextBlock err = Txt("", 13, FontWeights.Normal, Danger);
            err.Margin = new Thickness(0, 8, 0, 0);
            panneau.Children.Add(err);

            StackPanel boutons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            Button annuler = Bouton(T("Annuler"), "Secondaire", Fermer, null);
            annuler.IsCancel = true;
            Button ok = Bouton(T("Importer"), "Primaire", () =>
            {
                // The field is emptied before Importer runs, so after a failure the user types the
                // backup password again. The error stays inside this dialog.
                string mdp = champ.Texte;
                champ.Vider();
                try
                {
                    CoffreFort.Importer(fichier, mdp);
                    Fermer();
                    // After a successful import the whole shell is rebuilt with ConstruireCoque,
                    // so every screen reflects the restored configuration. The confirmation
                    // Message comes last.
                    ConstruireCoque();
                    Message(T("Sauvegarde importée"), T("La configuration a été restaurée."), false);
                }
                catch (Exception ex) { err.Text = ex.Message; }
            }, null);
            ok.IsDefault = true;
            ok.Margin = new Thickness(8, 0, 0, 0);
            boutons.Children.Add(annuler);
            boutons.Children.Add(ok);
            panneau.Children.Add(boutons);

            Dialogue(panneau, 480);
            champ.Focaliser();
        }

        /// <summary>Affiche la cle de recuperation ; bouton Continuer grise tant que
        /// l'utilisateur n'a pas coche "je l'ai notee".</summary>
        private void AfficherCleRecuperation(string cle, Action ensuite)
        {
            StackPanel panneau = new StackPanel();

            StackPanel titre = new StackPanel { Orientation = Orientation.Horizontal };
            titre.Children.Add(Glyphe("\uE72E", 22, AccentTexte));
            TextBlock txt = Txt(T("Votre clé de récupération"), 19, FontWeights.SemiBold, null);
            txt.Margin = new Thickness(10, 0, 0, 0);
            titre.Children.Add(txt);
            panneau.Children.Add(titre);

            TextBlock explication = Txt(
                T("C'est le seul moyen de retrouver vos données si vous oubliez votre mot de passe. "
                  + "Elle ne sera plus jamais affichée. Imprimez-la ou recopiez-la sur papier et rangez-la "
                  + "en lieu sûr — pas dans un fichier sur ce PC."),
                13.5, FontWeights.Normal, Doux);
            explication.Margin = new Thickness(0, 10, 0, 16);
            panneau.Children.Add(explication);

            // The key sits alone in a bordered box, in a monospaced font at size 22, centred.
            Border boite = new Border
            {
                Background = Fond,
                BorderBrush = Accent,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16)
            };
            boite.Child = new TextBlock
            {
                Text = cle,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = Texte,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            panneau.Children.Add(boite);

            WrapPanel ligneBoutons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            ligneBoutons.Children.Add(Bouton(T("Imprimer"), "Secondaire", delegate () { Imprimer(cle); }, "\uE749"));
            // The copy button passes the key to CopierTemporaire; the print button passes it to
            // Imprimer.
            Button copier = Bouton(T("Copier (60 s)"), "Secondaire", delegate () { CopierTemporaire(cle); }, "\uE8C8");
            copier.Margin = new Thickness(8, 0, 0, 0);
            ligneBoutons.Children.Add(copier);
            panneau.Children.Add(ligneBoutons);

            CheckBox confirme = new CheckBox
            {
                Content = T("J'ai rangé ma clé de récupération en lieu sûr"),
                Margin = new Thickness(0, 18, 0, 0)
            };
            panneau.Children.Add(confirme);

            // Continuer closes the panel before calling ensuite. When ensuite is null, the button
            // only closes the panel.
            Button ok = Bouton(T("Continuer"), "Primaire", delegate ()
            {
                Fermer();
                if (ensuite != null) ensuite();
            }, null);
            // Starts disabled; only the checkbox handler below can enable it.
            ok.IsEnabled = false;
            ok.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            ok.Margin = new Thickness(0, 16, 0, 0);
            // IsChecked is a nullable bool, so the comparison with true treats both unchecked and
            // null as not confirmed; unchecking the box disables Continuer again.
            confirme.Click += delegate (object s, RoutedEventArgs e) { ok.IsEnabled = confirme.IsChecked == true; };
            panneau.Children.Add(ok);

            // The dialog has no Cancel button. In the wizard Escape is unhooked too, so the user
            // can only leave through Continuer once the box is checked.
            Dialogue(panneau, 560);
            // Runs after Dialogue, which is where the Escape handler is in place to be removed;
            // without ensuite the panel keeps its usual Escape behaviour.
            if (ensuite != null) voile.KeyDown -= FermerSurEchap;
        }

        /// <summary>Impression physique de la cle de recuperation (dialogue Windows standard).</summary>
        private void Imprimer(string cle)
        {
            System.Windows.Controls.PrintDialog dlg = new System.Windows.Controls.PrintDialog();
            // A cancelled print dialog returns false, or null, and nothing is printed.
            if (dlg.ShowDialog() != true) return;

            // The page is built in code and never added to a window; it uses a fixed width of 600
            // with a margin of 60.
            StackPanel page = new StackPanel { Margin = new Thickness(60), Width = 600 };
            page.Children.Add(new TextBlock
            {
                Text = "SELTARIX Sécurité — " + T("clé de récupération"),
                FontSize = 22,
                FontWeight = FontWeights.Bold
            });
            page.Children.Add(new TextBlock
            {
                Text = DateTime.Now.ToString("dd/MM/yyyy") + " · " + Environment.MachineName,
                FontSize = 13,
                Margin = new Thickness(0, 6, 0, 24),
                Foreground = System.Windows.Media.Brushes.Gray
            });
            page.Children.Add(new TextBlock
            {
                Text = cle,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 26,
                FontWeight = FontWeights.Bold
            });
            page.Children.Add(new TextBlock
            {
                Text = T("Sans mot de passe ni cette clé, les données chiffrées sont irrécupérables. "
                       + "Conservez cette feuille en lieu sûr."),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Thickness(0, 24, 0, 0)
            });

            // An element outside any visual tree has no layout, so it is measured against the
            // printable area and arranged at its desired size; without these two calls PrintVisual
            // would get an element of zero size.
            page.Measure(new System.Windows.Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight));
            page.Arrange(new Rect(new System.Windows.Point(0, 0), page.DesiredSize));
            // The second argument is the job description shown in the print queue.
            dlg.PrintVisual(page, "SELTARIX Sécurité");
        }

        // ------------------------------------------------------------------ assistant

        private void AfficherAssistant()
        {
            // The shell's children and column definitions are cleared, but its row definitions are
            // kept, as in CarteEcran.
            coque.Children.Clear();
            coque.ColumnDefinitions.Clear();

            Grid grille = new Grid();
            Border carte = new Border
            {
                Background = Panneau,
                BorderBrush = Bord,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(36),
                Width = 560,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            StackPanel c = new StackPanel();

            StackPanel entete = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
            entete.Children.Add(new Image
            {
                Source = ImageDe(Icones.Dessiner(96)),
                Width = 48,
                Height = 48
            });
            StackPanel titres = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            titres.Children.Add(Txt(T("Bienvenue dans SELTARIX Coffre"), 22, FontWeights.Bold, null));
            titres.Children.Add(Txt(T("Étape 1 sur 3 — créez votre mot de passe principal"), 13, FontWeights.Normal, Doux));
            entete.Children.Add(titres);
            c.Children.Add(entete);

            // Choix de la langue de l'interface.
            WrapPanel langues = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            // Each entry is a pair of language code and display name; the code is what gets stored
            // in Publics.Langue.
            string[][] listeLangues = new string[][] { new string[] { "fr", "Français" }, new string[] { "en", "English" } };
            foreach (string[] l in listeLangues)
            {
                string code = l[0];
                // IsChecked is set in the initializer, before the Checked handler is attached, so
                // pre-selecting the stored language does not call ChangerLangue and rebuild the
                // screen.
                RadioButton rb = new RadioButton
                {
                    Content = l[1],
                    GroupName = "lg",
                    IsChecked = (CoffreFort.Publics.Langue == code)
                };
                // Choosing another language rebuilds the whole window through ChangerLangue, so
                // anything already typed in the wizard is discarded.
                rb.Checked += delegate (object s, RoutedEventArgs e) { ChangerLangue(code); };
                langues.Children.Add(rb);
            }
            c.Children.Add(langues);

            c.Children.Add(Txt(T("Ce mot de passe protège tous vos dossiers. Il n'est jamais enregistré : "
                + "personne, pas même nous, ne peut le retrouver."), 13.5, FontWeights.Normal, Doux));

            ChampMdp m1 = new ChampMdp(T("Mot de passe principal"));
            m1.Margin = new Thickness(0, 16, 0, 0);
            c.Children.Add(m1);

            Jauge jauge = new Jauge();
            c.Children.Add(jauge);

            TextBlock etiq2 = Txt(T("Confirmez le mot de passe"), 12.5, FontWeights.Normal, Doux);
            etiq2.Margin = new Thickness(0, 12, 0, 6);
            c.Children.Add(etiq2);

            ChampMdp m2 = new ChampMdp(T("Confirmation"));
            c.Children.Add(m2);

            c.Children.Add(BoutonSaisieProtegee(
                T("Bienvenue dans SELTARIX Coffre"), null, new ChampMdp[] { m1, m2 },
                new string[] { T("Mot de passe principal"), T("Confirmez le mot de passe") }));

            Button generer = Bouton(T("Générer un mot de passe fort"), "Fantome", null, "\uE8D7");
            generer.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            generer.Margin = new Thickness(0, 6, 0, 0);
            c.Children.Add(generer);

            // Checked by default; its value is read only when the vault is created.
            CheckBox ciClic = new CheckBox
            {
                Content = T("Ajouter SELTARIX Coffre au clic droit de l'explorateur"),
                IsChecked = true,
                Margin = new Thickness(0, 14, 0, 0)
            };
            c.Children.Add(ciClic);

            TextBlock errAss = Txt("", 13, FontWeights.Normal, Danger);
            errAss.Margin = new Thickness(0, 8, 0, 0);
            c.Children.Add(errAss);

            // Like the other dialogs, the button is created without an action; its click handler
            // is attached below, once miseAJour exists.
            var okAss = Bouton(T("Créer mon coffre-fort"), "Primaire", null, "\uE72E");
            okAss.IsDefault = true;
            okAss.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            okAss.Margin = new Thickness(0, 16, 0, 0);

            // The same rule as in DialogueNouveauMdp: the gauge is updated first, then the button
            // is enabled only for an acceptable password with a matching confirmation. The message
            // waits until the confirmation is non-empty.
            Action miseAJour = () =>
            {
                jauge.Maj(m1.Texte);
                bool correspond = m1.Texte == m2.Texte;
                okAss.IsEnabled = ForceMdp.Acceptable(jauge.Eval, m1.Texte) && correspond;
                errAss.Text = (m2.Texte.Length > 0 && !correspond)
                    ? T("Les deux mots de passe ne correspondent pas.") : "";
            };
            m1.Change += new Action(miseAJour);
            m2.Change += new Action(miseAJour);

            // The generated password is written into both fields. miseAJour is then called
            // directly, so the gauge and the button reflect it without depending on Change events.
            // Finally both fields are switched to visible text so the user can note it.
            generer.Click += (s, e) =>
            {
                string fort = ForceMdp.Generer();
                m1.Texte = fort;
                m2.Texte = fort;
                miseAJour();
                m1.Afficher = true;
                m2.Afficher = true;
            };

            okAss.Click += delegate (object s, RoutedEventArgs e)
            {
                // The password is kept in a local variable before both fields are cleared, so the
                // fields are empty whether Creer succeeds or fails.
                string mdp = m1.Texte;
                m1.Vider();
                m2.Vider();
                // The checkbox is read here, on the UI thread, because the work passed to Tache
                // runs off that thread, where WPF controls must not be touched.
                bool clicDroit = ciClic.IsChecked == true;
                // Written by the background work and read by the success continuation, which shows
                // it on the key screen.
                string cle = null;
                // Creer derives two Argon2id keys: it runs off the UI thread behind a progress
                // panel. On failure the error is shown in the wizard and no key is created.
                Tache(T("Création du coffre-fort…"), p =>
                {
                    p(0.1, T("Dérivation de la clé (Argon2id, 256 Mo)…"));
                    // Cle de recuperation : renvoyee par Creer, affichee une seule fois.
                    cle = CoffreFort.Creer(mdp);
                    // Any failure to install the Explorer entry is swallowed, so vault creation
                    // still succeeds without the right-click option.
                    if (clicDroit) try { Explorateur.Installer(); } catch { }
                },
                // After the key screen comes step 3 (security questions), which ends in
                // ApresConnexion.
                () => AfficherCleRecuperation(cle, () => DialogueQuestions(true)),
                ex => errAss.Text = ex.Message);
            };

            c.Children.Add(okAss);
            // Sets the initial state: empty gauge, disabled button, no message.
            miseAJour();

            carte.Child = c;
            grille.Children.Add(carte);
            this.coque.Children.Add(grille);
            // Focus is posted at Input priority, so it happens after the card has been added and
            // laid out.
            this.Dispatcher.BeginInvoke(new Action(() => m1.Focaliser()),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>Langue de l'interface : enregistrée (EnregistrerPublics règle aussi Textes.Langue), puis tout est reconstruit.</summary>
        void ChangerLangue(string code)
        {
            // The code is stored first, so both the save and the rebuild see the new language.
            CoffreFort.Publics.Langue = code;
            // If saving fails, Textes.Langue is set directly, so the interface still switches
            // language for this session even though nothing was stored.
            try { CoffreFort.EnregistrerPublics(); } catch { Textes.Langue = code; }
            // Rebuilds everything; whatever was on screen, including typed text, is recreated from
            // scratch.
            Construire();
        }

        // ------------------------------------------------------------------ connexion

        /// <summary>Carte centrée dans la coque (écrans de connexion et de récupération).
        /// La coque garde ses lignes d'origine : seuls ses enfants et ses colonnes sont vidés.</summary>
        StackPanel CarteEcran(string titre, string sousTitre)
        {
            coque.Children.Clear();
            coque.ColumnDefinitions.Clear();
            Border carte = new Border
            {
                Background = Panneau, BorderBrush = Bord, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(36), Width = 480,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            StackPanel c = new StackPanel();
            StackPanel entete = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
            // A failure to draw or load the icon is ignored; the header is then shown without the
            // image.
            try { entete.Children.Add(new Image { Source = ImageDe(Icones.Dessiner(96)), Width = 44, Height = 44 }); } catch { }
            StackPanel titres = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            titres.Children.Add(Txt(titre, 21, FontWeights.Bold, null));
            if (sousTitre != null) titres.Children.Add(Txt(sousTitre, 13, FontWeights.Normal, Doux));
            entete.Children.Add(titres);
            c.Children.Add(entete);
            // The content scrolls inside the card when it grows taller than the window, as with
            // the three security questions.
            carte.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = c };
            // The card spans two rows and two columns of the shell's grid, so it is centred over
            // that area rather than a single cell.
            Grid.SetColumnSpan(carte, 2); Grid.SetRowSpan(carte, 2);
            coque.Children.Add(carte);
            // Callers get the inner stack under the header and append their own controls to it.
            return c;
        }

        /// <summary>Écran de connexion : mot de passe (ou PIN), Windows Hello, mot de passe oublié.</summary>
        void AfficherConnexion()
        {
            StackPanel c = CarteEcran(T("SELTARIX Coffre est verrouillé"), null);
            string libelle = T("Mot de passe principal");
            ChampMdp champ = new ChampMdp(libelle);
            c.Children.Add(champ);
            c.Children.Add(BoutonSaisieProtegee(T("SELTARIX Coffre est verrouillé"), null, new ChampMdp[] { champ }, new string[] { libelle }));
            TextBlock err = Txt("", 13, FontWeights.Normal, Danger);
            err.Margin = new Thickness(0, 8, 0, 0);
            c.Children.Add(err);

            // Every way in ends the same: success opens the shell, a refusal shows how many
            // tries are left before the lockout, and a lockout or other error shows its message.
            Action<Func<bool>> tenter = essai =>
            {
                err.Text = "";
                // The wait cursor is shown for the duration of the attempt; the finally block
                // restores it and empties the field in every outcome, including an exception.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                bool ok;
                try { ok = essai(); }
                catch (Exception ex) { err.Text = ex.Message; return; }
                finally { System.Windows.Input.Mouse.OverrideCursor = null; champ.Vider(); }
                if (ok) { ApresConnexion(); return; }
                // After a refusal, an active lockout takes precedence over the try count.
                TimeSpan bloque = CoffreFort.BlocageRestant();
                if (bloque > TimeSpan.Zero) { err.Text = new TentativeBloquee(bloque).Message; return; }
                // % binds before -, so this is MaxEchecs minus the failures within the current
                // cycle. With MaxEchecs at 5, 2 failures give 3 tries left, and 7 failures also
                // give 3.
                int reste = CoffreFort.MaxEchecs - CoffreFort.EchecsConsecutifs % CoffreFort.MaxEchecs;
                err.Text = T("Identifiants incorrects.") + " " + reste + T(" essai(s) avant blocage temporaire.");
                champ.Focaliser();
            };

            Button ok2 = Bouton(T("Déverrouiller"), "Primaire", () =>
            {
                // The text is read before tenter runs, because tenter empties the field in its
                // finally block.
                string m = champ.Texte;
                // 4 to 6 digits go to the PIN when one is set; anything else is the password.
                bool pin = CoffreFort.PinActif && m.Length >= 4 && m.Length <= 6 && m.All(char.IsDigit);
                tenter(() => pin ? CoffreFort.ConnecterPin(m) : CoffreFort.Connecter(m));
            }, "\uE785");
            ok2.IsDefault = true;
            ok2.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            ok2.Margin = new Thickness(0, 14, 0, 0);
            c.Children.Add(ok2);

            if (CoffreFort.HelloActif)
            {
                // Shown only when Hello is enabled; it goes through tenter, so errors and try
                // counts display as for the password. It passes the value of Poignee() to
                // ConnecterHello.
                Button hello = Bouton(T("Se connecter avec Windows Hello"), "Secondaire", () => tenter(() => CoffreFort.ConnecterHello(Poignee())), "\uE8D7");
                hello.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                hello.Margin = new Thickness(0, 8, 0, 0);
                c.Children.Add(hello);
            }
            // Replaces the lock card with the recovery card; Annuler on that card brings this
            // screen back.
            Button oubli = Bouton(T("Mot de passe oublié ?"), "Fantome", AfficherRecuperation, null);
            oubli.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            oubli.Margin = new Thickness(0, 10, 0, 0);
            c.Children.Add(oubli);
            // Focus is posted at Input priority, after the card is in place.
            this.Dispatcher.BeginInvoke(new Action(() => champ.Focaliser()), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>Mot de passe oublié : questions de sécurité (si définies) ou clé de récupération,
        /// puis nouveau mot de passe principal.</summary>
        void AfficherRecuperation()
        {
            StackPanel c = CarteEcran(T("Récupérer l'accès"), null);
            StackPanel corps = new StackPanel();
            c.Children.Add(corps);
            // Created here but added to the card only after corps, so it stays below whichever
            // content corps holds as it is switched between questions, key and new-password
            // button.
            TextBlock err = Txt("", 13, FontWeights.Normal, Danger);
            err.Margin = new Thickness(0, 8, 0, 0);

            // Once connected, the new password is chosen in a dialog. Should that dialog be
            // cancelled, the card keeps a button to reopen it.
            Action nouveauMdp = () => DialogueNouveauMdp(T("Choisissez un nouveau mot de passe principal"), m =>
            {
                // Exceptions from ChangerMdp or ApresConnexion are caught by the click handler in
                // DialogueNouveauMdp and shown in a Message.
                CoffreFort.ChangerMdp(m);
                ApresConnexion();
                Message(T("Accès récupéré"), T("Votre nouveau mot de passe est actif. Pensez à générer une nouvelle clé de récupération dans les Paramètres."));
            });
            Action reussi = () =>
            {
                // After a successful sign-in the question or key form is replaced by a single
                // button that reopens the password dialog, which is then opened once right away.
                corps.Children.Clear(); err.Text = "";
                Button choisir = Bouton(T("Choisissez un nouveau mot de passe principal"), "Primaire", nouveauMdp, null);
                choisir.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                corps.Children.Add(choisir);
                nouveauMdp();
            };
            // Unlike tenter on the lock screen, this helper empties no field and shows no try
            // count: false displays the refus text passed in, and an exception displays its own
            // message.
            Action<Func<bool>, string> essayer = (essai, refus) =>
            {
                err.Text = "";
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                try { if (essai()) reussi(); else err.Text = refus; }
                catch (Exception ex) { err.Text = ex.Message; }
                finally { System.Windows.Input.Mouse.OverrideCursor = null; }
            };

            Action parCle = null;
            parCle = () =>
            {
                corps.Children.Clear(); err.Text = "";
                corps.Children.Add(Txt(T("Saisissez la clé de récupération de 24 caractères obtenue à la création du coffre-fort. Vous choisirez ensuite un nouveau mot de passe."), 13.5, FontWeights.Normal, Doux));
                // CharacterCasing.Upper turns typed letters into upper case as they are entered.
                TextBox cle = new TextBox { Margin = new Thickness(0, 14, 0, 0), FontFamily = new FontFamily("Cascadia Mono, Consolas"), CharacterCasing = CharacterCasing.Upper };
                AutomationNom(cle, T("Clé de récupération"));
                corps.Children.Add(cle);
                Button verifier = Bouton(T("Vérifier la clé"), "Primaire", () =>
                {
                    // The length is checked on the normalized form of the text, so a key typed
                    // with separators can still count as 24 characters; the raw text is what
                    // ConnecterRecuperation receives.
                    if (Crypto.NormaliserCleRecuperation(cle.Text).Length != 24) { err.Text = T("La clé doit contenir 24 caractères."); return; }
                    string k = cle.Text;
                    essayer(() => CoffreFort.ConnecterRecuperation(k), T("Clé de récupération incorrecte."));
                }, null);
                verifier.IsDefault = true;
                verifier.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                verifier.Margin = new Thickness(0, 14, 0, 0);
                corps.Children.Add(verifier);
                this.Dispatcher.BeginInvoke(new Action(() => cle.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            };

            // With security questions defined, they are offered first and the key is one click
            // away; otherwise the key form is shown directly.
            if (CoffreFort.QuestionsDefinies)
            {
                corps.Children.Add(Txt(T("Répondez à vos trois questions de sécurité. Vous choisirez ensuite un nouveau mot de passe."), 13.5, FontWeights.Normal, Doux));
                TextBox[] reponses = new TextBox[3];
                for (int i = 0; i < 3; i++)
                {
                    // The three questions are read from CoffreFort.Cles.Questions at indexes 0 to
                    // 2 and passed through T before display.
                    TextBlock q = Txt(T(CoffreFort.Cles.Questions[i]), 13.5, FontWeights.SemiBold, null);
                    q.Margin = new Thickness(0, 14, 0, 6);
                    corps.Children.Add(q);
                    reponses[i] = new TextBox();
                    AutomationNom(reponses[i], T("Votre réponse à la question ") + (i + 1));
                    corps.Children.Add(reponses[i]);
                }
                Button verifier = Bouton(T("Vérifier"), "Primaire", () =>
                {
                    // The answers are passed in question order, as an array of three strings.
                    string[] r = reponses.Select(x => x.Text).ToArray();
                    essayer(() => CoffreFort.ConnecterQuestions(r), T("Au moins une réponse est incorrecte."));
                }, null);
                verifier.IsDefault = true;
                verifier.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                verifier.Margin = new Thickness(0, 14, 0, 0);
                corps.Children.Add(verifier);
                // Switches corps to the key form, discarding any answers already typed.
                Button autre = Bouton(T("Utiliser plutôt la clé de récupération"), "Fantome", parCle, null);
                autre.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                autre.Margin = new Thickness(0, 6, 0, 0);
                corps.Children.Add(autre);
                this.Dispatcher.BeginInvoke(new Action(() => reponses[0].Focus()), System.Windows.Threading.DispatcherPriority.Input);
            }
            else parCle();

            c.Children.Add(err);
            // Returns to the lock screen through AfficherConnexion, which rebuilds the card.
            Button retour = Bouton(T("Annuler"), "Fantome", AfficherConnexion, null);
            retour.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            retour.Margin = new Thickness(0, 10, 0, 0);
            c.Children.Add(retour);
        }

        /// <summary>Second facteur : CoffreFort demande le code par une fenêtre modale (un dialogue
        /// du voile ne peut pas bloquer). Annuler renvoie null.</summary>
        void BrancherDoubleAuth()
        {
            // DemanderCode may be called from a background thread. On the UI thread the modal is
            // shown directly; from any other thread Dispatcher.Invoke runs it on the UI thread and
            // blocks the caller until the window closes, then returns the code.
            CoffreFort.DemanderCode = () => Dispatcher.CheckAccess() ? DemanderCodeModal() : Dispatcher.Invoke(new Func<string>(DemanderCodeModal));
        }

        string DemanderCodeModal()
        {
            StackPanel p;
            // FenetreModale returns the window and, through the out parameter, the panel that the
            // content goes into.
            Window w = FenetreModale(T("Double authentification"), out p);
            TextBlock intro = Txt(T("Ouvrez votre application d'authentification et saisissez le code à 6 chiffres affiché pour") + " " + Textes.NomApp + ".", 13.5, FontWeights.Normal, Doux);
            intro.Margin = new Thickness(0, 8, 0, 12);
            p.Children.Add(intro);
            // Seven characters allow a code typed with one space, such as "123 456"; spaces are
            // stripped when Valider is pressed.
            TextBox code = new TextBox { MaxLength = 7, FontSize = 20, FontFamily = new FontFamily("Cascadia Mono, Consolas") };
            AutomationNom(code, T("Code à 6 chiffres"));
            p.Children.Add(Txt(T("Code à 6 chiffres"), 12.5, FontWeights.Normal, Doux));
            p.Children.Add(code);
            TextBlock perdu = Txt(T("Téléphone perdu ? Utilisez « Mot de passe oublié › clé de récupération » : elle ouvre le coffre-fort sans code, puis vous pourrez réactiver la double authentification."), 12, FontWeights.Normal, Doux);
            perdu.Margin = new Thickness(0, 12, 0, 0);
            p.Children.Add(perdu);
            // Stays null if the window is closed by Annuler, by Escape or by its close box.
            string resultat = null;
            StackPanel boutons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            Button annuler = Bouton(T("Annuler"), "Secondaire", () => w.Close(), null);
            annuler.IsCancel = true;
            // "123 456" becomes "123456". No check on digits or length is made here; the code goes
            // to CoffreFort as typed, minus spaces.
            Button ok = Bouton(T("Valider"), "Primaire", () => { resultat = code.Text.Replace(" ", ""); w.Close(); }, null);
            ok.IsDefault = true;
            ok.Margin = new Thickness(8, 0, 0, 0);
            boutons.Children.Add(annuler); boutons.Children.Add(ok);
            p.Children.Add(boutons);
            // Focus is set on Loaded, because ShowDialog blocks until the window closes and
            // nothing after it runs while the window is open.
            w.Loaded += delegate { code.Focus(); };
            w.ShowDialog();
            // An empty code after Valider returns null, the same as cancelling.
            return string.IsNullOrEmpty(resultat) ? null : resultat;
        }
    }
}
