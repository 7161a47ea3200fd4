/*
 * Lists the programs that currently hold TCP or UDP sockets and blocks chosen ones through Windows
 * Firewall rules. Programmes reads the IP helper tables through P/Invoke, groups the rows by
 * process ID and then by the executable path that CheminProcessus resolves, and marks paths found
 * in the saved settings as blocked. Bloquer checks the path, builds netsh commands with
 * OperationsBlocage and NomRegle, and runs them elevated through Admin. Only when that succeeds
 * does it update the saved list and the journal. Profile states come from the FwPolicy2 COM object
 * and are cached for a minute in two static fields, which ActiverPareFeuWindows resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace FenleRo
{
    // Pare-feu : on liste les programmes qui parlent au réseau et on bloque
    // ceux qu'on veut, par des règles SELTARIX Antivirus dans le pare-feu Windows.
    internal static class Parefeu
    {
        /// <summary>
        /// Every rule name starts with this prefix, followed by the file name and a short path hash
        /// built by NomRegle.
        /// </summary>
        public const string PrefixeRegle = "SELTARIX Antivirus - Bloque - ";
        /// <summary>
        /// Key and name used for every process whose executable path cannot be read, so all such
        /// processes are merged into one entry.
        /// </summary>
        private const string ServicesProteges = "services-proteges";

        /// <summary>
        /// The cache is shared by ProfilsRecents and ActiverPareFeuWindows, and profilsQuand holds
        /// the time of the last read. A null cache makes the next read query the firewall again.
        /// </summary>
        private static bool?[] profilsCache;
        private static DateTime profilsQuand;

        private static string T(string s)
        {
            return Textes.T(s);
        }

        /// <summary>
        /// Returns the cached profile states while they are at most 60 seconds old; otherwise it
        /// reads them again through Profils and restamps the time. Every caller gets the same array
        /// until the next refresh.
        /// </summary>
        public static bool?[] ProfilsRecents()
        {
            if (profilsCache == null || (DateTime.Now - profilsQuand).TotalSeconds > 60)
            {
                profilsCache = Profils();
                profilsQuand = DateTime.Now;
            }
            return profilsCache;
        }

        public static bool Desactive
        {
            // True only when some profile reads explicitly false. Profiles that could not be read
            // are null and do not count, so an array of three nulls gives false.
            get { return ProfilsRecents().Any(x => x == false); }
        }

        [DllImport("iphlpapi.dll")]
        private static extern int GetExtendedTcpTable(IntPtr t, ref int taille, bool trier, int famille, int classe, int reserve);
        [DllImport("iphlpapi.dll")]
        private static extern int GetExtendedUdpTable(IntPtr t, ref int taille, bool trier, int famille, int classe, int reserve);
        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(int acces, bool herite, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int f, StringBuilder s, ref int taille);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// Asks once with no buffer to learn the size, then allocates that size plus 4096 bytes,
        /// because the table can grow between the two calls, and fills it. It returns IntPtr.Zero
        /// when the size is zero or the second call fails. Otherwise the caller owns the block and
        /// must free it with FreeHGlobal.
        /// </summary>
        private static IntPtr Table(bool tcp, int famille)
        {
            int taille = 0;
            if (tcp) GetExtendedTcpTable(IntPtr.Zero, ref taille, false, famille, 5, 0);
            else GetExtendedUdpTable(IntPtr.Zero, ref taille, false, famille, 1, 0);
            if (taille <= 0) return IntPtr.Zero;
            taille += 4096;
            IntPtr p = Marshal.AllocHGlobal(taille);
            int r = tcp ? GetExtendedTcpTable(p, ref taille, false, famille, 5, 0)
                        : GetExtendedUdpTable(p, ref taille, false, famille, 1, 0);
            if (r != 0) { Marshal.FreeHGlobal(p); return IntPtr.Zero; }
            return p;
        }

        /// <summary>
        /// Reads a port stored in network byte order and swaps its two low bytes. A read value of
        /// 0x5000 gives 80, and 0x0050 gives 20480. The upper two bytes are ignored.
        /// </summary>
        private static int Port(IntPtr p, int off)
        {
            int v = Marshal.ReadInt32(p, off);
            return (((v & 255) << 8) | ((v >> 8) & 255));
        }

        public static string CheminProcessus(int pid)
        {
            // PIDs 0 and 4 get fixed names and are never opened. These names contain no backslash,
            // so NouveauxProgrammes skips them.
            if (pid == 0) return "System Idle";
            if (pid == 4) return "System";
            // Returns null when the process cannot be opened or its image name cannot be read, and
            // Programmes turns that null into the shared placeholder. The finally block closes the
            // handle in every case.
            IntPtr h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                int taille = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref taille) ? sb.ToString() : null;
            }
            finally { CloseHandle(h); }
        }

        // Tous les programmes qui ont un lien réseau en ce moment, avec l'état du blocage.
        public static List<ProgrammeReseau> Programmes()
        {
            // First pass: sockets are gathered per process ID, and acces creates an entry the
            // first time a PID is seen.
            Dictionary<int, ProgrammeReseau> parPid = new Dictionary<int, ProgrammeReseau>();
            Func<int, ProgrammeReseau> acces = delegate(int pid)
            {
                ProgrammeReseau x;
                if (!parPid.TryGetValue(pid, out x)) parPid[pid] = x = new ProgrammeReseau();
                return x;
            };

            // Families 2 and 23 are read in turn. The rows of family 23 carry 16-byte addresses,
            // which IPAddress turns into IPv6 text.
            foreach (int fam in new[] { 2, 23 })
            {
                IntPtr t = Table(true, fam);
                if (t != IntPtr.Zero)
                {
                    try
                    {
                        // Each table starts with a 4-byte row count, so row i starts at 4 + i *
                        // row size. A row is 24 bytes for family 2 and 56 bytes for family 23.
                        int n = Marshal.ReadInt32(t), taille = fam == 2 ? 24 : 56;
                        for (int i = 0; i < n; i++)
                        {
                            IntPtr p = new IntPtr(t.ToInt64() + 4 + i * taille);
                            int etat, pid, portD;
                            string ipD;
                            if (fam == 2)
                            {
                                etat = Marshal.ReadInt32(p, 0);
                                portD = Port(p, 16);
                                // The 4 bytes are handed to IPAddress as they were read from
                                // memory, which is the network-order value that constructor
                                // expects on a little-endian machine.
                                ipD = new IPAddress((uint)Marshal.ReadInt32(p, 12)).ToString();
                                pid = Marshal.ReadInt32(p, 20);
                            }
                            else
                            {
                                byte[] adr = new byte[16];
                                Marshal.Copy(new IntPtr(p.ToInt64() + 24), adr, 0, 16);
                                ipD = new IPAddress(adr).ToString();
                                portD = Port(p, 44);
                                etat = Marshal.ReadInt32(p, 48);
                                pid = Marshal.ReadInt32(p, 52);
                            }
                            ProgrammeReseau prog = acces(pid);
                            // Rows in state 2 add their local port to Ecoute, and rows in state 5
                            // count as connections. Rows in any other state only create the
                            // process entry.
                            if (etat == 2) prog.Ecoute.Add(Port(p, fam == 2 ? 8 : 20));
                            else if (etat == 5)
                            {
                                prog.Connexions++;
                                // Loopback peers are counted as connections but are left out of
                                // Distants.
                                if (ipD != "127.0.0.1" && ipD != "::1") prog.Distants.Add(ipD + ":" + portD);
                            }
                        }
                    }
                    finally { Marshal.FreeHGlobal(t); }
                }
                IntPtr u = Table(false, fam);
                if (u != IntPtr.Zero)
                {
                    try
                    {
                        // UDP rows hold only a local port and a PID, at 12 bytes per row for
                        // family 2 and 28 for family 23. Every row is recorded as a listening
                        // port.
                        int n = Marshal.ReadInt32(u), taille = fam == 2 ? 12 : 28;
                        for (int i = 0; i < n; i++)
                        {
                            IntPtr p = new IntPtr(u.ToInt64() + 4 + i * taille);
                            int port = fam == 2 ? Port(p, 4) : Port(p, 20);
                            int pid = fam == 2 ? Marshal.ReadInt32(p, 8) : Marshal.ReadInt32(p, 24);
                            acces(pid).Ecoute.Add(port);
                        }
                    }
                    finally { Marshal.FreeHGlobal(u); }
                }
            }

            // Comparisons ignore case throughout, so a path saved with different casing still
            // matches the running process.
            HashSet<string> bloques = new HashSet<string>(Reglages.Actuel.ProgrammesBloques ?? new List<string>(),
                                                          StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ProgrammeReseau> parChemin = new Dictionary<string, ProgrammeReseau>(StringComparer.OrdinalIgnoreCase);
            // Second pass: PIDs that share an executable path are merged into one entry that adds
            // up their connections and collects every remote peer and port.
            foreach (KeyValuePair<int, ProgrammeReseau> kv in parPid)
            {
                string chemin = CheminProcessus(kv.Key) ?? ServicesProteges;
                ProgrammeReseau prog;
                if (!parChemin.TryGetValue(chemin, out prog))
                {
                    parChemin[chemin] = prog = new ProgrammeReseau
                    {
                        Chemin = chemin,
                        Nom = chemin == ServicesProteges ? Textes.T("Services de Windows (noms visibles seulement en administrateur)") : Path.GetFileName(chemin),
                        Bloque = bloques.Contains(chemin)
                    };
                }
                prog.Pids.Add(kv.Key);
                prog.Connexions += kv.Value.Connexions;
                foreach (string d in kv.Value.Distants) prog.Distants.Add(d);
                foreach (int e in kv.Value.Ecoute) prog.Ecoute.Add(e);
            }
            // les programmes bloqués qui ne parlent plus au réseau restent visibles
            foreach (string c in bloques)
                if (!parChemin.ContainsKey(c))
                    parChemin[c] = new ProgrammeReseau { Chemin = c, Nom = Path.GetFileName(c), Bloque = true };

            // Blocked programs come first, then those with more connections, then the rest by
            // name.
            return parChemin.Values.OrderByDescending(x => x.Bloque).ThenByDescending(x => x.Connexions).ThenBy(x => x.Nom).ToList();
        }

        // Etat des profils du pare-feu Windows : domaine, privé, public.
        public static bool?[] Profils()
        {
            // A slot stays null when its profile state cannot be read, and all three stay null if
            // the COM object cannot be created.
            bool?[] r = new bool?[3];
            try
            {
                object pol = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                // Indexes 0, 1 and 2 of the result match the profile values 1, 2 and 4 that are
                // passed to FirewallEnabled.
                int[] profils = { 1, 2, 4 };
                for (int i = 0; i < 3; i++)
                    try { r[i] = (bool)pol.GetType().InvokeMember("FirewallEnabled", System.Reflection.BindingFlags.GetProperty, null, pol, new object[] { profils[i] }); }
                    catch { }
            }
            catch { }
            return r;
        }

        public static int ActiverPareFeuWindows()
        {
            // Clearing the cache makes the next ProfilsRecents call read the new states instead of
            // a value up to a minute old.
            profilsCache = null;
            return Admin.Executer(new OperationAdmin { Action = "commande", Exe = "netsh.exe", Arguments = "advfirewall set allprofiles state on" });
        }

        internal static string NomRegle(string chemin)
        {
            // A path ending in app.exe gives the prefix, then "app.exe", a space and 8 hex
            // characters. The hash keeps two programs with the same file name in different folders
            // on separate rules.
            return PrefixeRegle + Path.GetFileName(chemin) + " " + Empreinte(chemin);
        }

        private static string Empreinte(string s)
        {
            // The path is lower-cased before hashing, so the same path in any casing gives the
            // same rule name. Only the first 8 hex characters, which are 4 bytes of the digest,
            // are kept.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.ToLowerInvariant()))).Replace("-", "").Substring(0, 8);
        }

        // Sur AVANT l'élévation : un chemin manipulé ne doit même pas atteindre le helper.
        internal static bool CheminSur(string chemin)
        {
            // Rejects quotes, line breaks, pipes and angle brackets, which would break out of the
            // quoted netsh arguments, and any path over 400 characters. An exception from the file
            // checks also gives false.
            if (string.IsNullOrEmpty(chemin) || chemin.Length > 400 || chemin.IndexOfAny(new char[] { '"', '\r', '\n', '|', '<', '>' }) >= 0) return false;
            try { return Path.IsPathRooted(chemin) && File.Exists(chemin) && chemin.EndsWith(".exe", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Les deux règles (sortie + entrée), pour tous les profils.
        internal static List<OperationAdmin> OperationsBlocage(string chemin, bool bloquer)
        {
            string nom = NomRegle(chemin);
            List<OperationAdmin> liste = new List<OperationAdmin>();
            // The delete always runs first, so blocking twice replaces the rules instead of adding
            // copies, and unblocking is the delete alone.
            liste.Add(new OperationAdmin { Action = "commande", Exe = "netsh.exe", Arguments = "advfirewall firewall delete rule name=\"" + nom + "\"" });
            if (bloquer)
                foreach (string sens in new[] { "out", "in" })
                    liste.Add(new OperationAdmin { Action = "commande", Exe = "netsh.exe", Arguments = "advfirewall firewall add rule name=\"" + nom + "\" dir=" + sens + " action=block program=\"" + chemin + "\" enable=yes profile=any" });
            return liste;
        }

        /// <summary>
        /// Returns the code from the elevated batch, where 0 means success.
        /// </summary>
        public static int Bloquer(string chemin, bool bloquer)
        {
            // An invalid path is refused only when blocking. Unblocking still goes ahead, so a
            // program whose file is gone can be released, as long as the path is not empty and has
            // no quote.
            if (!CheminSur(chemin))
            {
                if (bloquer) throw new ArgumentException(Textes.T("Programme introuvable ou chemin invalide."));
            }
            if (string.IsNullOrEmpty(chemin) || chemin.IndexOf('"') >= 0) throw new ArgumentException("chemin");
            int r = Admin.ExecuterLot(OperationsBlocage(chemin, bloquer));
            // The saved list and the journal change only when every command succeeded. Any copy of
            // the path, in any casing, is removed before the path is added back.
            if (r == 0)
            {
                Reglages r2 = Reglages.Actuel;
                if (r2.ProgrammesBloques == null) r2.ProgrammesBloques = new List<string>();
                r2.ProgrammesBloques.RemoveAll(x => string.Equals(x, chemin, StringComparison.OrdinalIgnoreCase));
                if (bloquer) r2.ProgrammesBloques.Add(chemin);
                r2.Enregistrer();
                Journal.Ajouter("info", "moyenne", bloquer ? Textes.T("Programme bloqué par le pare-feu") : Textes.T("Programme débloqué"), System.IO.Path.GetFileName(chemin), chemin);
            }
            return r;
        }

        // Programmes vus pour la première fois : pour les signaler sans demander à l'utilisateur.
        public static List<string> NouveauxProgrammes()
        {
            // Each call changes the shared settings and saves them.
            Reglages r = Reglages.Actuel;
            if (r.ProgrammesConnus == null) r.ProgrammesConnus = new List<string>();
            HashSet<string> connus = new HashSet<string>(r.ProgrammesConnus, StringComparer.OrdinalIgnoreCase);
            // On the very first call the known list is empty, so every program is recorded but
            // none is reported and the first scan does not flag everything.
            bool premiere = connus.Count == 0;
            List<string> nouveaux = new List<string>();
            // Only programs with at least one connection and a full path are kept. The fixed
            // System names and the placeholder contain no backslash.
            foreach (ProgrammeReseau p in Programmes().Where(x => x.Connexions > 0 && x.Chemin.Contains("\\")))
            {
                if (connus.Add(p.Chemin))
                {
                    r.ProgrammesConnus.Add(p.Chemin);
                    if (!premiere) nouveaux.Add(p.Chemin);
                }
            }
            // At most 2000 known paths are kept, and the oldest are dropped from the front. A
            // dropped path can later be reported as new again.
            if (r.ProgrammesConnus.Count > 2000) r.ProgrammesConnus.RemoveRange(0, r.ProgrammesConnus.Count - 2000);
            r.Enregistrer();
            return nouveaux;
        }
    }
}
