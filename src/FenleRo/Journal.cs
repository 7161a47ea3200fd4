/*
 * Keeps an event log on disk as one JSON object per line, mirrored by an in-memory list that is
 * loaded lazily on first use. Ajouter appends to both under one lock, trims the log once it grows
 * too large, and then notifies subscribers. Csv exports a list for spreadsheets.
 */
using System; using System.IO; using System.Text; using System.Collections.Generic;
namespace FenleRo
{
 public class Evenement
 {
  public string Date{get;set;}
  public string Type{get;set;}     // protection, scan, defender, quarantaine, restauration, signature, systeme, distance
  public string Gravite{get;set;}  // info, faible, moyenne, haute, critique
  public string Titre{get;set;}
  public string Detail{get;set;}
  public string Chemin{get;set;}
  public string Action{get;set;}
  /// <summary>
  /// Parses the round-trip text that Ajouter writes; a missing or unreadable date yields
  /// DateTime.MinValue instead of throwing.
  /// </summary>
  public DateTime Quand{get{ DateTime d; return DateTime.TryParse(Date,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out d)?d:DateTime.MinValue; }}
 }
 internal static class Journal
 {
  private static readonly object verrou=new object();
  private static List<Evenement> memoire;

  public static event System.Action<Evenement> Nouveau;

  public static List<Evenement> Tous()
  {
   lock(verrou){
    if(memoire==null){
     memoire=new List<Evenement>();
     // Malformed lines are dropped one by one, so a single bad line does not lose the rest of the
     // log.
     try{ if(File.Exists(Chemins.Journal))
      foreach(string l in File.ReadAllLines(Chemins.Journal,Encoding.UTF8)){ if(l.Trim().Length==0)continue; try{ memoire.Add(Json.Lire<Evenement>(l)); }catch{} }
     }catch{}
    }
    // Returns a copy, so callers can enumerate it while other threads keep appending.
    return new List<Evenement>(memoire);
   }
  }
  public static Evenement Ajouter(string type,string gravite,string titre,string detail,string chemin=null,string action=null)
  {
   var e=new Evenement{ Date=DateTime.Now.ToString("o"), Type=type, Gravite=gravite, Titre=titre, Detail=detail, Chemin=chemin, Action=action };
   lock(verrou){
    // Calling Tous while already holding the lock works because Monitor locks are reentrant; it
    // makes sure the file is loaded before the new event is added.
    Tous(); memoire.Add(e);
    try{ File.AppendAllText(Chemins.Journal,Json.Ecrire(e)+"\n",Encoding.UTF8); }catch{}
    // compacte de temps en temps
    if(memoire.Count>6000){ memoire.RemoveRange(0,memoire.Count-5000);
     try{ var sb=new StringBuilder(); foreach(var x in memoire) sb.Append(Json.Ecrire(x)).Append('\n'); File.WriteAllText(Chemins.Journal,sb.ToString(),Encoding.UTF8); }catch{} }
   }
   // Handlers run outside the lock; if one throws, later handlers in the chain are skipped, but
   // the error never reaches the caller.
   var h=Nouveau; if(h!=null) try{ h(e); }catch{}
   return e;
  }
  public static string Csv(List<Evenement> l)
  {
   var sb=new StringBuilder("Date;Type;Gravite;Titre;Detail;Chemin;Action\r\n");
   foreach(var e in l){ sb.Append(C(e.Date)).Append(';').Append(C(e.Type)).Append(';').Append(C(e.Gravite)).Append(';').Append(C(e.Titre)).Append(';').Append(C(e.Detail)).Append(';').Append(C(e.Chemin)).Append(';').Append(C(e.Action)).Append("\r\n"); }
   return sb.ToString();
  }
  /// <summary>
  /// Inner quotes are doubled and line breaks become spaces, so each event stays on one CSV row: He
  /// said "hi" becomes "He said ""hi""".
  /// </summary>
  private static string C(string s){ s=s??""; return "\""+s.Replace("\"","\"\"").Replace("\r"," ").Replace("\n"," ")+"\""; }
 }
}
