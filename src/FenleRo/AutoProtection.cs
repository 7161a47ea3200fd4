using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FenleRo
{
    // Auto-protection de l'antivirus, en plusieurs couches qui se complètent :
    //  1. DACL du processus (Systeme.ProtegerProcessus) : bloque l'arrêt.
    //  2. Image File Execution Options (sous HKLM) : repère un « Debugger » ou un
    //     GlobalFlag posé sous notre nom de fichier, qui détournerait le lancement
    //     de l'antivirus. Signalé, pas supprimé d'office.
    //  3. Copie de secours de l'exécutable et surveillance du programme et de la
    //     base de signatures.
    static class AutoProtection
    {
        // Constantes de SetProcessMitigationPolicy non exposées en .NET Framework.
        private const int ExtensionPointDisablePolicy = 6; // ProcessExtensionPointDisablePolicy
        private const int ImageLoadPolicy = 10;            // ProcessImageLoadPolicy

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessMitigationPolicy(int politique, ref int valeur, IntPtr taille);

        private static bool mitige;

        // Durcissement du processus lui-même : désactive les points d'extension
        // hérités et refuse les images chargées depuis un chemin distant ou marquées
        // d'intégrité basse. Appliqué une seule fois par processus.
        public static void Durcir()
        {
            // The flag is set before the calls, so a failure is not retried within the same
            // process.
            if (mitige) return;
            mitige = true;
            try
            {
                int extVal = 1;
                // The size argument is 4, the byte size of the int passed by reference.
                SetProcessMitigationPolicy(ExtensionPointDisablePolicy, ref extVal, (IntPtr)(4));
                int imgVal = 3;
                SetProcessMitigationPolicy(ImageLoadPolicy, ref imgVal, (IntPtr)(4));
            }
            catch { }
        }

        // Réapplique la protection du processus si l'auto-protection est active
        public static void ReappliquerDacl()
        {
            try { if (Reglages.Actuel.AutoProtection) Systeme.ProtegerProcessus(); } catch { }
        }

        // Image File Execution Options : restreint au nom de NOTRE fichier
        // exécutable. Un débogueur imposé y est journalisé comme menace.
        public static bool VerifierIFEO()
        {
            bool sain = true;
            try
            {
                string nom = Path.GetFileName(Appli.CheminExe);
                foreach (var ruche in new[] { Microsoft.Win32.RegistryHive.LocalMachine })
                using (var baseReg = Microsoft.Win32.RegistryKey.OpenBaseKey(ruche, Microsoft.Win32.RegistryView.Registry64))
                using (var cle = baseReg.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options\\" + nom, false))
                {
                    if (cle == null) continue;
                    // A GlobalFlag counts when it holds any value other than "0"; any Debugger value
                    // at all counts.
                    bool debogueur = cle.GetValue("Debugger") != null
                        || (cle.GetValue("GlobalFlag") != null
                            && !"0".Equals(Convert.ToString(cle.GetValue("GlobalFlag")).Trim()));
                    if (!debogueur) continue;
                    sain = false;
                    Journal.Ajouter("menace", "haute", Textes.T("Tentative de blocage de SELTARIX Antivirus"),
                        Textes.T("Un débogueur a été imposé au lancement de l'antivirus (Image File Execution Options)."), nom,
                        Textes.T("À nettoyer avec les droits administrateur"));
                }
            }
            catch { }
            return sain;
        }

        public static void Proteger()
        {
            Durcir();
            ReappliquerDacl();
            VerifierIFEO();
            GarderCopie();
            SurveillerExe();
            SurveillerBase();
        }

        // Copie de secours de l'exécutable : permet de le restituer, et donc de garder
        // la protection active, même lorsqu'une tentative malveillante le supprime. Une mise à jour
        // le remplace — elle est donc rejouée à chaque passage.
        private static string copieSure;

        private static void GarderCopie()
        {
            try
            {
                string prog = Appli.CheminExe;
                copieSure = Path.Combine(Chemins.Racine, "vdav-copie.bin");
                // The copy is refreshed when its timestamp differs from the program's; copying the
                // timestamp back stops it being redone on every pass.
                if (!File.Exists(copieSure)
                    || new FileInfo(copieSure).LastWriteTimeUtc != new FileInfo(prog).LastWriteTimeUtc)
                {
                    File.Copy(prog, copieSure, true);
                    File.SetLastWriteTimeUtc(copieSure, new FileInfo(prog).LastWriteTimeUtc);
                }
            }
            catch { }
        }

        public static int Alterations;
        private static DateTime dernierAvisExe = DateTime.MinValue;
        private static DateTime dernierAvisBase = DateTime.MinValue;
        private static FileSystemWatcher veilleurExe;

        // Surveille le fichier du programme lui-même, pas seulement la protection du
        // processus en cours : une suppression ou une modification du fichier
        // serait, sinon, invisible.
        private static void SurveillerExe()
        {
            try
            {
                string prog = Appli.CheminExe;
                string dossier = Path.GetDirectoryName(prog);
                string nom = Path.GetFileName(prog);
                if (veilleurExe != null) { try { veilleurExe.Dispose(); } catch { } }
                veilleurExe = new FileSystemWatcher(dossier, nom);
                veilleurExe.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                // Changed events report a modification only; deletion and renaming report a
                // disappearance and trigger a restore.
                veilleurExe.Deleted += delegate { ExeTouche(true); };
                veilleurExe.Changed += delegate { ExeTouche(false); };
                veilleurExe.Renamed += delegate { ExeTouche(true); };
                veilleurExe.EnableRaisingEvents = true;
            }
            catch { }
        }

        private static void ExeTouche(bool disparu)
        {
            System.Threading.Interlocked.Increment(ref Alterations);
            // Restituer le fichier plutôt que de se contenter d'alerter : c'est ce qui
            // garde la protection active même quand le fichier est supprimé ou renommé.
            try
            {
                string prog = Appli.CheminExe;
                if (disparu && !File.Exists(prog) && copieSure != null && File.Exists(copieSure))
                    File.Copy(copieSure, prog, false);
            }
            catch { }
            // Reports are limited to one per minute, but the counter and the restore still run on
            // every event.
            if ((DateTime.UtcNow - dernierAvisExe).TotalMinutes < 1) return;
            dernierAvisExe = DateTime.UtcNow;
            try
            {
                Journal.Ajouter("menace", "haute", Textes.T("L'antivirus a été modifié ou supprimé"),
                    disparu
                        ? Textes.T("Le programme a été supprimé ou renommé ; restauré depuis une copie de secours.")
                        : Textes.T("Le fichier du programme a été modifié."),
                    Appli.CheminExe,
                    Textes.T("Vérifiez votre PC : un malware cible peut-être l'antivirus."));
                TempsReel.Lever(new Alerte { Type = "menace",
                    Titre = Textes.T("L'antivirus a été modifié ou supprimé"),
                    Detail = Path.GetFileName(Appli.CheminExe) });
            }
            catch { }
        }

        // Surveille le dossier des signatures : une base effacée passe inaperçue au
        // quotidien, alors que l'utilisateur croit son PC analysé avec une base complète.
        private static void SurveillerBase()
        {
            try
            {
                string rac = Chemins.Signatures;
                if (veilleurBase != null) { try { veilleurBase.Dispose(); } catch { } }
                veilleurBase = new FileSystemWatcher(rac);
                veilleurBase.IncludeSubdirectories = true;
                veilleurBase.NotifyFilter = NotifyFilters.FileName;
                veilleurBase.Deleted += delegate(object s, FileSystemEventArgs e)
                {
                    string ext = Path.GetExtension(e.Name).ToLowerInvariant();
                    // Only deletions of index and signature files are reported, at most one per
                    // minute.
                    if (ext != ".idx" && ext != ".txt" && ext != ".bin" && ext != ".ndb" && ext != ".lst") return;
                    if ((DateTime.UtcNow - dernierAvisBase).TotalMinutes < 1) return;
                    dernierAvisBase = DateTime.UtcNow;
                    try
                    {
                        Journal.Ajouter("menace", "haute", Textes.T("Base de signatures altérée"),
                            Textes.T("Un fichier de la base de signatures a été supprimé."),
                            e.FullPath,
                            Textes.T("Relancez une mise à jour des signatures."));
                    }
                    catch { }
                };
                veilleurBase.EnableRaisingEvents = true;
            }
            catch { }
        }

        private static FileSystemWatcher veilleurBase;
        private static DateTime derniereVerif = DateTime.MinValue;

        // Rejoue les contrôles sans attendre le prochain démarrage.
        public static void Verifier()
        {
            if ((DateTime.UtcNow - derniereVerif).TotalMinutes < 5) return; // au plus toutes les 5 minutes
            derniereVerif = DateTime.UtcNow;
            if (!Reglages.Actuel.AutoProtection) return;
            ReappliquerDacl();
            VerifierIFEO();
            GarderCopie();
            // Surveillance perdue : rouverte ici.
            if (veilleurExe == null || !veilleurExe.EnableRaisingEvents)
                SurveillerExe();
        }

        public static void Arreter()
        {
            try { if (veilleurExe != null) veilleurExe.Dispose(); } catch { }
            try { if (veilleurBase != null) veilleurBase.Dispose(); } catch { }
            veilleurBase = null;
            veilleurExe = null;
        }
    }
}
