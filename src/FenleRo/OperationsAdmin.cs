using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FenleRo
{
    // Opérations effectuées sous élévation, d'après la description fournie d'abord
    // par l'interface. Une liste fermée : chaque action est comprise ici et aucune
    // commande partagée n'est relayée.
    public class OperationAdmin
    {
        public string Action {get;set;}
        public string Ruche {get;set;}
        public string Vue {get;set;}
        public string Cle {get;set;}
        public string Nom {get;set;}
        public string Valeur {get;set;}
        public string Exe {get;set;}
        public string Arguments {get;set;}
        public string Chemin {get;set;}
    }

    static class Admin
    {
        // Le bloc de redirections des hôtes est inséré entre ces marqueurs, pour
        // pouvoir être remplacé ou retiré sans toucher la partie de l'utilisateur.
        public const string DebutHosts = "# >>> SELTARIX Antivirus (ne pas modifier cette section)";
        public const string FinHosts = "# <<< SELTARIX Antivirus";

        // Lance un groupe d'opérations, en élévation si elle est demandée. L'action
        // est décrite dans un fichier que la version élevée relit elle-même.
        public static int Executer(OperationAdmin op) { return ExecuterLot(new List<OperationAdmin>{op}); }

        // Au lancement élevé, on relit le FICHIER ET NON LA LIGNE DE COMMANDE : une
        // ligne peut être tronquée ou rejouée, le fichier est vérifié par son empreinte
        // et détruit aussitôt.
        public static int ExecuterLot(List<OperationAdmin> ops)
        {
            if (ops.Count == 0) return 0;
            if (Systeme.EstAdmin())
                return Appliquer(ops);
            // Le fichier est écrit AVANT le lancement, avec son empreinte pour contrôle
            byte[] octets = Encoding.UTF8.GetBytes(Json.Ecrire(ops));
            string fichier = Path.Combine(Path.GetTempPath(), "vdav-admin-" + Guid.NewGuid().ToString("N") + ".json");
            // The file must exist before the elevated process starts, since it reads the
            // operations from it; the finally deletes it even when the launch fails.
            System.IO.File.WriteAllBytes(fichier, octets);
            int res;
            // The SHA-256 travels on the command line so the elevated side can reject a file
            // altered between writing and reading.
            try { res = Systeme.LancerAdmin("--admin \"" + fichier + "\" " + Empreinte(octets)); }
            finally { try { System.IO.File.Delete(fichier); } catch {} }
            return res;
        }

        internal static string Empreinte(byte[] b)
        {
            using (var s = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        // Appelé par la version élevée, sur le fichier d'opérations qu'on lui donne.
        public static int AppliquerFichier(string f, string empreinte)
        {
            try
            {
                if (string.IsNullOrEmpty(empreinte)) return 4;
                byte[] o = System.IO.File.ReadAllBytes(f);
                // Files over 16 MiB are refused before parsing; a missing or mismatched hash
                // returns 4, while any exception returns 3.
                if (o.Length > 16 * 1024 * 1024 || Admin.Empreinte(o) != empreinte.ToLowerInvariant())
                    return 4;
                var ops = Json.Lire<List<OperationAdmin>>(Encoding.UTF8.GetString(o));
                return Appliquer(ops);
            }
            catch { return 3; }
        }

        private static int Appliquer(List<OperationAdmin> ops)
        {
            int faute = 0;
            foreach (OperationAdmin op in ops)
            {
                try { Une(op); }
                catch { faute++; }
            }
            // Each operation runs even if an earlier one threw; the result is 0 only when none
            // failed and 1 otherwise, with no count of failures.
            return faute == 0 ? 0 : 1;
        }

        // Les programmes qu'une opération a le droit de lancer. PowerShell et cmd n'y
        // figurent JAMAIS : les laisser passer serait une élévation de privilèges.
        private static readonly HashSet<string> ProgrammesPermis = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {"schtasks.exe", "sc.exe", "netsh.exe", "ipconfig.exe"};

        private static void Une(OperationAdmin op)
        {
            switch (op.Action)
            {
                case "reg-supprimer":
                    using (var baseReg = Base(op))
                    using (var cle = baseReg.OpenSubKey(op.Cle, true))
                        if (cle != null) cle.DeleteValue(op.Nom, false);
                    break;

                case "reg-ecrire":
                    using (var baseReg = Base(op))
                    using (var cle = baseReg.CreateSubKey(op.Cle))
                        cle.SetValue(op.Nom, op.Valeur ?? "");
                    break;

                case "reg-dword":
                    using (var baseReg = Base(op))
                    using (var cle = baseReg.CreateSubKey(op.Cle))
                        cle.SetValue(op.Nom, int.Parse(op.Valeur), RegistryValueKind.DWord);
                    break;

                case "reg-supprimer-cle":
                    using (var baseReg = Base(op))
                        baseReg.DeleteSubKeyTree(op.Cle, false);
                    break;

                case "commande":
                    // Par le nom de fichier SEUL et un dossier fixe : $PATH et le
                    // dossier courant de l'utilisateur ne doivent pas décider.
                    if (!ProgrammesPermis.Contains(Path.GetFileName(op.Exe)))
                        throw new InvalidOperationException();
                    // The program is rebuilt from the system directory and the bare file name, so
                    // any folder given in Exe is ignored.
                    Systeme.Executer(Path.Combine(Environment.SystemDirectory, Path.GetFileName(op.Exe)), op.Arguments, 60000);
                    break;

                case "hosts":
                    EcrireHosts(op.Valeur);
                    break;

                case "fichier":
                    // Seul le jeu de règles de protection diffusé peut être écrit ou
                    // retiré ainsi — aucun programme ne reçoit ce droit.
                    if (!op.Chemin.EndsWith(
                            "\\distribution\\policies.json", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException();
                    // An empty or null Valeur means delete the file; any other value overwrites it
                    // as UTF-8 without a byte order mark.
                    if (string.IsNullOrEmpty(op.Valeur))
                    {
                        if (System.IO.File.Exists(op.Chemin)) System.IO.File.Delete(op.Chemin);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(op.Chemin));
                        System.IO.File.WriteAllText(op.Chemin, op.Valeur, new UTF8Encoding(false));
                    }
                    break;

                case "raccourcis":
                    RaccourcisFurtif.Appliquer(op.Valeur == "masquer");
                    break;

                case "installer-service":
                    InstallerService(op);
                    break;

                case "desinstaller-service":
                    DesinstallerService();
                    break;

                case "defender-offline":
                    // Commande fixe : rien de l'opération n'est transmis à PowerShell.
                    string powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
                    using (var p = Process.Start(new ProcessStartInfo(powershell, "-NoProfile -Command Start-MpWDOScan -ErrorAction Stop")
                        { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        p.WaitForExit(120000);
                        // A scan still running after two minutes makes ExitCode throw, which is
                        // also counted as a failure.
                        if (p.ExitCode != 0) throw new InvalidOperationException();
                    }
                    break;

                // Unknown actions throw, so only the cases listed here can ever run.
                default: throw new InvalidOperationException();
            }
        }

        private static string Sc(string args)
        {
            return Systeme.Executer(Path.Combine(Environment.SystemDirectory, "sc.exe"), args, 60000);
        }

        private static void ArreterService()
        {
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController("FenleRoGardien"))
                {
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch { }
        }

        private static void InstallerService(OperationAdmin op)
        {
            // The existing service state is read before it is stopped, so an update reconfigures
            // the service instead of recreating it.
            bool mettreAJour = Gardien.Etat() != null;
            ArreterService();

            string cible = Gardien.DossierProgramme;
            string exe = Path.Combine(cible, "SELTARIX Antivirus.exe");
            Directory.CreateDirectory(cible);
            // Le programme tourne depuis ce dossier : il ne peut pas se recopier
            // lui-même par-dessus l'exécutable qu'il utilise.
            if (!string.Equals(op.Chemin, exe, StringComparison.OrdinalIgnoreCase))
                System.IO.File.Copy(op.Chemin, exe, true);

            string donnees = Gardien.DossierDonnees;
            Directory.CreateDirectory(donnees);
            var acl = new System.Security.AccessControl.DirectorySecurity();
            // Inherited rules are dropped and not copied, so only the three rules below apply:
            // full control for SYSTEM and Administrators, read and execute for Users.
            acl.SetAccessRuleProtection(true, false);
            Action<System.Security.Principal.WellKnownSidType, System.Security.AccessControl.FileSystemRights> autoriser =
                (sid, droits) => acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(sid, null),
                    droits,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            autoriser(System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.AccessControl.FileSystemRights.FullControl);
            autoriser(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, System.Security.AccessControl.FileSystemRights.FullControl);
            autoriser(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, System.Security.AccessControl.FileSystemRights.ReadAndExecute);
            Directory.SetAccessControl(donnees, acl);

            System.IO.File.WriteAllText(Path.Combine(donnees, "config.json"), op.Valeur ?? "{}", Encoding.UTF8);

            // The inner escaped quotes keep a path containing spaces as a single binPath value for
            // sc.exe.
            string binPath = "binPath= \"\\\"" + exe + "\\\" --service\"";
            if (mettreAJour)
            {
                Sc("config FenleRoGardien " + binPath + " start= auto");
            }
            else
            {
                Sc("create FenleRoGardien " + binPath + " start= auto DisplayName= \"SELTARIX Antivirus - Gardien\"");
            }
            Sc("description FenleRoGardien \"Analyse au demarrage et controle des programmes lances.\"");
            // After a crash the service restarts after 1 s, then 5 s, then 30 s; the failure count
            // resets after 86400 s, one day.
            Sc("failure FenleRoGardien reset= 86400 actions= restart/1000/restart/5000/restart/30000");
            Sc("start FenleRoGardien");

            // The short pause gives the service time to start; if it is still absent afterwards,
            // the operation counts as failed.
            System.Threading.Thread.Sleep(1500);
            if (Gardien.Etat() == null)
                throw new InvalidOperationException();
        }

        private static void DesinstallerService()
        {
            ArreterService();
            Sc("delete FenleRoGardien");
            // Deletion errors are ignored, so uninstalling succeeds even when files are locked or
            // already gone.
            try { Directory.Delete(Gardien.DossierProgramme, true); } catch { }
            try { Directory.Delete(Gardien.DossierDonnees, true); } catch { }
        }

        private static RegistryKey Base(OperationAdmin op)
        {
            var ruche = (RegistryHive)Enum.Parse(typeof(RegistryHive), op.Ruche);
            // With no view given, the 64-bit registry view is used, so a 32-bit process does not
            // land in the WOW64 redirect.
            var vue = string.IsNullOrEmpty(op.Vue) ? RegistryView.Registry64 : (RegistryView)Enum.Parse(typeof(RegistryView), op.Vue);
            return RegistryKey.OpenBaseKey(ruche, vue);
        }

        public static string CheminHosts
        {
            get { return Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts"); }
        }

        // Garde le contenu du fichier hors de notre bloc et remplace celui-ci, ce qui
        // permet de le remettre en place ou de le retirer sans toucher à autre chose.
        public static string HostsAvecSection(string actuel, string section)
        {
            var garde = new System.Text.StringBuilder();
            bool notre = false;
            // Line endings are normalised to \n before splitting, and every kept line is written
            // back with \r\n.
            foreach (string ligne in (actuel ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                // Lines between the markers, the markers included, are dropped; a start marker
                // with no end marker drops the rest of the file.
                if (ligne.StartsWith(DebutHosts)) { notre = true; continue; }
                if (ligne.StartsWith(FinHosts)) { notre = false; continue; }
                if (!notre) garde.Append(ligne).Append("\r\n");
            }
            string res = garde.ToString().TrimEnd('\r', '\n') + "\r\n";
            // An empty section removes the block entirely, and the result always ends with exactly
            // one line break.
            if (!string.IsNullOrEmpty(section))
                res += DebutHosts + "\r\n" + section.TrimEnd('\r', '\n') + "\r\n" + FinHosts + "\r\n";
            return res;
        }

        private static void EcrireHosts(string section)
        {
            string chemin = CheminHosts;
            string actuel = File.Exists(chemin) ? File.ReadAllText(chemin) : "";
            // Copie de sauvegarde de ce qu'on remplace, pour pouvoir revenir en arrière
            if (File.Exists(chemin)) File.Copy(chemin, chemin + ".vdav-sauvegarde", true);
            File.WriteAllText(chemin, HostsAvecSection(actuel, section), Encoding.ASCII);
            // Les réponses déjà en cache survivraient sinon
            Systeme.Executer(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns", 15000);
        }
    }
}
