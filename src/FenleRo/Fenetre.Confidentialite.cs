/*
 * Builds the privacy page of the main window, which lists the software and permissions found
 * collecting the user's data and lets the user act on each one. A scan runs `Collecteurs.Analyser`
 * on a pool thread, either when the user asks or from a periodic timer. It hands the list back to
 * the UI thread through `FinAnalyseCollecte`, which stores it in `resultatCollecte`, logs it and
 * raises alerts. Rendering reads that shared list together with the settings' ignore list, so
 * every user action that changes either one ends by calling `Aller("confidentialite")` to rebuild
 * the page from scratch. The fields `collecteEnCours`, `progresCollecte` and `etapeCollecte` carry
 * scan progress from the worker to the page's refresh closure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace FenleRo
{
    public partial class Fenetre : Window
    {
        // ---------- confidentialité ----------
        private List<string> Ignores
        {
            get
            {
                // Creates the ignore list in the current settings on first access, so callers can
                // call `Contains` and `Add` without a null check. The same list object is returned
                // each time, so changes land directly in the settings that `Enregistrer` saves.
                var r = Reglages.Actuel;
                if (r.CollecteIgnores == null) r.CollecteIgnores = new List<string>();
                return r.CollecteIgnores;
            }
        }

        private UIElement PageConfidentialite()
        {
            Entete(T("Confidentialité"), T("Logiciels et accès qui collectent vos données : espions, voleurs de mots de passe, surveillance, publicité, caméra, micro, extensions"));
            // In capture mode with no scan yet, `ExemplesCapture` runs first, so the page has data
            // to show.
            if (ModeCapture && resultatCollecte == null) ExemplesCapture();

            var page = new StackPanel();

            // bandeau d'analyse
            var bandeau = new StackPanel();
            var ligne = new Grid();
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var texte = new StackPanel();
            var titre = Titre("", 17);
            texte.Children.Add(titre);
            var detail = Txt("", 12.5, Doux, false);
            detail.Margin = new Thickness(0, 4, 0, 0); detail.TextWrapping = TextWrapping.Wrap;
            texte.Children.Add(detail);
            var barre = new ProgressBar { Height = 6, Maximum = 1, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            texte.Children.Add(barre);
            ligne.Children.Add(texte);
            var lancer = Bouton(resultatCollecte == null ? T("Analyser maintenant") : T("Analyser à nouveau"), LancerAnalyseCollecte, "primaire");
            lancer.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(lancer, 1);
            ligne.Children.Add(lancer);
            bandeau.Children.Add(ligne);

            var pastilles = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            bandeau.Children.Add(pastilles);
            page.Children.Add(Carte(bandeau, 18));

            // The ignore filter is applied once, when the page is built. Ignoring an item later
            // only takes effect because its button rebuilds the whole page.
            var visibles = resultatCollecte == null ? null
                : resultatCollecte.Where(x => !Ignores.Contains(x.Id)).ToList();

            // Recomputes the header from the current scan state. While a scan runs it shows only
            // the title, step text and progress bar and returns early. With results it picks the
            // title by priority. For example, 2 "haute" items give "2 collecteur(s) dangereux
            // trouvé(s)". With 0 "haute" and 3 "moyenne" it gives "Rien de dangereux, 3 point(s) à
            // vérifier".
            Action rafraichir = () =>
            {
                lancer.IsEnabled = !collecteEnCours;
                barre.Visibility = collecteEnCours ? Visibility.Visible : Visibility.Collapsed;
                barre.Value = progresCollecte;
                if (collecteEnCours)
                {
                    titre.Text = T("Analyse en cours…");
                    detail.Text = etapeCollecte;
                    return;
                }
                if (visibles == null)
                {
                    titre.Text = T("Aucune analyse pour l'instant");
                    detail.Text = T("L'analyse examine les programmes en cours et lancés au démarrage, les logiciels installés, qui accède aux mots de passe de vos navigateurs, qui a utilisé la caméra ou le micro, et vos extensions.");
                    return;
                }
                int critiques = visibles.Count(x => x.Niveau == "haute");
                int moyens = visibles.Count(x => x.Niveau == "moyenne");
                int infos = visibles.Count(x => x.Niveau == "info");
                titre.Text = critiques > 0 ? critiques + T(" collecteur(s) dangereux trouvé(s)")
                    : moyens > 0 ? T("Rien de dangereux, ") + moyens + T(" point(s) à vérifier")
                    : T("Aucun collecteur de données dangereux");
                detail.Text = T("Dernière analyse : ") + dateCollecte.ToString("g") +
                              (Ignores.Count > 0 ? " · " + Ignores.Count + T(" élément(s) ignoré(s)") : "");
                // The badges are cleared before being re-added, so running the closure more than
                // once does not duplicate them.
                pastilles.Children.Clear();
                if (critiques > 0) pastilles.Children.Add(Pastille(critiques + " " + T("dangereux"), RougeDoux, Rouge));
                if (moyens > 0) pastilles.Children.Add(Pastille(moyens + " " + T("à vérifier"), OrangeDoux, Orange));
                pastilles.Children.Add(Pastille(infos + " " + T("pour information"), Actif, Doux));
            };
            rafraichir();
            // While a scan is in progress the closure is stored in `actualiser`, so code elsewhere
            // can update this page's header without rebuilding it.
            if (collecteEnCours) actualiser = rafraichir;

            // With no results yet the page has only the header card, and no sections are built.
            if (visibles == null) return page;

            // Each section entry holds a title at index 0 and a comma-separated list of categories
            // at index 1. An item appears in every section whose list contains its `Categorie`.
            foreach (var s in SectionsCollecte)
            {
                var cats = s[1].Split(',');
                // Items are ordered by `Collecteurs.Rang` of their level, then running items
                // before stopped ones, then by `Quand` with the most recent first.
                var t = visibles.Where(x => cats.Contains(x.Categorie))
                    .OrderBy(x => Collecteurs.Rang(x.Niveau)).ThenByDescending(x => x.EnCours)
                    .ThenByDescending(x => x.Quand).ToList();
                var bloc = new StackPanel();
                var ligneTitre = new StackPanel { Orientation = Orientation.Horizontal };
                ligneTitre.Children.Add(Titre(T(s[0]), 15));
                var compte = Txt("  " + t.Count, 13, Doux, false);
                compte.VerticalAlignment = VerticalAlignment.Bottom;
                ligneTitre.Children.Add(compte);
                bloc.Children.Add(ligneTitre);
                if (t.Count == 0)
                {
                    var vide = Txt(T("Rien trouvé."), 12.5, Discret, false);
                    vide.Margin = new Thickness(0, 6, 0, 0);
                    bloc.Children.Add(vide);
                }
                // At most 40 rows are drawn per section. For example, 45 items give 40 rows
                // followed by "… 5 autres".
                foreach (var x in t.Take(40)) bloc.Children.Add(LigneCollecteur(x));
                if (t.Count > 40) bloc.Children.Add(Txt("… " + (t.Count - 40) + T(" autres"), 12, Discret, false));
                page.Children.Add(Carte(bloc, 18));
            }

            if (Ignores.Count > 0)
            {
                var re = Bouton(T("Réafficher les ") + Ignores.Count + T(" élément(s) ignoré(s)"), () =>
                {
                    // Clears every ignored Id at once, saves the settings, then re-renders so the
                    // hidden items show again.
                    Ignores.Clear(); Reglages.Actuel.Enregistrer(); Aller("confidentialite");
                }, "fantome");
                re.HorizontalAlignment = HorizontalAlignment.Left;
                page.Children.Add(re);
            }
            return page;
        }

        /// <summary>
        /// Builds one result row with a text column on the left and an action column on the right.
        /// Which buttons appear depends on the item's category, level, Id, Pid and path.
        /// </summary>
        private UIElement LigneCollecteur(Collecteur x)
        {
            var grille = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grille.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infos = new StackPanel();
            var entete = new WrapPanel();
            entete.Children.Add(x.Niveau == "haute" ? Pastille(T("Dangereux"), RougeDoux, Rouge)
                : x.Niveau == "moyenne" ? Pastille(T("À vérifier"), OrangeDoux, Orange) : Pastille(T("Info"), Actif, Doux));
            // For camera, microphone and location items, "running" means the device is in use, so
            // the badge wording changes.
            if (x.EnCours) entete.Children.Add(Pastille(
                x.Categorie == "camera" || x.Categorie == "micro" || x.Categorie == "position"
                    ? T("En cours d'utilisation") : T("En marche"), OrangeDoux, Orange));
            var nom = Txt(x.Nom ?? "?", 13.5, Texte, true);
            nom.VerticalAlignment = VerticalAlignment.Center;
            entete.Children.Add(nom);
            infos.Children.Add(entete);
            var cause = Txt(x.Explication ?? "", 12.5, Doux, false);
            cause.TextWrapping = TextWrapping.Wrap; cause.Margin = new Thickness(0, 3, 0, 0);
            infos.Children.Add(cause);
            // Only the first four proofs are shown.
            foreach (var p in x.Preuves.Take(4))
            {
                var ligne = Txt("· " + p, 12, Discret, false);
                ligne.TextWrapping = TextWrapping.Wrap;
                infos.Children.Add(ligne);
            }
            if (!string.IsNullOrEmpty(x.Chemin))
                infos.Children.Add(new TextBlock { Text = x.Chemin, FontFamily = Mono, FontSize = 11.5, Foreground = Discret,
                    TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = x.Chemin });
            grille.Children.Add(infos);

            var actions = new WrapPanel { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 330 };
            bool logiciel = x.Categorie == "espion" || x.Categorie == "voleur" || x.Categorie == "acces-navigateur" || x.Categorie == "surveillance" || x.Categorie == "publicitaire";
            // The stop button appears only when there is a live process id and the category is one
            // of the software kinds. Permission and extension items never get it.
            if (x.Pid > 0 && logiciel)
                actions.Children.Add(Bouton(T("Arrêter"), () =>
                {
                    // `Autoriser` runs before any destructive action, and a false result cancels
                    // it.
                    if (!Autoriser()) return;
                    // On success the item is marked stopped in memory and its Pid set to 0, so the
                    // stop button is absent after the re-render. On failure the exception text is
                    // shown and the page re-renders either way.
                    try { Process.GetProcessById(x.Pid).Kill(); Journal.Ajouter("fuite", "moyenne", T("Collecteur de données arrêté"), x.Nom, x.Chemin, T("Arrêté")); x.EnCours = false; x.Pid = 0; }
                    catch (Exception ex) { Message(T("Impossible d'arrêter"), ex.Message); }
                    Aller("confidentialite");
                }, "danger"));
            if ((x.Categorie == "espion" || x.Categorie == "voleur" || x.Categorie == "acces-navigateur")
                && x.Niveau != "info" && x.Chemin != null && File.Exists(x.Chemin))
                actions.Children.Add(Bouton(T("Quarantaine"), () =>
                {
                    if (!Autoriser()) return;
                    // The dialog returns the index of the clicked button, and anything other than
                    // 0 ("Mettre en quarantaine") cancels.
                    if (Message(T("Mettre en quarantaine ?"), x.Nom + "\n\n" + T("Le programme sera arrêté puis isolé et chiffré. Vous pourrez le restaurer depuis la page Quarantaine."),
                        new[] { T("Mettre en quarantaine"), T("Annuler") }) != 0) return;
                    try
                    {
                        // The process is killed first, and the 400 ms pause gives it time to exit
                        // before the file is moved. A failed kill is ignored, so the quarantine
                        // still goes ahead.
                        if (x.Pid > 0) { try { Process.GetProcessById(x.Pid).Kill(); Thread.Sleep(400); } catch { } }
                        // A null result from `MettreFichier` is turned into an `IOException`, so
                        // it reaches the same error message as a thrown failure and the item stays
                        // in the list.
                        if (Quarantaine.MettreFichier(x.Chemin, "Collecte." + x.Categorie, x.Explication) == null) throw new IOException(T("Fichier verrouillé"));
                        Journal.Ajouter("fuite", "haute", T("Collecteur de données mis en quarantaine"), x.Nom, x.Chemin, T("Quarantaine"));
                        // The item is removed from the stored results, so it vanishes after the
                        // re-render without a new scan.
                        resultatCollecte.Remove(x);
                    }
                    catch (Exception ex) { Message(T("Quarantaine impossible"), ex.Message); }
                    Aller("confidentialite");
                }, "danger"));

            // Items whose Id contains ":installe:" can only be removed through the system's Apps
            // settings page, which this button opens.
            if (x.Id != null && x.Id.Contains(":installe:"))
                actions.Children.Add(Bouton(T("Désinstaller…"), () => Ouvrir("ms-settings:appsfeatures"), "secondaire"));
            if (x.Categorie == "camera") actions.Children.Add(Bouton(T("Réglages"), () => Ouvrir("ms-settings:privacy-webcam"), "secondaire"));
            if (x.Categorie == "micro") actions.Children.Add(Bouton(T("Réglages"), () => Ouvrir("ms-settings:privacy-microphone"), "secondaire"));
            if (x.Categorie == "position") actions.Children.Add(Bouton(T("Réglages"), () => Ouvrir("ms-settings:privacy-location"), "secondaire"));
            if (x.Id == "reglage:telemetrie") actions.Children.Add(Bouton(T("Réglages"), () => Ouvrir("ms-settings:privacy-feedback"), "secondaire"));
            if (x.Id == "reglage:pub") actions.Children.Add(Bouton(T("Réglages"), () => Ouvrir("ms-settings:privacy-general"), "secondaire"));
            if (x.Categorie == "extension")
                actions.Children.Add(Bouton(T("Comment la retirer"), () => Message(T("Retirer une extension"),
                    T("Ouvrez votre navigateur, menu ⋮ › Extensions › Gérer les extensions, puis « Supprimer » sur ") + x.Nom + T(". Si vous l'utilisez et lui faites confiance, choisissez plutôt « Ignorer » ici.")), "secondaire"));
            if (!string.IsNullOrEmpty(x.Chemin) && (File.Exists(x.Chemin) || Directory.Exists(x.Chemin)))
                actions.Children.Add(Bouton(T("Emplacement"), () => { try { Process.Start("explorer.exe", "/select,\"" + x.Chemin + "\""); } catch { } }, "fantome"));
            actions.Children.Add(Bouton(T("Ignorer"), () =>
            {
                // The Id is added only once, so repeated clicks do not create duplicates. Saving
                // the settings keeps the item hidden after a restart.
                if (!Ignores.Contains(x.Id)) Ignores.Add(x.Id);
                Reglages.Actuel.Enregistrer(); Aller("confidentialite");
            }, "fantome"));
            Grid.SetColumn(actions, 1);
            grille.Children.Add(actions);
            return grille;
        }

        /// <summary>
        /// Lets the shell resolve the URI, such as an `ms-settings:` page. Any failure is
        /// swallowed, so a missing handler does nothing.
        /// </summary>
        private static void Ouvrir(string uri) { try { Process.Start(uri); } catch { } }

        // ---------- collecteurs de données ----------
        private void LancerAnalyseCollecte()
        {
            // Guards against a second scan while one is running. The flag is set here on the UI
            // thread and only cleared when the scan ends, back on the UI thread through the
            // Dispatcher, so two scans never overlap.
            if (collecteEnCours) return;
            // The progress fields are reset before the first render, so the bar starts empty and
            // does not show the previous scan's values.
            collecteEnCours = true;
            progresCollecte = 0; etapeCollecte = T("Préparation…");
            Aller("confidentialite");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<Collecteur> r = null; Exception erreur = null;
                // The progress callback runs on the worker thread and only writes the fields. The
                // page reads them when it refreshes, and the bar's `Maximum` of 1 means the value
                // is read as a fraction.
                try { r = Collecteurs.Analyser((f, t) => { progresCollecte = f; etapeCollecte = t; }); }
                catch (Exception ex) { erreur = ex; }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // On error the running flag is cleared here, because `FinAnalyseCollecte`,
                    // which normally clears it, is skipped.
                    if (erreur != null) { collecteEnCours = false; Message(T("Analyse impossible"), erreur.Message); }
                    else FinAnalyseCollecte(r, true);
                    // The page is rebuilt only if the user is still on it, so a finished scan
                    // never moves them away from another page.
                    if (pageCourante == "confidentialite") Aller("confidentialite");
                }));
            });
        }

        private void FinAnalyseCollecte(List<Collecteur> r, bool manuel)
        {
            // Stores the results, the time and the end of the running state, all of which the page
            // reads. This runs on the UI thread, the same thread that renders.
            resultatCollecte = r; dateCollecte = DateTime.Now; collecteEnCours = false;
            var nouveaux = r.Where(x => !Ignores.Contains(x.Id)).ToList();
            int dangereux = nouveaux.Count(x => x.Niveau == "haute");
            int moyens = nouveaux.Count(x => x.Niveau == "moyenne");
            // Only a manual scan writes the summary entry to the journal. Timer scans log only new
            // dangerous items.
            if (manuel) Journal.Ajouter("info", "info", T("Analyse de confidentialité"), dangereux + " " + T("dangereux") + ", " + moyens + " " + T("à vérifier"));
            foreach (var x in nouveaux.Where(x => x.Niveau == "haute"))
            {
                // `dejaSignales.Add` returns false for an Id already reported, so each dangerous
                // item is logged and notified once, not on every periodic scan.
                if (!dejaSignales.Add(x.Id)) continue;
                Journal.Ajouter("fuite", "haute", T("Collecteur de données détecté"), x.Nom + " — " + x.Explication, x.Chemin);
                if (!ModeCapture) Notifier(new Alerte { Type = "fuite", Titre = T("Collecteur de données détecté"), Detail = x.Nom + " : " + x.Explication, Chemin = x.Chemin });
            }
        }

        internal void DemarrerSurveillanceCollecte()
        {
            // Starts at most one timer, and never in capture mode.
            if (minuteurCollecte != null || ModeCapture) return;
            // The first background scan comes 3 minutes after start and then repeats every 30
            // minutes. A tick is skipped while a manual scan runs or when monitoring is off in the
            // settings.
            minuteurCollecte = new System.Threading.Timer(_ =>
            {
                if (collecteEnCours || !Reglages.Actuel.SurveillanceCollecte) return;
                try
                {
                    // Lowers the pool thread's priority so the periodic scan competes less with
                    // the rest of the system.
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                    var r = Collecteurs.Analyser(null);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FinAnalyseCollecte(r, false);
                        if (pageCourante == "confidentialite") Aller("confidentialite");
                    }));
                }
                catch { }
            }, null, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(30));
        }

        /// <summary>
        /// Maps a level string to a badge. "ok" gets a green one, and any unknown value falls back
        /// to the neutral "Info" badge.
        /// </summary>
        private Border PastilleNiveau(string n)
        {
            switch (n)
            {
                case "haute": return Pastille(T("Dangereux"), RougeDoux, Rouge);
                case "moyenne": return Pastille(T("À corriger"), OrangeDoux, Orange);
                case "ok": return Pastille(T("Bon"), VertDoux, Vert);
                default: return Pastille(T("Info"), Actif, Doux);
            }
        }

        /// <summary>
        /// Renders the page at once, runs `travail` on a pool thread with its exceptions swallowed,
        /// then runs `fini` on the UI thread. It re-renders the page only if the user is still on
        /// it.
        /// </summary>
        private void EnFond(string page, Action travail, Action fini)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { travail(); } catch { }
                Dispatcher.BeginInvoke(new Action(() => { fini(); if (pageCourante == page) Aller(page); }));
            });
            Aller(page);
        }

        /// <summary>
        /// Two-column card header: a title and a wrapped subtitle on the left, and an optional
        /// button top-aligned on the right. When `action` is null the right column stays empty.
        /// </summary>
        private UIElement EnteteCarte(string titre, string sous, Button action)
        {
            var h = new Grid();
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var gauche = new StackPanel();
            gauche.Children.Add(Titre(titre, 15));
            var s = Txt(sous, 12.5, Doux, false);
            s.TextWrapping = TextWrapping.Wrap; s.Margin = new Thickness(0, 4, 12, 0);
            gauche.Children.Add(s);
            h.Children.Add(gauche);
            if (action != null) { action.VerticalAlignment = VerticalAlignment.Top; Grid.SetColumn(action, 1); h.Children.Add(action); }
            return h;
        }
    }
}
