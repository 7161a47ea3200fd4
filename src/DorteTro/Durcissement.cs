using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

// Les DLL de Windows ne sont cherchées que dans System32 (pas de DLL piégée à côté de l'exe).
[assembly: DefaultDllImportSearchPaths(DllImportSearchPath.System32)]

namespace DorteTro
{
    /// <summary>
    /// Durcissement : refus d'analyse sous débogueur, protection du processus, et règles
    /// anti-suppression posées sur les coffres et les dossiers verrouillés sur place.
    /// </summary>
    public static class Durcissement
    {
        [DllImport("kernel32.dll")] static extern bool IsDebuggerPresent();
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CheckRemoteDebuggerPresent(IntPtr h, ref bool present);
        [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr p);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint rev, out IntPtr sd, out uint taille);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool SetKernelObjectSecurity(IntPtr h, uint info, IntPtr sd);

        /// <summary>
        /// Premier appel de chaque connexion : refuse tout mot de passe sous débogueur, et ne
        /// lève rien pour une autre raison.
        /// </summary>
        public static void ExigerEnvironnementSain()
        {
            if (!SousAnalyse()) return;
            try { CoffreFort.Journaliser("Tentative d'analyse", "", Textes.T("débogueur attaché au processus"), true); } catch { }
            throw new ErreurCoffre(Textes.T("Un outil d'analyse (débogueur) est attaché à SELTARIX Coffre. Par sécurité, aucun mot de passe n'est accepté tant qu'il est présent."));
        }

        public static bool SousAnalyse()
        {
            if (Debugger.IsAttached) return true;
            try
            {
                bool distant = false;
                return IsDebuggerPresent() || (CheckRemoteDebuggerPresent(GetCurrentProcess(), ref distant) && distant);
            }
            catch { return false; }
        }

        /// <summary>
        /// Le coffre et, sur place, le dossier et son desktop.ini ne peuvent plus être supprimés.
        /// Au mieux : sans ACL (clé FAT, exFAT), rien n'est posé.
        /// </summary>
        public static void Proteger(ElementProtege e)
        {
            foreach (string c in Cibles(e)) Regle(c, true);
        }

        /* Retire les règles avant toute écriture, tout déchiffrement ou toute suppression. */
        public static void Liberer(ElementProtege e)
        {
            foreach (string c in Cibles(e)) Regle(c, false);
        }

        public static void LibererArbre(string dossier)
        {
            if (!Directory.Exists(dossier)) return;
            Regle(dossier, false);
            try { foreach (string c in Directory.GetFileSystemEntries(dossier, "*", SearchOption.AllDirectories)) Regle(c, false); }
            catch { }
        }

        static string[] Cibles(ElementProtege e)
        {
            return e.EnPlace ? new[] { e.Conteneur, e.Chemin, Path.Combine(e.Chemin, "desktop.ini") } : new[] { e.Conteneur };
        }

        /// <summary>
        /// Refus non hérité pour tout le monde : Delete sur un fichier ; Delete et
        /// DeleteSubdirectoriesAndFiles sur un dossier, sans quoi le droit de supprimer un enfant
        /// passerait outre. Lecture et écriture restent permises.
        /// </summary>
        public static void Regle(string chemin, bool activer)
        {
            try
            {
                var tous = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                if (Directory.Exists(chemin))
                {
                    var di = new DirectoryInfo(chemin);
                    DirectorySecurity ds = di.GetAccessControl();
                    var r = new FileSystemAccessRule(tous, FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles, AccessControlType.Deny);
                    if (activer) ds.AddAccessRule(r); else ds.RemoveAccessRule(r);
                    di.SetAccessControl(ds);
                }
                else if (File.Exists(chemin))
                {
                    var fi = new FileInfo(chemin);
                    FileSecurity fs = fi.GetAccessControl();
                    var r = new FileSystemAccessRule(tous, FileSystemRights.Delete, AccessControlType.Deny);
                    if (activer) fs.AddAccessRule(r); else fs.RemoveAccessRule(r);
                    fi.SetAccessControl(fs);
                }
            }
            catch { }
        }

        /// <summary>
        /// Remplace la DACL du processus : accès complet pour SYSTEM, pour les autres seulement
        /// l'attente et la requête d'état (ni lecture de la mémoire, ni injection, ni arrêt).
        /// </summary>
        public static void ProtegerProcessus()
        {
            try
            {
                IntPtr sd; uint taille;
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:(A;;0x1FFFFF;;;SY)(A;;0x101400;;;WD)", 1, out sd, out taille)) return;
                try { SetKernelObjectSecurity(GetCurrentProcess(), 4, sd); }
                finally { LocalFree(sd); }
            }
            catch { }
        }
    }
}
