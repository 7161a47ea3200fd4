/*
 * Wraps Windows APIs that the rest of the program uses to judge files and processes. It checks
 * Authenticode signatures with WinVerifyTrust and catalog signatures with the CryptCATAdmin
 * functions, and reads the publisher name. It submits content to AMSI and runs the Defender
 * command-line scanner. It queries, suspends and ends processes, reads TCP connection tables from
 * iphlpapi and reports user idle time and the foreground window. It can also restrict access to
 * the current process, relaunch it elevated and run console tools. Most methods turn a failure
 * into a neutral value such as false, null, 0, -1 or an empty string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;

namespace FenleRo
{
    internal static class Systeme
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class WINTRUST_FILE_INFO
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        class WINTRUST_DATA
        {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = 2;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice = 1;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0x1000;
            public uint dwUIContext;
            public IntPtr pSignatureSettings = IntPtr.Zero;
        }

        /// <summary>
        /// Action identifier passed with every WinVerifyTrust call made by VerifierConfiance.
        /// </summary>
        static readonly Guid VerifV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, WINTRUST_DATA data);

        // Verifie la signature numerique (Authenticode) et la chaine de confiance.
        public const int SansSignature = -1, SignatureVerifiee = 0, SignatureNonVerifiee = 1, SignatureRevoquee = 2;
        /// <summary>
        /// Access rights requested from OpenProcess; QUERY_LIMITED is also the value
        /// SignatureValide passes as provider flags.
        /// </summary>
        const uint QUERY_LIMITED = 0x1000, SUSPEND_RESUME = 0x800, TERMINATE = 1;

        public static bool SignatureValide(string chemin)
        {
            // Only a zero status from WinVerifyTrust, with the revocation argument at 0, counts as
            // valid.
            return VerifierConfiance(chemin, 0, QUERY_LIMITED) == SignatureVerifiee;
        }

        /// <summary>
        /// Etat de la signature Authenticode, en tenant compte de la revocation.
        /// <para>SansSignature (-1) : aucune signature valide.</para>
        /// <para>SignatureVerifiee (0) : signature valide, revocation controlee.</para>
        /// <para>SignatureNonVerifiee (1) : signature valide, mais la revocation n'a pas pu etre controlee.</para>
        /// <para>SignatureRevoquee (2) : certificat ou signataire revoque.</para>
        /// </summary>
        public static int EtatSignature(string chemin, bool enLigne)
        {
            // Revocation controlee sur toute la chaine ; hors ligne, seulement depuis le cache.
            uint statut = VerifierConfiance(chemin, 1, 0x80 | (enLigne ? 0u : 0x1000));
            // VerifierConfiance returns the HRESULT reinterpreted as uint, so the negative result
            // -2146762484 compares equal to the literal 0x800B010C.
            if (statut == SignatureVerifiee) return SignatureVerifiee;
            if (statut == 0x800B010C) return SignatureRevoquee; // CERT_E_REVOKED
            // La revocation n'a pas pu etre controlee : on refait la verification sans elle.
            //   0x80092013 = CRYPT_E_REVOCATION_OFFLINE
            //   0x80092012 = CRYPT_E_NO_REVOCATION_CHECK
            //   0x800B010E = CERT_E_REVOCATION_FAILURE
            if (statut == 0x80092013 || statut == 0x80092012 || statut == 0x800B010E)
            {
                // A signature that still fails without the revocation check is reported as
                // unsigned, not as unverified.
                if (VerifierConfiance(chemin, 0, QUERY_LIMITED) != SignatureVerifiee) return SansSignature;
                return SignatureNonVerifiee;
            }
            // Every other status, including the 0xFFFFFFFF that VerifierConfiance returns when an
            // exception is thrown, counts as no valid signature.
            return SansSignature;
        }

        // Appelle WinVerifyTrust avec les bons parametres en gerant la structure rendue par pointeur.
        static uint VerifierConfiance(string chemin, uint revocation, uint options)
        {
            IntPtr fichierPtr = IntPtr.Zero;
            try
            {
                var info = new WINTRUST_FILE_INFO { pcwszFilePath = chemin };
                // The file info lives in an unmanaged block that WINTRUST_DATA.pFile points to;
                // the finally block frees it after the call on every path.
                fichierPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(info, fichierPtr, false);
                var data = new WINTRUST_DATA
                {
                    pFile = fichierPtr,
                    fdwRevocationChecks = revocation,
                    dwProvFlags = options
                };
                // A window handle of zero is passed, so no window is given as the owner.
                return (uint)WinVerifyTrust(IntPtr.Zero, VerifV2, data);
            }
            catch { return 0xFFFFFFFF; }
            finally { if (fichierPtr != IntPtr.Zero) Marshal.FreeHGlobal(fichierPtr); }
        }

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminAcquireContext2(out IntPtr h, IntPtr sousSysteme, [MarshalAs(UnmanagedType.LPWStr)] string algo, IntPtr fort, uint options);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr h, IntPtr fichier, ref uint taille, byte[] empreinte, uint options);

        [DllImport("wintrust.dll", SetLastError = true)]
        static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr h, byte[] empreinte, uint taille, uint options, IntPtr precedent);

        [DllImport("wintrust.dll")]
        static extern bool CryptCATAdminReleaseCatalogContext(IntPtr h, IntPtr cat, uint options);

        [DllImport("wintrust.dll")]
        static extern bool CryptCATAdminReleaseContext(IntPtr h, uint options);

        /// <summary>
        /// Verifie la signature par catalogue de securite, la methode appliquee par Windows pour les fichiers systeme.
        /// </summary>
        public static bool SignatureCatalogue(string chemin)
        {
            // null : algorithme par defaut du systeme.
            string[] algos = { "SHA256", null };
            // The SHA256 context is tried first, then the system default; the first algorithm
            // whose hash is found in a catalog makes the method return true.
            foreach (string algo in algos)
            {
                IntPtr ctx = IntPtr.Zero;
                try
                {
                    // A context that cannot be acquired moves straight on to the next algorithm.
                    if (!CryptCATAdminAcquireContext2(out ctx, IntPtr.Zero, algo, IntPtr.Zero, 0)) continue;
                    // The sharing flags allow other processes to keep writing to or deleting the
                    // file while it is hashed.
                    using (var f = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        IntPtr h = f.SafeFileHandle.DangerousGetHandle();
                        uint taille = 0;
                        // The first call passes a null buffer only to learn the hash size; a size
                        // of 0 means the file cannot be hashed with this context.
                        CryptCATAdminCalcHashFromFileHandle2(ctx, h, ref taille, null, 0);
                        if (taille == 0) continue;
                        var empreinte = new byte[taille];
                        if (!CryptCATAdminCalcHashFromFileHandle2(ctx, h, ref taille, empreinte, 0)) continue;
                        IntPtr cat = CryptCATAdminEnumCatalogFromHash(ctx, empreinte, taille, 0, IntPtr.Zero);
                        if (cat != IntPtr.Zero)
                        {
                            // Only the presence of a catalog matters, so its context is released
                            // at once.
                            CryptCATAdminReleaseCatalogContext(ctx, cat, 0);
                            return true;
                        }
                    }
                }
                catch { }
                finally { if (ctx != IntPtr.Zero) CryptCATAdminReleaseContext(ctx, 0); }
            }
            return false;
        }

        /// <summary>Nom de l'editeur du certificat de signature, ou null.</summary>
        public static string Editeur(string chemin)
        {
            try
            {
                // Throws for an unsigned file, which the catch turns into null.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(chemin);
                string sujet = cert.Subject;
                // Returns the common name. For example, CN=Dev One, O=Org gives Dev One. A quoted
                // value such as CN="Dev, One", O=Org gives Dev, One, and a subject with no CN is
                // returned whole.
                int i = sujet.IndexOf("CN=", StringComparison.Ordinal);
                if (i < 0) return sujet;
                sujet = sujet.Substring(i + 3);
                if (sujet.StartsWith("\""))
                {
                    int fin = sujet.IndexOf('"', 1);
                    return fin > 0 ? sujet.Substring(1, fin - 1) : sujet;
                }
                int virgule = sujet.IndexOf(',');
                return virgule > 0 ? sujet.Substring(0, virgule) : sujet;
            }
            catch { return null; }
        }

        /// True pour un fichier du Windows installe (hors dossiers Temp).
        public static bool FichierSysteme(string chemin)
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The trailing backslash keeps a sibling folder whose name starts like the Windows
            // folder from matching, and any path containing \Temp\ is rejected even inside the
            // Windows folder.
            return chemin.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase)
                && chemin.IndexOf("\\Temp\\", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // Antimalware Scan Interface : l'antivirus installe juge un contenu en memoire.
        [DllImport("amsi.dll", CharSet = CharSet.Unicode)]
        static extern int AmsiInitialize(string appName, out IntPtr ctx);

        [DllImport("amsi.dll")]
        static extern int AmsiOpenSession(IntPtr ctx, out IntPtr session);

        [DllImport("amsi.dll")]
        static extern void AmsiCloseSession(IntPtr ctx, IntPtr session);

        [DllImport("amsi.dll", CharSet = CharSet.Unicode)]
        static extern int AmsiScanBuffer(IntPtr ctx, byte[] buffer, uint length, string contentName, IntPtr session, out int result);

        /// <summary>
        /// The AMSI context is created once and shared by every scan; verrouAmsi guards it together
        /// with amsiEssaye.
        /// </summary>
        static IntPtr amsiCtx = IntPtr.Zero;
        static readonly object verrouAmsi = new object();
        static bool amsiEssaye;

        public static bool AmsiMalveillant(byte[] contenu, string nom)
        {
            lock (verrouAmsi)
            {
                try
                {
                    if (!amsiEssaye)
                    {
                        // Set before the attempt, so a failed initialization is not retried and
                        // every later call returns false.
                        amsiEssaye = true;
                        if (AmsiInitialize("SELTARIX Antivirus", out IntPtr ctx) == 0) amsiCtx = ctx;
                    }
                    if (amsiCtx == IntPtr.Zero || contenu == null || contenu.Length == 0) return false;
                    IntPtr session;
                    // A session is opened per scan and closed right after it; the lock means only
                    // one scan runs at a time.
                    AmsiOpenSession(amsiCtx, out session);
                    int result;
                    int hr = AmsiScanBuffer(amsiCtx, contenu, (uint)contenu.Length, nom, session, out result);
                    AmsiCloseSession(amsiCtx, session);
                    return hr == 0 && result >= 32768; // AMSI_RESULT_DETECTED ou plus
                }
                catch { return false; }
            }
        }

        // Outil en ligne de commande de Windows Defender.
        public static string MpCmdRun()
        {
            // Toujours l'outil du Defender du systeme, jamais un exe place dans le dossier.
            string chemin = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
            return File.Exists(chemin) ? chemin : null;
        }

        /// Scan Defender d'un fichier en lecture seule : renvoie le nom de la menace ou null.
        public static string AvisDefender(string fichier)
        {
            string defender = MpCmdRun();
            // Null when the Defender command-line tool is not installed, so callers cannot tell a
            // missing scanner from a clean file.
            if (defender == null) return null;
            // Un guillemet dans le chemin casserait l'argument -File.
            if (fichier != null && fichier.IndexOf('"') >= 0) return null;
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(defender, "-Scan -ScanType 3 -File \"" + fichier + "\" -DisableRemediation")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // All output is read before waiting on the process, so the child never blocks
                    // on a full stdout pipe.
                    string texte = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(90000)) { try { p.Kill(); } catch { } return null; }
                    // The first line starting with "Threat " gives the result, for example "Threat
                    // : X" returns X; without a colon the fixed text Defender is returned.
                    foreach (string l in texte.Split('\n'))
                        if (l.TrimStart().StartsWith("Threat ", StringComparison.OrdinalIgnoreCase))
                        {
                            int d = l.IndexOf(':');
                            return d > 0 ? l.Substring(d + 1).Trim() : "Defender";
                        }
                    // Null when the scan finishes without a threat line, and also when it runs
                    // past 90 seconds, in which case the process is killed.
                    return null;
                }
            }
            catch { return null; }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder nom, ref int taille);

        struct IO_COUNTERS { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
        [DllImport("kernel32.dll")]
        static extern bool GetProcessIoCounters(IntPtr h, out IO_COUNTERS c);

        public static string CheminProcessus(int pid)
        {
            IntPtr h = OpenProcess(QUERY_LIMITED, false, pid);
            if (h == IntPtr.Zero) return null;
            // The buffer holds 1024 characters and t carries the buffer size in and the written
            // length out; null when the process cannot be opened or queried.
            try { var nom = new StringBuilder(1024); int t = nom.Capacity; return QueryFullProcessImageName(h, 0, nom, ref t) ? nom.ToString() : null; }
            finally { CloseHandle(h); }
        }

        public static ulong OctetsEcrits(int pid)
        {
            IntPtr h = OpenProcess(QUERY_LIMITED, false, pid);
            if (h == IntPtr.Zero) return 0;
            // Cumulative bytes written by the process since it started; 0 on failure, which cannot
            // be told apart from a process that wrote nothing.
            try { IO_COUNTERS c; return GetProcessIoCounters(h, out c) ? c.WriteBytes : 0; }
            finally { CloseHandle(h); }
        }

        [DllImport("ntdll.dll")]
        static extern int NtSuspendProcess(IntPtr h);
        [DllImport("ntdll.dll")]
        static extern int NtResumeProcess(IntPtr h);

        public static bool Suspendre(int pid, bool reprendre)
        {
            IntPtr h = OpenProcess(SUSPEND_RESUME, false, pid);
            if (h == IntPtr.Zero) return false;
            // reprendre selects resume rather than suspend; success is a status of 0 from ntdll.
            try { return (reprendre ? NtResumeProcess(h) : NtSuspendProcess(h)) == 0; }
            finally { CloseHandle(h); }
        }

        public static bool Arreter(int pid)
        {
            try
            {
                // GetProcessById throws for a pid with no running process, and the catch turns
                // that into false.
                using (Process p = Process.GetProcessById(pid))
                {
                    p.Kill();
                    // True is returned even if the process is still exiting after 3 seconds.
                    p.WaitForExit(3000);
                    return true;
                }
            }
            catch { return false; }
        }

        public static string LigneCommande(int pid)
        {
            try
            {
                // Unlike Commandes in SurveillanceProcessus, this queries a single pid and returns
                // the first row, or null when there is none or its CommandLine is null.
                using (var s = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + pid))
                    foreach (ManagementObject o in s.Get())
                    {
                        var v = o["CommandLine"];
                        o.Dispose();
                        return v == null ? null : v.ToString();
                    }
            }
            catch { }
            return null;
        }

        // ------------------------------------------------------ reseau

        public class Connexion
        {
            public string Local, Distant;
            public int PortLocal, PortDistant, Pid;
            public bool Ecoute;
        }

        [DllImport("iphlpapi.dll")]
        static extern uint GetExtendedTcpTable(IntPtr table, ref int taille, bool tri, int famille, int classe, uint res);

        /// <summary>
        /// IPv4 rows (family 2) are listed first, then IPv6 rows (family 23), both from table class
        /// 5, whose rows carry the owning pid.
        /// </summary>
        public static List<Connexion> Connexions()
        {
            var l = new List<Connexion>();
            Lire(l, 2); Lire(l, 23);
            return l;
        }

        // Les ports sont exposes dans l'ordre reseau (gros-boutiste) : on les lit a l'envers.
        static int Port(uint p) { return (int)((p & 0xFF) << 8 | (p >> 8 & 0xFF)); }

        static void Lire(List<Connexion> l, int famille)
        {
            int taille = 0;
            // The first call has no buffer and only writes the required size into taille.
            GetExtendedTcpTable(IntPtr.Zero, ref taille, false, famille, 5, 0);
            if (taille <= 0) return;
            IntPtr t = Marshal.AllocHGlobal(taille);
            try
            {
                // If the table grew between the two calls, this call fails and the family adds
                // nothing; the finally block still frees the buffer.
                if (GetExtendedTcpTable(t, ref taille, false, famille, 5, 0) != 0) return;
                int n = Marshal.ReadInt32(t);
                // The table starts with a 4-byte row count, followed by rows of 24 bytes for IPv4
                // and 56 bytes for IPv6.
                int pas = famille == 2 ? 24 : 56;
                for (int i = 0; i < n; i++)
                {
                    IntPtr p = new IntPtr(t.ToInt64() + 4 + i * pas);
                    var c = new Connexion();
                    if (famille == 2)
                    {
                        // IPv4 row: state, local address, local port, remote address, remote port
                        // and pid, each 4 bytes.
                        uint etat = (uint)Marshal.ReadInt32(p);
                        c.Local = new System.Net.IPAddress((uint)Marshal.ReadInt32(p, 4)).ToString();
                        c.PortLocal = Port((uint)Marshal.ReadInt32(p, 8));
                        c.Distant = new System.Net.IPAddress((uint)Marshal.ReadInt32(p, 12)).ToString();
                        c.PortDistant = Port((uint)Marshal.ReadInt32(p, 16));
                        c.Pid = Marshal.ReadInt32(p, 20);
                        c.Ecoute = etat == 2;
                    }
                    else
                    {
                        // IPv6 row: 16-byte local address at 0, local port at 20, 16-byte remote
                        // address at 24, remote port at 44, state at 48 and pid at 52.
                        byte[] la = new byte[16]; Marshal.Copy(p, la, 0, 16);
                        c.Local = new System.Net.IPAddress(la).ToString();
                        c.PortLocal = Port((uint)Marshal.ReadInt32(p, 20));
                        byte[] ra = new byte[16]; Marshal.Copy(new IntPtr(p.ToInt64() + 24), ra, 0, 16);
                        c.Distant = new System.Net.IPAddress(ra).ToString();
                        c.PortDistant = Port((uint)Marshal.ReadInt32(p, 44));
                        uint etat = (uint)Marshal.ReadInt32(p, 48);
                        c.Pid = Marshal.ReadInt32(p, 52);
                        c.Ecoute = etat == 2;
                    }
                    l.Add(c);
                }
            }
            finally { Marshal.FreeHGlobal(t); }
        }

        // ------------------------------------------------------ fenetres actives

        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO i);

        public static int SecondesInactif()
        {
            var i = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            // 999 is returned when the last input time cannot be read.
            if (!GetLastInputInfo(ref i)) return 999;
            // Compare par difference positive : le compteur overflow tous les 49 jours.
            return (Environment.TickCount - (int)i.dwTime) / 1000;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr h, out int pid);

        public static string TitreFenetreActive(out int pid)
        {
            IntPtr fen = GetForegroundWindow();
            pid = 0;
            // With no foreground window, pid stays 0 and the title is empty.
            if (fen == IntPtr.Zero) return "";
            GetWindowThreadProcessId(fen, out pid);
            var sb = new StringBuilder(512);
            // Titles longer than 511 characters are truncated.
            GetWindowText(fen, sb, 512);
            return sb.ToString();
        }

        [DllImport("user32.dll")]
        public static extern bool AddClipboardFormatListener(IntPtr h);
        [DllImport("user32.dll")]
        public static extern bool RemoveClipboardFormatListener(IntPtr h);

        // ------------------------------------------------------ protection des processus

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint rev, out IntPtr sd, out uint taille);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool SetKernelObjectSecurity(IntPtr h, uint info, IntPtr sd);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr p);

        /// Empeche tout processus non administrateur de terminer ou falsifier la protection.
        public static bool ProtegerProcessus()
        {
            IntPtr sd;
            uint taille;
            // Acces complets pour SYSTEM/Admins, lecture et requete d'etat seulement pour le reste.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor("D:(A;;0x1FFFFF;;;SY)(A;;0x1FFFFF;;;BA)(A;;0x121410;;;WD)", 1, out sd, out taille))
                return false;
            // Applies the descriptor to this process through its pseudo-handle; the descriptor is
            // freed with LocalFree whether or not this succeeds.
            try { return SetKernelObjectSecurity(GetCurrentProcess(), 4, sd); }
            finally { LocalFree(sd); }
        }

        // ------------------------------------------------------ processus

        public static bool EstAdmin()
        {
            // Checks the role of the current token; any exception gives false.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// Relance l'application avec les droits administrateur (elevation UAC) et attend la fin.
        public static int LancerAdmin(string arguments)
        {
            try
            {
                // The runas verb makes the shell ask for elevation and requires UseShellExecute; a
                // refused prompt throws, which the catch turns into -1.
                var psi = new System.Diagnostics.ProcessStartInfo(Appli.CheminExe, arguments)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
                {
                    // Blocks the caller until the elevated instance exits, then returns its exit
                    // code.
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }

        public static string Executer(string exe, string args, int delaiMs)
        {
            try
            {
                // Standard output is decoded with the current culture's OEM code page, the
                // encoding console tools write in.
                var psi = new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage) };
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
                {
                    // Standard error is drained asynchronously and discarded, so a full error pipe
                    // cannot stall the child while stdout is read.
                    p.BeginErrorReadLine();
                    string sortie = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(delaiMs);
                    // Only standard output is returned, and an empty string when the process
                    // cannot be started.
                    return sortie;
                }
            }
            catch { return ""; }
        }
    }
}
