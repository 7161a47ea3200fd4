/*
 * Builds the quarantine and journal pages of the main window and handles the network blocking and
 * weekly report actions started from them. Each action that changes state first passes Autoriser,
 * then asks for confirmation through Message, where a return of 0 means the first, confirming
 * button was chosen. After the change it calls Aller to rebuild the page, so the new state is read
 * again from Quarantaine or Journal. The journal page, the CSV export and the list count all go
 * through Filtrer, which uses the shared filtreJournal field set by the segmented control.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;

namespace FenleRo
{
    public partial class Fenetre : Window
    {
        /// <summary>
        /// Applies the network block when appliquer is true and removes it when false. Only the
        /// apply path stops early on an empty block list. Removal always goes on to the
        /// confirmation step, so rules can be cleared even when nothing is configured.
        /// </summary>
        private void AppliquerFiltrage(bool appliquer)
        {
            if (!Autoriser()) return;
            Reglages r = Reglages.Actuel;
            List<string> domaines = IA.DomainesABloquer();
            // Malicious sites count only when web protection is on. For example, with protection
            // off, 0 AI domains and Copilot not cut, applying stops here with the "nothing to
            // block" message.
            int sitesMalveillants = r.ProtectionWeb ? ProtectionWeb.Domaines().Count : 0;
            if (appliquer && domaines.Count == 0 && sitesMalveillants == 0 && !r.CouperCopilot)
            {
                Message(T("Rien à bloquer"), T("Aucun service n'est réglé sur « Empêcher » et la liste des sites malveillants est vide (mettez à jour les signatures)."));
                return;
            }
            // The summary is built from the counts above, for example "12 AI domains · 0 malicious
            // sites", plus optional parts for DoH and Copilot. It only informs the user, because
            // IA.AppliquerBlocage receives just the flag.
            string detail = appliquer
                ? T("Windows va demander l'autorisation administrateur.") + "\n\n" + domaines.Count + " " + T("domaines d'IA") + " · " + sitesMalveillants + " " + T("sites malveillants") + (r.BloquerDoH ? " · " + T("DNS chiffré coupé") : "") + (r.CouperCopilot ? " · " + T("Copilot et Recall coupés") : "") + "\n\n" + T("Redémarrez les navigateurs ouverts pour que le blocage s'applique.")
                : T("Windows va demander l'autorisation administrateur pour retirer toutes les règles posées par SELTARIX Antivirus.");
            if (Message(appliquer ? T("Appliquer le blocage réseau") : T("Retirer le blocage réseau"), detail, T("Continuer"), T("Annuler")) != 0) return;
            // A false result is reported as a refused or failed administrator elevation. No other
            // failure cause is shown to the user.
            bool ok = IA.AppliquerBlocage(appliquer);
            if (ok) Message(T("Terminé"), appliquer ? T("Le blocage réseau est appliqué.") : T("Le blocage réseau est retiré."));
            else Message(T("Non appliqué"), T("L'autorisation administrateur a été refusée ou a échoué."));
            // Redraws the current page so it shows the new blocking state.
            Aller(pageCourante);
        }

        private UIElement PageQuarantaine()
        {
            StackPanel pile = new StackPanel();
            // Entete is called for its effect on the window header. Its return value is not added
            // to pile.
            Entete(T("Quarantaine"), T("Fichiers isolés et chiffrés : ils ne peuvent plus s'exécuter. Restaurez-les ou supprimez-les définitivement"));

            List<ElementQuarantaine> liste = Quarantaine.Liste();
            StackPanel carte = new StackPanel();

            Grid titre = new Grid();
            titre.ColumnDefinitions.Add(new ColumnDefinition());
            titre.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titre.Children.Add(Titre(liste.Count == 0 ? T("La quarantaine est vide") : liste.Count + " " + T("éléments en quarantaine"), 15));
            // The bulk delete button appears only with two or more items. A single item is removed
            // with its own row button.
            if (liste.Count > 1)
            {
                Button tout = Bouton(T("Tout supprimer définitivement"), () =>
                {
                    if (!Autoriser()) return;
                    if (Message(T("Tout supprimer ?"), T("Les éléments seront effacés et ne pourront plus être restaurés."), T("Tout supprimer"), T("Annuler")) != 0) return;
                    // The list is read again at click time instead of reusing liste, so the bulk
                    // delete works on the current quarantine content.
                    foreach (ElementQuarantaine e in Quarantaine.Liste()) Quarantaine.Supprimer(e);
                    Aller("quarantaine");
                }, "danger");
                Grid.SetColumn(tout, 1); titre.Children.Add(tout);
            }
            carte.Children.Add(titre);

            if (liste.Count == 0) { TextBlock vide = Txt(T("Aucun fichier n'a été isolé."), 12.5, Discret, false); vide.Margin = new Thickness(0, 6, 0, 0); carte.Children.Add(vide); }
            foreach (ElementQuarantaine item in liste)
            {
                // Each row keeps its own copy of the item, so the Restaurer and Supprimer lambdas
                // below act on that row's entry.
                ElementQuarantaine captif = item;
                Grid l = new Grid { Margin = new Thickness(0, 14, 0, 0) };
                l.ColumnDefinitions.Add(new ColumnDefinition());
                l.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel gauche = new StackPanel();
                StackPanel ligne = new StackPanel { Orientation = Orientation.Horizontal };
                ligne.Children.Add(Pastille(item.Type == "fichier" ? T("Fichier") : TypeEntree(item.Type), Actif, Doux));
                ligne.Children.Add(Txt(item.Nom, 13.5, Texte, true));
                gauche.Children.Add(ligne);
                // If Date does not parse, qd stays DateTime.MinValue and that value is shown
                // without an error.
                DateTime qd; DateTime.TryParse(item.Date, out qd);
                // Builds the threat name, the date and the size, separated by dots. A null threat
                // shows as an empty string, and the size part is left out when Taille is 0 or
                // less.
                gauche.Children.Add(Txt((item.Menace ?? "") + " · " + qd.ToString("g") + (item.Taille > 0 ? " · " + Taille(item.Taille) : ""), 12, Doux, false));
                // The origin path is cut with an ellipsis when too long. The tooltip holds the
                // reason and the SHA-256 hash of the file.
                gauche.Children.Add(new TextBlock { Text = item.CheminOrigine, FontFamily = Mono, FontSize = 11.5, Foreground = Discret, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = (item.Raison ?? "") + "\nSHA-256 : " + item.Sha256 });
                l.Children.Add(gauche);

                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
                actions.Children.Add(Bouton(T("Restaurer"), () =>
                {
                    if (!Autoriser()) return;
                    if (Message(T("Restaurer ce fichier ?"), T("Ne restaurez un fichier que si vous êtes certain qu'il est sain. Il sera ajouté aux exclusions."), T("Restaurer"), T("Annuler")) != 0) return;
                    // The text returned by Quarantaine.Restaurer becomes the body of the result
                    // dialog, so the user sees whatever outcome that method reports.
                    Message(T("Restauré"), Quarantaine.Restaurer(captif));
                    Aller("quarantaine");
                }, "fantome"));
                actions.Children.Add(Bouton(T("Supprimer"), () =>
                {
                    if (!Autoriser()) return;
                    if (Message(T("Supprimer définitivement ?"), captif.Nom, T("Supprimer"), T("Annuler")) != 0) return;
                    Quarantaine.Supprimer(captif);
                    Aller("quarantaine");
                }, "danger"));
                Grid.SetColumn(actions, 1);
                l.Children.Add(actions);
                carte.Children.Add(l);
            }
            pile.Children.Add(Carte(carte, 18));
            return pile;
        }

        private UIElement PageJournal()
        {
            Entete(T("Journal"), T("Tout ce que SELTARIX Antivirus a vu et fait : menaces, IA, analyses, nettoyages"));
            StackPanel pile = new StackPanel();

            Grid barre = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            barre.ColumnDefinitions.Add(new ColumnDefinition());
            barre.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The first array holds the internal type keys matched against Evenement.Type, and the
            // second holds their labels in the same order. Choosing a segment stores the key and
            // rebuilds the page.
            barre.Children.Add(Segmente(new[] { "tout", "menace", "ia", "ransomware", "fuite", "analyse", "nettoyage" },
                new[] { T("Tout"), T("Menaces"), T("IA"), T("Rançongiciels"), T("Fuites"), T("Analyses"), T("Nettoyage") }, filtreJournal,
                v => { filtreJournal = v; Aller("journal"); }, 12));
            StackPanel droite = new StackPanel { Orientation = Orientation.Horizontal };
            droite.Children.Add(Bouton(T("Exporter (CSV)"), () =>
            {
                // The default file name carries today's date, so exports made on the same day
                // suggest the same name.
                Microsoft.Win32.SaveFileDialog f = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", FileName = "SELTARIX Sécurité - journal " + DateTime.Now.ToString("yyyy-MM-dd") + ".csv" };
                if (f.ShowDialog(this) == true)
                {
                    // The export uses the current filter and is not limited to the 300 rows shown.
                    // It is written as UTF-8 with a byte-order mark.
                    File.WriteAllText(f.FileName, Journal.Csv(Filtrer()), new UTF8Encoding(true));
                    Message(T("Journal exporté"), f.FileName);
                }
            }, "secondaire"));
            // Rapport always covers the last seven days of the whole journal and ignores the page
            // filter.
            droite.Children.Add(Bouton(T("Rapport de la semaine"), Rapport, "primaire"));
            Grid.SetColumn(droite, 1);
            barre.Children.Add(droite);
            pile.Children.Add(barre);

            List<Evenement> filtres = Filtrer();
            StackPanel lignes = new StackPanel();
            if (filtres.Count == 0) lignes.Children.Add(Txt(T("Aucun événement."), 12.5, Discret, false));
            // Shows events in reverse journal order, limited to the first 300 after reversal.
            foreach (Evenement e in filtres.AsEnumerable().Reverse().Take(300))
            {
                lignes.Children.Add(LigneEvenementComplete(e));
            }
            pile.Children.Add(Carte(lignes, 18));
            return pile;
        }

        private List<Evenement> Filtrer()
        {
            // "tout" keeps every event. Any other key keeps only events whose Type is exactly that
            // key.
            return Journal.Tous().Where(e => filtreJournal == "tout" || e.Type == filtreJournal).ToList();
        }

        private UIElement LigneEvenementComplete(Evenement e)
        {
            Grid ligne = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // A fixed 120-pixel column keeps the timestamps aligned. The content built by
            // LigneEvenement fills the rest of the row.
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock quand = Txt(e.Quand.ToString("dd/MM HH:mm:ss"), 11.5, Discret, false);
            quand.FontFamily = Mono; quand.Margin = new Thickness(0, 2, 0, 0);
            ligne.Children.Add(quand);
            UIElement contenu = LigneEvenement(e); Grid.SetColumn(contenu, 1); ligne.Children.Add(contenu);
            return ligne;
        }

        private void Rapport()
        {
            // The cutoff is exactly seven days before now, counted to the second, not from
            // midnight.
            DateTime depuis = DateTime.Now.AddDays(-7);
            List<Evenement> e = Journal.Tous().Where(x => x.Quand >= depuis).ToList();
            StringBuilder html = new StringBuilder();
            html.Append("<!doctype html><html lang='").Append(Textes.Anglais ? "en" : "fr").Append("'><head><meta charset='utf-8'><title>").Append(NomProduit).Append("</title><style>");
            html.Append("body{font-family:Segoe UI,sans-serif;margin:40px;color:#15171C;background:#F3F4F7}h1{font-size:24px}table{border-collapse:collapse;width:100%;background:#fff}td,th{border-bottom:1px solid #E2E4EA;padding:8px 10px;text-align:left;font-size:13px;vertical-align:top}th{background:#15171C;color:#fff}.k{display:inline-block;background:#fff;border:1px solid #E2E4EA;border-radius:12px;padding:14px 18px;margin:0 10px 14px 0}.k b{display:block;font-size:24px;color:#E8650A}.haute{color:#D9363E;font-weight:600}</style></head><body>");
            html.Append("<h1>").Append(NomProduit).Append(" — ").Append(T("rapport du")).Append(" ").Append(depuis.ToString("d")).Append(" ").Append(T("au")).Append(" ").Append(DateTime.Now.ToString("d")).Append("</h1>");
            html.Append("<p>").Append(Esc(Environment.MachineName)).Append("</p>");
            // Adds one summary tile holding a count and a label. Only the label is HTML-escaped,
            // because the count is an integer.
            Action<string, int> chiffre = (t, n) => { html.Append("<div class='k'><b>"); html.Append(n); html.Append("</b>").Append(Esc(t)).Append("</div>"); };
            // Five tiles are drawn: threats, AI, ransomware, leaks and scans. Cleanup events
            // appear in the table but get no tile.
            chiffre(T("Menaces"), e.Count(x => x.Type == "menace")); chiffre(T("Activités d'IA"), e.Count(x => x.Type == "ia")); chiffre(T("Rançongiciels"), e.Count(x => x.Type == "ransomware")); chiffre(T("Fuites de données"), e.Count(x => x.Type == "fuite")); chiffre(T("Analyses"), e.Count(x => x.Type == "analyse"));
            html.Append("<table><tr><th>").Append(T("Date")).Append("</th><th>").Append(T("Type")).Append("</th><th>").Append(T("Événement")).Append("</th><th>").Append(T("Détail")).Append("</th><th>").Append(T("Action")).Append("</th></tr>");
            foreach (Evenement x in e.AsEnumerable().Reverse())
            {
                // Gravite becomes the CSS class of the title cell. Only "haute" has a style in the
                // sheet above, so other values render with the default style. Text fields pass
                // through Esc.
                html.Append("<tr><td>").Append(x.Quand.ToString("g")).Append("</td><td>").Append(Esc(x.Type)).Append("</td><td class='").Append(x.Gravite).Append("'>").Append(Esc(x.Titre)).Append("</td><td>").Append(Esc(x.Detail)).Append(string.IsNullOrEmpty(x.Chemin) ? "" : "<br><small>" + Esc(x.Chemin) + "</small>").Append("</td><td>").Append(Esc(x.Action)).Append("</td></tr>");
            }
            html.Append("</table></body></html>");
            // The report goes to the user's Documents folder. A second report on the same day
            // overwrites the first, because the name only carries the date.
            string fichier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SELTARIX Sécurité - rapport " + DateTime.Now.ToString("yyyy-MM-dd") + ".html");
            File.WriteAllText(fichier, html.ToString(), Encoding.UTF8);
            // UseShellExecute opens the HTML file with the default application registered for it,
            // usually a web browser.
            Process.Start(new ProcessStartInfo(fichier) { UseShellExecute = true });
        }

        /// <summary>
        /// Maps null to an empty string before HTML-encoding, so missing event fields appear as
        /// empty cells.
        /// </summary>
        private static string Esc(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }
    }
}
