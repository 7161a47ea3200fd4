using System; using System.IO; using System.Text; using System.Collections.Generic; using System.Globalization;
namespace FenleRo
{
 public class Reglages
 {
  private static Reglages actuel;
  private static readonly object verrouEcriture=new object();
  public string Langue{get;set;}                  // fr|en
  public string Theme{get;set;}                   // sombre
  public bool PremierLancement{get;set;}
  public bool TempsReel{get;set;}
  public bool AutoQuarantaine{get;set;}
  public bool SurveillerProcessus{get;set;}
  public bool AvisDefender{get;set;}
  public bool Amsi{get;set;}
  public bool Usb{get;set;}            // analyse des peripheriques amovibles
  public bool AntiRansomware{get;set;} // bloque le chiffrement suspect des documents
  public bool Canaris{get;set;}        // fichiers temoins detectant le chiffrement
  public bool CopiesDeSecours{get;set;}// copies horodatees des documents avant action (opt-in)
  public bool ProtectionWeb{get;set;}  // bloque les sites de phishing connus
  public bool ModeSilencieux{get;set;}   // pas de popup : l'alerte reste dans Protection
  public bool AutoProtection{get;set;}   // un logiciel malveillant ne peut pas couper l'antivirus
  public bool ControleADistance{get;set;} // signale l'outil (TeamViewer, AnyDesk...) / la session RDP
  public bool DemarrageWindows{get;set;} // protection des le demarrage de Windows
  public bool AnalysePlanifiee{get;set;} // analyse quotidienne a l'heure choisie
  public string HeurePlanifiee{get;set;} // heure quotidienne, au format HH:mm
  public string DernierePlanifiee{get;set;}
  public List<string> DossiersSurveilles{get;set;}
  public List<string> DossiersProteges{get;set;}
  public List<string> Exclusions{get;set;}
  public string MotDePasse{get;set;}   // hash du mot de passe (pour deverrouiller les reglages)
  public string Sel{get;set;}
  public string DerniereAnalyse{get;set;}
  public string DerniereMiseAJour{get;set;}
  public int FichiersAnalyses{get;set;}
  public string ProfilIA{get;set;}
  public Dictionary<string,string> ReglesIA{get;set;} // chemin interdit (ou precede de * = dossier) -> ce qu'il ne peut pas faire
  public List<string> ConfianceIA{get;set;}         // dossiers/fichiers de confiance
  public List<string> CollecteIgnores{get;set;}     // constats correles ignores (faux positifs)
  public bool SurveillanceCollecte{get;set;}        // detecter la collecte + upload
  public List<string> DomainesPerso{get;set;}       // domaines a surveiller
  public bool HoraireIA{get;set;}                   // consultation seulement aux heures indiquees
  public string HoraireDebut{get;set;}
  public string HoraireFin{get;set;}
  public bool DetectionLocaleIA{get;set;}           // detecter un outil d'IA qui fonctionne SUR le PC
  public bool DetectionPilotage{get;set;}           // un outil d'IA qui MANIPULE le PC (curseur, clavier)
  public bool DetectionReseauIA{get;set;}           // IA contactee sans qu'aucun logiciel d'IA visible
  public bool FuiteDonnees{get;set;}                // un jeton + son identifiant dans un meme corps = fuite
  public bool BloquerDoH{get;set;}                  // refuser la resolution directe des noms par un fournisseur DNS
  public bool CouperCopilot{get;set;}               // desactive Copilot
  public bool BlocageReseauApplique{get;set;}       // le pare-feu Windows applique aussi le blocage (sortie)
  public List<string> ReglesParefeu{get;set;}       // noms des regles installees (pour les retirer sans les rater)
  public bool PolitiqueFirefox{get;set;}            // verrouille Firefox
  public int DomainesWeb{get;set;}                  // taille de la liste de domaines Firefox (info)
  public long PositionJournalService{get;set;}      // position de lecture du journal du service
  public string CleAbuseCh{get;set;}                // cle abuse.ch pour le referentiel mondial des menaces
  public int VirusShareFichiers{get;set;}           // nombre de fichiers d'empreintes VirusShare
  public bool MajAutomatique{get;set;}              // applique les mises a jour sans demander
  public string DerniereMajAuto{get;set;}           // horodatage (anti-boucle)
  public bool VerifierVersion{get;set;}             // avertit d'une nouvelle version
  public string DerniereVerifVersion{get;set;}
  public string VersionDisponible{get;set;}
  public string VersionSignalee{get;set;}
  public bool ModeFurtif{get;set;}
  public string LettreFurtif{get;set;}              // lettre de lecteur, sans ':' ni '\'
  public bool FurtifProgrammes{get;set;}
  public List<string> ProgrammesBloques{get;set;}
  public List<string> ProgrammesConnus{get;set;}    // un executable absent de l'inventaire = nouveau
  public bool PrevenirConnexions{get;set;}          // avertit quand un NOUVEAU programme veut joindre internet
  // Lit l'heure de facon tolerante : une heure illisible donne la valeur par defaut.
  public static TimeSpan Heure(string s,TimeSpan defaut){TimeSpan t;return TimeSpan.TryParse(s,out t)?t:defaut;}
  /// <summary>
  /// An empty or null hash means no password, and VerifierMotDePasse then accepts any input.
  /// </summary>
  public bool ProtegeParMotDePasse{get{return !string.IsNullOrEmpty(MotDePasse);}}
  public Reglages()
  {
   // Any UI language other than French falls back to English.
   Langue = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="fr" ? "fr" : "en";
   Theme="sombre"; PremierLancement=true; TempsReel=true; AutoQuarantaine=true; SurveillerProcessus=true; AvisDefender=true;
   Amsi=true;   // interception Windows des scripts
   Usb=true;    // le cheval de Troie se repand souvent par cle USB
   AntiRansomware=true;   // protege les documents des chiffrements suspects
   Canaris=true;
   CopiesDeSecours=false; // opt-in : demande de l'espace disque
   ProtectionWeb=true;    // bloque les domaines de phishing
   AutoProtection=true;   // protege les processus de l'antivirus
   ControleADistance=true; // detecte TeamViewer / AnyDesk / RDP
   HeurePlanifiee="12:30";
   // Par defaut, les dossiers usuels sont surveilles et proteges
   DossiersSurveilles=new List<string>{ Chemins.Telechargements, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
     Environment.GetFolderPath(Environment.SpecialFolder.Personal), Path.GetTempPath().TrimEnd(new[]{'\\'}),
     Environment.GetFolderPath(Environment.SpecialFolder.Startup) };
   DossiersProteges=new List<string>{ Environment.GetFolderPath(Environment.SpecialFolder.Personal),
     Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
     Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
   Exclusions=new List<string>();
   ProfilIA="libre";
   ReglesIA=new Dictionary<string,string>();
   ConfianceIA=new List<string>();
   CollecteIgnores=new List<string>();
   SurveillanceCollecte=true;
   DomainesPerso=new List<string>();
   ReglesParefeu=new List<string>();
   HoraireDebut="08:00"; HoraireFin="18:00";
   DetectionLocaleIA=true;
   DetectionPilotage=true;
   DetectionReseauIA=true;
   FuiteDonnees=true;
   VirusShareFichiers=60;
   MajAutomatique=true;
   VerifierVersion=true;
   LettreFurtif="V";
  }
  /// <summary>
  /// Loaded lazily on first access and cached; later edits to the file are not seen until Charger
  /// is called again.
  /// </summary>
  public static Reglages Actuel { get { if(actuel==null) actuel=Charger(); return actuel; } }
  public static Reglages Charger()
  {
   try
   {
    string cfg=Chemins.Config;
    if(File.Exists(cfg))
    {
     // Properties missing from the file keep the values set by the constructor, since the
     // serializer builds the object with it first.
     Reglages r=Json.Lire<Reglages>(File.ReadAllText(cfg,Encoding.UTF8));
     if(r!=null){
      // Lists written as null in the file are replaced so callers can use them without null
      // checks.
      if(r.ReglesIA==null)r.ReglesIA=new Dictionary<string,string>();
      if(r.ConfianceIA==null)r.ConfianceIA=new List<string>();
      // A file with no CollecteIgnores also gets collection monitoring switched on.
      if(r.CollecteIgnores==null){r.CollecteIgnores=new List<string>();r.SurveillanceCollecte=true;}
      if(r.DomainesPerso==null)r.DomainesPerso=new List<string>();
      if(r.Exclusions==null)r.Exclusions=new List<string>();
      if(r.ReglesParefeu==null)r.ReglesParefeu=new List<string>();
      // A null list gets the defaults, not an empty list, so the usual folders stay covered.
      if(r.DossiersSurveilles==null)r.DossiersSurveilles=new Reglages().DossiersSurveilles;
      if(r.DossiersProteges==null)r.DossiersProteges=new Reglages().DossiersProteges;
      return r;
     }
    }
   } catch{}
   // A missing, unreadable or malformed file yields default settings, never an exception.
   return new Reglages();
  }
  public void Enregistrer()
  {
   // verrou : l'interface, le service et les taches ecrivent tous le meme fichier ;
   // ecriture puis bascule par renommage = un lecteur ne voit JAMAIS un fichier coupe.
   lock(verrouEcriture){
    string cfg=Chemins.Config;
    using(FileStream verrou=OuvrirVerrou(cfg+".lock")){
    string tmp=cfg+".tmp";
    File.WriteAllText(tmp,Json.Ecrire(this),Encoding.UTF8);
    // File.Replace needs an existing target, hence File.Move for the first save.
    if(File.Exists(cfg)) File.Replace(tmp,cfg,null); else File.Move(tmp,cfg);
    }
   }
  }
  private static FileStream OuvrirVerrou(string chemin)
  {
   while(true)
   {
    try{ return new FileStream(chemin,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
    catch(IOException e)
    {
     int code=System.Runtime.InteropServices.Marshal.GetHRForException(e)&0xFFFF;
     if(code!=32 && code!=33) throw;
     System.Threading.Thread.Sleep(20);
    }
   }
  }
  public void DefinirMotDePasse(string mdp)
  {
   // An empty password removes protection by clearing both hash and salt.
   if(string.IsNullOrEmpty(mdp)){ MotDePasse=null; Sel=null; return; }
   // A fresh 16-byte random salt on each change means the same password gives a different hash.
   byte[] sel=new byte[16]; using(var rng=System.Security.Cryptography.RandomNumberGenerator.Create())rng.GetBytes(sel);
   Sel=Convert.ToBase64String(sel);
   MotDePasse=Hacher(mdp,sel);
  }
  public bool VerifierMotDePasse(string mdp)
  {
   if(!ProtegeParMotDePasse)return true; if(mdp==null)return false;
   // Sel must be valid Base64 whenever MotDePasse is set, or FromBase64String throws.
   return Hacher(mdp,Convert.FromBase64String(Sel))==MotDePasse;
  }
  private static string Hacher(string mdp,byte[] sel)
  {
   // PBKDF2 with 120000 iterations yields a 32-byte key, stored as 44 Base64 characters.
   using(var kd=new System.Security.Cryptography.Rfc2898DeriveBytes(mdp,sel,120000))
    return Convert.ToBase64String(kd.GetBytes(32));
  }
 }
}
