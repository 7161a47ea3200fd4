/*
 * Part of the main window class, covering the startup update, close-to-hide behaviour, shared
 * fonts and category tables, a counter-card grid and a periodic tick handler. MiseAJourAuDemarrage
 * runs the signature update and new-version check on a pool thread, then hands notifications and
 * page refreshes to the UI thread through Dispatcher.BeginInvoke. Closing the window only hides it
 * unless quitterDemande or ModeCapture is set. Pulsation.Tic, on every tick, refreshes the visible
 * window, and on every fifth tick it polls the service journal on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace FenleRo
{
    public partial class Fenetre : Window
    {
        internal enum Etat { Protege, Partiel, Danger }

        private void MiseAJourAuDemarrage()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                // res holds either the update summary or the exception message. The finally block
                // makes sure TempsReel.MiseAJourAutoFinie runs even when the update throws.
                string res;
                try { res = MiseAJour.Executer(); }
                catch (Exception e) { res = e.Message; }
                finally { TempsReel.MiseAJourAutoFinie(); }
                // une nouvelle version est-elle publiée ?
                string[] nv = Reglages.Actuel.VerifierVersion ? NouvelleVersion.Verifier() : null;
                // nv[0] is saved to VersionSignalee before the notice is shown, so each published
                // version is announced only once, even across restarts.
                if (nv != null && Reglages.Actuel.VersionSignalee != nv[0])
                {
                    Reglages.Actuel.VersionSignalee = nv[0];
                    Reglages.Actuel.Enregistrer();
                    Dispatcher.BeginInvoke(new Action(() =>
                        Notifier(new Alerte { Type = "info",
                            Titre = T("Nouvelle version disponible") + " : " + nv[0],
                            Detail = T("Téléchargez-la depuis Réglages › À propos.") })));
                }
                Dispatcher.BeginInvoke(new Action(() => {
                    // Re-entering the current page redraws it with the new state, but only for the
                    // settings and home pages.
                    if (pageCourante == "reglages" || pageCourante == "accueil") Aller(pageCourante);
                    // A multi-line update summary becomes one line: "a\nb" shows as "a · b".
                    if (!Reglages.Actuel.ModeSilencieux)
                        Notifier(new Alerte { Type = "info", Titre = T("Bases de signatures à jour"), Detail = res.Replace("\n", " · ") });
                }));
            });
        }

        /// <summary>
        /// In ModeCapture the clipboard hook is never attached.
        /// </summary>
        private void SurChargement(object s, RoutedEventArgs e) { if (!ModeCapture) BrancherPressePapiers(); }

        private void SurFermeture(object s, System.ComponentModel.CancelEventArgs e)
        {
            if (quitterDemande || ModeCapture) return;
            // Cancelling the close and hiding the window keeps the process, and its protection,
            // running in the background.
            e.Cancel = true;
            Hide();
            // dejaPrevenu limits the "still active" notice to the first hide of this window
            // instance.
            if (!dejaPrevenu)
            {
                dejaPrevenu = true;
                // In stealth mode the message shows the reopen shortcut for LettreFurtif, and
                // falls back to "V" when LettreValide rejects the stored letter.
                Notifier(new Alerte { Type = "info", Titre = T("SELTARIX Antivirus reste actif"),
                    Detail = Reglages.Actuel.ModeFurtif
                        ? T("La protection continue en arrière-plan. Pour rouvrir : ") + TexteRaccourci(LettreValide(Reglages.Actuel.LettreFurtif) ? Reglages.Actuel.LettreFurtif : "V")
                        : T("La protection continue en arrière-plan. Double-cliquez sur l'icône près de l'horloge pour rouvrir.") });
            }
        }

        private static readonly Dictionary<string, string> couleurs = new Dictionary<string, string>();
        /// <summary>
        /// Each font string lists fallbacks, and WPF uses the first family installed on the
        /// machine.
        /// </summary>
        internal static readonly FontFamily Police = new FontFamily("Segoe UI Variable Text, Segoe UI");
        internal static readonly FontFamily PoliceTitre = new FontFamily("Segoe UI Variable Display, Segoe UI Semibold, Segoe UI");
        internal static readonly FontFamily Mono = new FontFamily("Cascadia Mono, Consolas");
        /// <summary>
        /// Each entry pairs a section title with the comma-separated category keys grouped under
        /// it.
        /// </summary>
        static readonly string[][] SectionsCollecte = new string[][]
        {
            new string[] { "Logiciels espions et voleurs de données", "espion,voleur,acces-navigateur" },
            new string[] { "Surveillance et publicité", "surveillance,publicitaire" },
            new string[] { "Caméra, micro et position", "camera,micro,position" },
            new string[] { "Extensions de navigateur", "extension" },
            new string[] { "Télémétrie et réglages de Windows", "telemetrie,reglage" }
        };

        /// <summary>
        /// Pairs a user-facing label with the action that applies it.
        /// </summary>
        internal class Correction { public string Libelle; public Action Faire; }

        /// <summary>
        /// This grid has 7 columns: 4 star-sized cells for cards with 14-pixel
        /// gutters at odd indices between them. Card n goes in column n*2, so only 4 cards fit.
        /// </summary>
        class GrilleCompteurs
        {
            public Grid Grille = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            int n = 0;
            public GrilleCompteurs() { for (int i = 0; i < 7; i++) Grille.ColumnDefinitions.Add(new ColumnDefinition { Width = i % 2 == 1 ? new GridLength(14) : new GridLength(1, GridUnitType.Star) }); }
            /// <summary>
            /// Builds a card with a large value and a small label. It returns the value TextBlock
            /// so the caller can update the number later. n advances by one on each call.
            /// </summary>
            public TextBlock Ajouter(Fenetre f, string valeur, string libelle, Brush c)
            {
                StackPanel sp = new StackPanel(); TextBlock vt = new TextBlock { Text = valeur, FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = c, FontFamily = PoliceTitre };
                sp.Children.Add(vt); sp.Children.Add(Txt(libelle, 12, Doux, false));
                Border carte = Carte(sp, 16);
                Grid.SetColumn(carte, n * 2); Grille.Children.Add(carte); n++;
                return vt;
            }
        }

        // tic régulier : surveille le journal du service et rafraîchit la fenêtre
        private sealed class Pulsation
        {
            public int tics;
            public Fenetre fenetre;
            public void Tic(object s, EventArgs e)
            {
                // tics is incremented before the modulo test, so the journal is polled on ticks 5,
                // 10, 15 and so on. SuivreJournal does file I/O, so it runs off the UI thread.
                if ((tics = tics + 1) % 5 == 0) System.Threading.ThreadPool.QueueUserWorkItem(_ => Gardien.SuivreJournal());
                // A failing page refresh is swallowed so that the remaining checks in this tick
                // still run.
                if (fenetre.actualiser != null && fenetre.IsVisible)
                    try { fenetre.actualiser(); } catch { }
                fenetre.VerifierFuite();
                fenetre.RafraichirEtatNav();
                fenetre.SurveillerConnexions();
            }
        }
    }
}
