/*
 * Runs a console self-check of the added features and defines the outdated-software scanner that
 * the check exercises. VerifNouveautesAv.Tout goes through six sections in order:
 * fingerprint-checked admin file application, winget table parsing and software judging,
 * Wi-Fi/ARP/DNS/port verdicts, firewall command building, hotkey checks, and then a read-only scan
 * of this PC. Every result goes through V into the shared ok/ko counters, and Tout returns 0 only
 * when nothing failed. Vulnerabilites judges registry uninstall entries with Juger and merges them
 * with rows parsed from winget's upgrade table. It can also launch winget updates and read pending
 * Windows Update items through COM.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
namespace FenleRo
{
    /// <summary>Vérification des fonctions ajoutées : logiciels vulnérables,
    /// Wi-Fi/réseau, pare-feu, mode furtif.</summary>
    static class VerifNouveautesAv
    {
        /// <summary>
        /// Static tallies shared by every check in the run. They are never reset, so a second call
        /// to Tout in the same process would add to the previous totals.
        /// </summary>
        static int ok, ko;
        /// <summary>
        /// Records one check: it bumps ok or ko and prints the name, with the optional detail in
        /// parentheses.
        /// </summary>
        static void V(bool c, string nom, string detail = null)
        {
            if (c) { ok++; Console.WriteLine("  OK   " + nom + (detail != null ? "  (" + detail + ")" : "")); }
            else { ko++; Console.WriteLine("  ECHEC " + nom + (detail != null ? "  (" + detail + ")" : "")); }
        }

        /// <summary>
        /// Returns the process exit code: 0 when every V call passed, otherwise 1. Later sections
        /// still run after a failure because V only counts failures and never stops the run.
        /// </summary>
        public static int Tout()
        {
            // UTF-8 output so the accented labels and the em dash in the printed results show
            // correctly.
            Console.OutputEncoding = Encoding.UTF8;

            // ===== 1) applicateur administrateur : le fichier ne doit pas être remplaçable =====
            Console.WriteLine("Opérations administrateur : fichier remplacé pendant la demande d'autorisation");
            // A Guid in the name gives each run its own temp file, so parallel or leftover runs
            // cannot collide.
            string fic = Path.Combine(Path.GetTempPath(), "vdav-essai-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                byte[] v1 = Encoding.UTF8.GetBytes("[]");
                File.WriteAllBytes(fic, v1);
                // The fingerprint is computed from the exact bytes written, so the first
                // application must return 0.
                string e1 = Admin.Empreinte(v1);
                V(Admin.AppliquerFichier(fic, e1) == 0, "contenu attendu (empreinte juste) : appliqué");
                File.WriteAllText(fic,
                    "[{\"Action\":\"reg-ecrire\",\"Ruche\":\"CurrentUser\",\"Cle\":\"Software\\\\VDEssaiPirate\",\"Nom\":\"x\",\"Valeur\":\"1\"}]");
                // The file is rewritten but the old fingerprint is passed, so the content no
                // longer matches it; the check expects return code 4.
                V(Admin.AppliquerFichier(fic, e1) == 4, "fichier remplacé par un programme malveillant : refusé (rien n'est exécuté)");
                // If the rewritten operation had run, the registry key it names would now exist,
                // so the key's absence proves nothing was applied.
                bool applique; var cle = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\VDEssaiPirate");
                try { applique = cle != null; } finally { if (cle != null) cle.Dispose(); }
                V(!applique, "… l'opération piégée n'a pas été appliquée");
                // A missing or empty fingerprint must also give 4.
                V(Admin.AppliquerFichier(fic, null) == 4 && Admin.AppliquerFichier(fic, "") == 4,
                    "sans empreinte : refusé (ancien format)");
            }
            finally
            {
                // Cleanup runs even if a check above threw; the false argument makes
                // DeleteSubKeyTree silent when the key was never created.
                try { File.Delete(fic); } catch { }
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\VDEssaiPirate", false); } catch { }
            }

            // ===== 2) winget : lecture du tableau et jugement =====
            Console.WriteLine("Logiciels obsolètes");
            // Pads fields to fixed widths so the column starts are 0, 30, 55 and 65, the same
            // layout LireTableau recovers from the header.
            Func<string, string, string, string, string> ligne = (n, i, v, d) =>
                n.PadRight(30) + i.PadRight(25) + v.PadRight(10) + d;
            // The leading spinner text ends with a bare \r, so only the header text after it must
            // survive. The summary line is only 21 characters, shorter than the fourth column
            // start (65), so it must be skipped.
            string tableau = "   - \\ |\r" +
                ligne("Name", "Id", "Version", "Available") + "\r\n" + new string('-', 75) + "\r\n" +
                ligne("Adobe Acrobat (64-bit)", "Adobe.Acrobat.Pro", "25.001", "26.002") + "\r\n" +
                ligne("NVIDIA Logiciel système PhysX", "Nvidia.PhysX", "9.21.0713", "9.26.0703") + "\r\n" +
                ligne("WinRAR 7.12 (64-bit)", "RARLab.WinRAR", "7.12.0", "7.23.0") + "\r\n" +
                "3 upgrades available.\r\n";
            var lus = Vulnerabilites.LireTableau(tableau);
            V(lus.Count == 3 && lus[0].Id == "Adobe.Acrobat.Pro" && lus[1].Nom == "NVIDIA Logiciel système PhysX"
                && lus[1].Disponible == "9.26.0703" && lus[2].Version == "7.12.0",
              "tableau de winget lu (accents, ligne de bilan, animation d'attente)");
            // A French header with five columns, where the column starts are 0, 9, 22, 30 and 41.
            // These give "7-Zip", "7zip.7zip", "23.01" and "25.01" for the data row.
            string fr = "Nom      ID           Version Disponible Source\r\n" +
                "------------------------------------------------\r\n" +
                "7-Zip    7zip.7zip    23.01   25.01      winget\r\n";
            var lusFr = Vulnerabilites.LireTableau(fr);
            V(lusFr.Count == 1 && lusFr[0].Id == "7zip.7zip" && lusFr[0].Disponible == "25.01", "titres en français aussi");
            // No separator line at all, so LireTableau returns an empty list.
            V(Vulnerabilites.LireTableau("Aucune mise à jour disponible.").Count == 0, "rien à mettre à jour : liste vide");

            // 7.12.0 parses below 7.13 and is flagged as "haute"; 7.13.0 is not below it, so Juger
            // returns null.
            V(Vulnerabilites.Juger("WinRAR 7.12 (64-bit)", "7.12.0").Niveau == "haute" && Vulnerabilites.Juger("WinRAR 7.13 (64-bit)", "7.13.0") == null,
              "WinRAR < 7.13 (faille exploitée CVE-2025-8088) : dangereux ; 7.13 : rien");
            // "23.01" becomes Version 23.1, which is below 24.9, so it is flagged; "24.09" equals
            // 24.9 and is not.
            V(Vulnerabilites.Juger("7-Zip 23.01 (x64)", "23.01") != null && Vulnerabilites.Juger("7-Zip 24.09 (x64)", "24.09") == null,
              "7-Zip < 24.09 (CVE-2025-0411) : signalé");
            // Flash and Office 2016 match end-of-support prefixes; Notepad++ matches no prefix or
            // version rule.
            V(Vulnerabilites.Juger("Adobe Flash Player 32 NPAPI", "32.0").Niveau == "haute"
                && Vulnerabilites.Juger("Microsoft Office 2016", "16.0") != null
                && Vulnerabilites.Juger("Notepad++", "8.6") == null,
              "fin de support (Flash, Office 2016) signalée ; logiciel ordinaire : rien");

            // The space and '&' are outside the allowed id characters, so an ArgumentException is
            // expected. The winget check runs first, so on a PC without winget an
            // InvalidOperationException is thrown instead and this check counts as failed.
            bool refusId = false;
            try { Vulnerabilites.MettreAJour("x & calc"); }
            catch (ArgumentException) { refusId = true; } catch { }
            V(refusId, "");

            // ===== 3) Wi-Fi / réseau =====
            Console.WriteLine("Wi-Fi et réseau");
            // Each call passes a network name and two numeric codes; the label after each line
            // states which case the expected level stands for.
            V(Reseau.JugerWifi("Café", 1, 0).Niveau == "haute", "Wi-Fi ouvert : dangereux");
            V(Reseau.JugerWifi("Vieux", 2, 1).Niveau == "haute", "WEP : dangereux");
            V(Reseau.JugerWifi("Ancien", 4, 2).Niveau == "moyenne", "WPA / TKIP : à corriger");
            V(Reseau.JugerWifi("Maison", 7, 4).Niveau == "ok" && Reseau.JugerWifi("Box", 9, 4).Niveau == "ok"
                && Reseau.JugerWifi("Gare", 10, 4).Niveau == "ok", "WPA2-AES, WPA3, OWE : bon");

            IPAddress passerelle = IPAddress.Parse("192.168.1.1");
            var arpOk = new List<KeyValuePair<IPAddress, string>>
            {
                new KeyValuePair<IPAddress, string>(passerelle, "AA-BB-CC-00-00-01"),
                new KeyValuePair<IPAddress, string>(IPAddress.Parse("192.168.1.20"), "AA-BB-CC-00-00-02"),
            };
            // Same table plus a second IP that shares the gateway's MAC address, the case JugerArp
            // must report as "haute".
            var arpMauvais = new List<KeyValuePair<IPAddress, string>>(arpOk)
            {
                new KeyValuePair<IPAddress, string>(IPAddress.Parse("192.168.1.66"), "AA-BB-CC-00-00-01"),
            };
            V(Reseau.JugerArp(passerelle, arpOk).Niveau == "ok" && Reseau.JugerArp(passerelle, arpMauvais).Niveau == "haute",
                "usurpation du routeur (ARP) repérée ; réseau sain : rien");
            // The gateway and a public resolver are expected to be "ok"; any other address gives
            // "info".
            V(Reseau.JugerDns(new List<IPAddress> { passerelle }).Niveau == "ok"
                && Reseau.JugerDns(new List<IPAddress> { IPAddress.Parse("1.1.1.1") }).Niveau == "ok"
                && Reseau.JugerDns(new List<IPAddress> { IPAddress.Parse("45.83.10.9") }).Niveau == "info", "");
            // Port 3389 bound to every interface must be reported; the same port on loopback
            // alone, plus 443 on all interfaces, must not.
            V(Reseau.JugerPorts(new[] { new IPEndPoint(IPAddress.Any, 3389) }).Niveau == "moyenne"
                && Reseau.JugerPorts(new[] { new IPEndPoint(IPAddress.Loopback, 3389), new IPEndPoint(IPAddress.Any, 443) }).Niveau == "ok",
                "Bureau à distance ouvert au réseau : signalé ; local seulement : rien");

            // ===== 4) pare-feu : commandes sûres =====
            Console.WriteLine("Pare-feu");
            // The running program's own path serves as a real executable for the firewall checks.
            string exe = Appli.CheminExe;
            var blocage = Parefeu.OperationsBlocage(exe, true);
            // Blocking must produce three netsh.exe commands, where the second is outbound for the
            // quoted program path and the third is inbound; unblocking produces one.
            V(blocage.Count == 3 && blocage.All(o => o.Action == "commande" && o.Exe == "netsh.exe")
                && blocage[1].Arguments.Contains("dir=out") && blocage[2].Arguments.Contains("dir=in")
                && blocage[1].Arguments.Contains("program=\"" + exe + "\""), "");
            V(Parefeu.OperationsBlocage(exe, false).Count == 1, "déblocage = suppression de la règle");
            // A path with a quote and '&', a bare file name and a non-executable must all be
            // rejected; only the real executable path passes.
            V(!Parefeu.CheminSur("C:\\x\" & calc.exe") && !Parefeu.CheminSur("calc.exe")
                && !Parefeu.CheminSur("C:\\Windows\\win.ini") && Parefeu.CheminSur(exe),
              "chemins piégés, relatifs ou non-programmes refusés");
            // Rule names must differ per program and start with the fixed prefix.
            V(Parefeu.NomRegle(exe) != Parefeu.NomRegle(exe.Replace(".exe", "2.exe"))
                && Parefeu.NomRegle(exe).StartsWith("SELTARIX Antivirus - Bloque - "), "un nom de règle par programme");

            // un programme (tout ce qui tourne : le test) doit apparaître avec son écoute
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the OS choose a free port, read back here so Programmes can be expected
            // to list this process listening on it.
            ecoute.Start(); int portTest = ((IPEndPoint)ecoute.LocalEndpoint).Port;
            try
            {
                // The listener stays open across this lookup and is stopped in finally whatever
                // the checks do.
                var liste = Parefeu.Programmes();
                var moi = liste.FirstOrDefault(x => string.Equals(x.Chemin, exe, StringComparison.OrdinalIgnoreCase));
                V(liste.Count > 0 && moi != null && moi.Ecoute.Contains(portTest), "programmes qui utilisent le réseau : celui-ci est vu en écoute sur le port " + portTest, liste.Count + " programme(s)");
            }
            finally { ecoute.Stop(); }

            // Three nullable states are expected; null is printed as "?".
            var profils = Parefeu.Profils();
            V(profils.Length == 3, "état du pare-feu Windows lu", string.Join(" / ", profils.Select(
                x => x == true ? "activé" : (x == false ? "désactivé" : "?"))));

            // ===== 5) mode furtif : raccourcis =====
            Console.WriteLine("Mode furtif");
            // "V" and "7" pass; a two-character string, null and an accented letter fail.
            V(Fenetre.LettreValide("V") && Fenetre.LettreValide("7") && !Fenetre.LettreValide("v!") && !Fenetre.LettreValide(null) && !Fenetre.LettreValide("é"),
              "lettres du raccourci contrôlées");
            V(Fenetre.TexteRaccourci("V").StartsWith("Ctrl + Alt + "), "raccourci affiché : " + Fenetre.TexteRaccourci("V"));

            // ===== 6) vérification sur ce PC (lecture seule, sans rien installer) =====
            Console.WriteLine("Analyse réelle de ce PC (lecture seule)");
            // Times each real scan; it is restarted before the winget scan so the two durations
            // are separate.
            var tm = Stopwatch.StartNew();
            List<PointReseau> points = null;
            // A network scan exception becomes one failed check instead of ending the run.
            try { points = Reseau.Analyser(); }
            catch (Exception ex) { V(false, "réseau", ex.Message); }
            if (points != null)
            {
                // The real scan must give at least two points; each is then printed with its level
                // padded to 8 characters.
                V(points.Count >= 2, "analyse du réseau en " + tm.Elapsed.TotalSeconds.ToString("0.0") + " s");
                foreach (var p in points) Console.WriteLine("     " + p.Niveau.PadRight(8) + p.Titre + " — " + p.Detail);
            }
            tm.Restart();
            // A non-null problem string (winget missing, timeout or exception) fails this check
            // and is printed as its detail; only the first six items are listed.
            string probleme; var liste2 = Vulnerabilites.Tout(out probleme);
            V(probleme == null, "logiciels à mettre à jour (winget) en " + tm.Elapsed.TotalSeconds.ToString("0.0") + " s : " + liste2.Count, probleme);
            foreach (var l in liste2.Take(6)) Console.WriteLine("     " + l.Niveau.PadRight(8) + l.Nom + " " + l.Version + " -> " + l.Disponible);

            Console.WriteLine();
            Console.WriteLine(ok + " reussies, " + ko + " echouees");
            return ko == 0 ? 0 : 1;
        }
    }

    /// <summary>
    /// One software item to show: the name, the winget id, the installed and available versions,
    /// the reason text, and a level that stays "moyenne" unless Juger flags it as "haute".
    /// </summary>
    public class LogicielObsolete
    {
        public string Nom;
        public string Id;
        public string Version;
        public string Disponible;
        public string Raison;
        public string Niveau = "moyenne";
    }

    /// <summary>Logiciels obsolètes ou connus pour être vulnérables.
    /// Source : winget (qui sait les lister et les mettre à jour), le registre et
    /// Windows Update ; on n'invente pas de numéros de faille.</summary>
    static class Vulnerabilites
    {
        static string T(string s) { return Textes.T(s); }
        /// <summary>
        /// Full path of winget.exe under the user's local WindowsApps folder, or null when the file
        /// is missing; callers test for null before using it.
        /// </summary>
        public static string Winget
        {
            get
            {
                string c = System.IO.Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\winget.exe");
                return System.IO.File.Exists(c) ? c : null;
            }
        }

        // Logiciels dont le support de sécurité est terminé : plus aucune correction n'est produite.
        static readonly string[][] FinDeSupport = new[]
        {
            new[] { "Adobe Flash Player", "Fin de support depuis 2020 : plus aucune correction de sécurité." },
            new[] { "Microsoft Silverlight", "Fin de support depuis 2021." },
            new[] { "QuickTime", "QuickTime pour Windows n'est plus corrigé depuis 2016 (failles connues)." },
            new[] { "Adobe Shockwave", "Fin de support depuis 2019." },
            new[] { "Python 2.", "Python 2 n'est plus corrigé depuis 2020." },
            new[] { "Java 6", "Java 6 n'est plus corrigé." },
            new[] { "Java(TM) 6", "Java 6 n'est plus corrigé." },
            new[] { "Java 7", "Java 7 n'est plus corrigé." },
            new[] { "Java(TM) 7", "Java 7 n'est plus corrigé." },
            new[] { "Microsoft Office 2010", "Fin de support depuis 2020." },
            new[] { "Microsoft Office 2013", "Fin de support depuis 2023." },
            new[] { "Microsoft Office Professionnel Plus 2016", "Fin de support depuis octobre 2025." },
            new[] { "Microsoft Office Professional Plus 2016", "Fin de support depuis octobre 2025." },
            new[] { "Microsoft Office 2016", "Fin de support depuis octobre 2025." },
            new[] { "Microsoft Office 2019", "Fin de support depuis octobre 2025." },
        };

        // Tableau en colonnes alignées : on repère le début de chaque colonne sur la ligne
        // des titres, puis on lit le reste de chaque ligne à ces positions. C'est le
        // seul moyen de ne pas se tromper avec des noms qui contiennent des espaces.
        internal static List<LogicielObsolete> LireTableau(string sortie)
        {
            // Returned empty whenever no usable header/separator pair is found.
            List<LogicielObsolete> liste = new List<LogicielObsolete>();
            // winget imprime la barre de chargement avec \r ; les lignes collées sont
            // donc tronquées à leur dernière version (on fait comme le terminal).
            string[] brutes = sortie.Replace("\r\n", "\n").Split('\n');
            // Each line keeps only the text after its last \r, like a terminal overwriting a
            // progress spinner; for example "   - \ |\rName…" becomes "Name…".
            List<string> lignes = brutes.Select(x => { int r = x.LastIndexOf('\r'); return r < 0 ? x : x.Substring(r + 1); }).ToList();
            // The separator is the first line longer than 20 characters that is only dashes once
            // trimmed.
            int sep = lignes.FindIndex(x => x.Length > 20 && x.Trim().All(c => c == '-'));
            // -1 (not found) and 0 (no line above for titles) both end here.
            if (sep < 1) return liste;
            string titres = lignes[sep - 1];
            var debuts = new List<int>();
            // A column starts at every non-space character at position 0 or right after a space,
            // so a header title containing a space would count as two columns.
            for (int i = 0; i < titres.Length; i++)
                if (titres[i] != ' ' && (i == 0 || titres[i - 1] == ' ')) debuts.Add(i);
            // At least four columns (name, id, version, available) are required.
            if (debuts.Count < 4) return liste;
            Func<string, int, string> colonne = (x, k) =>
            {
                // Column k runs from its start to the next column's start; the last column runs to
                // the end of the line, and a line that ends early is cut to its length.
                int a = debuts[k], f = k + 1 < debuts.Count ? debuts[k + 1] : x.Length;
                if (a >= x.Length) return "";
                return x.Substring(a, Math.Min(f, x.Length) - a).Trim();
            };
            for (int i = sep + 1; i < lignes.Count; i++)
            {
                string x = lignes[i];
                // The first blank line ends the table.
                if (x.Trim().Length == 0) break;
                // Lines too short to reach the fourth column, such as the "3 upgrades available."
                // summary, are skipped.
                if (x.Length < debuts[3]) continue;
                var l = new LogicielObsolete { Nom = colonne(x, 0), Id = colonne(x, 1), Version = colonne(x, 2), Disponible = colonne(x, 3) };
                // A row whose id column is empty or holds a space is not a real package row and is
                // dropped.
                if (l.Id.Length == 0 || l.Id.Contains(" ")) continue;
                l.Raison = T("Version ") + l.Disponible + T(" disponible");
                liste.Add(l);
            }
            return liste;
        }

        /// <summary>
        /// Never throws: a missing winget, a timeout or any exception returns an empty list and
        /// puts a message in erreur.
        /// </summary>
        public static List<LogicielObsolete> ParWinget(out string erreur)
        {
            erreur = null;
            string exe = Winget;
            if (exe == null)
            {
                erreur = T("winget (Gestionnaire de package Windows) n'est pas installé : installez « App Installer » depuis le Microsoft Store.");
                return new List<LogicielObsolete>();
            }
            try
            {
                // Lists upgradable packages from the winget source only, including those with
                // unknown installed versions, without any prompt.
                var info = new ProcessStartInfo(exe, "upgrade --source winget --include-unknown --disable-interactivity")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                using (var p = Process.Start(info))
                {
                    // Standard error is drained in the background, and standard output is read
                    // asynchronously before waiting, so a full pipe cannot block winget while this
                    // thread waits.
                    p.BeginErrorReadLine();
                    var sortie = p.StandardOutput.ReadToEndAsync();
                    // Waits at most 180000 ms (three minutes); on timeout the process is killed
                    // and no partial output is parsed.
                    if (!p.WaitForExit(180000))
                    {
                        try { p.Kill(); } catch { }
                        erreur = T("winget n'a pas répondu à temps.");
                        return new List<LogicielObsolete>();
                    }
                    return LireTableau(sortie.Result);
                }
            }
            catch (Exception ex) { erreur = ex.Message; return new List<LogicielObsolete>(); }
        }

        /// <summary>Signale un logiciel connu pour des failles ou dont le support est terminé.</summary>
        internal static LogicielObsolete Juger(string nom, string version)
        {
            // Null or empty names, as registry entries without a DisplayName, are never flagged.
            if (string.IsNullOrEmpty(nom)) return null;
            // End-of-support prefixes are tested first and the first matching prefix wins,
            // whatever the version.
            foreach (var c in FinDeSupport)
            {
                if (nom.StartsWith(c[0], StringComparison.OrdinalIgnoreCase))
                    return new LogicielObsolete { Nom = nom, Version = version, Raison = T(c[1]), Niveau = "haute" };
            }
            Version v;
            // The version is first reduced to its leading digits and dots; a version that still
            // fails to parse is not flagged.
            if (nom.StartsWith("WinRAR", StringComparison.OrdinalIgnoreCase)
                && System.Version.TryParse(Normaliser(version), out v) && v < new Version(7, 13))
                return new LogicielObsolete
                {
                    Nom = nom, Version = version, Disponible = "7.13", Id = "RARLab.WinRAR",
                    Raison = T("Faille exploitée par des pirates (CVE-2025-8088) : une archive piégée peut installer un programme. Mettez à jour."),
                    Niveau = "haute"
                };
            if (nom.StartsWith("7-Zip", StringComparison.OrdinalIgnoreCase)
                && System.Version.TryParse(Normaliser(version), out v) && v < new Version(24, 9))
                return new LogicielObsolete
                {
                    Nom = nom, Version = version, Disponible = "24.09", Id = "7zip.7zip",
                    Raison = T("Faille exploitée (CVE-2025-0411) : contourne l'avertissement « fichier venant d'Internet ». Mettez à jour."),
                    Niveau = "haute"
                };
            // Anything else is not reported by this method.
            return null;
        }

        /// <summary>
        /// Keeps the leading run of digits and dots, trims outer dots and appends ".0" when no dot
        /// is left, because System.Version needs at least two parts. For example, "24.09 beta"
        /// becomes "24.09", "7." becomes "7.0", and null becomes ".0", which then fails to parse.
        /// </summary>
        static string Normaliser(string v)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in v ?? "")
            {
                if (Char.IsDigit(c) || c == '.') sb.Append(c);
                else break;
            }
            string r = sb.ToString().Trim('.');
            return r.Contains(".") ? r : r + ".0";
        }

        /// <summary>Repère des logiciels connus comme vulnérables d'après les noms en clair.</summary>
        public static List<LogicielObsolete> ParRegistre()
        {
            var liste = new List<LogicielObsolete>();
            // Four combinations of registry view and hive are read, so 32-bit and 64-bit uninstall
            // entries are both covered; any one that fails to open is skipped.
            foreach (var vue in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            foreach (var ruche in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                try
                {
                    using (var racine = RegistryKey.OpenBaseKey(ruche, vue))
                    using (var desins = racine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        // A missing Uninstall key only skips this combination.
                        if (desins == null) continue;
                        foreach (string id in desins.GetSubKeyNames())
                        {
                            using (var k = desins.OpenSubKey(id))
                            {
                                // A subkey that cannot be opened is skipped.
                                if (k == null) continue;
                                LogicielObsolete hit = Juger(k.GetValue("DisplayName") as string, k.GetValue("DisplayVersion") as string);
                                // Only Juger hits are kept, deduplicated by display name, because
                                // the same program can appear under several views or hives.
                                if (hit != null && !liste.Any(x => x.Nom == hit.Nom)) liste.Add(hit);
                            }
                        }
                    }
                }
                catch { }
            }
            return liste;
        }

        /// <summary>Liste complète : ce que winget voit pour mettre à jour + les logiciels
        /// repérés pour des failles. Un même logiciel n'apparaît qu'une fois.</summary>
        public static List<LogicielObsolete> Tout(out string erreur)
        {
            // Registry hits come first, so they take priority when a winget row describes the same
            // program.
            var liste = ParRegistre();
            foreach (var w in ParWinget(out erreur))
            {
                // A winget row matches an existing item by equal id, or when the existing name
                // starts with the winget name minus a trailing '…'. This lets a shortened winget
                // name still match as a prefix.
                var deja = liste.FirstOrDefault(x => (x.Id != null && x.Id == w.Id)
                    || x.Nom.StartsWith(w.Nom.TrimEnd('…'), StringComparison.OrdinalIgnoreCase));
                if (deja != null)
                {
                    // On a match, only the missing id and available version are filled in; the
                    // registry reason and level stay.
                    if (deja.Id == null) deja.Id = w.Id;
                    if (deja.Disponible == null) deja.Disponible = w.Disponible;
                    continue;
                }
                var hit = Juger(w.Nom, w.Version);
                // An unmatched winget row is judged too; if flagged, a copy carries the winget id
                // and available version with Juger's reason and level. Otherwise the row is added
                // as it is, at level "moyenne".
                liste.Add(hit != null
                    ? new LogicielObsolete { Nom = w.Nom, Id = w.Id, Version = w.Version, Disponible = w.Disponible, Raison = hit.Raison, Niveau = hit.Niveau }
                    : w);
            }
            // Items rated "haute" come first, then everything is sorted by name.
            return liste.OrderBy(x => x.Niveau == "haute" ? 0 : 1).ThenBy(x => x.Nom).ToList();
        }

        /// <summary>Met à jour un logiciel (id winget), ou tout ce qui l'est, dans une fenêtre visible.</summary>
        public static void MettreAJour(string id)
        {
            string exe = Winget;
            if (exe == null) throw new InvalidOperationException(T("winget n'est pas installé."));
            // Ids are limited to 100 characters of letters, digits and . - _ +; anything else
            // throws before any process starts. A null id means update everything.
            if (id != null && (id.Length > 100 || id.Any(c => !char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_' && c != '+')))
                throw new ArgumentException("id");
            string arg = id == null ? "upgrade --all --source winget" : "upgrade --id " + id + " --exact --source winget";
            // cmd.exe from the system folder is used with /k, so the window stays open after
            // winget ends. The outer quotes wrap the quoted winget path and its arguments as a
            // single command.
            var info = new ProcessStartInfo(System.IO.Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/k \"\"" + exe + "\" " + arg + "\"");
            info.UseShellExecute = true;
            Process.Start(info);
        }

        // --- Windows Update (lecture seule, sans compte administrateur) --------------
        static object Appel(object o, string m, params object[] a)
        {
            // Late-bound COM method call by name; errors raised inside the call reach the caller
            // wrapped by reflection.
            return o.GetType().InvokeMember(m, System.Reflection.BindingFlags.InvokeMethod, null, o, a);
        }
        static object Prop(object o, string p)
        {
            // Late-bound COM property read by name.
            return o.GetType().InvokeMember(p, System.Reflection.BindingFlags.GetProperty, null, o, null);
        }

        /// <summary>
        /// Windows Update summary. EnAttente keeps -1 when the pending search never completed, so
        /// that case can be told apart from zero updates.
        /// </summary>
        public class EtatWindows
        {
            public int EnAttente = -1;
            /// <summary>
            /// Count of pending updates whose severity is Critical or Important.
            /// </summary>
            public int Importantes;
            /// <summary>
            /// MinValue means no successful installation was found in the history that was read.
            /// </summary>
            public DateTime DerniereInstallation = DateTime.MinValue;
            /// <summary>
            /// At most eight titles are kept.
            /// </summary>
            public List<string> Titres = new List<string>();
            /// <summary>
            /// Set when the search fails; the fields filled before the failure are kept.
            /// </summary>
            public string Erreur;
        }

        /// <summary>Les mises à jour Microsoft en attente. Passe par l'agent de Windows
        /// (l'API "Microsoft.Update.Session"), comme le fait Windows Update ; les
        /// mettre à jour demande un compte administrateur, donc on les affiche seulement.</summary>
        public static EtatWindows WindowsUpdate()
        {
            var e = new EtatWindows();
            try
            {
                // Creates the Windows Update session by ProgID, with no compile-time reference to
                // its types.
                var type = Type.GetTypeFromProgID("Microsoft.Update.Session");
                object session = Activator.CreateInstance(type);
                object chercheur = Appel(session, "CreateUpdateSearcher");

                // date de la mise à jour installée le plus récemment
                try
                {
                    // The history read is wrapped in its own try, so a failure there leaves the
                    // date at MinValue and the pending search still runs.
                    int total = (int)Appel(chercheur, "GetTotalHistoryCount");
                    if (total > 0)
                    {
                        // Only the first 50 history entries are read.
                        object hist = Appel(chercheur, "QueryHistory", 0, Math.Min(total, 50));
                        int n = (int)Prop(hist, "Count");
                        for (int i = 0; i < n; i++)
                        {
                            var item = hist.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, hist, new object[] { i });
                            if ((int)Prop(item, "ResultCode") != 2) continue; // réussie
                            DateTime quand = (DateTime)Prop(item, "Date");
                            // A later successful entry replaces the stored date, which is saved in
                            // local time.
                            if (quand > e.DerniereInstallation) e.DerniereInstallation = quand.ToLocalTime();
                        }
                    }
                }
                catch { }

                // Criteria: software updates that are not installed and not hidden.
                object resultat = Appel(chercheur, "Search", "IsInstalled=0 and IsHidden=0 and Type='Software'");
                object mises = Prop(resultat, "Updates");
                int count = (int)Prop(mises, "Count");
                // Set before the loop, so the count is kept even if reading an item fails
                // afterwards.
                e.EnAttente = count;
                for (int i = 0; i < count; i++)
                {
                    var m = mises.GetType().InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, mises, new object[] { i });
                    string titre = Prop(m, "Title") as string;
                    string gravite = null;
                    // A missing or unreadable severity counts as not important.
                    try { gravite = Prop(m, "MsrcSeverity") as string; } catch { }
                    if (gravite == "Critical" || gravite == "Important") e.Importantes++;
                    if (e.Titres.Count < 8) e.Titres.Add(titre);
                }
            }
            catch (Exception ex) { e.Erreur = ex.InnerException != null ? ex.InnerException.Message : ex.Message; }
            // Always returns an object; callers read Erreur and EnAttente to tell failure from
            // success.
            return e;
        }
    }
}
