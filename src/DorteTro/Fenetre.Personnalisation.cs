/*
 * Builds two parts of the window's interface: a detail dialog for one protected element and the
 * folder customization page. The dialog shows the element's fields and offers option, label and
 * action controls; each edit looks the stored element up again by path before writing. The page
 * edits shared pending fields (pCouleur, pIcone, pEmbleme, pEtiquettes, pSous) for the folders in
 * cheminPerso, and every editor redraws one live preview through a single delegate.
 * ChoisirDossiersPerso seeds those fields from the first chosen folder's stored appearance.
 * Appliquer and reset hand cheminPerso and the fields to Apparence and then call Aller("perso").
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorteTro {
 public partial class Fenetre : Window {
  /// <summary>
  /// Builds the panel from top to bottom: header, key/value grid, options, labels, access history
  /// and actions. It then shows the panel through Dialogue with a width of 600.
  /// </summary>
  public void AfficherDetail(ElementProtege e){
   var panneau=new StackPanel();
   var entete=new DockPanel();
   var cadenas=Glyphe(e.Deverrouille?"\uE785":"\uE72E",24,e.Deverrouille?AccentTexte:Succes);
   cadenas.Margin=new Thickness(0,0,12,0);entete.Children.Add(cadenas);
   var fermer=Bouton("","Fantome",Fermer,"\uE711");
   DockPanel.SetDock(fermer,Dock.Right);AutomationNom(fermer,T("Fermer"));entete.Children.Add(fermer);
   entete.Children.Add(Txt(e.Nom,19,FontWeights.SemiBold));panneau.Children.Add(entete);
   var grille=new Grid{Margin=new Thickness(0,14,0,6)};grille.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(150)});grille.ColumnDefinitions.Add(new ColumnDefinition());
   // L appends one auto-height row: the key goes in the 150 px column and the wrapping value in
   // the second. The captured ligne counter stacks rows in call order, so an optional row such as
   // Indice or the open location is left out by skipping the call.
   int ligne=0;Action<string,string> L=(k,v)=>{
    grille.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
    var cle=Txt(k,13,FontWeights.Normal,Doux);Grid.SetRow(cle,ligne);grille.Children.Add(cle);
    var valeur=Txt(v,13,FontWeights.Normal);valeur.TextWrapping=TextWrapping.Wrap;Grid.SetRow(valeur,ligne);Grid.SetColumn(valeur,1);grille.Children.Add(valeur);
    ligne++;};
   L(T("État"),e.Deverrouille?T("Ouvert (reverrouillage automatique)"):T("Verrouillé — chiffré AES-256-GCM"));
   L(T("Type"),e.EstDossier?T("Dossier")+" · "+e.Fichiers+" "+T("fichier(s)"):T("Fichier"));L(T("Taille"),Coffre.Taille(e.Taille));
   L(T("Protection"),e.Propre?T("Mot de passe propre à cet élément"):T("Mot de passe principal"));
   if(!String.IsNullOrEmpty(e.Indice))L(T("Indice"),e.Indice);
   L(T("Coffre"),e.Conteneur);if(e.Deverrouille)L(T("Emplacement ouvert"),e.Chemin);
   L(T("Protégé le"),e.Ajoute.ToString("dd/MM/yyyy HH:mm"));
   // DateTime.MinValue marks an element that was never opened, which shows as "jamais".
   L(T("Dernière ouverture"),e.DerniereOuverture>DateTime.MinValue?e.DerniereOuverture.ToString("dd/MM/yyyy HH:mm"):T("jamais"));
   panneau.Children.Add(grille);
   var options=new StackPanel{Margin=new Thickness(0,10,0,0)};
   var ckMasque=new CheckBox{Content=T("Masqué dans l'explorateur et la recherche"),IsChecked=e.Masque,Margin=new Thickness(0,0,0,10)};
   // The handler looks the item up again by path through Gestion.Trouver and changes that entry,
   // not the captured e, so the change lands on the current stored item (flag, disk, journal and
   // save). If the item is no longer known, the click changes nothing.
   ckMasque.Click+=delegate{var el=Gestion.Trouver(e.Chemin);if(el!=null)Gestion.ChangerMasquage(el,ckMasque.IsChecked==true);};
   var ckLectSeule=new CheckBox{Content=T("Lecture seule quand il est ouvert"),IsChecked=e.LectureSeule,Margin=new Thickness(0,0,0,10)};
   // Same pattern as the hidden box: it re-finds the element by path, does nothing if it is gone,
   // and otherwise passes the new checked state to Gestion.
   ckLectSeule.Click+=delegate{var el=Gestion.Trouver(e.Chemin);if(el!=null)Gestion.ChangerLectureSeule(el,ckLectSeule.IsChecked==true);};
   options.Children.Add(ckMasque);options.Children.Add(ckLectSeule);panneau.Children.Add(options);
   panneau.Children.Add(Txt(T("Étiquettes"),13,FontWeights.SemiBold,Doux));
   var etic=new WrapPanel{Margin=new Thickness(0,6,0,12)};
   foreach(var et in Apparence.S.Etiquettes){
    // n is a fresh local on each iteration, so each button's handler adds or removes its own label
    // name. The initial state reflects the element's current labels.
    var n=et.Nom;var bouton=new ToggleButton{Content=n,IsChecked=e.Etiquettes.Contains(n),Foreground=Pinceau(et.Couleur),Style=null,Margin=new Thickness(0,0,6,6)};
    bouton.Template=GabaritEtiquette(et.Couleur);
    // Adding checks membership first, so a label is never stored twice, and removing an absent
    // name changes nothing. The vault is saved after every toggle, right here rather than through
    // Gestion.
    bouton.Click+=delegate{var el=Gestion.Trouver(e.Chemin);if(el!=null){if(bouton.IsChecked==true){if(!el.Etiquettes.Contains(n))el.Etiquettes.Add(n);}else el.Etiquettes.Remove(n);CoffreFort.Enregistrer();}};
    etic.Children.Add(bouton);
   }
   panneau.Children.Add(etic);
   // The history lists the 8 most recent entries for this item: every entry about an element
   // stores its name as the target.
   var acces=CoffreFort.D.Journal.Where(j=>j.Cible==e.Nom).OrderByDescending(j=>j.Date).Take(8).ToList();
   // The whole history section is left out when no journal entry names this element.
   if(acces.Count>0){
    panneau.Children.Add(Txt(T("Historique d'accès"),13,FontWeights.SemiBold,Doux));
    var liste=new StackPanel{Margin=new Thickness(0,6,0,12)};
    // Failed entries are drawn in the Danger color; the detail is appended after a dash only when
    // it is not empty.
    foreach(var j in acces)liste.Children.Add(Txt(j.Date.ToString("dd/MM HH:mm")+"  ·  "+T(j.Action)+(String.IsNullOrEmpty(j.Detail)?"":" — "+j.Detail),12.5,FontWeights.Normal,j.Echec?Danger:Doux));
    panneau.Children.Add(liste);
   }
   var actions=new WrapPanel{Margin=new Thickness(0,6,0,0)};
   // An open element offers showing it in the explorer and re-locking; a locked one offers
   // unlocking and showing the vault.
   if(e.Deverrouille){
    actions.Children.Add(Bouton(T("Afficher dans l'explorateur"),"Secondaire",()=>Explorer(e.Chemin),"\uE838"));
    var verrouiller=Bouton(T("Reverrouiller"),"Primaire",()=>DemanderReverrouillage(e),"\uE72E");verrouiller.Margin=new Thickness(8,0,0,0);actions.Children.Add(verrouiller);
   }else{
    actions.Children.Add(Bouton(T("Déverrouiller"),"Primaire",()=>DemanderOuverture(e),"\uE785"));
    // Clears the search text before closing the dialog and going to the "tableau" page.
    var ouvrir=Bouton(T("Afficher le coffre"),"Secondaire",delegate{recherche="";Fermer();Aller("tableau");},"\uE838");ouvrir.Margin=new Thickness(8,0,0,0);actions.Children.Add(ouvrir);
   }
   // Removing protection is offered in both states, after the other buttons.
   var supprimer=Bouton(T("Retirer la protection"),"Danger",()=>DemanderRetrait(e),"\uE74D");supprimer.Margin=new Thickness(8,0,0,0);actions.Children.Add(supprimer);
   panneau.Children.Add(actions);Dialogue(panneau,600);
  }

  /// <summary>
  /// Builds a pill-shaped ToggleButton template as XAML text and parses it. Unchecked, it is
  /// transparent with the Bord border. Checked, it fills with the label color at alpha 40 and
  /// borders with the full color; "#3366CC" gives a fill of "#283366CC". The keyboard-focus trigger
  /// comes last, so its Accent border wins when both apply. ColorConverter throws on a color string
  /// it cannot read.
  /// </summary>
  ControlTemplate GabaritEtiquette(string couleur){
   var c=(Color)ColorConverter.ConvertFromString(couleur);var fond=Color.FromArgb(40,c.R,c.G,c.B);
   string modele="<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>\n" +
    "<Border x:Name='b' CornerRadius='12' Padding='12,4' BorderThickness='1.5' BorderBrush='"+Hex(Bord)+"' Background='Transparent' Cursor='Hand'><ContentPresenter/></Border>\n" +
    "<ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='b' Property='Background' Value='"+fond+"'/><Setter TargetName='b' Property='BorderBrush' Value='"+couleur+"'/></Trigger>\n" +
    "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='"+Hex(Accent)+"'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
   return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(modele);
  }

  /// <summary>
  /// An empty array is ignored. Otherwise all paths are kept, but only the first folder's saved
  /// appearance is loaded. If it has none, the previous pending values stay. A null stored color
  /// keeps the current pCouleur, while icon and emblem are copied even when null. Labels are copied
  /// into a new list so toggling them does not touch the stored record.
  /// </summary>
  void ChoisirDossiersPerso(string[] dossiers){
   if(dossiers.Length==0)return;cheminPerso=dossiers;
   var existante=Apparence.Lire(dossiers[0]);
   if(existante!=null){pCouleur=existante.Couleur??pCouleur;pIcone=existante.Icone;pEmbleme=existante.Embleme;pEtiquettes=new List<string>(existante.Etiquettes);}
   Aller("perso");
  }

  UIElement PagePersonnalisation(){
   var p=new StackPanel();
   // The folder browser returns one path, which is wrapped in a one-element array.
   p.Children.Add(EnTete(T("Personnalisation"),T("Couleur, icône, emblème et étiquettes de n'importe quel dossier. Aucun fichier n'est modifié."),Bouton(T("Choisir des dossiers"),"Primaire",delegate{
    using(var d=new System.Windows.Forms.FolderBrowserDialog{Description=T("Dossier à personnaliser")})if(d.ShowDialog()==System.Windows.Forms.DialogResult.OK)ChoisirDossiersPerso(new[]{d.SelectedPath});
   },"\uE8B7")));
   var g=new Grid();g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(280)});
   var gauche=new StackPanel{Margin=new Thickness(0,0,20,0)};
   var apercu=new System.Windows.Controls.Image{Width=160,Height=160,Margin=new Thickness(0,10,0,10)};
   // maj redraws the folder at 256 px into a 160 px preview from the current pending fields. Every
   // editor calls it, and it is called once at the end of page building.
   Action maj=delegate{apercu.Source=ImageDe(Apparence.DessinerDossier(256,pCouleur,pIcone,pEmbleme));};
   var cartec=new StackPanel();cartec.Children.Add(Txt(T("Couleur"),15,FontWeights.SemiBold));
   var pal=new WrapPanel{Margin=new Thickness(0,10,0,10)};var hex=new TextBox{Text=pCouleur,Width=110};
   foreach(var item in Apparence.Palette){
    // item[0] is the display name and item[1] the color string. The swatch gets the Texte border
    // only when its string exactly equals pCouleur.
    var c=item[1];var b=new Button{Width=34,Height=34,Margin=new Thickness(0,0,8,8),Cursor=Cursors.Hand,ToolTip=T(item[0])+" "+c,Background=Pinceau(c),BorderBrush=pCouleur==c?Texte:Bord};
    b.Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='2' CornerRadius='17'/></ControlTemplate>");
    AutomationNom(b,T(item[0]));
    // Setting hex.Text raises TextChanged, which validates the value and sets pCouleur again in
    // upper case. The loop casts every child of pal to Button and highlights only the clicked one.
    b.Click+=delegate{pCouleur=c;hex.Text=c;foreach(Button autre in pal.Children)autre.BorderBrush=(autre==b)?Texte:Bord;maj();};pal.Children.Add(b);
   }
   cartec.Children.Add(pal);var couleurLigne=new StackPanel{Orientation=Orientation.Horizontal};
   couleurLigne.Children.Add(new TextBlock{Text=T("Couleur libre (HEX ou R,V,B) :"),Foreground=Doux,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,10,0)});
   AutomationNom(hex,T("Couleur libre"));
   // A triplet such as "51,102,204" becomes "#3366CC". Each part must lie in 0–255; otherwise the
   // text is left as typed and the regex below rejects it.
   hex.TextChanged+=delegate{var t=hex.Text.Trim();var rvb=t.Split(',');int r,v,bl;if(rvb.Length==3&&Int32.TryParse(rvb[0],out r)&&Int32.TryParse(rvb[1],out v)&&Int32.TryParse(rvb[2],out bl)&&r>=0&&r<256&&v>=0&&v<256&&bl>=0&&bl<256)t="#"+r.ToString("X2")+v.ToString("X2")+bl.ToString("X2");
    // Six hex digits, with or without "#", are stored as upper case with a leading "#": "3366cc"
    // becomes "#3366CC". Any other text leaves pCouleur unchanged.
    if(System.Text.RegularExpressions.Regex.IsMatch(t,"^#?[0-9A-Fa-f]{6}$")){pCouleur=t.StartsWith("#")?t.ToUpperInvariant():"#"+t.ToUpperInvariant();maj();}};
   couleurLigne.Children.Add(hex);cartec.Children.Add(couleurLigne);gauche.Children.Add(CarteDe(cartec));
   var cartei=new StackPanel();cartei.Children.Add(Txt(T("Icône"),15,FontWeights.SemiBold));
   // choisirIcone is declared as null first so the tile factory can capture it; tiles only invoke
   // it on click, after it has been assigned below.
   var bib=new WrapPanel{Margin=new Thickness(0,10,0,6)};Action<string> choisirIcone=null;
   Func<string,string,string,Button> tuile=delegate(string id,string nom,string gl){
    // Tag holds the icon id so choisirIcone can re-highlight the matching tile later.
    var t=new Button{Width=74,Height=64,Margin=new Thickness(0,0,8,8),Style=(Style)Resources["Base"],Padding=new Thickness(2),BorderBrush=pIcone==id?Accent:Bord};
    var st=new StackPanel();
    if(gl!=null){var g2=Glyphe(gl,20,Texte);g2.HorizontalAlignment=HorizontalAlignment.Center;st.Children.Add(g2);}
    var l=new TextBlock{Text=nom,FontSize=11,Foreground=Doux,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,4,0,0),TextTrimming=TextTrimming.CharacterEllipsis};st.Children.Add(l);
    t.Content=st;t.ToolTip=nom;AutomationNom(t,nom);t.Tag=id;t.Click+=delegate{choisirIcone(id);};return t;};
   choisirIcone=delegate(string id){pIcone=id;foreach(Button b in bib.Children)b.BorderBrush=((string)b.Tag==id)?Accent:Bord;maj();};
   // The "Aucune" tile has a null id; the (string)Tag==id comparison matches it when pIcone is
   // null.
   bib.Children.Add(tuile(null,T("Aucune"),"\uE8B7"));
   // Each library entry supplies the id, the display name and the glyph, in that order.
   foreach(var item in Apparence.Bibliotheque)bib.Children.Add(tuile(item[0],T(item[1]),item[2]));
   cartei.Children.Add(bib);
   var imp=Bouton(T("Importer une icône (.ico, .png)"),"Secondaire",delegate{
    var d=new Microsoft.Win32.OpenFileDialog{Filter=T("Icônes et images")+"|*.ico;*.png"};
    // The value returned by ImporterIcone becomes pIcone. Any exception is shown in an error
    // message and leaves pIcone as it was.
    if(d.ShowDialog(this)==true){try{pIcone=Apparence.ImporterIcone(d.FileName);maj();}catch(Exception ex){Message(T("Import impossible"),ex.Message,true);}}
   },"\uE8B5");imp.HorizontalAlignment=HorizontalAlignment.Left;cartei.Children.Add(imp);gauche.Children.Add(CarteDe(cartei));
   var cartee=new StackPanel();cartee.Children.Add(Txt(T("Emblème"),15,FontWeights.SemiBold));
   var emb=new WrapPanel{Margin=new Thickness(0,10,0,12)};
   // All emblem radio buttons share the group "emb", so checking one unchecks the others; "Aucun"
   // starts checked when pEmbleme is null.
   var aucun=new RadioButton{Content=T("Aucun"),GroupName="emb",IsChecked=pEmbleme==null};
   aucun.Checked+=delegate{pEmbleme=null;maj();};emb.Children.Add(aucun);
   foreach(var a in Apparence.Emblemes){
    var id=a[0];var sp=new StackPanel{Orientation=Orientation.Horizontal};sp.Children.Add(new TextBlock{Text=a[2],FontFamily=Glyphes,Margin=new Thickness(0,0,6,0),VerticalAlignment=VerticalAlignment.Center});sp.Children.Add(new TextBlock{Text=T(a[1])});
    var r=new RadioButton{Content=sp,GroupName="emb",IsChecked=pEmbleme==id};r.Checked+=delegate{pEmbleme=id;maj();};emb.Children.Add(r);
   }
   cartee.Children.Add(emb);cartee.Children.Add(Txt(T("Étiquettes"),15,FontWeights.SemiBold));
   var etic=new WrapPanel{Margin=new Thickness(0,10,0,6)};
   foreach(var e in Apparence.S.Etiquettes){
    var n=e.Nom;var tb=new ToggleButton{Content=n,IsChecked=pEtiquettes.Contains(n),Foreground=Pinceau(e.Couleur),Margin=new Thickness(0,0,6,6)};
    tb.Template=GabaritEtiquette(e.Couleur);
    // This only edits pEtiquettes; nothing is stored until Appliquer. The button state mirrors
    // membership, so Add runs only when the name was absent.
    tb.Click+=delegate{if(tb.IsChecked==true)pEtiquettes.Add(n);else pEtiquettes.Remove(n);};etic.Children.Add(tb);
   }
   cartee.Children.Add(etic);
   var creg=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,6,0,0)};var nouv=new TextBox{Width=160};AutomationNom(nouv,T("Nouvelle étiquette"));
   creg.Children.Add(nouv);var ajouter=Bouton(T("Ajouter l'étiquette"),"Secondaire",delegate{
    // A name must be 1–30 characters after trimming and unique ignoring case; otherwise the click
    // does nothing. The new label takes the current pCouleur, is saved, and Aller("perso") is
    // called.
    var n=nouv.Text.Trim();if(n.Length==0||n.Length>30||Apparence.S.Etiquettes.Any(x=>x.Nom.Equals(n,StringComparison.OrdinalIgnoreCase)))return;
    Apparence.S.Etiquettes.Add(new Etiquette{Nom=n,Couleur=pCouleur});Apparence.Enregistrer();Aller("perso");
   },"\uE710");ajouter.Margin=new Thickness(8,0,0,0);creg.Children.Add(ajouter);cartee.Children.Add(creg);
   gauche.Children.Add(CarteDe(cartee));g.Children.Add(gauche);
   var droite=new StackPanel();
   var actions=new StackPanel();actions.Children.Add(Txt(T("Aperçu en direct"),15,FontWeights.SemiBold));actions.Children.Add(apercu);
   // Shows only file names, one per line, or a hint when no folder has been chosen.
   var noms=cheminPerso.Length==0?T("Aucun dossier choisi : glissez des dossiers dans la fenêtre ou utilisez « Choisir des dossiers »."):String.Join("\n",cheminPerso.Select(Path.GetFileName));
   actions.Children.Add(Txt(noms,13,FontWeights.Normal,Doux));
   var ckSous=new CheckBox{Content=T("Appliquer aussi aux sous-dossiers"),IsChecked=pSous,Margin=new Thickness(0,14,0,14)};
   ckSous.Click+=delegate{pSous=ckSous.IsChecked==true;};actions.Children.Add(ckSous);
   // A null icon or emblem is passed as an empty string, and the labels as a copy. The toast
   // reports the folder count and the elapsed milliseconds; any exception is shown as an error
   // message.
   var appliquer=Bouton(T("Appliquer"),"Primaire",delegate{try{var sw=Stopwatch.StartNew();Apparence.Appliquer(cheminPerso,pCouleur,pIcone??"",pEmbleme??"",new List<string>(pEtiquettes),pSous);Bulle(T("Apparence appliquée"),cheminPerso.Length+T(" dossier(s) en ")+sw.ElapsedMilliseconds+" ms");Aller("perso");}catch(Exception ex){Message(T("Erreur"),ex.Message,true);}},"\uE73E");
   // Both Appliquer and reset are disabled while cheminPerso is empty.
   appliquer.IsEnabled=cheminPerso.Length>0;appliquer.HorizontalAlignment=HorizontalAlignment.Stretch;actions.Children.Add(appliquer);
   // Unlike Appliquer, reset has no try/catch, so a failure from Reinitialiser is not turned into
   // a message.
   var reset=Bouton(T("Réinitialiser l'apparence"),"Secondaire",delegate{Apparence.Reinitialiser(cheminPerso);Bulle(T("Apparence d'origine"),String.Join(", ",cheminPerso.Select(Path.GetFileName)));Aller("perso");},"\uE777");
   reset.IsEnabled=cheminPerso.Length>0;reset.Margin=new Thickness(0,8,0,0);actions.Children.Add(reset);droite.Children.Add(CarteDe(actions));
   if(Apparence.S.Dossiers.Count>0){
    var rec=new StackPanel();rec.Children.Add(Txt(T("Dossiers personnalisés"),15,FontWeights.SemiBold));
    // At most 30 customized folders are listed, in stored order. A null color draws with
    // "#F2C94C", and a drawing failure leaves that thumbnail empty.
    foreach(var d in Apparence.S.Dossiers.Take(30)){
     var li=new DockPanel{Margin=new Thickness(0,8,0,0)};
     var icone=new System.Windows.Controls.Image{Width=24,Height=24,Margin=new Thickness(0,0,8,0)};
     try{icone.Source=ImageDe(Apparence.DessinerDossier(48,d.Couleur??"#F2C94C",d.Icone,d.Embleme));}catch{}
     li.Children.Add(icone);
     var nom=new Button{Content=Path.GetFileName(d.Chemin),Style=(Style)Resources["Fantome"],HorizontalContentAlignment=HorizontalAlignment.Left,ToolTip=d.Chemin};
     // chem is copied per entry so each button reloads its own folder into the editors through
     // ChoisirDossiersPerso.
     var chem=d.Chemin;nom.Click+=delegate{ChoisirDossiersPerso(new[]{chem});};li.Children.Add(nom);rec.Children.Add(li);
    }
    droite.Children.Add(CarteDe(rec));
   }
   // The final maj call draws the first preview from the pending fields before the page is
   // returned inside a scroll container.
   Grid.SetColumn(droite,1);g.Children.Add(droite);p.Children.Add(g);maj();
   return Defilant(p);
  }
 }
}
