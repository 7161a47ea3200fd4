/*
 * Detects remote control of the PC from the Windows remote-session flag and from running process
 * names matched against known remote-access tools. Analyser is the pure core and Etat feeds it
 * live readings. Verifier adds throttling and de-duplication before Signaler writes a journal
 * entry and raises an alert. The last check time and the set of reported keys are shared between
 * calls; Oublier resets both.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Runtime.InteropServices;
namespace FenleRo
{
 // Repere un controle a distance (TeamViewer, AnyDesk, VNC, RDP...) : session Windows distante
 // ou outil de controle en cours. L'alerte est plus forte si personne n'utilise le PC.
 internal static class ControleADistance
 {
  /// <summary>
  /// Actif becomes true as soon as a remote session is seen or one tool is matched; Inactivite is
  /// carried along to set the alert's severity.
  /// </summary>
  public class Resultat { public bool SessionDistante; public List<string> Outils = new List<string>(); public TimeSpan Inactivite; public bool Actif { get { return SessionDistante || Outils.Count > 0; } } }
  private const int SM_REMOTESESSION = 0x1000;
  private static readonly Dictionary<string,string> Outils = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
  {
   {"teamviewer","TeamViewer"},{"teamviewer_service","TeamViewer"},{"tv_w32","TeamViewer"},{"tv_x64","TeamViewer"},
   {"anydesk","AnyDesk"},{"rustdesk","RustDesk"},{"todesk","ToDesk"},{"todesk_service","ToDesk"},
   {"tvnserver","TightVNC"},{"winvnc","VNC"},{"vncserver","VNC"},{"winvnc4","UltraVNC"},{"uvnc_service","UltraVNC"},
   {"remoting_host","Chrome Remote Desktop"},{"chrome_remote_desktop_host","Chrome Remote Desktop"},
   {"quickassist","Assistance rapide Windows"},{"logmein","LogMeIn"},{"lmiguardiansvc","LogMeIn"},
   {"g2mcomm","GoToMyPC"},{"supremo","Supremo"},{"supremosystem","Supremo"},
   {"dwservice","DWService"},{"dwagent","DWService"},
   {"screenconnect.clientservice","ScreenConnect"},{"connectwisecontrol.client","ConnectWise Control"},
   {"ammyy","Ammyy Admin"},{"aa_v3","Ammyy Admin"},{"rserver3","Radmin"},{"radmin","Radmin"},
   {"famitrfc","Radmin"},
   {"parsecd","Parsec"},{"sunloginclient","SunLogin"},{"aweray_remote","AweSun"},
   {"ultraviewer_desktop","UltraViewer"},{"ultraviewer_service","UltraViewer"},
   {"getscreen","Getscreen"},{"splashtop","Splashtop"},{"srserver","Splashtop"},{"sratray","Splashtop"},
   {"aeroadmin","AeroAdmin"},{"mesh_agent","MeshCentral"},
   {"remotepc","RemotePC"},{"remotepchost","RemotePC"}
  };
  /// <summary>
  /// Finding either of these processes marks the session as remote even when the system metric
  /// reports a local one.
  /// </summary>
  private static readonly HashSet<string> RdpActif = new HashSet<string>(StringComparer.OrdinalIgnoreCase){"rdpclip","tstheme"};
  /// <summary>
  /// At least 60 seconds without input counts as the user being away, which raises the journal
  /// severity from moyenne to haute.
  /// </summary>
  public static readonly TimeSpan SeuilInactif = TimeSpan.FromSeconds(60);
  [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO p);
  [StructLayout(LayoutKind.Sequential)]private struct LASTINPUTINFO{public uint cbSize;public uint dwTime;}
  [DllImport("user32.dll")] private static extern int GetSystemMetrics(int n);
  public static TimeSpan Inactivite()
  {
   try{ LASTINPUTINFO i=new LASTINPUTINFO{cbSize=(uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(LASTINPUTINFO))};
   // The subtraction is done as unsigned 32-bit so it survives tick-counter wraparound: a current
   // tick of 5 and a last input of 4294967291 give 10 ms. Any failure reads as zero idle time, so
   // the user counts as present.
   if(!GetLastInputInfo(ref i))return TimeSpan.Zero; long ms=(uint)(Environment.TickCount-(int)i.dwTime); return TimeSpan.FromMilliseconds(ms<0?0:ms);}catch{return TimeSpan.Zero;}
  }
  public static bool SessionDistante(){try{return GetSystemMetrics(SM_REMOTESESSION)!=0;}catch{return false;}}

  // Pur : liste de processus -> diagnostic (teste sans logiciel installe).
  public static Resultat Analyser(IEnumerable<string> nomsProcessus, bool sessionDistante, TimeSpan inactivite)
  {
   // The caller's sessionDistante is only a starting value; the loop can turn it on but never off.
   var r=new Resultat{SessionDistante=sessionDistante,Inactivite=inactivite};
   var deja=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(string n in nomsProcessus){ if(string.IsNullOrEmpty(n))continue; string nom;
    // deja keeps the tool list free of duplicates: two running executables mapped to the same
    // display name add it once. A name found in the table is not also checked against RdpActif.
    if(Outils.TryGetValue(n,out nom)) { if(deja.Add(nom)) r.Outils.Add(nom); }
    else if(RdpActif.Contains(n)) r.SessionDistante=true; }
   return r;
  }
  // Etat reel (processus en cours, session, inactivite).
  public static Resultat Etat()
  {
   var noms=SurveillanceProcessus.Instantane().Select(i=>i.Nom).ToList();
   return Analyser(noms,SessionDistante(),Inactivite());
  }
  private static DateTime derniere=DateTime.MinValue;
  private static readonly System.Collections.Generic.HashSet<string> dejaSignale=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
  public static void Verifier()
  {
   if(!Reglages.Actuel.ControleADistance)return;
   // Scans run at most once every 12 seconds; derniere is set before the scan, so a scan that
   // throws still waits the full interval.
   if((DateTime.Now-derniere).TotalSeconds<12)return; derniere=DateTime.Now;
   Resultat r=Etat();
   if(!r.Actif)return;
   bool absent=r.Inactivite>=SeuilInactif;
   // The key captures the whole situation, e.g. a remote session with tools B and A while idle
   // gives rdp|A,B|absent. Sorting keeps the key independent of process order.
   string cle=(r.SessionDistante?"rdp|":"|")+string.Join(",",r.Outils.OrderBy(x=>x).ToArray())+"|"+(absent?"absent":"present");
   // Each distinct situation is reported only once until Oublier runs; the user leaving or
   // returning changes the key and so triggers a new alert.
   if(!dejaSignale.Add(cle))return; // deja signale
   Signaler(r,absent);
  }
  private static void Signaler(Resultat r,bool inactif)
  {
   // With no tool matched, the alert can only come from the remote session, so the RDP label is
   // shown as the tool.
   string outils=r.Outils.Count>0?string.Join(", ",r.Outils.ToArray()):Textes.T("Bureau à distance (RDP)");
   string detail=(r.SessionDistante?Textes.T("Une session Windows à distance est active.")+" ":"")
    +Textes.T("Logiciel de contrôle à distance détecté")+" : "+outils+"."
    +(inactif?" "+Textes.T("Cela se produit alors que vous n'utilisez pas ce PC."):" "+Textes.T("Si ce n'est pas vous, coupez la connexion."));
   string titre=inactif?Textes.T("Contrôle à distance pendant votre absence"):Textes.T("Contrôle à distance actif");
   Journal.Ajouter("distance",inactif?"haute":"moyenne",titre,detail,null,Textes.T("Signalé"));
   TempsReel.Lever(new Alerte{Type="distance",Titre=titre,Detail=detail});
  }
  /// <summary>
  /// Clearing both the keys and the timer lets the next Verifier call scan at once and report the
  /// current situation again.
  /// </summary>
  public static void Oublier(){dejaSignale.Clear();derniere=DateTime.MinValue;}
 }
}
