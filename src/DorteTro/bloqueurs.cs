/*
 * Names the programs that hold a file or folder open, through the Windows Restart Manager, and
 * turns exceptions into user messages. Expliquer tests the exception type. For a sharing or lock
 * violation it calls Programmes on the path: a folder is expanded to at most 2000 files, and the
 * list overload queries Restart Manager. Exceptions matched by no branch are appended to
 * erreurs.log by Journaliser. Lookup and logging failures are swallowed and give an empty list or
 * no log line, so explaining an error does not itself throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DorteTro
{
    /* Programmes qui bloquent un élément et erreurs compréhensibles. */
    public static class Bloqueurs
    {
        /// <summary>
        /// Mirrors the native RM_PROCESS_INFO. The 256- and 64-character fixed strings must match
        /// the native field sizes, or the marshalled array will be misread.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }
        [StructLayout(LayoutKind.Sequential)] struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }
        /// <summary>
        /// The StringBuilder receives the session key, which this code does not use.
        /// </summary>
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] static extern int RmStartSession(out uint h, int flags, System.Text.StringBuilder cle);
        [DllImport("rstrtmgr.dll")] static extern int RmEndSession(uint h);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] static extern int RmRegisterResources(uint h, uint nFichiers, string[] fichiers, uint nApps, IntPtr apps, uint nSvc, string[] svc);
        [DllImport("rstrtmgr.dll")] static extern int RmGetList(uint h, out uint requis, ref uint n, [In, Out] RM_PROCESS_INFO[] infos, ref uint raisons);

        /* Fichier unique ou arbre entier. */
        public static List<string> Programmes(string chemin)
        {
            List<string> fichiers = new List<string>();
            try
            {
                // A folder's files are enumerated recursively and capped at 2000. An error while
                // listing is ignored and never reaches the caller.
                if (File.Exists(chemin)) fichiers.Add(chemin);
                else if (Directory.Exists(chemin))
                    fichiers.AddRange(Directory.EnumerateFiles(chemin, "*", SearchOption.AllDirectories).Take(2000));
            }
            catch { }
            return Programmes(fichiers);
        }

        /* RmStartSession, RmRegisterResources puis RmGetList pour nommer les processus. */
        public static List<string> Programmes(List<string> fichiers)
        {
            List<string> noms = new List<string>();
            // With no files, no session is opened.
            if (fichiers.Count == 0) return noms;
            uint h;
            // This return comes before the try, so no session needs ending.
            if (RmStartSession(out h, 0, new System.Text.StringBuilder(64)) != 0) return noms;   /* session vide silencieuse */
            try
            {
                if (RmRegisterResources(h, (uint) fichiers.Count, fichiers.ToArray(), 0, IntPtr.Zero, 0, null) != 0) return noms;
                uint requis, n = 0, raisons = 0;
                // The first call passes no array and asks only for the count. Any code other than
                // ERROR_MORE_DATA with a nonzero count, including success with nothing holding the
                // files, leaves the list empty.
                int code = RmGetList(h, out requis, ref n, null, ref raisons);
                if (code == 234 && requis > 0)   /* ERROR_MORE_DATA */
                {
                    RM_PROCESS_INFO[] infos = new RM_PROCESS_INFO[requis];
                    n = requis;
                    if (RmGetList(h, out requis, ref n, infos, ref raisons) == 0)
                        foreach (RM_PROCESS_INFO p in infos.Take((int) n))
                        {
                            if (p.Process.dwProcessId == Process.GetCurrentProcess().Id) continue;  /* ne pas s'accuser */
                            // Without an application name, the process name is used, then "PID n"
                            // if the process is gone.
                            string nom = p.strAppName;
                            if (string.IsNullOrEmpty(nom))
                            {
                                try { nom = Process.GetProcessById(p.Process.dwProcessId).ProcessName; }
                                catch { nom = "PID " + p.Process.dwProcessId; }
                            }
                            // Duplicates are dropped, and the order of first appearance is kept.
                            if (!noms.Contains(nom)) noms.Add(nom);
                        }
                }
            }
            catch { }
            finally { RmEndSession(h); }
            return noms;
        }

        /* Violation de partage ou de verrou. */
        static bool Partage(Exception ex)
        {
            /* HResult réduit à ses 16 bits bas, pour comparer ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION. */
            int code = Marshal.GetHRForException(ex) & 0xFFFF;
            return code == 32 || code == 33;
        }

        public static string Expliquer(Exception ex, string chemin)
        {
            // ErreurCoffre messages are already written for the user and are returned unchanged.
            if (ex is ErreurCoffre) return ex.Message;
            // Either empty or a space followed by the quoted file name, so it can sit directly
            // after the fixed texts.
            string nom = string.IsNullOrEmpty(chemin) ? "" : " « " + Path.GetFileName(chemin) + " »";
            if (ex is IOException && Partage(ex))
            {
                // The Restart Manager query runs while the message is being built.
                List<string> gens = chemin != null ? Programmes(chemin) : new List<string>();
                return Textes.T("Un fichier de") + nom + Textes.T(" est ouvert dans un autre programme")
                    + (gens.Count > 0 ? " : " + string.Join(", ", gens) : "") + ".\n\n"
                    + Textes.T("Enregistrez votre travail, fermez ce programme puis réessayez. Rien n'a été perdu.");
            }
            if (ex is PathTooLongException)
                return Textes.T("Un chemin de fichier est trop long pour Windows. Raccourcissez les noms des sous-dossiers puis réessayez.");
            if (ex is IOException && (Marshal.GetHRForException(ex) & 0xFFFF) == 112)  /* ERROR_DISK_FULL */
                return Textes.T("Le disque est plein. Libérez de la place puis réessayez. Rien n'a été perdu.");
            if (ex is UnauthorizedAccessException)
                return Textes.T("Windows refuse l'accès à") + nom + ".\n\n"
                    + Textes.T("Le fichier est peut-être protégé par le système, en lecture seule ou ouvert par un autre programme. Rien n'a été perdu.");
            // These two types are also IOExceptions, so they reach this branch only when the
            // sharing and disk-full tests above do not match.
            if (ex is DirectoryNotFoundException || ex is FileNotFoundException)
                return Textes.T("L'élément") + nom + Textes.T(" a été déplacé, renommé ou supprimé.");
            // Only exceptions that match no branch are logged.
            Journaliser(ex);
            return Textes.T("Une erreur inattendue est survenue : ") + ex.Message + "\n\n"
                + Textes.T("Le détail a été noté dans erreurs.log. Vos données n'ont pas été modifiées.");
        }

        /* Ajoute l'exception au journal d'erreurs. */
        public static void Journaliser(Exception ex)
        {
            // The timestamp is local time in sortable "s" format, one line per exception including
            // its stack trace. A failure to write is ignored.
            try { File.AppendAllText(Path.Combine(CoffreFort.Dossier, "erreurs.log"), DateTime.Now.ToString("s") + " " + ex + "\r\n"); }
            catch { }
        }
    }
}
