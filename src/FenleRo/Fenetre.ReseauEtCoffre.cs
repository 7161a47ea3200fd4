// SELTARIX Sécurité — fenêtre : page Failles et réseau + intégration SELTARIX Coffre
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenleRo
{
    public partial class Fenetre
    {
        // ===== FAILLES & RÉSEAU =====
        UIElement PageFailles()
        {
            Entete(T("Failles et réseau"), T("Logiciels pas à jour, mises à jour de Windows, sécurité du Wi-Fi et du réseau"));
            var pile = new StackPanel();

            // --- logiciels obsolètes ---
            var b1 = new StackPanel();
            // The label has three states: searching, never searched (resLogiciels is null), or
            // searched before. A click raises chercheLogiciels, then EnFond runs
            // Vulnerabilites.Tout under the "failles" key and stores the list and its error
            // message. The last callback clears the flag again.
            var rechLogiciels = Bouton(chercheLogiciels ? T("Recherche…") : resLogiciels == null ? T("Rechercher") : T("Rechercher à nouveau"),
                () => { chercheLogiciels = true; EnFond("failles", () =>
                    { string er; resLogiciels = Vulnerabilites.Tout(out er); errLogiciels = er; }, () => chercheLogiciels = false); });
            // The button stays disabled while chercheLogiciels is set, so a second search cannot
            // start while one is running.
            rechLogiciels.IsEnabled = !chercheLogiciels;
            b1.Children.Add(EnteteCarte(T("Logiciels à mettre à jour"),
                T("Un logiciel pas à jour garde ses failles connues : c'est la première porte d'entrée des pirates. La liste vient de winget, l'outil de mise à jour de Windows."), rechLogiciels));
            if (chercheLogiciels)
                b1.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 12, 0, 0) });
            // The error is checked apart from the results, so an error message and a list can both
            // be shown.
            if (errLogiciels != null)
            {
                var err = Txt(errLogiciels, 12.5, Orange, false);
                err.TextWrapping = TextWrapping.Wrap; err.Margin = new Thickness(0, 10, 0, 0);
                b1.Children.Add(err);
            }
            if (resLogiciels != null)
            {
                // An empty list gets a confirmation line. A non-empty list gets a button that
                // passes null to MettreAJour, where the per-row buttons pass a package id. A
                // thrown exception is shown in a message box instead of escaping the click
                // handler.
                if (resLogiciels.Count == 0)
                    b1.Children.Add(Txt(T("Tous vos logiciels sont à jour."), 13, Vert, false));
                else
                {
                    var bTous = Bouton(T("Tout mettre à jour"), () => { try { Vulnerabilites.MettreAJour(null); } catch (Exception ex) { Message(T("Mise à jour"), ex.Message); } }, "fantome");
                    bTous.HorizontalAlignment = HorizontalAlignment.Left; bTous.Margin = new Thickness(0, 10, 0, 0);
                    b1.Children.Add(bTous);
                }
                // At most 60 packages are listed. With 75 results, the last 15 are not displayed,
                // although "Tout mettre à jour" still covers them.
                foreach (var l in resLogiciels.Take(60))
                {
                    var ligne = new Grid { Margin = new Thickness(0, 12, 0, 0) };
                    ligne.ColumnDefinitions.Add(new ColumnDefinition());
                    ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var haut = new StackPanel();
                    var lgn = new WrapPanel();
                    lgn.Children.Add(PastilleNiveau(l.Niveau));
                    var n = Txt(l.Nom, 13.5, Texte, true); n.VerticalAlignment = VerticalAlignment.Center;
                    lgn.Children.Add(n);
                    haut.Children.Add(lgn);
                    // Builds the version line. An unknown version shows "?", and the arrow appears
                    // only when an available version is known. For example, Version "1.2" with
                    // Disponible "1.4" gives "1.2  →  1.4", and Disponible null gives just "1.2".
                    haut.Children.Add(Txt((l.Version ?? "?") + (l.Disponible != null ? "  →  " + l.Disponible : ""), 12, Discret, false));
                    var raison = Txt(l.Raison ?? "", 12.5, Doux, false); raison.TextWrapping = TextWrapping.Wrap;
                    haut.Children.Add(raison);
                    ligne.Children.Add(haut);
                    // A row without an Id gets no update button. The lambda captures the local
                    // copy id, not the loop element.
                    if (l.Id != null)
                    {
                        string id = l.Id;
                        var bMaj = Bouton(T("Mettre à jour"), () => { try { Vulnerabilites.MettreAJour(id); } catch (Exception ex) { Message(T("Mise à jour"), ex.Message); } }, "secondaire");
                        bMaj.VerticalAlignment = VerticalAlignment.Top;
                        Grid.SetColumn(bMaj, 1); ligne.Children.Add(bMaj);
                    }
                    b1.Children.Add(ligne);
                }
                // The note about the update window appears only once a result list exists.
                var note = Txt(T("« Mettre à jour » ouvre une fenêtre où Windows installe la nouvelle version : vous voyez et acceptez chaque étape."),
                    12, Discret, false);
                note.TextWrapping = TextWrapping.Wrap; note.Margin = new Thickness(0, 12, 0, 0);
                b1.Children.Add(note);
            }
            pile.Children.Add(Carte(b1));

            // --- Windows Update ---
            var b2 = new StackPanel();
            // Follows the same pattern as the software search, but errors come back inside the
            // result (Erreur) instead of through a separate field.
            var rechWindows = Bouton(chercheWindows ? T("Vérification…") : T("Vérifier"), () => { chercheWindows = true; EnFond("failles", () => resWindows = Vulnerabilites.WindowsUpdate(), () => chercheWindows = false); });
            rechWindows.IsEnabled = !chercheWindows;
            b2.Children.Add(EnteteCarte(T("Mises à jour de Windows"), T("Les correctifs de sécurité de Windows. La vérification peut prendre une minute."), rechWindows));
            if (chercheWindows) b2.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 12, 0, 0) });
            if (resWindows != null)
            {
                var w = resWindows;
                if (w.Erreur != null)
                    b2.Children.Add(Txt(T("Vérification impossible : ") + w.Erreur, 12.5, Orange, false));
                else
                {
                    // DateTime.MinValue means the last install date is unknown, and such a date
                    // never counts as old. A last install 50 days ago gives vieux = true; 30 days
                    // ago gives false.
                    bool vieux = w.DerniereInstallation > DateTime.MinValue && (DateTime.Now - w.DerniereInstallation).TotalDays > 45;
                    var ligne = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
                    // Severity order: any important update gives "haute", else pending updates or
                    // an old install give "moyenne", else "ok". For example, Importantes 0 with
                    // EnAttente 2 gives "moyenne".
                    ligne.Children.Add(w.Importantes > 0 ? PastilleNiveau("haute") : (w.EnAttente > 0 || vieux) ? PastilleNiveau("moyenne") : PastilleNiveau("ok"));
                    // With EnAttente 3 and Importantes 1 the text reads "3 mise(s) à jour en
                    // attente, 1 de sécurité importante(s)". The important count is appended only
                    // when above zero.
                    ligne.Children.Add(Txt(w.EnAttente == 0 ? T("Windows est à jour.")
                        : w.EnAttente + T(" mise(s) à jour en attente") + (w.Importantes > 0 ? ", " + w.Importantes + T(" de sécurité importante(s)") : ""), 13.5, Texte, true));
                    b2.Children.Add(ligne);
                    // The date line is skipped when the date is unknown. "d" is the culture's
                    // short date format, and the line turns orange past 45 days.
                    if (w.DerniereInstallation > DateTime.MinValue)
                        b2.Children.Add(Txt(T("Dernière mise à jour installée : ") + w.DerniereInstallation.ToString("d")
                            + (vieux ? T(" (il y a plus de 45 jours)") : ""), 12.5, vieux ? Orange : Doux, false));
                    foreach (string t in w.Titres)
                    {
                        var titre = Txt("· " + t, 12, Discret, false); titre.TextWrapping = TextWrapping.Wrap;
                        b2.Children.Add(titre);
                    }
                }
                // The settings page is opened through the ms-settings URI, which needs
                // UseShellExecute. Any launch failure is ignored. The button also appears when the
                // check failed.
                var bouv = Bouton(T("Ouvrir Windows Update"), () => { try { Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true }); } catch { } }, "fantome");
                bouv.HorizontalAlignment = HorizontalAlignment.Left; bouv.Margin = new Thickness(0, 10, 0, 0);
                b2.Children.Add(bouv);
            }
            pile.Children.Add(Carte(b2));

            // --- sécurité Wi-Fi et réseau ---
            var b3 = new StackPanel();
            // Same pattern again: a flag, a background run under "failles", and the result kept in
            // resReseau.
            var rechReseau = Bouton(chercheReseau ? T("Analyse…") : T("Analyser"), () => { chercheReseau = true; EnFond("failles", () => resReseau = Reseau.Analyser(), () => chercheReseau = false); });
            rechReseau.IsEnabled = !chercheReseau;
            b3.Children.Add(EnteteCarte(T("Wi-Fi et réseau"),
                T("Protection du Wi-Fi, usurpation du routeur, serveurs DNS, services ouverts, UPnP, administration de la box. Rien n'est modifié, aucun mot de passe n'est essayé."), rechReseau));
            if (chercheReseau)
                b3.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 12, 0, 0) });
            // Each finding shows a level pill and a title. Detail and advice lines are added only
            // when non-empty, so a finding may be a single line.
            if (resReseau != null)
                foreach (PointReseau pt in resReseau)
                {
                    var bloc = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
                    var lgn = new WrapPanel();
                    lgn.Children.Add(PastilleNiveau(pt.Niveau));
                    var n = Txt(pt.Titre, 13.5, Texte, true); n.VerticalAlignment = VerticalAlignment.Center;
                    lgn.Children.Add(n);
                    bloc.Children.Add(lgn);
                    if (!string.IsNullOrEmpty(pt.Detail)) { var detail = Txt(pt.Detail, 12.5, Doux, false); detail.TextWrapping = TextWrapping.Wrap; bloc.Children.Add(detail); }
                    if (!string.IsNullOrEmpty(pt.Conseil)) { var conseil = Txt(pt.Conseil, 12, Discret, false); conseil.TextWrapping = TextWrapping.Wrap; bloc.Children.Add(conseil); }
                    b3.Children.Add(bloc);
                }
            pile.Children.Add(Carte(b3));
            return pile;
        }

        // --- pare-feu : état + programmes connectés + blocage ---
        UIElement PageParefeu()
        {
            Entete(T("Pare-feu"), T("Qui utilise votre connexion, et bloquer l'accès à Internet d'un programme"));
            var pile = new StackPanel();
            // These settings are captured by the toggle below, which writes to them and saves
            // them.
            var reg = Reglages.Actuel;

            // état du pare-feu Windows (les trois profils)
            var etat = new StackPanel();
            etat.Children.Add(Titre(T("Pare-feu Windows"), 15));
            // The three entries are read by index as domain, private and public, matching noms.
            // true means on, false means off, and anything else shows "?" in the neutral colour.
            var profils = Parefeu.ProfilsRecents();
            string[] noms = { T("Réseau d'entreprise"), T("Réseau privé"), T("Réseau public") };
            var rangee = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // English uses ": " and French " : ", matching each language's punctuation before a
            // value.
            for (int i = 0; i < 3; i++)
                rangee.Children.Add(Pastille(noms[i] + (Textes.Anglais ? ": " : " : ") + (profils[i] == true ? T("activé") : profils[i] == false ? T("désactivé") : "?"),
                    profils[i] == true ? VertDoux : profils[i] == false ? RougeDoux : Actif,
                    profils[i] == true ? Vert : profils[i] == false ? Rouge : Doux));
            etat.Children.Add(rangee);
            // The activation button appears only when some profile is known to be off. An unknown
            // profile alone does not trigger it.
            if (profils.Any(x => x == false))
            {
                // Nothing happens unless Autoriser agrees. A non-zero code means Windows refused
                // or the user cancelled. Aller("parefeu") rebuilds the page in every case so the
                // pills show the new state.
                var bAct = Bouton(T("Activer le pare-feu Windows"), () => { if (!Autoriser()) return;
                    int code = Parefeu.ActiverPareFeuWindows();
                    if (code != 0) Message(T("Pare-feu"), T("Opération annulée ou refusée par Windows."));
                    Aller("parefeu"); }, "primaire");
                bAct.HorizontalAlignment = HorizontalAlignment.Left; bAct.Margin = new Thickness(0, 10, 0, 0);
                etat.Children.Add(bAct);
            }
            etat.Children.Add(Interrupteur(T("Prévenir quand un nouveau programme se connecte à Internet"),
                T("Une alerte s'affiche la première fois qu'un programme jamais vu se connecte ; vous pouvez alors le bloquer ici."),
                reg.PrevenirConnexions, v => { reg.PrevenirConnexions = v; reg.Enregistrer();
                    // The choice is saved right away. Turning it on also runs NouveauxProgrammes
                    // once on a pool thread, and any error there is ignored.
                    if (v) System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { Parefeu.NouveauxProgrammes(); } catch { } }); }, conseil: true));
            pile.Children.Add(Carte(etat));

            // programmes qui utilisent le réseau
            var liste = new StackPanel();
            var rafr = Bouton(chercheParefeu ? T("Lecture…") : T("Actualiser"), () => { chercheParefeu = true; EnFond("parefeu", () => resParefeu = Parefeu.Programmes(), () => chercheParefeu = false); }, "fantome");
            rafr.IsEnabled = !chercheParefeu;
            liste.Children.Add(EnteteCarte(T("Programmes qui utilisent le réseau"),
                T("Connexions ouvertes en ce moment. « Bloquer » ajoute une règle au pare-feu Windows (droits administrateur) : le programme ne peut plus ni envoyer ni recevoir."), rafr));
            // On the first visit, loading starts by itself. The flag is set at once, and the work
            // is queued through the Dispatcher so it starts after this build finishes; a rebuild
            // in between sees the flag and does not queue a second load.
            if (resParefeu == null && !chercheParefeu)
            {
                chercheParefeu = true;
                Dispatcher.BeginInvoke(new Action(() => EnFond("parefeu", () => resParefeu = Parefeu.Programmes(), () => chercheParefeu = false)));
            }
            if (resParefeu != null)
                foreach (ProgrammeReseau pr in resParefeu.Where(x => x.Bloque || x.Connexions > 0 || x.Ecoute.Count > 0).Take(80))
                {
                    var ligne = new Grid { Margin = new Thickness(0, 12, 0, 0) };
                    ligne.ColumnDefinitions.Add(new ColumnDefinition());
                    ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var gauche = new StackPanel();
                    var lgn = new WrapPanel();
                    if (pr.Bloque) lgn.Children.Add(Pastille(T("Bloqué"), RougeDoux, Rouge));
                    var n = Txt(pr.Nom, 13.5, Texte, true); n.VerticalAlignment = VerticalAlignment.Center; lgn.Children.Add(n);
                    gauche.Children.Add(lgn);
                    var infos = new System.Collections.Generic.List<string>();
                    // Four connections to two addresses reads "4 connexion(s) vers 2 adresse(s)".
                    // The address part is dropped when Distants is empty.
                    if (pr.Connexions > 0) infos.Add(pr.Connexions + T(" connexion(s)") + (pr.Distants.Count > 0 ? T(" vers ") + pr.Distants.Count + T(" adresse(s)") : ""));
                    // At most six listening entries are shown, followed by "…" when there are
                    // more.
                    if (pr.Ecoute.Count > 0) infos.Add(T("en écoute sur ") + string.Join(", ", pr.Ecoute.Take(6)) + (pr.Ecoute.Count > 6 ? "…" : ""));
                    if (infos.Count > 0) gauche.Children.Add(Txt(string.Join(" · ", infos), 12.5, Doux, false));
                    // A path with a backslash is treated as a real file path and shown in
                    // monospace, trimmed with the full text in a tooltip. Other values are not
                    // shown here.
                    if (pr.Chemin.Contains("\\"))
                        gauche.Children.Add(new TextBlock { Text = pr.Chemin, FontFamily = Mono, FontSize = 11.5, Foreground = Discret,
                            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = pr.Chemin });
                    ligne.Children.Add(gauche);
                    bool chem = pr.Chemin.Contains("\\");
                    // A program counts as a system program when it has no real path, lives under
                    // the Windows folder, or is this application's own executable. Both
                    // comparisons ignore case.
                    bool systeme = !chem || pr.Chemin.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(pr.Chemin, Appli.CheminExe, StringComparison.OrdinalIgnoreCase);
                    // Blocked programs always get an "unblock" button, even system ones. Unblocked
                    // ones get a "block" button only when they are not system programs.
                    if (pr.Bloque || !systeme)
                    {
                        // The lambda captures these copies, so the click acts on the path and
                        // direction this row was built with.
                        string chemin = pr.Chemin; bool bloquer = !pr.Bloque;
                        var bouton = Bouton(bloquer ? T("Bloquer") : T("Débloquer"), () =>
                        {
                            if (!Autoriser()) return;
                            // Only blocking asks for confirmation. Message returns the index of
                            // the chosen button, so anything but 0 ("Bloquer") cancels.
                            if (bloquer && Message(T("Bloquer ") + System.IO.Path.GetFileName(chemin) + " ?",
                                T("Ce programme ne pourra plus utiliser Internet ni le réseau, jusqu'à ce que vous le débloquiez ici."), new[] { T("Bloquer"), T("Annuler") }) != 0) return;
                            try { int code = Parefeu.Bloquer(chemin, bloquer); if (code != 0) Message(T("Pare-feu"), T("Opération annulée ou refusée par Windows.")); }
                            catch (Exception ex) { Message(T("Pare-feu"), ex.Message); }
                            // Clearing resParefeu makes the rebuilt page take the automatic-load
                            // branch, so the list is read again after the change.
                            resParefeu = null; Aller("parefeu");
                        }, bloquer ? "secondaire" : "primaire");
                        bouton.VerticalAlignment = VerticalAlignment.Top;
                        Grid.SetColumn(bouton, 1); ligne.Children.Add(bouton);
                    }
                    liste.Children.Add(ligne);
                }
            pile.Children.Add(Carte(liste));
            var noteP = Txt(T("Les programmes de Windows ne sont pas proposés au blocage : les bloquer peut couper Internet ou les mises à jour."), 12, Discret, false);
            noteP.TextWrapping = TextWrapping.Wrap;
            noteP.Margin = new Thickness(4, 0, 0, 0);
            pile.Children.Add(noteP);
            return pile;
        }

        // surveillance légère des nouvelles connexions
        void SurveillerConnexions()
        {
            // When the setting is off, the counter does not advance either.
            if (!Reglages.Actuel.PrevenirConnexions) return;
            // The counter grows on each call and work happens only on every 60th call. Calls 1 to
            // 59 return here and call 60 goes on.
            if (++ticsConnexions % 60 != 0) return;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // If NouveauxProgrammes throws, this pass ends silently and the next one tries
                // again.
                List<string> nouveaux; try { nouveaux = Parefeu.NouveauxProgrammes(); } catch { return; }
                // At most three programs are reported per pass. Each alert and journal entry is
                // posted back to the UI thread, with chm giving each closure its own path.
                foreach (string ch in nouveaux.Take(3))
                {
                    string chm = ch;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Notifier(new Alerte { Type = "info", Titre = T("Nouveau programme connecté à Internet"),
                            Detail = System.IO.Path.GetFileName(chm) + " — " + T("bloquez-le dans la page Pare-feu si vous ne le connaissez pas."), Chemin = chm });
                        Journal.Ajouter("info", "info", T("Nouveau programme connecté à Internet"), System.IO.Path.GetFileName(chm), chm);
                    }));
                }
            });
        }

        // ===== INTÉGRATION SELTARIX COFFRE =====
        void HebergerCoffre(Grid princ, UIElement entete)
        {
            // The header and the zone field are kept so AllerSuite can hide them while the vault
            // is shown. The host starts collapsed and spans both rows of the main grid.
            enteteAntivirus = entete; zoneAntivirus = zone;
            hoteCoffre = new Grid { Visibility = Visibility.Collapsed };
            Grid.SetRowSpan(hoteCoffre, 2);
            princ.Children.Add(hoteCoffre);
            // A vault window that already exists has its current root moved into the new host at
            // once.
            if (coffre != null) Placer(coffre.RacineCourante);
        }

        /// <summary>
        /// Also handed to DorteTro.Fenetre.PlacerRacine, so the vault can swap its root grid into
        /// the host whenever it changes.
        /// </summary>
        void Placer(Grid g)
        {
            if (g == null || hoteCoffre == null) return;
            // A WPF element can have only one parent panel, so the grid is detached from its old
            // one before being added here.
            if (g.Parent is Panel pp) pp.Children.Remove(g);
            hoteCoffre.Children.Clear();
            hoteCoffre.Children.Add(g);
        }

        /// <summary>
        /// Returns true only for the "coffre" page. Any other id just restores the normal views and
        /// returns false, leaving the rest of the navigation to the caller.
        /// </summary>
        bool AllerSuite(string id)
        {
            bool estCoffre = id == "coffre";
            if (hoteCoffre != null)
            {
                hoteCoffre.Visibility = estCoffre ? Visibility.Visible : Visibility.Collapsed;
                // enteteAntivirus and zoneAntivirus are set together with hoteCoffre in
                // HebergerCoffre, so checking hoteCoffre alone covers all three.
                enteteAntivirus.Visibility = estCoffre ? Visibility.Collapsed : Visibility.Visible;
                zoneAntivirus.Visibility = estCoffre ? Visibility.Collapsed : Visibility.Visible;
            }
            if (!estCoffre) return false;
            // Clears actualiser, rebuilds the navigation for the new current page, and asks the
            // vault to refresh its view.
            pageCourante = id; actualiser = null; ConstruireNavigation();
            if (coffre != null) coffre.Rafraichir();
            return true;
        }

        void InitialiserCoffre()
        {
            DorteTro.Fenetre.Integre = true;
            DorteTro.Fenetre.ModeCapture = ModeCapture;
            // In capture mode the vault lives in a "coffre" folder under VDAV_DONNEES, or under
            // the temp folder when that variable is unset. Otherwise null is passed to
            // Initialiser.
            string dossierCoffre = ModeCapture ? System.IO.Path.Combine(Environment.GetEnvironmentVariable("VDAV_DONNEES") ?? System.IO.Path.GetTempPath(), "coffre") : null;
            DorteTro.CoffreFort.Initialiser(dossierCoffre);
            // Capture mode swaps in the fast key-derivation parameters for both the main key and
            // the PIN.
            if (ModeCapture) { DorteTro.CoffreFort.Kdf = DorteTro.ParamsKdf.Rapide; DorteTro.CoffreFort.KdfPin = DorteTro.ParamsKdf.Rapide; }
            var reglages = Reglages.Actuel;
            // Only "en" and "fr" are passed on; any other setting falls back to French. The theme
            // likewise falls back to "sombre" unless it is "clair".
            DorteTro.CoffreFort.Publics.Langue = reglages.Langue == "en" ? "en" : "fr";
            DorteTro.Textes.Langue = DorteTro.CoffreFort.Publics.Langue;
            DorteTro.CoffreFort.Publics.Theme = reglages.Theme == "clair" ? "clair" : "sombre";
            // These delegates let the vault drive its host: placing its root, getting the window
            // handle, showing the page, testing visibility and showing tray balloons.
            DorteTro.Fenetre.PlacerRacine = Placer;
            DorteTro.Fenetre.HandleHote = () => new System.Windows.Interop.WindowInteropHelper(this).Handle;
            DorteTro.Fenetre.AfficherHote = () => { Afficher(); Aller("coffre"); };
            // True only while the window is shown, not minimized, and on the vault page.
            DorteTro.Fenetre.HoteVisible = () => IsVisible && WindowState != WindowState.Minimized && pageCourante == "coffre";
            // The balloon is skipped when there is no tray icon, shows for 5000 ms, and any error
            // is ignored.
            DorteTro.Fenetre.BulleHote = (t, x) => { if (zoneNotif != null) try { zoneNotif.ShowBalloonTip(5000, t, x, System.Windows.Forms.ToolTipIcon.Info); } catch { } };
            // In capture mode with no vault yet, a vault is created and a demo folder holding one
            // text file is protected, so the vault has content to show.
            if (ModeCapture && !DorteTro.CoffreFort.Existe)
            {
                DorteTro.CoffreFort.Creer("Essai#Capture-2026x");
                string d = System.IO.Path.Combine(Environment.GetEnvironmentVariable("VDAV_DONNEES") ?? System.IO.Path.GetTempPath(), "demo", "Contrats clients");
                System.IO.Directory.CreateDirectory(d);
                System.IO.File.WriteAllText(System.IO.Path.Combine(d, "contrat.txt"), "essai");
                DorteTro.Gestion.Proteger(d, new DorteTro.Gestion.OptionsProtection(), null);
            }
            // The vault window is created only after CoffreFort has been set up above.
            coffre = new DorteTro.Fenetre();
            // The remaining start-up (explorer refresh, input protection, monitoring, listening
            // for commands, exit handling) runs only outside capture mode.
            if (!ModeCapture)
            {
                // sous SELTARIX Sécurité c'est l'antivirus qui se lance : le coffre ne démarre pas de lui-même
                try { DorteTro.Fenetre.DemarrageAuto = false; } catch { }
                DorteTro.Explorateur.Actualiser();
                DorteTro.ProtectionSaisie.ProtegerFenetre(this);
                coffre.DemarrerSurveillance();
                DorteTro.Programme.EcouterSuite(coffre);
                var appli = Application.Current;
                // On exit, a connected vault has everything relocked and is disconnected. Any
                // failure is ignored so shutdown goes on.
                if (appli != null) appli.Exit += (s, e) => { try { if (DorteTro.CoffreFort.Connecte) { DorteTro.Gestion.ReverrouillerTout(T("fermeture de SELTARIX Sécurité")); DorteTro.CoffreFort.Deconnecter(); } } catch { } };
                // Pending arguments are taken once and cleared, then run by the vault after the
                // current work on the UI thread.
                if (DorteTro.Programme.ArgsEnAttente != null)
                {
                    string[] arg = DorteTro.Programme.ArgsEnAttente; DorteTro.Programme.ArgsEnAttente = null;
                    Dispatcher.BeginInvoke(new Action(() => coffre.Commande(arg)));
                }
            }
        }

        // ouvre le coffre intégré
        internal void OuvrirCoffre() { Afficher(); Aller("coffre"); }

        /// <summary>
        /// The Windows message sent to registered clipboard listeners.
        /// </summary>
        const int WM_CLIPBOARDUPDATE = 0x031D;

        // un autre programme a changé le presse-papiers : on le signale tout de suite
        IntPtr CrochetMessages(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool traite)
        {
            // Returns zero and leaves traite untouched, so every message, this one included, still
            // reaches the window's normal handling.
            if (msg == WM_CLIPBOARDUPDATE) PressePapiersChange();
            return IntPtr.Zero;
        }

        // écoute du presse-papiers : Windows envoie WM_CLIPBOARDUPDATE à chaque changement
        void BrancherPressePapiers()
        {
            // EnsureHandle creates the native window if it does not exist yet. Without an
            // HwndSource, neither the hook nor the listener is installed.
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            System.Windows.Interop.HwndSource src = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
            if (src == null) return;
            src.AddHook(CrochetMessages);
            // Registration must come after the hook, or early messages would arrive with nothing
            // to catch them.
            Systeme.AddClipboardFormatListener(hwnd);
        }

        // prévention des fuites : un texte sensible copié reste en attente jusqu'à ce qu'on change de fenêtre
        void PressePapiersChange()
        {
            // With leak prevention off, clipboard changes are ignored and any earlier pending text
            // is kept.
            if (!Reglages.Actuel.FuiteDonnees) return;
            string texte = null;
            // Another program may hold the clipboard open, so reading it can fail.
            try { if (Clipboard.ContainsText()) texte = Clipboard.GetText(); } catch { }
            // When the text cannot be read, null is passed here for analysis.
            List<string> trouves = IA.DonneesSensibles(texte);
            if (trouves.Count > 0)
            {
                // The copy time and the window that was active at copy time are recorded.
                // VerifierFuite compares against both.
                sensibleEnAttente = texte; typesSensibles = trouves; sensibleDepuis = DateTime.Now;
                fenetreSource = Systeme.GetForegroundWindow();
            }
            else { sensibleEnAttente = null; typesSensibles = null; }
        }

        // à chaque tic : le texte sensible copié est-il sur le point d'être collé dans une IA ?
        void VerifierFuite()
        {
            // Nothing to follow until PressePapiersChange has stored a sensitive copy. A later
            // copy without sensitive data clears it.
            if (sensibleEnAttente == null) return;
            // A copy left unused for three minutes is no longer followed.
            if ((DateTime.Now - sensibleDepuis).TotalMinutes > 3) { sensibleEnAttente = null; typesSensibles = null; return; }
            // The user is still in the window the text came from, so nothing has moved toward
            // another window yet.
            if (Systeme.GetForegroundWindow() == fenetreSource) return;
            int pid;
            string titre = Systeme.TitreFenetreActive(out pid);
            string processus = null;
            // A process id of 0 or a failed lookup leaves the process name null, and the window
            // title alone goes to ServiceIA.
            try { if (pid != 0) using (Process p = Process.GetProcessById(pid)) processus = p.ProcessName; } catch { }
            ServiceIA service = IA.ServiceFenetre(titre, processus);
            // If the active window is not a known AI service, the copy stays pending and is
            // checked again on the next tick.
            if (service == null) return;
            string types = string.Join(", ", typesSensibles.ToArray());
            // The pending copy is cleared before acting, so each sensitive copy triggers at most
            // one alert.
            sensibleEnAttente = null; typesSensibles = null;
            // When the service's action is "empecher", the clipboard is cleared and the event is
            // journalled. For any other setting the user only gets a warning.
            if (IA.ActionReglee(service.Id) == "empecher")
            {
                try { Clipboard.Clear(); } catch { }
                Journal.Ajouter("fuite", "moyenne", T("Presse-papiers vidé"), types + " — " + service.Nom, null, T("Le presse-papiers a été vidé."));
                Notifier(new Alerte { Type = "fuite", Titre = T("Presse-papiers vidé"), Detail = T("Le presse-papiers a été vidé.") + " (" + service.Nom + " : " + types + ")" });
            }
            else
                Notifier(new Alerte { Type = "fuite", Titre = T("Données sensibles vers une IA"),
                    Detail = T("Vous allez peut-être coller") + " " + types + " (" + service.Nom + "). " + T("Vérifiez avant d'envoyer.") });
        }
        /// <summary>
        /// These helpers can be called from any thread; each one posts its work onto the window's
        /// Dispatcher.
        /// </summary>
        void SignalerAlerte(Alerte a) => Dispatcher.BeginInvoke(new Action(() => Notifier(a)));
        void SignalerDetectionIA(DetectionIA d) => Dispatcher.BeginInvoke(new Action(() => DemanderIA(d)));
        void SignalerAnalyse(string t) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // A new scan starts only when none exists or the last one has finished. Otherwise the
            // request is dropped.
            if (session == null || session.Termine) LancerAnalyse(t);
        }));

    }
}
