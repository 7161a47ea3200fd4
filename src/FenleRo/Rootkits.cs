/*
 * Hunts for hidden system objects by comparing two independent views of the same data and
 * reporting what only the deeper view shows: process IDs opened one by one against the process
 * list, and service registry keys against the service manager. Running drivers are checked for a
 * file on disk and a signature, and the Secure Boot state is read from the registry. With
 * administrator rights, the first 512 bytes of the first physical disk are hashed and compared
 * with a baseline file. Verifier runs each check through Essayer, and every check appends
 * Trouvaille entries to the same list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace FenleRo
{
    /// <summary>Chasse aux<b>rootkits</b> : comparaison de vues indépendantes du système (API, registre, ouverture directe des processus), pilotes non signés, démarrage compromis.</summary>
    internal static class Rootkits
    {
        [DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(IntPtr h, out uint code);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string nom, uint acces, uint partage, IntPtr sec, uint creation, uint attributs, IntPtr modele);

        /// <summary>
        /// Each check writes straight into l, so if one throws midway, the findings it already
        /// added stay in the result.
        /// </summary>
        public static List<Trouvaille> Verifier()
        {
            var l = new List<Trouvaille>();
            bool admin = Systeme.EstAdmin();
            Essayer(() => Processus(l));
            Essayer(() => Services(l));
            Essayer(() => Pilotes(l));
            Essayer(() => DemarrageSecurise(l));
            // Reading the raw disk needs administrator rights, so without them the boot-sector
            // check is replaced by an informational finding.
            if (admin) Essayer(() => SecteurDemarrage(l));
            else l.Add(new Trouvaille { Type = "limite", Gravite = "info", Nom = Textes.T("Contrôle limité"), Detail = Textes.T("Sans droits administrateur, certains processus et le secteur de démarrage ne sont pas vérifiés.") });
            return l;
        }

        static void Essayer(Action a) { try { a(); } catch { } }

        /// <summary>Éléments présents dans la vue profonde mais pas dans la vue standard.</summary>
        public static List<string> Comparer(IEnumerable<string> vueProfonde, IEnumerable<string> vueNormale)
        {
            // Matching ignores case on both sides. With deep view {"A","a","B"} and normal view
            // {"b"}, the result is {"A"}: "B" is found, and Distinct keeps only the first of "A"
            // and "a".
            var normale = new HashSet<string>(vueNormale, StringComparer.OrdinalIgnoreCase);
            return vueProfonde.Where(x => !normale.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---- processus : deux vues --------------------------------------------------------
        static List<string> ListeProcessus()
        {
            var l = new List<string>();
            // Each Process object is disposed as soon as its ID is copied, and IDs are compared as
            // decimal strings.
            foreach (var p in Process.GetProcesses()) { l.Add(p.Id.ToString()); p.Dispose(); }
            return l;
        }

        static bool Vivant(int pid)
        {
            IntPtr h = Systeme.OpenProcess(0x1000 /*QUERY_LIMITED*/, false, pid);
            if (h == IntPtr.Zero) return false;
            // A process counts as alive only if a handle opens and its exit code is 259; the
            // handle is closed in the finally whatever the outcome.
            try { uint code; return GetExitCodeProcess(h, out code) && code == 259 /*tourne*/; }
            finally { Systeme.CloseHandle(h); }
        }

        static void Processus(List<Trouvaille> l)
        {
            // vue profonde : ouverture directe de chaque PID possible
            var profonde = new List<string>();
            // Probes every multiple of 4 from 8 to 262140, that is 65,534 OpenProcess calls, and
            // keeps the PIDs that answer as running.
            for (int pid = 8; pid < 262144; pid += 4)
                if (Vivant(pid)) profonde.Add(pid.ToString());
            var cachés = Comparer(profonde, ListeProcessus());
            if (cachés.Count > 0)
            {
                // On relit les deux côtés une seconde fois : seul un processus qui reste
                // introuvable par la vue standard est conservé.
                cachés = Comparer(cachés.Where(x => Vivant(int.Parse(x))), ListeProcessus());
            }
            // Each remaining PID is reported with its executable path, or "?" when
            // Systeme.CheminProcessus returns null.
            foreach (string pid in cachés)
            {
                l.Add(new Trouvaille { Type = "processus", Gravite = "haute",
                    Nom = Textes.T("Processus caché") + " : PID " + pid, Detail = Systeme.CheminProcessus(int.Parse(pid)) ?? "?" });
            }
        }

        static void Services(List<Trouvaille> l)
        {
            // The standard view joins ordinary services and device drivers, so a driver key in the
            // registry is not reported merely for being a driver.
            var api = new List<string>(ServiceController.GetServices().Concat(ServiceController.GetDevices()).Select(s => s.ServiceName));
            var reg = new List<string>();
            var chemins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var cle = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                foreach (string n in cle.GetSubKeyNames())
                {
                    using (var v = cle.OpenSubKey(n))
                    {
                        if (v == null) continue;
                        var img = v.GetValue("ImagePath"); var type = v.GetValue("Type"); var start = v.GetValue("Start");
                        // Keys without an ImagePath, or whose Type or Start value is not an int,
                        // are skipped before any bit test.
                        if (img == null || !(type is int) || !(start is int))
                            continue;
                        int t = (int)type, s = (int)start;
                        // services et pilotes actifs ; un « service » sans exécutable est un alias de l'hôte
                        if (s > 2 || (t & 0x60) != 0 || (t & 0x33) == 0) continue;
                        reg.Add(n); chemins[n] = img.ToString();
                    }
                }
            // Names present in the registry but absent from both service manager lists are
            // reported with their ImagePath; the case-insensitive dictionary finds the path
            // whatever case Comparer returns.
            foreach (string n in Comparer(reg, api))
                l.Add(new Trouvaille { Type = "service", Gravite = "haute", Nom = Textes.T("Service caché") + " : " + n, Detail = chemins[n] });
        }

        static void Pilotes(List<Trouvaille> l)
        {
            using (var q = new ManagementObjectSearcher("SELECT Name, PathName FROM Win32_SystemDriver WHERE State='Running'"))
                foreach (ManagementObject d in q.Get())
                {
                    // A missing Name or PathName becomes an empty string, and the WMI object is
                    // disposed once both are copied.
                    string nom = (d["Name"] ?? "").ToString(), chemin = (d["PathName"] ?? "").ToString();
                    d.Dispose();
                    // A leading \??\ prefix is stripped so that File.Exists sees an ordinary path;
                    // a path still empty after this is skipped without a finding.
                    if (chemin.StartsWith(@"\??\")) chemin = chemin.Substring(4);
                    if (chemin.Length == 0) continue;
                    if (!File.Exists(chemin))
                    {
                        l.Add(new Trouvaille { Type="pilote", Gravite="moyenne", Nom = Textes.T("Pilote actif sans fichier") + " : " + nom, Detail=chemin });
                        continue;
                    }
                    // Un pilote de périphérique distribué dans le paquet du constructeur est signé via
                    // le catalogue connecté au périphérique, pas par le fichier lui-même.
                    if (!Systeme.SignatureValide(chemin) && !Systeme.SignatureCatalogue(chemin))
                        l.Add(new Trouvaille { Type = "pilote", Gravite = "moyenne", Nom = Textes.T("Pilote non signé") + " : " + nom, Detail = chemin });
                }
        }

        static void DemarrageSecurise(List<Trouvaille> l)
        {
            using (var cle = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
            {
                object v = cle == null ? null : cle.GetValue("UEFISecureBootEnabled");
                // Only an int value of 1 returns early; a missing key, a missing value, another
                // type or another number all lead to the informational finding below.
                if (v is int && (int)v == 1) return;
            }
            l.Add(new Trouvaille { Type = "demarrage", Gravite = "info", Nom = Textes.T("Démarrage sécurisé désactivé"), Detail = Textes.T("Sans Secure Boot, un bootkit peut se charger avant Windows.") });
        }

        static void SecteurDemarrage(List<Trouvaille> l)
        {
            // Opens the first physical disk for reading only, lets other handles keep reading and
            // writing it, and succeeds only if it already exists.
            using (SafeFileHandle h = CreateFile(@"\\.\PhysicalDrive0", 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) return;
                using (var fs = new FileStream(h, FileAccess.Read))
                {
                    var mbr = new byte[512];
                    if (fs.Read(mbr, 0, 512) != 512) return;
                    string sha = Moteur.Sha256(mbr);
                    string fichier = Path.Combine(Chemins.Racine, "secteur-demarrage.sha256");
                    // The first run only stores the hash as a baseline and reports nothing. The
                    // baseline is never rewritten afterwards, so a changed sector is reported on
                    // every later run until the file is removed.
                    if (!File.Exists(fichier)) { File.WriteAllText(fichier, sha); return; }
                    if (File.ReadAllText(fichier).Trim() != sha)
                        l.Add(new Trouvaille { Type = "demarrage", Gravite = "haute", Nom = Textes.T("Secteur de démarrage modifié"), Detail = Textes.T("Normal après un changement de partition ou une réinstallation ; sinon, lancez l'analyse hors Windows.") });
                }
            }
        }
    }
}
