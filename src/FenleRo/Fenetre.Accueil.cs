using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FenleRo
{
    public partial class Fenetre : Window
    {
        private UIElement PageAccueil()
        {
            Entete(T("Tableau de bord"), T("Vue d'ensemble de la protection de ce PC"));
            Reglages reglages = Reglages.Actuel;
            StackPanel page = new StackPanel();
            string titreEtat, detailEtat;
            Etat etat = EtatGlobal(out titreEtat, out detailEtat);
            // Green for protected, orange for partial and red for any other state.
            Brush couleur = etat == Etat.Protege ? Vert : etat == Etat.Partiel ? Orange : Rouge;
            Brush fond = etat == Etat.Protege ? VertDoux : etat == Etat.Partiel ? OrangeDoux : RougeDoux;

            Grid entete = new Grid();
            entete.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            entete.ColumnDefinitions.Add(new ColumnDefinition());
            entete.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid badge = new Grid { Width = 84, Height = 84, Margin = new Thickness(0, 0, 22, 0) };
            badge.Children.Add(new Ellipse { Fill = fond });
            badge.Children.Add(Icone(IcBouclier, couleur, 40, 2.2));
            // A check mark is drawn over the shield when protected; otherwise an exclamation mark
            // sits in the badge.
            if (etat == Etat.Protege)
            {
                badge.Children.Add(Icone(IcVerif, couleur, 40, 2.2));
            }
            else
            {
                badge.Children.Add(new TextBlock
                {
                    Text = "!",
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    Foreground = couleur,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 3)
                });
            }
            entete.Children.Add(badge);

            StackPanel resume = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            resume.Children.Add(Titre(titreEtat, 22));
            TextBlock detail = Txt(detailEtat, 13, Doux, false);
            detail.Margin = new Thickness(0, 6, 0, 0);
            resume.Children.Add(detail);

            DateTime dateAnalyse;
            // A missing or unparsable stored date shows as "jamais" instead of throwing.
            string derniereAnalyse = DateTime.TryParse(reglages.DerniereAnalyse, out dateAnalyse) ? Duree(dateAnalyse) : T("jamais");
            DateTime dateMiseAJour;
            string derniereMiseAJour = DateTime.TryParse(reglages.DerniereMiseAJour, out dateMiseAJour) ? Duree(dateMiseAJour) : T("jamais");
            // Total shown is the engine's own signatures plus the VirusShare and ClamAV counts
            // held by BaseVirale.
            long signatures = Moteur.Signatures.Count + BaseVirale.NombreVirusShare + BaseVirale.NombreClamAV;
            TextBlock infos = Txt(T("Dernière analyse") + " : " + derniereAnalyse + "   ·   " + T("Mise à jour") + " : " + derniereMiseAJour + "   ·   " + signatures.ToString("N0") + " " + T("signatures"), 12, Discret, false);
            infos.Margin = new Thickness(0, 10, 0, 0);
            resume.Children.Add(infos);

            // Fix buttons appear only when protection is not complete; the first one gets the
            // primary style, the rest secondary. The panel is added only if at least one fix
            // exists, so no empty margin is left.
            if (etat != Etat.Protege)
            {
                WrapPanel boutonsCorrection = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
                int rang = 0;
                foreach (Correction correction in Corrections())
                {
                    Button bouton = Bouton(correction.Libelle, correction.Faire, rang++ == 0 ? "primaire" : "secondaire");
                    bouton.Margin = new Thickness(0, 0, 8, 8);
                    boutonsCorrection.Children.Add(bouton);
                }
                if (boutonsCorrection.Children.Count > 0)
                {
                    resume.Children.Add(boutonsCorrection);
                }
            }
            Grid.SetColumn(resume, 1);
            entete.Children.Add(resume);

            StackPanel actions = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            actions.Children.Add(Bouton(T("Analyse rapide"), () => LancerAnalyse("rapide", null), "primaire"));
            Button boutonMiseAJour = Bouton(T("Mettre à jour"), () => MettreAJour(), "secondaire");
            boutonMiseAJour.Margin = new Thickness(0, 8, 8, 0);
            actions.Children.Add(boutonMiseAJour);
            Grid.SetColumn(actions, 2);
            entete.Children.Add(actions);
            page.Children.Add(Carte(entete, 24));

            // Blocked threats are counted as "menace" events of "haute" severity only; other event
            // types such as "ransomware" are not counted here.
            List<Evenement> evenements = Journal.Tous();
            int menacesBloquees = evenements.Count(e => e.Type == "menace" && e.Gravite == "haute");
            GrilleCompteurs compteurs = new GrilleCompteurs();
            compteurs.Ajouter(this, menacesBloquees.ToString("N0"), T("Menaces bloquées"), Rouge);
            compteurs.Ajouter(this, reglages.FichiersAnalyses.ToString("N0"), T("Fichiers analysés"), Accent);
            TextBlock compteurIa = compteurs.Ajouter(this, IA.Liste().Count.ToString(), T("IA actives détectées"), Orange);
            compteurs.Ajouter(this, Quarantaine.Liste().Count.ToString(), T("En quarantaine"), Doux);
            page.Children.Add(compteurs.Grille);

            Grid colonnes = new Grid();
            colonnes.ColumnDefinitions.Add(new ColumnDefinition());
            colonnes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            colonnes.ColumnDefinitions.Add(new ColumnDefinition());

            StackPanel modules = new StackPanel();
            modules.Children.Add(Titre(T("Modules de protection"), 15));
            modules.Children.Add(new Border { Height = 10 });
            Action<string, bool> ajouterModule = (nom, actif) =>
            {
                Grid ligne = new Grid { Margin = new Thickness(0, 0, 0, 9) };
                ligne.ColumnDefinitions.Add(new ColumnDefinition());
                ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ligne.Children.Add(Txt(nom, 13, Texte, false));
                Border pastille = Pastille(actif ? T("Actif") : T("Inactif"), actif ? VertDoux : Actif, actif ? Vert : Discret);
                Grid.SetColumn(pastille, 1);
                ligne.Children.Add(pastille);
                modules.Children.Add(ligne);
            };
            // Real-time scanning counts as active only when both the setting and the running
            // TempsReel state agree.
            ajouterModule(T("Analyse en temps réel"), reglages.TempsReel && TempsReel.Actif);
            // Process monitoring depends on real-time protection being enabled, not just on its
            // own setting.
            ajouterModule(T("Surveillance des processus"), reglages.TempsReel && reglages.SurveillerProcessus);
            ajouterModule(T("Anti-rançongiciel"), reglages.AntiRansomware);
            ajouterModule(T("Analyse des clés USB"), reglages.Usb);
            ajouterModule(T("Moteur Windows (AMSI) et Defender"), reglages.Amsi || reglages.AvisDefender);
            // Web protection is shown active only when enabled, the network block is applied and
            // the domain list is not empty.
            ajouterModule(T("Protection web"), reglages.ProtectionWeb && reglages.BlocageReseauApplique && ProtectionWeb.Domaines().Count > 0);
            ajouterModule(T("Auto-protection"), reglages.AutoProtection);
            ajouterModule(T("Détection de contrôle à distance"), reglages.ControleADistance);
            // Compared against the exact string "Running"; any other state reads as inactive.
            ajouterModule(T("Gardien système"), Gardien.Etat() == "Running");
            Border carteModules = Carte(modules, 18);
            Grid.SetColumn(carteModules, 0);
            colonnes.Children.Add(carteModules);

            StackPanel controleIa = new StackPanel();
            controleIa.Children.Add(Titre(T("Contrôle de l'IA"), 15));
            TextBlock profil = Txt(T("Profil") + " : " + NomProfil(reglages.ProfilIA) + (reglages.HoraireIA ? " · " + reglages.HoraireDebut + "–" + reglages.HoraireFin : ""), 12.5, Doux, false);
            profil.Margin = new Thickness(0, 4, 0, 12);
            controleIa.Children.Add(profil);
            StackPanel listeIa = new StackPanel();
            controleIa.Children.Add(listeIa);
            Button gererIa = Bouton(T("Gérer le contrôle de l'IA"), () => Aller("ia"), "secondaire");
            gererIa.HorizontalAlignment = HorizontalAlignment.Left;
            gererIa.Margin = new Thickness(0, 10, 0, 0);
            controleIa.Children.Add(gererIa);
            Border carteIa = Carte(controleIa, 18);
            Grid.SetColumn(carteIa, 2);
            colonnes.Children.Add(carteIa);
            page.Children.Add(colonnes);

            StackPanel activite = new StackPanel();
            activite.Children.Add(Titre(T("Activité récente"), 15));
            activite.Children.Add(new Border { Height = 8 });
            StackPanel listeActivite = new StackPanel();
            activite.Children.Add(listeActivite);
            page.Children.Add(Carte(activite, 18));

            int nombreVu = -1;
            // Stored in a field so the same closure can be called again later; it captures the
            // controls of this page instance, so it only updates the page built by this call.
            actualiser = () =>
            {
                // One row per group from IA.Groupe, keeping the detection with the highest
                // confidence. For example three detections of one group at 40, 85 and 60 give a
                // single row at 85, and the counter shows group count, not raw detections.
                List<DetectionIA> detections = IA.Liste()
                    .GroupBy(x => IA.Groupe(x))
                    .Select(g => g.OrderByDescending(x => x.Confiance).First())
                    .ToList();
                // This overwrites the counter first set from IA.Liste().Count, so after the first
                // refresh it counts groups rather than raw entries.
                compteurIa.Text = detections.Count.ToString();
                listeIa.Children.Clear();
                if (detections.Count == 0)
                {
                    listeIa.Children.Add(Txt(T("Aucune activité d'IA détectée en ce moment."), 12.5, Discret, false));
                }
                // At most four groups are listed; the counter above still reports all of them.
                foreach (DetectionIA detection in detections.Take(4))
                {
                    Grid ligne = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                    ligne.ColumnDefinitions.Add(new ColumnDefinition());
                    ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    StackPanel textes = new StackPanel();
                    textes.Children.Add(Txt(detection.Service, 13, Texte, true));
                    textes.Children.Add(Txt(detection.Processus + " · " + T("confiance") + " " + detection.Confiance + " %", 11.5, Discret, false));
                    ligne.Children.Add(textes);
                    Border pastille = PastilleAction(detection.Action);
                    Grid.SetColumn(pastille, 1);
                    ligne.Children.Add(pastille);
                    listeIa.Children.Add(ligne);
                }

                List<Evenement> journal = Journal.Tous();
                // The activity list is rebuilt only when the journal's event count changes;
                // nombreVu starts at -1 so the first call always fills it, even when the journal
                // is empty. An edit that keeps the count unchanged is not redrawn.
                if (journal.Count == nombreVu)
                {
                    return;
                }
                nombreVu = journal.Count;
                listeActivite.Children.Clear();
                // The journal is read oldest first, so it is reversed to show the seven most
                // recent events, newest at the top.
                foreach (Evenement evenement in journal.AsEnumerable().Reverse().Take(7))
                {
                    listeActivite.Children.Add(LigneEvenement(evenement));
                }
                if (journal.Count == 0)
                {
                    listeActivite.Children.Add(Txt(T("Aucun événement pour l'instant."), 12.5, Discret, false));
                }
            };
            // Called once here so the page has content before it is first shown.
            actualiser();
            return page;
        }

        /// <summary>
        /// Maps an AI action code to its colored tag; any unknown or null code falls back to
        /// "Signalée".
        /// </summary>
        private Border PastilleAction(string action)
        {
            switch (action)
            {
                case "empecher":
                    return Pastille(T("Empêchée"), RougeDoux, Rouge);
                case "demander":
                    return Pastille(T("Confirmation"), OrangeDoux, Orange);
                case "autoriser":
                    return Pastille(T("Autorisée"), VertDoux, Vert);
            }
            return Pastille(T("Signalée"), AccentDoux, Accent);
        }

        private UIElement LigneEvenement(Evenement e)
        {
            Grid ligne = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition());
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Severity other than "haute" or "moyenne", including null, uses the muted color.
            Brush couleur = e.Gravite == "haute" ? Rouge : e.Gravite == "moyenne" ? Orange : Discret;
            string icone = e.Type == "ia" || e.Type == "fuite" ? IcIA
                : e.Type == "menace" || e.Type == "ransomware" ? IcAlerte
                : e.Type == "analyse" ? IcLoupe
                : IcBouclier;
            Path symbole = Icone(icone, couleur, 15, 1.8);
            symbole.VerticalAlignment = VerticalAlignment.Top;
            symbole.Margin = new Thickness(0, 2, 0, 0);
            ligne.Children.Add(symbole);

            StackPanel textes = new StackPanel();
            textes.Children.Add(Txt(e.Titre, 13, Texte, true));
            // A null detail is treated as empty and the action is appended only when present, so
            // an event with neither shows no second line.
            string detail = (e.Detail ?? "") + (string.IsNullOrEmpty(e.Action) ? "" : " → " + e.Action);
            if (detail.Trim().Length > 0)
            {
                // Text over 220 characters is cut to 220 and followed by an ellipsis.
                textes.Children.Add(Txt(detail.Length > 220 ? detail.Substring(0, 220) + "…" : detail, 12, Discret, false));
            }
            Grid.SetColumn(textes, 1);
            ligne.Children.Add(textes);

            TextBlock quand = Txt(Duree(e.Quand), 11.5, Discret, false);
            quand.Margin = new Thickness(12, 1, 0, 0);
            Grid.SetColumn(quand, 2);
            ligne.Children.Add(quand);

            // The full path goes in the tooltip instead of the visible text.
            if (!string.IsNullOrEmpty(e.Chemin))
            {
                ligne.ToolTip = e.Chemin;
            }
            return ligne;
        }

        private void MettreAJour()
        {
            // A result other than 0 (the first button) cancels the update.
            if (Message(T("Mettre à jour les signatures"), T("SELTARIX Antivirus va télécharger des bases publiques et gratuites : MalwareBazaar et URLhaus (abuse.ch, avec votre clé), les listes d'empreintes VirusShare (environ 4 Mo par liste, la première fois peut prendre plusieurs minutes) et la base ClamAV si ClamAV est installé. Aucune donnée de votre PC n'est envoyée."), new string[] { T("Mettre à jour"), T("Annuler") }) != 0)
            {
                return;
            }
            Cursor = Cursors.Wait;
            // The download runs on a pool thread so the window stays responsive; results return to
            // the UI through the Dispatcher, since WPF controls can only be touched on their own
            // thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string resultat = MiseAJour.Executer();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Cursor = null;
                    Message(T("Mise à jour terminée"), resultat + (Reglages.Actuel.ProtectionWeb ? "\n\n" + T("Pour bloquer les sites malveillants dans les navigateurs, appliquez le filtrage réseau (page Contrôle de l'IA ou Protection).") : ""), new string[0]);
                    // Redrawing the current page picks up new signature counts and dates.
                    Aller(pageCourante);
                }));
            });
        }

        internal void LancerAnalyse(string type, string cible = null)
        {
            // Only one scan session runs at a time; while one is in progress the user is sent to
            // its page instead of starting another.
            if (session != null && !session.Termine)
            {
                Aller("analyses");
                return;
            }
            List<string> cibles;
            bool personnalisee = false;
            if (type == "rapide")
            {
                cibles = SessionAnalyse.CiblesRapides();
            }
            else if (type == "complète")
            {
                cibles = SessionAnalyse.CiblesCompletes();
            }
            else
            {
                // Any type other than "rapide" or "complète" is treated as a custom scan of the
                // single given target.
                cibles = new List<string> { cible };
                personnalisee = true;
            }
            session = new SessionAnalyse(type, cibles, personnalisee);
            // A local copy is captured so the handlers refer to this session even after the field
            // is replaced by a later scan.
            SessionAnalyse s = session;
            s.Detection += v =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (v.Niveau == Niveau.Menace)
                    {
                        // Quarantaine automatique : une menace certaine est isolée sans attendre.
                        if (Reglages.Actuel.AutoQuarantaine)
                        {
                            ElementQuarantaine q = Quarantaine.MettreFichier(v.Chemin, v.Nom, v.Resume);
                            Journal.Ajouter("menace", "haute", T("Menace bloquée") + " : " + v.Nom, v.Resume, v.Chemin,
                                q != null ? T("Mis en quarantaine") : T("Quarantaine impossible (fichier verrouillé)"));
                        }
                    }
                }));
            };
            s.Fini += () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Notifier(new Alerte
                    {
                        Type = s.Menaces > 0 ? "menace" : "info",
                        Titre = T("Analyse terminée"),
                        Detail = s.Analyses + " " + T("fichiers analysés") + ", " + s.Menaces + " " + T("menaces") + ", " + s.Suspects + " " + T("suspects") + "."
                    });
                    // Only the scan and dashboard pages are refreshed, so a user on another page
                    // is not moved.
                    if (pageCourante == "analyses" || pageCourante == "accueil")
                    {
                        Aller(pageCourante);
                    }
                }));
            };
            // Handlers are attached before starting so no early detection or completion event is
            // missed.
            s.Demarrer();
            Aller("analyses");
        }
    }
}
