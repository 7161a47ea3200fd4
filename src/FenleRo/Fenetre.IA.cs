/*
 * Builds the AI-control page of the window as a column of cards: profile and schedule, AI detected
 * right now, per-service rules, custom domains to block, network blocking, detection switches, and
 * a disk search for model files. Most setting changes go through one local helper that asks for
 * authorization, applies the change, saves the settings and then navigates to "ia" again, so the
 * page is redrawn from the saved state rather than patched in place. The live card is filled by a
 * delegate stored in actualiser, which can be re-run and redraws its list only when a signature of
 * the detections changes. LigneDetection draws one grouped detection row with its action buttons,
 * and DemanderIA raises a notification that asks the user to decide about a detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FenleRo
{
    public partial class Fenetre : Window
    {
        /// <summary>
        /// Returns the whole page as one StackPanel. Each card reads Reglages.Actuel once, at build
        /// time, and every handler writes to that same object.
        /// </summary>
        private UIElement PageIA()
        {
            Entete(T("Contrôle de l'IA"), T("Repérez l'IA qui tourne ou agit sur ce PC, puis signalez-la, demandez confirmation ou empêchez-la"));
            Reglages r = Reglages.Actuel;
            StackPanel page = new StackPanel();

            // Runs the change only if Autoriser() returns true, then saves it. Aller("ia") runs in
            // both cases, so a refused change also leads to a redraw of the page from the stored
            // settings.
            Action<Action> chg = delegate(Action a) { if (Autoriser()) { a(); r.Enregistrer(); } Aller("ia"); };

            // Profil
            StackPanel p1 = new StackPanel();
            p1.Children.Add(Titre(T("Profil"), 15));
            TextBlock pd = Txt(T("Libre : tout est signalé. Travail : agents et IA locales sur confirmation, images bloquées. Enfant : toute IA est empêchée."), 12.5, Discret);
            pd.Margin = new Thickness(0, 4, 0, 12);
            p1.Children.Add(pd);
            // The value array and the label array are parallel, and r.ProfilIA picks the selected
            // segment. A profile change is also written to the journal with the profile's display
            // name.
            p1.Children.Add(Segmente(new string[] { "libre", "travail", "enfant" }, new string[] { T("Libre"), T("Travail"), T("Enfant") }, r.ProfilIA,
                delegate(string v) { chg(delegate { r.ProfilIA = v; Journal.Ajouter("ia", "info", T("Profil de contrôle de l'IA") + " : " + NomProfil(v), "", null, null); }); }, 13));
            p1.Children.Add(new Border { Height = 16 });
            p1.Children.Add(Interrupteur(T("Appliquer seulement pendant un horaire"), T("En dehors de l'horaire, l'IA est seulement signalée. Le blocage réseau, lui, reste permanent."),
                r.HoraireIA, delegate(bool v) { chg(delegate { r.HoraireIA = v; }); }));
            StackPanel hh = new StackPanel { Orientation = Orientation.Horizontal };
            // Both fields start with the stored strings. They are only read when the save button
            // is pressed, not as the user types.
            TextBox hd = Champ(r.HoraireDebut, 70), hf = Champ(r.HoraireFin, 70);
            // Adds a vertically centred label to hh. Together with the Add calls that follow, it
            // builds the row in the order "De [start] à [end] [Enregistrer]".
            Action<string> hl = delegate(string s) { TextBlock l = Txt(s, 13, Doux); l.VerticalAlignment = VerticalAlignment.Center; l.Margin = new Thickness(0, 0, 8, 0); hh.Children.Add(l); };
            hl(T("De")); hh.Children.Add(hd); hl("  " + T("à")); hh.Children.Add(hf);
            Button henr = Bouton(T("Enregistrer"), delegate
            {
                TimeSpan td, tf;
                // Both times must parse before anything is stored. If either one fails, a message
                // is shown and nothing changes.
                if (!TimeSpan.TryParse(hd.Text, out td) || !TimeSpan.TryParse(hf.Text, out tf)) { Message(T("Heure invalide"), T("Écrivez l'heure sous la forme 12:30."), new string[0]); return; }
                // Times are stored in a normalised form. For example, "9:05" parses to 9 h 5 min
                // and is saved as "09:05".
                chg(delegate { r.HoraireDebut = td.ToString("hh\\:mm"); r.HoraireFin = tf.ToString("hh\\:mm"); });
            }, "secondaire");
            henr.Margin = new Thickness(12, 0, 0, 0);
            hh.Children.Add(henr);
            p1.Children.Add(hh);
            page.Children.Add(Carte(p1, 18));

            // IA actives
            StackPanel p2 = new StackPanel();
            Grid tete = new Grid();
            tete.ColumnDefinitions.Add(new ColumnDefinition()); tete.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tete.Children.Add(Titre(T("IA actives en ce moment"), 15));
            Border pasLive = Pastille(T("Surveillance en direct"), VertDoux, Vert);
            Grid.SetColumn(pasLive, 1); tete.Children.Add(pasLive);
            p2.Children.Add(tete);
            StackPanel lactives = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            p2.Children.Add(lactives);
            TextBlock dns = Txt("", 12, Discret);
            dns.Margin = new Thickness(0, 10, 0, 0);
            p2.Children.Add(dns);
            TextBlock aide = Txt(T("La reconnaissance d'une IA à son comportement reste probabiliste : un jeu ou un logiciel de montage utilisent aussi la carte graphique. VD Antivirus combine plusieurs signaux avant d'agir ; utilisez « Autoriser » pour un programme de confiance."), 11.5, Discret);
            aide.Margin = new Thickness(0, 10, 0, 0);
            p2.Children.Add(aide);
            page.Children.Add(Carte(p2, 18));
            // Captured by the actualiser closure and kept between calls. Because it starts as
            // null, the first call always builds the list.
            string signature = null;
            actualiser = delegate
            {
                List<DetectionIA> det = IA.Liste();
                // The signature joins the key, action, confidence and signal count of each
                // detection with "|". For example, a detection with action "signaler", confidence
                // 80 and 3 signals contributes its key followed by "signaler803". A change to any
                // of these values causes a rebuild; other fields such as the PID do not.
                string sig = string.Join("|", det.Select(delegate(DetectionIA d) { return d.Cle + d.Action + d.Confiance + d.Signaux.Count; }).ToArray());
                List<KeyValuePair<string, DateTime>> recents;
                // The shared dictionary is locked only while it is copied. Filtering, sorting and
                // display then work on the copy: entries seen in the last 30 minutes, newest
                // first.
                lock (IA.DomainesVus) recents = IA.DomainesVus.Where(delegate(KeyValuePair<string, DateTime> x) { return (DateTime.Now - x.Value).TotalMinutes < 30; }).OrderByDescending(delegate(KeyValuePair<string, DateTime> x) { return x.Value; }).ToList();
                // La liste détaillée n'est reconstruite que si la situation a changé.
                dns.Text = recents.Count == 0 ? T("Aucun service d'IA contacté récemment (cache DNS de Windows).")
                    : T("Services d'IA contactés récemment") + " : " + string.Join(", ", recents.Select(delegate(KeyValuePair<string, DateTime> x) { return x.Key; }).Take(12).ToArray());
                // The DNS line has already been refreshed at this point, so recent domains keep
                // ageing out even when the detection list is left untouched. At most 12 names are
                // shown.
                if (sig == signature) return;
                signature = sig;
                lactives.Children.Clear();
                if (det.Count == 0) lactives.Children.Add(Txt(T("Aucune IA détectée pour l'instant."), 12.5, Discret));
                // Detections are grouped with IA.Groupe. Each group becomes one row, and its
                // highest-confidence member is passed as the representative.
                foreach (IGrouping<string, DetectionIA> groupe in det.GroupBy(delegate(DetectionIA d) { return IA.Groupe(d); }))
                    lactives.Children.Add(LigneDetection(groupe.OrderByDescending(delegate(DetectionIA x) { return x.Confiance; }).First(), groupe.ToList()));
            };
            actualiser();

            // Règles par service
            StackPanel p3 = new StackPanel();
            p3.Children.Add(Titre(T("Règles par service"), 15));
            TextBlock p3d = Txt(T("« Profil » suit le profil choisi ci-dessus. Les autres choix s'appliquent à ce service quel que soit le profil."), 12.5, Discret);
            p3d.Margin = new Thickness(0, 4, 0, 6);
            p3.Children.Add(p3d);
            // Segment values and their labels are kept in the same order. "profil" stands for
            // having no explicit rule.
            string[] c1 = { "profil", "autoriser", "signaler", "demander", "empecher" };
            string[] l1 = { T("Profil"), T("Autoriser"), T("Signaler"), T("Demander"), T("Empêcher") };
            // One heading per category, in upper case, followed by that category's services.
            foreach (IGrouping<string, ServiceIA> cat in IA.Catalogue.GroupBy(delegate(ServiceIA s) { return s.Categorie; }))
            {
                TextBlock chead = Txt(IA.NomCategorie(cat.Key).ToUpperInvariant(), 11, Discret, true);
                chead.Margin = new Thickness(0, 14, 0, 6);
                p3.Children.Add(chead);
                foreach (ServiceIA s in cat)
                {
                    Grid li = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                    li.ColumnDefinitions.Add(new ColumnDefinition());
                    li.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    StackPanel ts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    ts.Children.Add(Txt(T(s.Nom), 13, Texte, true));
                    List<string> detail = new List<string>();
                    // The summary is built only from non-empty lists. For example, 3 domains,
                    // programs a.exe and b.exe and port 8000 give "3 domaines · programmes :
                    // a.exe, b.exe · ports 8000", followed by an arrow and the label for the
                    // action.
                    if (s.Domaines.Length > 0) detail.Add(s.Domaines.Length + " " + T("domaines"));
                    if (s.Processus.Length > 0) detail.Add(T("programmes") + " : " + string.Join(", ", s.Processus));
                    if (s.Ports.Length > 0) detail.Add(T("ports") + " " + string.Join(", ", s.Ports.Select(delegate(int p) { return p.ToString(); }).ToArray()));
                    // The label after the arrow comes from IA.ActionReglee for this service, which
                    // may differ from the segment selected below.
                    string cur = IA.ActionReglee(s.Id);
                    TextBlock tdet = Txt(string.Join(" · ", detail.ToArray()) + "   →  " + LibelleAction(cur), 11.5, Discret);
                    tdet.ToolTip = string.Join(", ", s.Domaines);
                    ts.Children.Add(tdet);
                    li.Children.Add(ts);
                    string cv;
                    // A service with no entry in ReglesIA shows "profil".
                    if (!r.ReglesIA.TryGetValue(s.Id, out cv)) cv = "profil";
                    Border seg = Segmente(c1, l1, cv, delegate(string v)
                    {
                        // Choosing "profil" deletes the entry rather than storing it, so ReglesIA
                        // only holds explicit overrides.
                        chg(delegate { if (v == "profil") r.ReglesIA.Remove(s.Id); else r.ReglesIA[s.Id] = v; });
                    }, 11.5);
                    seg.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(seg, 1);
                    li.Children.Add(seg);
                    p3.Children.Add(li);
                }
            }
            page.Children.Add(Carte(p3, 18));

            // Domaines perso
            StackPanel p4 = new StackPanel();
            p4.Children.Add(Titre(T("Domaines personnalisés à bloquer"), 15));
            TextBlock p4d = Txt(T("Ajoutez un site d'IA absent du catalogue (exemple : nouvelle-ia.com). Il sera bloqué par le filtrage réseau."), 12.5, Discret);
            p4d.Margin = new Thickness(0, 4, 0, 10);
            p4.Children.Add(p4d);
            WrapPanel tags = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Each custom domain becomes a removable tag. Removal goes through chg, which saves
            // and redraws the page, so the tags are rebuilt from the updated list.
            foreach (string d in new List<string>(r.DomainesPerso))
            {
                string dd = d;
                Button t = Bouton(d + "  ✕", delegate { chg(delegate { r.DomainesPerso.Remove(dd); }); }, "secondaire");
                t.Padding = new Thickness(10, 4, 10, 4); t.Margin = new Thickness(0, 0, 6, 6); t.FontWeight = FontWeights.Normal;
                tags.Children.Add(t);
            }
            p4.Children.Add(tags);
            StackPanel addrow = new StackPanel { Orientation = Orientation.Horizontal };
            TextBox cdom = Champ("", 260);
            addrow.Children.Add(cdom);
            Button addbtn = Bouton(T("Ajouter"), delegate
            {
                string d = cdom.Text.Trim().ToLowerInvariant().Replace("https://", "").Replace("http://", "").TrimEnd('/');
                if (d.Contains("/")) d = d.Substring(0, d.IndexOf('/'));
                // Rejects values shorter than 4 characters, values without a dot, and values with
                // a space. For example, "a.b" has 3 characters and is refused.
                if (d.Length < 4 || !d.Contains(".") || d.Contains(" ")) { Message(T("Domaine invalide"), T("Écrivez un nom de domaine, par exemple nouvelle-ia.com."), new string[0]); return; }
                // The duplicate check runs inside the authorized change, so adding an existing
                // domain only saves and redraws.
                chg(delegate { if (!r.DomainesPerso.Contains(d)) r.DomainesPerso.Add(d); });
            }, "secondaire");
            addbtn.Margin = new Thickness(10, 0, 0, 0);
            addrow.Children.Add(addbtn);
            p4.Children.Add(addrow);
            page.Children.Add(Carte(p4, 18));

            // Blocage réseau
            StackPanel p5 = new StackPanel();
            p5.Children.Add(Titre(T("Blocage réseau"), 15));
            // The count and the status colour come from the current rules, whether or not blocking
            // has been applied.
            List<string> cibles = IA.DomainesABloquer();
            TextBlock p5d = Txt(T("Pour empêcher l'accès aux services d'IA en ligne, VD Antivirus combine plusieurs couches : fichier hosts de Windows, listes de blocage de Chrome, Edge, Brave et Firefox, coupure du DNS chiffré qui permettrait de contourner le blocage, et pare-feu pour les programmes d'IA locaux. Cela demande une fois les droits administrateur."), 12.5, Discret);
            p5d.Margin = new Thickness(0, 4, 0, 12);
            p5.Children.Add(p5d);
            // Green when blocking has been applied. Otherwise orange if there is something to
            // block, and the discreet colour when the list is empty.
            Brush couleur = r.BlocageReseauApplique ? Vert : (cibles.Count > 0 ? Orange : Discret);
            TextBlock p5e = Txt((r.BlocageReseauApplique ? T("Appliqué") : T("Non appliqué")) + " · " + cibles.Count + " " + T("domaines à bloquer selon vos règles"), 13, couleur, true);
            p5e.Margin = new Thickness(0, 0, 0, 12);
            p5.Children.Add(p5e);
            p5.Children.Add(Interrupteur(T("Couper le DNS chiffré des navigateurs"), T("Empêche de contourner le blocage par « DNS sécurisé » (DoH). Recommandé avec le profil Enfant."),
                r.BloquerDoH, delegate(bool v) { chg(delegate { r.BloquerDoH = v; }); }));
            p5.Children.Add(Interrupteur(T("Désactiver Copilot et Recall de Windows, et Copilot dans Edge"), T("Fonctions d'IA intégrées au système, coupées par stratégie Windows."),
                r.CouperCopilot, delegate(bool v) { chg(delegate { r.CouperCopilot = v; IA.CopilotUtilisateur(v); }); }));
            StackPanel actres = new StackPanel { Orientation = Orientation.Horizontal };
            // These buttons call AppliquerFiltrage directly, not through chg. The remove button
            // exists only when blocking is marked as applied.
            actres.Children.Add(Bouton(r.BlocageReseauApplique ? T("Réappliquer avec les règles actuelles") : T("Appliquer le blocage réseau"), delegate { AppliquerFiltrage(true); }, "primaire"));
            if (r.BlocageReseauApplique) actres.Children.Add(Bouton(T("Retirer le blocage"), delegate { AppliquerFiltrage(false); }, "danger"));
            p5.Children.Add(actres);
            page.Children.Add(Carte(p5, 18));

            // Détection
            StackPanel p6 = new StackPanel();
            p6.Children.Add(Titre(T("Détection"), 15));
            p6.Children.Add(new Border { Height = 12 });
            p6.Children.Add(Interrupteur(T("IA installées sur le PC"), T("Programmes d'IA locaux, bibliothèques d'inférence chargées, serveurs d'API locaux, calcul intensif sur la carte graphique."),
                r.DetectionLocaleIA, delegate(bool v) { chg(delegate { r.DetectionLocaleIA = v; }); }));
            p6.Children.Add(Interrupteur(T("IA qui pilote le PC"), T("Programmes qui simulent le clavier et la souris ou automatisent le navigateur (agents)."),
                r.DetectionPilotage, delegate(bool v) { chg(delegate { r.DetectionPilotage = v; }); }));
            p6.Children.Add(Interrupteur(T("Connexions vers les services d'IA"), T("Repère quel programme est connecté à quel service, grâce au cache DNS de Windows."),
                r.DetectionReseauIA, delegate(bool v) { chg(delegate { r.DetectionReseauIA = v; }); }));
            p6.Children.Add(Interrupteur(T("Prévention des fuites de données"), T("Alerte (ou vide le presse-papiers si le service est empêché) quand un numéro de carte, un IBAN, un mot de passe, une clé secrète ou un document confidentiel va être collé dans une IA."),
                r.FuiteDonnees, delegate(bool v) { chg(delegate { r.FuiteDonnees = v; }); }));
            page.Children.Add(Carte(p6, 18));

            // Modèles sur disque
            StackPanel p7 = new StackPanel();
            Grid tete7 = new Grid();
            tete7.ColumnDefinitions.Add(new ColumnDefinition()); tete7.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel t7 = new StackPanel();
            t7.Children.Add(Titre(T("Modèles d'IA sur le disque"), 15));
            t7.Children.Add(Txt(T("Fichiers .gguf, .safetensors, .onnx, .ckpt… qui permettent de faire tourner une IA hors ligne."), 12.5, Discret));
            tete7.Children.Add(t7);
            StackPanel zone7 = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            // Created without a handler and wired up afterwards, so the handler can refer to the
            // button itself.
            Button chercher = Bouton(T("Rechercher"), null, "secondaire");
            chercher.Click += delegate
            {
                // The button stays disabled until the results come back, which stops a second
                // search from starting over a running one.
                chercher.IsEnabled = false;
                zone7.Children.Clear();
                zone7.Children.Add(Txt(T("Recherche en cours sur les disques…"), 12.5, Discret));
                // The disk search runs on a thread-pool thread. Results are handed back through
                // Dispatcher.BeginInvoke, because WPF elements may only be changed on the thread
                // that owns them.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    List<Verdict> trouves = IA.ChercherModeles(delegate { return false; });
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        chercher.IsEnabled = true;
                        zone7.Children.Clear();
                        zone7.Children.Add(Txt(trouves.Count == 0 ? T("Aucun modèle d'IA trouvé.") : trouves.Count + " " + T("modèles trouvés"), 12.5, trouves.Count == 0 ? Vert : Orange, true));
                        // The header reports the full count, but at most 100 files are listed.
                        foreach (Verdict v in trouves.Take(100)) zone7.Children.Add(LigneFichierSimple(v.Chemin, v.Resume));
                        // A journal entry is written only when at least one model file was found.
                        if (trouves.Count > 0) Journal.Ajouter("ia", "info", T("Modèles d'IA trouvés sur le disque"), trouves.Count + " " + T("fichiers"), null, T("Signalé"));
                    }));
                });
            };
            tete7.Children.Add(chercher);
            // Children[1] is the search button, added after t7, so this puts it in the right-hand
            // Auto column.
            tete7.Children[1].SetValue(Grid.ColumnProperty, 1);
            p7.Children.Add(tete7);
            p7.Children.Add(zone7);
            page.Children.Add(Carte(p7, 18));

            return page;
        }

        /// <summary>
        /// Maps a stored action code to its display label. Any other value, including "signaler",
        /// "profil" or null, shows as "signalé".
        /// </summary>
        static string LibelleAction(string a) { switch (a) { case "autoriser": return T("autorisé"); case "demander": return T("sur confirmation"); case "empecher": return T("empêché"); } return T("signalé"); }

        /// <summary>Une ligne d'« IA active » : plusieurs processus d'un même programme sont regroupés en une seule ligne.</summary>
        UIElement LigneDetection(DetectionIA d, List<DetectionIA> groupe)
        {
            // Stops every process in the group, not only the representative, passing each
            // process's own signals as the reason.
            Action arreterTout = delegate
            {
                foreach (DetectionIA m in groupe) IA.Empecher(m, string.Join(" · ", m.Signaux.ToArray()));
            };
            // Union of the signals of all processes in the group, without duplicates, shown under
            // the title.
            string[] signaux = groupe.SelectMany(delegate(DetectionIA m) { return m.Signaux; }).Distinct().ToArray();
            Grid li = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            li.ColumnDefinitions.Add(new ColumnDefinition()); li.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel lt = new StackPanel();
            StackPanel haut = new StackPanel { Orientation = Orientation.Horizontal };
            haut.Children.Add(PastilleAction(d.Action));
            haut.Children.Add(Txt(T(d.Service), 13.5, Texte, true));
            lt.Children.Add(haut);
            // A single process shows as "PID 1234"; three processes show as "3 processus". The
            // start time shown is the earliest Premiere in the group, formatted HH:mm.
            string nbProcessus = groupe.Count == 1 ? "PID " + d.Pid : groupe.Count + " " + T("processus");
            lt.Children.Add(Txt(d.Processus + " (" + nbProcessus + ")" + (d.Navigateur ? " · " + T("navigateur") : "") + " · " + T("confiance") + " " + d.Confiance + " % · " + T("depuis") + " " + groupe.Min(delegate(DetectionIA m) { return m.Premiere; }).ToString("HH:mm"), 12, Doux));
            TextBlock detail = Txt(string.Join(" · ", signaux), 11.5, Discret);
            detail.Margin = new Thickness(0, 2, 0, 0);
            lt.Children.Add(detail);
            if (d.Chemin != null) lt.ToolTip = d.Chemin;
            li.Children.Add(lt);
            // « Arrêter » n'est pas proposé pour un navigateur.
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            Reglages r = Reglages.Actuel;
            // Offered only when the path is known and not yet in the trust list. It changes Action
            // on the representative object only, then saves, logs and redraws.
            if (d.Chemin != null && !r.ConfianceIA.Contains(d.Chemin)) actions.Children.Add(Bouton(T("Autoriser"), delegate
            {
                if (!Autoriser()) return;
                r.ConfianceIA.Add(d.Chemin);
                r.Enregistrer();
                d.Action = "autoriser";
                Journal.Ajouter("ia", "info", T("Programme d'IA autorisé"), d.Service, d.Chemin, T("Liste de confiance"));
                Aller("ia");
            }, "fantome"));
            // Only the "Arrêter" button depends on Navigateur. "Toujours empêcher" below is
            // offered for browsers too, and it also calls arreterTout.
            if (!d.Navigateur)
            {
                actions.Children.Add(Bouton(T("Arrêter"), delegate { if (Autoriser()) arreterTout.Invoke(); }, "secondaire"));
            }
            // Stores an explicit "empecher" rule for the service and saves it before stopping the
            // group, so the rule is already in place when the processes are stopped.
            actions.Children.Add(Bouton(T("Toujours empêcher"), delegate
            {
                if (!Autoriser()) return;
                r.ReglesIA[d.ServiceId] = "empecher";
                r.Enregistrer();
                arreterTout.Invoke();
                Aller("ia");
            }, "danger"));
            li.Children.Add(actions);
            Grid.SetColumn(actions, 1);
            return li;
        }

        // ================================================================ Alertes

        void DemanderIA(DetectionIA d)
        {
            // A request-type alert about this detection with four choices. The chosen code is
            // passed unchanged to IA.Decider. An extra sentence is added to the detail only when
            // IA.LanceApres returns true for this PID and a time one day ago.
            Alerte a = new Alerte
            {
                Type = "ia", Demande = true, Ia = d, Pid = d.Pid,
                Titre = T("Une IA veut s'exécuter") + " : " + T(d.Service),
                Detail = d.Processus + " — " + string.Join(" · ", d.Signaux.ToArray()) + ". " + (IA.LanceApres(d.Pid, DateTime.Now.AddDays(-1)) ? T("Votre choix s'applique à ce programme.") : ""),
                Choix = new string[] { "autoriser", "bloquer", "autoriser-toujours", "bloquer-toujours" },
                Reponse = delegate(string c) { IA.Decider(d, c); }
            };
            // Shows the alert; the decision arrives later through the Reponse delegate, not as a
            // return value.
            Notifier(a);
        }
    }
}
