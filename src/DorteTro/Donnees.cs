/*
 * Plain data holders with public fields and preset defaults: protected items with their tags and
 * timestamps, tag definitions, log entries, folder appearance, security and public settings, and
 * the root Donnees object that groups items, log, security settings and password entries. No class
 * here validates its values or persists itself. Every list field starts as an empty list rather
 * than null, so callers can add to it without checking.
 */
using System;
using System.Collections.Generic;
using DorteTro;

namespace DorteTro
{
    public class ElementProtege
    {
        /// <summary>
        /// Each new item gets a fresh 32-character hex identifier (a GUID in "N" format, without
        /// hyphens); any later assignment to Id replaces it.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Nom;
        public string Chemin;
        public string Conteneur;
        public bool EstDossier;
        public bool Propre;
        public bool Masque;
        public bool LectureSeule;
        public bool Deverrouille;
        public bool EnPlace;
        public long Taille;
        public int Fichiers;
        public string Volume;
        public string Lecteur;
        public string LecteurMonte;
        public string Indice = "";
        /// <summary>
        /// Ajoute takes the local clock time at construction, not UTC.
        /// </summary>
        public DateTime Ajoute = DateTime.Now;
        /// <summary>
        /// DateTime.MinValue stands for "not opened yet" or "not locked yet", since a DateTime
        /// field cannot be null; compare against MinValue rather than null.
        /// </summary>
        public DateTime DerniereOuverture = DateTime.MinValue;
        public DateTime DernierVerrouillage = DateTime.MinValue;
        public List<string> Etiquettes = new List<string>();
    }
    public class Etiquette
    {
        public string Nom;
        public string Couleur;
    }
    public class EntreeJournal
    {
        public DateTime Date = DateTime.Now;
        public string Action, Cible, Detail;
        public bool Echec;
    }
    public class ApparenceDossier
    {
        public string Chemin;
        public string Couleur;
        public string Icone;
        public string Embleme;
        public List<string> Etiquettes = new List<string>();
    }
    // Réglages de sécurité
    public class ReglagesSecurite
    {
        public bool EffacementSecurise = false;
        public int VerrouillageInactiviteMin = 10;
        public bool VerrouillerEnVeille = true;
        public bool VerrouillerSessionWindows = true;
        public bool VerrouillerArret = true;
        public bool DoubleAuth = false;
        /// <summary>
        /// BouclierIA is a free string rather than an enum, defaulting to "avertir"; nothing in
        /// this class checks which values are accepted.
        /// </summary>
        public string BouclierIA = "avertir";
        public bool MarquerPourIA = true;
        public bool NonIndexe = true;
        public bool ProtegerCapture = true;
        public bool ViderPressePapiers = true;
        public bool MarqueursIA = false;
        public bool MdpAChaqueOuverture = true;
    }
    public class ReglagesPublics
    {
        /// <summary>
        /// Largeur and Hauteur start at 0 and Maximisee at false, because they have no
        /// initializers.
        /// </summary>
        public int Largeur, Hauteur;
        public bool Maximisee;
        public string Langue = "fr";
        public string Theme = "systeme";
        public bool AssistantFait;
        public bool SurveillerExplorateur = true;
        public bool PhotoIntrus;
        public bool DemarrageAvecWindows = true;
        public bool SaisieProtegee = true;
        public bool BloquerSaisieSimulee = true;
        /// <summary>
        /// PhotosVues has no initializer, so it starts at DateTime.MinValue, the default of
        /// DateTime.
        /// </summary>
        public DateTime PhotosVues;
    }
    public class Donnees
    {
        public List<ElementProtege> Elements = new List<ElementProtege>();
        public List<EntreeJournal> Journal = new List<EntreeJournal>();
        public ReglagesSecurite Securite = new ReglagesSecurite();
        public List<EntreeMdp> MotsDePasse = new List<EntreeMdp>();
    }
}
