/*
 * Builds the dashboard page of the main window: protected files, folders and encrypted drives are
 * shown with counters, filters and a live search, along with helpers to show or open an item and
 * to turn a path into readable text. A filter change calls Rafraichir, while typing in the search
 * box only refills the list; both read the shared fields filtre and recherche. A second part
 * offers static entry points that need no window: a lock check and a capture mode that creates or
 * opens a demo vault and saves one PNG per page. The window also polls Explorer windows every 1.5
 * seconds and asks for the password on locked folders, skipping paths held in dejaDemande until
 * their window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DorteTro {

  // ============================== COFFRE-FORT =================================
  // Le cœur : des emplacements et des éléments sécurisés (fichiers et dossiers), chiffrés en AES.
  public partial class Fenetre : Window {
    // Capture PNG de l'interface.
    internal void Capturer(string fichier) {
      // Attendre que tout le rendu soit vraiment fini : sinon la capture prend l'état transitoire
      // d'une animation (opacité partielle).
      Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
      // Forces a layout pass so ActualWidth, ActualHeight and the visual tree are current before
      // rendering.
      UpdateLayout();
      // The bitmap matches the window's actual size, truncated to whole pixels, at 96 DPI so one
      // device-independent unit becomes one pixel; Pbgra32 keeps transparency.
      RenderTargetBitmap img = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
      // Only the root grid racine is rendered, not the window frame.
      img.Render(racine);
      PngBitmapEncoder enc = new PngBitmapEncoder();
      enc.Frames.Add(BitmapFrame.Create(img));
      // File.Create overwrites an existing file, and the using block closes the stream even if
      // Save throws.
      using (FileStream fs = File.Create(fichier)) { enc.Save(fs); }
    }

    /// <summary>
    /// Gives outside code access to the root grid that Capturer renders.
    /// </summary>
    internal Grid Racine { get { return racine; } }

    // === PAGE : TABLEAU DE BORD / COFFRE-FORT ===
    UIElement PageTableau() {
      // Every block of the page is stacked here, then handed to Defilant at the end.
      StackPanel p = new StackPanel();
      // els is the vault's own list, captured by the remplir delegate below, so every refill reads
      // its current state.
      List<ElementProtege> els = CoffreFort.D.Elements;

      // Header with four actions; only the folder button uses the Primaire style.
      p.Children.Add(EnTete(T("Tableau de bord"), T("Tous vos fichiers et dossiers sécurisés, avec leur emplacement. Chiffrement AES-256."),
        Bouton(T("Lecteur chiffré"), "Secondaire", DialogueLecteur, "\uEDA2"),
        Bouton(T("Clé USB"), "Secondaire", delegate { DialogueUsb(); }, "\uE88E"),
        Bouton(T("Sécuriser un fichier"), "Secondaire", delegate { ChoisirEtProteger(false); }, "\uE8A5"),
        Bouton(T("Sécuriser un dossier"), "Primaire", delegate { ChoisirEtProteger(true); }, "\uE8B7")));

      // AlerteIntrus can return null, so the alert is added only when it returns an element.
      UIElement alerte = AlerteIntrus();
      if (alerte != null) p.Children.Add(alerte);

      // The banner shows only when at least one entry is in IAActives and the shield mode is not
      // "aucun"; "bloquer" and "reverrouiller" get their own text, any other mode falls back to
      // advice.
      if (IAActives.Count > 0 && CoffreFort.D.Securite.BouclierIA != "aucun") {
        DockPanel ia = new DockPanel();
        TextBlock ico = Glyphe("\uE7BA", 20, Accent); ico.Margin = new Thickness(0, 0, 12, 0);
        ia.Children.Add(ico);
        string mode = CoffreFort.D.Securite.BouclierIA;
        string detail = mode == "bloquer" ? T("L'ouverture des éléments est bloquée tant qu'elle tourne.")
                      : mode == "reverrouiller" ? T("Tout élément ouvert sera reverrouillé aussitôt.")
                      : T("Évitez d'ouvrir des éléments sensibles pendant ce temps.");
        ia.Children.Add(Txt(T("Bouclier anti-IA : ") + string.Join(", ", IAActives) + T(" en cours d'exécution. ") + detail, 13.5));
        // Amber background at alpha 40 of 255 keeps the banner translucent over the page.
        p.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(40, 245, 165, 36)), BorderBrush = Accent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 16), Child = ia });
      }

      // Four counters in equal columns; each passes the filter id it toggles when clicked.
      UniformGrid stats = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 16) };
      stats.Children.Add(Stat(els.Count.ToString(), T("éléments sécurisés"), "\uE72E", Texte, "tous"));
      // Locked and open counts come from the same Deverrouille flag, so together they always add
      // up to the total.
      stats.Children.Add(Stat(els.FindAll(delegate(ElementProtege x){ return !x.Deverrouille; }).Count.ToString(), T("verrouillés"), "\uE72E", Succes, "verrouilles"));
      // The open counter's icon uses Accent only while at least one item is unlocked, otherwise
      // Doux.
      stats.Children.Add(Stat(els.FindAll(delegate(ElementProtege x){ return x.Deverrouille; }).Count.ToString(), T("ouverts"), "\uE785", els.Exists(delegate(ElementProtege x){ return x.Deverrouille; }) ? Accent : Doux, "ouverts"));
      stats.Children.Add(Stat(els.FindAll(delegate(ElementProtege x){ return x.Masque; }).Count.ToString(), T("masqués"), "\uED1A", Info, "masques"));
      p.Children.Add(stats);

      // Zone d'invite : un clic ouvre le choix d'un dossier à sécuriser.
      Border zone = new Border {
        BorderBrush = Bord, BorderThickness = new Thickness(1.5),
        CornerRadius = new CornerRadius(12), Padding = new Thickness(18),
        Margin = new Thickness(0, 0, 0, 18), Background = Panneau,
        Cursor = System.Windows.Input.Cursors.Hand
      };
      StackPanel zonec = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
      zonec.Children.Add(Glyphe("\uE898", 20, AccentTexte));
      { TextBlock _tx = Txt(T("Glissez ici un fichier ou un dossier pour le sécuriser — ou faites un clic droit dessus dans l'explorateur › « Sécuriser par mot de passe »."), 14, FontWeights.Normal, Doux); _tx.Margin = new Thickness(12, 0, 0, 0); _tx.VerticalAlignment = System.Windows.VerticalAlignment.Center; _tx.MaxWidth = 620; _tx.TextAlignment = System.Windows.TextAlignment.Center; zonec.Children.Add(_tx); }
      zone.Child = zonec;
      // A click on the prompt zone goes straight to the folder chooser (true), not the file
      // chooser.
      zone.MouseLeftButtonUp += new MouseButtonEventHandler(delegate { ChoisirEtProteger(true); });
      p.Children.Add(zone);

      DockPanel barre = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
      // The box starts from the stored recherche so a rebuilt page keeps the query; left padding
      // 34 leaves room for the magnifier drawn in the same grid cell.
      TextBox rech = new TextBox { Text = recherche, Padding = new Thickness(34, 0, 10, 0) };
      // Kept in champRecherche so other code in the class can reach the current box.
      champRecherche = rech;
      Grid conteneurRech = new Grid { Width = 280, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
      conteneurRech.Children.Add(rech);
      // IsHitTestVisible false lets clicks on the magnifier fall through to the text box.
      TextBlock loupe = Glyphe("\uE721", 14, Doux); loupe.Margin = new Thickness(12, 0, 0, 0); loupe.IsHitTestVisible = false; loupe.VerticalAlignment = VerticalAlignment.Center; loupe.HorizontalAlignment = HorizontalAlignment.Left;
      conteneurRech.Children.Add(loupe);
      // The hint shows only while the query is empty; the TextChanged handler below toggles it.
      TextBlock aide = new TextBlock { Text = T("Rechercher… (Ctrl+F)"), Foreground = Doux, Opacity = .8, Margin = new Thickness(36, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Visibility = recherche.Length == 0 ? Visibility.Visible : Visibility.Collapsed };
      conteneurRech.Children.Add(aide);
      AutomationNom(rech, T("Rechercher"));
      rech.ToolTip = T("Rechercher par nom, étiquette ou état");
      DockPanel.SetDock(conteneurRech, Dock.Left);
      barre.Children.Add(conteneurRech);
      WrapPanel filtres = new WrapPanel();
      // Fixed filters as id and label pairs; the id is what filtre stores and what remplir
      // compares.
      foreach (string[] f in new string[][] {new string[]{"tous",T("Tous")},new string[]{"verrouilles",T("Verrouillés")},new string[]{"ouverts",T("Ouverts")},new string[]{"masques",T("Masqués")},new string[]{"propres",T("Mot de passe propre")}}) {
        // Each Checked handler captures its own id.
        string id = f[0];
        // The shared group name makes the buttons exclusive; IsChecked is set before the handler
        // is attached, so building the button does not fire it.
        RadioButton rb = new RadioButton { Content = f[1], IsChecked = filtre == id, GroupName = "filtre" };
        // Choosing a filter stores it, then Rafraichir rebuilds the page, including the
        // highlighted counter.
        rb.Checked += new System.Windows.RoutedEventHandler(delegate { filtre = id; Rafraichir(); });
        filtres.Children.Add(rb);
      }
      foreach (Etiquette et in Apparence.S.Etiquettes) {
        // Label filters get a "#" prefix so they cannot clash with the fixed ids; label "Travail"
        // becomes "#Travail", and remplir removes the prefix with Substring(1).
        string id = "#" + et.Nom;
        RadioButton rb = new RadioButton { Content = et.Nom, IsChecked = filtre == id, GroupName = "filtre", Foreground = Pinceau(et.Couleur) };
        rb.Checked += new System.Windows.RoutedEventHandler(delegate { filtre = id; Rafraichir(); });
        filtres.Children.Add(rb);
      }
      barre.Children.Add(filtres);
      p.Children.Add(barre);

      // La liste réagit à la saisie sans rien recréer (le champ garde le focus).
      StackPanel liste = new StackPanel();
      // Closure over liste, els and the search box, run once now and again on each keystroke.
      Action remplir = delegate {
        liste.Children.Clear();
        // The query is trimmed and lowercased, so "  Facture " searches for "facture".
        string q = recherche.Trim().ToLowerInvariant();
        // Les éléments ouverts d'abord, puis les plus récents (dernière ouverture ou ajout) en premier.
        List<ElementProtege> avec = els.Where(delegate(ElementProtege x) {
          // An item must first pass the active filter; a filtre value that is neither a fixed id
          // nor "#"-prefixed matches nothing.
          bool ok = filtre == "tous"
            || (filtre == "verrouilles" && !x.Deverrouille)
            || (filtre == "ouverts" && x.Deverrouille)
            || (filtre == "masques" && x.Masque)
            || (filtre == "propres" && x.Propre)
            || (filtre.StartsWith("#") && x.Etiquettes.Contains(filtre.Substring(1)));
          // The search only narrows items that passed the filter, matching a substring of the
          // name, path or any label, or an exact state word.
          if (ok && q.Length != 0) {
            // A null name or path counts as empty text rather than throwing.
            ok = (x.Nom ?? "").ToLowerInvariant().Contains(q);
            if (!ok) ok = (x.Chemin ?? "").ToLowerInvariant().Contains(q);
            if (!ok) ok = x.Etiquettes.Exists(delegate(string t) { return t.ToLowerInvariant().Contains(q); });
            // The translated state words must equal the whole query: typing the word for "open"
            // lists unlocked items even when their names don't contain it.
            if (!ok && q == T("ouvert").ToLowerInvariant()) ok = x.Deverrouille;
            if (!ok && q == T("verrouillé").ToLowerInvariant()) ok = !x.Deverrouille;
            if (!ok && q == T("masqué").ToLowerInvariant()) ok = x.Masque;
          }
          return ok;
        }).ToList();
        // Unlocked items come first (true ranks above false in descending order), then the later
        // of DerniereOuverture and Ajoute, newest first; an item added three days ago and opened
        // yesterday ranks above one added two days ago and never opened.
        List<ElementProtege> visibles = avec.OrderByDescending(delegate(ElementProtege x) { return x.Deverrouille; })
          .ThenByDescending(delegate(ElementProtege x) { return x.DerniereOuverture > x.Ajoute ? x.DerniereOuverture : x.Ajoute; }).ToList();
        // An empty vault shows the Vide placeholder, a non-empty vault with no match shows a
        // message; the loop then adds nothing in either case.
        if (els.Count == 0) liste.Children.Add(Vide());
        else if (visibles.Count == 0) liste.Children.Add(Txt(T("Aucun élément ne correspond."), 14, FontWeights.Normal, Doux));
        foreach (ElementProtege e in visibles) liste.Children.Add(Ligne(e));
      };
      // Storing the text in recherche lets a later rebuild restore it; only the list is refilled,
      // so the box keeps focus.
      rech.TextChanged += new System.Windows.Controls.TextChangedEventHandler(delegate { recherche = rech.Text; aide.Visibility = rech.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; remplir(); });
      // Fills the list once before the page is shown.
      remplir();
      p.Children.Add(liste);
      return Defilant(p);
    }

    /// <summary>
    /// Placeholder with guidance, shown only when the vault holds no item.
    /// </summary>
    UIElement Vide() {
      StackPanel s = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 0) };
      TextBlock ico = Glyphe("\uE72E", 44, Doux); ico.HorizontalAlignment = HorizontalAlignment.Center; s.Children.Add(ico);
      { TextBlock _tx = Txt(T("Aucun élément sécurisé pour l'instant"), 17, FontWeights.SemiBold); _tx.HorizontalAlignment = HorizontalAlignment.Center; _tx.Margin = new Thickness(0, 14, 0, 6); s.Children.Add(_tx); }
      { TextBlock _tx = Txt(T("Faites un clic droit sur un dossier dans l'explorateur › « Sécuriser par mot de passe ». Il reste à sa place, mais son contenu devient illisible sans le mot de passe."), 14, FontWeights.Normal, Doux); _tx.TextAlignment = System.Windows.TextAlignment.Center; _tx.MaxWidth = 420; s.Children.Add(_tx); }
      return s;
    }

    /// <summary>
    /// Counter card; with filtreClic null it is not clickable, but every call here passes one.
    /// </summary>
    Border Stat(string valeur, string libelle, string glyphe, Brush c, string filtreClic = null) {
      StackPanel s = new StackPanel();
      StackPanel lig = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
      lig.Children.Add(Glyphe(glyphe, 15, c));
      TextBlock v = Txt(valeur, 24, FontWeights.Bold); v.Margin = new Thickness(10, 0, 0, 0);
      lig.Children.Add(v);
      s.Children.Add(lig);
      s.Children.Add(Txt(libelle, 13, FontWeights.Normal, Doux));
      Border b = CarteDe(s, new Thickness(0, 0, 12, 0)); b.Padding = new Thickness(16, 12, 16, 12);
      // Le compteur est aussi un filtre rapide (un clic sur « ouverts », « masqués », « verrouillés »…).
      if (filtreClic != null) {
        b.Cursor = System.Windows.Input.Cursors.Hand;
        b.ToolTip = T("Afficher seulement ces éléments");
        // The card of the active filter gets an Accent border, except "tous", which is never
        // highlighted.
        if (filtre == filtreClic && filtreClic != "tous") b.BorderBrush = Accent;
        // A click toggles: selecting "ouverts" and clicking it again goes back to "tous".
        b.MouseLeftButtonUp += new MouseButtonEventHandler(delegate { filtre = filtre == filtreClic ? "tous" : filtreClic; Rafraichir(); });
      }
      return b;
    }

    /// <summary>
    /// One card per item in three columns: lock tile, details, then action buttons.
    /// </summary>
    Border Ligne(ElementProtege e) {
      Grid g = new Grid();
      g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      g.ColumnDefinitions.Add(new ColumnDefinition());
      g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

      // The tile is amber when the item is unlocked and green when it is locked.
      Border ico = new Border {
        Width = 44, Height = 44, CornerRadius = new CornerRadius(10),
        Background = e.Deverrouille ? new SolidColorBrush(Color.FromArgb(40, 245,165,36)) : new SolidColorBrush(Color.FromArgb(36, 61,214,140)),
        Margin = new Thickness(0, 0, 14, 0)
      };
      TextBlock cadenas = Glyphe(e.Deverrouille ? "\uE785" : "\uE72E", 20, e.Deverrouille ? AccentTexte : Succes);
      cadenas.HorizontalAlignment = HorizontalAlignment.Center;
      ico.Child = cadenas;
      g.Children.Add(ico);

      StackPanel mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      WrapPanel titre = new WrapPanel();
      TextBlock nom = Txt(e.Nom, 15, FontWeights.SemiBold); nom.Margin = new Thickness(0, 0, 10, 0);
      // The name stays on one line, cut with an ellipsis past 340 units.
      nom.TextWrapping = TextWrapping.NoWrap; nom.TextTrimming = TextTrimming.CharacterEllipsis; nom.MaxWidth = 340;
      titre.Children.Add(nom);
      titre.Children.Add(Pastille(e.Deverrouille ? T("Ouvert") : T("Verrouillé"), e.Deverrouille ? AccentTexte : Succes));
      if (e.Masque) titre.Children.Add(Pastille(T("Masqué"), Info));
      if (e.Propre) titre.Children.Add(Pastille(T("Mot de passe propre"), Doux));
      if (e.LectureSeule) titre.Children.Add(Pastille(T("Lecture seule"), Doux));
      // A label pill takes the color of the defined label with the same name; a label with no
      // definition falls back to Doux.
      foreach (string tag in e.Etiquettes) {
        Etiquette proche = Apparence.S.Etiquettes.FirstOrDefault(delegate(Etiquette x) { return x.Nom == tag; });
        titre.Children.Add(Pastille(tag, proche != null ? Pinceau(proche.Couleur) : Doux));
      }
      mid.Children.Add(titre);
      // A folder with 12 files that was never opened reads "Dossier · 12 fichier(s) · size ·
      // jamais ouvert", with the size formatted by Coffre.Taille; DateTime.MinValue marks no
      // opening.
      string infos = (e.EstDossier ? T("Dossier") + " · " + e.Fichiers + " " + T("fichier(s)") : T("Fichier")) + " · " + Coffre.Taille(e.Taille)
        + " · " + (e.DerniereOuverture > DateTime.MinValue ? T("ouvert le ") + e.DerniereOuverture.ToString("dd/MM/yyyy HH:mm") : T("jamais ouvert"));
      TextBlock infosL = Txt(infos, 12.5, FontWeights.Normal, Doux); infosL.Margin = new Thickness(0, 4, 0, 0);
      mid.Children.Add(infosL);
      string lieu = Lieu(e);   // là où sont les fichiers : le conteneur chiffré s'il est verrouillé, le dossier déverrouillé sinon
      StackPanel emplig = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
      TextBlock pic = Glyphe("\uE8B7", 12, Doux); pic.Margin = new Thickness(0, 0, 6, 0); emplig.Children.Add(pic);
      // Three cases: a mounted drive shows its current letter, an unmounted drive the letter it
      // will take, and anything else the readable parent folder of lieu; the tooltip keeps the
      // full path.
      TextBlock empl = Txt(e.Lecteur != null
        ? (e.LecteurMonte != null ? T("Lecteur ") + e.LecteurMonte + ": " + T("dans « Ce PC »") : T("Lecteur chiffré : apparaît en ") + e.Lecteur + T(": une fois déverrouillé"))
        : T("Emplacement : ") + CheminLisible(Path.GetDirectoryName(lieu)), 12.5, FontWeights.Normal, Doux);
      empl.TextTrimming = TextTrimming.CharacterEllipsis; empl.TextWrapping = TextWrapping.NoWrap; empl.ToolTip = lieu;
      emplig.Children.Add(empl);
      mid.Children.Add(emplig);
      Grid.SetColumn(mid, 1);
      g.Children.Add(mid);

      StackPanel actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
      // lieu is computed once when the row is built, so the button shows the place the row
      // describes.
      Button dossier = Bouton("", "Fantome", delegate { Explorer(lieu); }, "\uE838");   // ouvre là où sont les fichiers
      dossier.ToolTip = T("Afficher dans l'explorateur");
      AutomationNom(dossier, T("Afficher dans l'explorateur"));
      dossier.Margin = new Thickness(0, 0, 6, 0);
      actions.Children.Add(dossier);
      // Unlocked rows offer open and relock; locked rows offer only unlock.
      if (e.Deverrouille) {
        actions.Children.Add(Bouton(e.Lecteur != null ? T("Ouvrir le lecteur") : e.EstDossier ? T("Ouvrir le dossier") : T("Ouvrir le fichier"), "Secondaire", delegate { OuvrirContenu(e); }, "\uE8DA"));
        Button re = Bouton(T("Reverrouiller"), "Primaire", delegate { DemanderReverrouillage(e); }, "\uE72E");
        re.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(re);
      } else {
        actions.Children.Add(Bouton(T("Déverrouiller"), "Primaire", delegate { DemanderOuverture(e); }, "\uE785"));
      }
      Button det = Bouton("", "Fantome", delegate { AfficherDetail(e); }, "\uE712");
      det.Margin = new Thickness(6, 0, 0, 0);
      det.ToolTip = T("Détails et options");
      AutomationNom(det, T("Détails de ") + e.Nom);
      actions.Children.Add(det);
      Grid.SetColumn(actions, 2);
      g.Children.Add(actions);

      Border carte = CarteDe(g, new Thickness(0, 0, 0, 10));
      carte.Padding = new Thickness(14, 12, 14, 12);
      carte.Cursor = System.Windows.Input.Cursors.Hand;
      // A click anywhere on the card opens the same detail view as the detail button.
      carte.MouseLeftButtonUp += new MouseButtonEventHandler(delegate { AfficherDetail(e); });
      return carte;
    }

    // Montre un chemin dans l'explorateur. Pour un lecteur chiffré, l'explorateur s'ouvre sur sa
    // lettre s'il est monté (rien sinon) ; pour le reste, l'élément est sélectionné dans son dossier.
    static void Explorer(string chemin) {
      // A path equal to an encrypted drive's Chemin, ignoring case, is treated as that drive; the
      // null check on D lets static callers run before a vault is loaded.
      ElementProtege lecteur = CoffreFort.D == null ? null : CoffreFort.D.Elements.FirstOrDefault(delegate(ElementProtege x) {
        return x.Lecteur != null && string.Equals(x.Chemin, chemin, StringComparison.OrdinalIgnoreCase);
      });
      if (lecteur != null) {
        // A mounted drive opens at its root, such as "X:\"; an unmounted one does nothing, and
        // launch errors are swallowed.
        try { if (lecteur.LecteurMonte != null) System.Diagnostics.Process.Start("explorer.exe", lecteur.LecteurMonte + ":\\"); } catch { }
        return;
      }
      // /select opens the parent folder with the item highlighted; the quotes keep paths with
      // spaces whole.
      try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + chemin + "\""); } catch { }
    }

    // Le chemin à montrer dans l'explorateur pour un élément : le conteneur chiffré s'il est
    // verrouillé et non chiffré sur place, sinon le chemin de l'élément lui-même.
    static string Lieu(ElementProtege e) {
      // A locked item not encrypted in place lives in its container; a locked in-place item or an
      // unlocked item is at its own path.
      if (!e.Deverrouille && !e.EnPlace) return e.Conteneur;
      return e.Chemin;
    }

    // Ouvre un élément comme le ferait un double-clic dans l'explorateur :
    //  • LECTEUR CHIFFRÉ → l'explorateur s'ouvre sur le lecteur.
    //  • DOSSIER → l'explorateur l'ouvre.
    //  • FICHIER → ouvert avec l'application associée par Windows.
    //  • En cas d'échec → l'explorateur le montre.
    static void OuvrirContenu(ElementProtege e) {
      try {
        // Drives go through Explorer, which opens them only when mounted.
        if (e.Lecteur != null) { Explorer(e.Chemin); return; }
        // A directory opens in Explorer; anything else is started through the shell, which uses
        // the file's associated application, and any failure falls back to showing it in Explorer.
        if (Directory.Exists(e.Chemin)) System.Diagnostics.Process.Start("explorer.exe", "\"" + e.Chemin + "\"");
        else System.Diagnostics.Process.Start(e.Chemin);
      } catch { Explorer(e.Chemin); }
    }

    // Transforme un chemin technique en un chemin lisible pour tous — « C:\Users\prenom\Downloads »
    // devient « Téléchargements », avec le séparateur « › ». Les dossiers courants s'affichent par
    // leur nom ; les autres restent des chemins complets, présentés avec la même petite flèche.
    public static string CheminLisible(string chemin) {
      // A null or empty path gives an empty string.
      if (string.IsNullOrEmpty(chemin)) return "";
      string accueil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      // Known folders mapped to display names; Downloads is built from the profile path rather
      // than from a SpecialFolder value.
      List<KeyValuePair<string, string>> dossiers = new List<KeyValuePair<string, string>> {
        new KeyValuePair<string, string>(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), T("Bureau")),
        new KeyValuePair<string, string>(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Documents"),
        new KeyValuePair<string, string>(Path.Combine(accueil, "Downloads"), T("Téléchargements")),
        new KeyValuePair<string, string>(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), T("Images")),
        new KeyValuePair<string, string>(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), T("Musique")),
        new KeyValuePair<string, string>(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), T("Vidéos")),
        new KeyValuePair<string, string>(accueil, T("Dossier personnel"))
      };
      // Empty keys are skipped, because GetFolderPath returns "" for a missing folder; longest
      // first so the Desktop under the profile wins over the profile itself.
      foreach (KeyValuePair<string, string> d in dossiers.Where(delegate(KeyValuePair<string, string> x) { return !string.IsNullOrEmpty(x.Key); }).OrderByDescending(delegate(KeyValuePair<string, string> x) { return x.Key.Length; })) {
        if (chemin.Equals(d.Key, StringComparison.OrdinalIgnoreCase) || chemin.StartsWith(d.Key + "\\", StringComparison.OrdinalIgnoreCase))
          return d.Value + chemin.Substring(d.Key.Length).Replace("\\", " › ");
      }
      // With no known folder, trailing separators are dropped: "D:\Archives\Clients\" becomes "D:
      // › Archives › Clients".
      return chemin.TrimEnd('\\').Replace("\\", " › ");
    }
  }

  // ====================== API statique et surveillance de l'explorateur ======================
  public partial class Fenetre : Window {
    /// <summary>
    /// Polling timer for Explorer windows; null while monitoring is off.
    /// </summary>
    private DispatcherTimer surveillance;

    // Vrai pour un dossier verrouillé à sa place, pour un coffre .dortetro et pour un élément connu
    // encore verrouillé. Sans interface : les vérifications l'appellent sans fenêtre.
    public static bool EstCibleVerrouillee(string c) {
      // Empty input and any exception both count as not locked.
      if (string.IsNullOrEmpty(c)) return false;
      try {
        // Checked in order: a folder locked in place, a vault container file, then a known item
        // still locked.
        if (Directory.Exists(c) && Apparence.EstVerrouilleSurPlace(c)) return true;
        if (Coffre.EstCoffre(c)) return true;
        ElementProtege e = Gestion.Trouver(c);
        return e != null && !e.Deverrouille;
      } catch { return false; }
    }

    // --capture : un coffre de démonstration dans le dossier donné, puis une image PNG par page.
    public static int CapturerTout(string dossier) {
      try {
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(dossier);
        CoffreFort.Initialiser(Path.Combine(dossier, "coffre"));
        // Fast key derivation settings keep vault creation and login quick during capture.
        CoffreFort.Kdf = ParamsKdf.Rapide; CoffreFort.KdfPin = ParamsKdf.Rapide;
        const string mdp = "Essai#Capture-2026x";
        // The first run creates the vault plus a demo folder with one file and protects it; later
        // runs reconnect, returning 1 if the password is refused.
        if (!CoffreFort.Existe) {
          CoffreFort.Creer(mdp);
          string d = Path.Combine(dossier, "demo", "Contrats clients");
          Directory.CreateDirectory(d);
          File.WriteAllText(Path.Combine(d, "contrat.txt"), "essai");
          Gestion.Proteger(d, new Gestion.OptionsProtection(), null);
        } else if (!CoffreFort.Connecte && !CoffreFort.Connecter(mdp)) return 1;
        // ModeCapture also keeps DemarrerSurveillance from starting its timer.
        ModeCapture = true;
        // Reuses a running Application, otherwise creates one with explicit shutdown so closing a
        // window does not end it before the loop is done.
        Application app = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int code = 0;
        // The window sits off-screen at x -4000, unactivated and out of the taskbar, so capturing
        // does not disturb the desktop.
        Fenetre f = new Fenetre { Left = -4000, Top = 0, ShowActivated = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual };
        f.Show();
        // page[0] is both the navigation id and part of the file name; a failing page is logged
        // and sets code 1, and the loop goes on.
        foreach (string[] page in Pages) {
          try { f.Aller(page[0]); f.Capturer(Path.Combine(dossier, "coffre-" + page[0] + ".png")); }
          catch (Exception ex) { Console.Error.WriteLine(page[0] + " : " + ex.Message); code = 1; }
        }
        f.Close();
        CoffreFort.Deconnecter();
        app.Shutdown();
        // 0 only when every page was captured.
        return code;
      } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }

    // Surveille les fenêtres de l'explorateur : un dossier sécurisé qu'on y ouvre fait apparaître la
    // demande de mot de passe (réglage « Demander le mot de passe quand on ouvre un dossier sécurisé »).
    public void DemarrerSurveillance() {
      // Stopping any existing timer first means repeated calls never leave two timers running, and
      // a disabled setting leaves none.
      if (surveillance != null) { surveillance.Stop(); surveillance = null; }
      if (ModeCapture || !CoffreFort.Publics.SurveillerExplorateur) return;
      // A DispatcherTimer ticks on the UI thread, so SurveillerExplorateur can show dialogs
      // directly.
      surveillance = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
      surveillance.Tick += delegate { SurveillerExplorateur(); };
      surveillance.Start();
    }

    void SurveillerExplorateur() {
      // Le réglage peut être coupé pendant que la minuterie tourne.
      if (occupe || !CoffreFort.Publics.SurveillerExplorateur) return;
      // Collects, ignoring case, every folder path open in Explorer during this tick.
      HashSet<string> vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      object shell = null;
      try {
        // Late-bound COM access to the shell; if the ProgID is not registered the tick ends
        // quietly.
        Type t = Type.GetTypeFromProgID("Shell.Application");
        if (t == null) return;
        shell = Activator.CreateInstance(t);
        foreach (dynamic w in ((dynamic)shell).Windows()) {
          string chemin = null;
          // Windows that are not folder views throw here; their path stays null and they are
          // skipped.
          try { chemin = (string)w.Document.Folder.Self.Path; } catch { }
          // Virtual locations with no real directory are ignored.
          if (string.IsNullOrEmpty(chemin) || !Directory.Exists(chemin)) continue;
          vus.Add(chemin);
          // Un dossier déjà demandé ne l'est plus tant que sa fenêtre reste ouverte.
          if (dejaDemande.ContainsKey(chemin) || !EstCibleVerrouillee(chemin)) continue;
          // Only reached for a locked target not already in dejaDemande.
          DemanderMotDePasse(chemin);
        }
      } catch { return; }
      finally { if (shell != null) try { System.Runtime.InteropServices.Marshal.ReleaseComObject(shell); } catch { } }
      // ToList takes a snapshot because removing keys while enumerating them would throw; a path
      // whose window closed is forgotten, so reopening it asks again.
      foreach (string k in dejaDemande.Keys.Where(k => !vus.Contains(k)).ToList()) dejaDemande.Remove(k);
    }
  }
}
