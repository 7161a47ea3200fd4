/*
 * Resolves the application's data folder and the files and subfolders under it. The folders are
 * created on first access, so callers can write to them without checking that they exist.
 */
using System; using System.IO; using System.Diagnostics; using System.Collections.Generic;
using System.Security.AccessControl; using System.Security.Principal; using System.Text;
namespace FenleRo
{
 internal static class Chemins
 {
   private static string racine;
   public static string Racine
   {
    get{
     // The root is computed once per process and then cached, so later changes to the environment
     // variable are not picked up.
     if(racine==null)
     {
      // Permet de placer toutes les donnees dans un dossier precis.
      string ov=Environment.GetEnvironmentVariable("VDAV_DONNEES");
      racine = !string.IsNullOrEmpty(ov) ? ov : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SELTARIX Antivirus");
      Directory.CreateDirectory(racine);
     }
     return racine;
    }
   }
   public static string Config{get{return Path.Combine(Racine,"config.json");}}
   public static string Journal{get{return Path.Combine(Racine,"journal.jsonl");}}
   /// <summary>
   /// These three getters call CreateDirectory on every access; that call does nothing when the
   /// folder already exists.
   /// </summary>
   public static string Quarantaine{get{string p=Path.Combine(Racine,"Quarantaine");Directory.CreateDirectory(p);return p;}}
   public static string Signatures{get{string p=Path.Combine(Racine,"Signatures");Directory.CreateDirectory(p);return p;}}
   public static string Sauvegardes{get{string p=Path.Combine(Racine,"Copies de secours");Directory.CreateDirectory(p);return p;}}
   public static string Dossier(Environment.SpecialFolder f){return Environment.GetFolderPath(f);}
   /// <summary>
   /// Built from the user profile path rather than asked of the shell, and never created here.
   /// </summary>
   public static string Telechargements{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads");}}
 }
}
