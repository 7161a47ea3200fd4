/*
 * Gathers autostart entries into EntreeDemarrage records from several sources: Run keys across
 * hives and registry views, two Winlogon values, Image File Execution Options debuggers, both
 * Startup folders, scheduled tasks, auto-start services and WMI event consumers. Each record goes
 * through Evaluer, which analyses the command and its target with Moteur and then calls Conclure
 * to turn the score into a Niveau. Readers that add a fixed bonus afterwards call Conclure again.
 * Supprimer later disables an entry according to its Type and stores what it needs in Quarantaine.
 * RestaurerEntree reads that saved data back to recreate the entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FenleRo {
    /// <summary>Tous les endroits où un programme peut s'exécuter tout seul, avec le même moteur d'analyse que les
    /// fichiers.</summary>
    static class Nettoyage {
        /// <summary>
        /// These are the Run-style keys that LireRun reads under each hive and view pair chosen in
        /// Entrees.
        /// </summary>
        static readonly string[] ClesRun = {
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
            @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run"
        };

        /// <summary>
        /// Sources are read in a fixed order: Run keys, Winlogon, IFEO, the per-user Startup
        /// folder, the common Startup folder, tasks, services, then WMI. Most readers catch their
        /// own failures, so a partial list can still be returned.
        /// </summary>
        public static List<EntreeDemarrage> Entrees() {
            var l = new List<EntreeDemarrage>();
            foreach (RegistryHive ruche in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                foreach (RegistryView vue in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                    // HKCU is read only in the 64-bit view. That leaves three pairs (HKCU 64, HKLM
                    // 64 and HKLM 32), and each pair reads all three keys, for nine reads in
                    // total.
                    if (ruche == RegistryHive.CurrentUser && vue == RegistryView.Registry32) continue;
                    foreach (string cle in ClesRun) LireRun(l, ruche, vue, cle);
                }
            LireWinlogon(l);
            LireDetournements(l);
            LireDossierDemarrage(l, Environment.GetFolderPath(Environment.SpecialFolder.Startup), false);
            LireDossierDemarrage(l, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), true);
            LireTaches(l);
            LireServices(l);
            LireWmi(l);
            return l;
        }

        // ---- Autres sources ----

        /// <summary>Les clés Run : programmes lancés à l'ouverture de session.</summary>
        static void LireRun(List<EntreeDemarrage> l, RegistryHive ruche, RegistryView vue, string cle) {
            // Any registry error is swallowed, so an unreadable key adds no entries instead of
            // throwing.
            try {
                using (RegistryKey b = RegistryKey.OpenBaseKey(ruche, vue))
                using (RegistryKey r = b.OpenSubKey(cle)) {
                    // OpenSubKey gives null for a key that does not exist, which is common for
                    // RunOnce and the Policies key.
                    if (r == null) return;
                    foreach (string nom in r.GetValueNames()) {
                        object val = r.GetValue(nom);
                        if (val == null) continue;
                        // Emplacement adds the 32-bit mark only for HKLM, because HKCU is never
                        // read in that view. Admin is set for HKLM, and Supprimer uses it to
                        // choose the elevated deletion path.
                        var e = new EntreeDemarrage {
                            Type = "registre", Ruche = ruche, Vue = vue, Cle = cle, Nom = nom, Commande = val.ToString(),
                            Emplacement = (ruche == RegistryHive.CurrentUser ? @"HKCU\" : @"HKLM\") + cle + (vue == RegistryView.Registry32 && ruche == RegistryHive.LocalMachine ? " (32 bits)" : ""),
                            Admin = ruche == RegistryHive.LocalMachine
                        };
                        // Evaluer already calls Conclure, so Run entries need no further step.
                        Evaluer(e, "T1547.001");
                        l.Add(e);
                    }
                }
            } catch { }
        }

        /// <summary>Winlogon : ce qui démarre l'Explorateur et la session. Toute valeur hors norme est une entrée
        /// classique de programme malveillant.</summary>
        static void LireWinlogon(List<EntreeDemarrage> l) {
            try {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey r = b.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Winlogon")) {
                    if (r == null) return;
                    // Only these two Winlogon values are compared with their expected text; other
                    // Winlogon values are not examined.
                    var normes = new Dictionary<string, string> {
                        { "Shell", "explorer.exe" },
                        { "Userinit", @"c:\windows\system32\userinit.exe," }
                    };
                    foreach (var n in normes) {
                        // A missing value reads as an empty string, which never equals the norm,
                        // so an absent Shell or Userinit also produces an entry.
                        string val = (r.GetValue(n.Key) ?? "").ToString();
                        string norme = n.Value.TrimEnd(',');
                        if (val.Trim().TrimEnd(',').Equals(norme, StringComparison.OrdinalIgnoreCase)) continue;
                        var e = new EntreeDemarrage {
                            Type = "registre", Ruche = RegistryHive.LocalMachine, Vue = RegistryView.Registry64,
                            Cle = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon", Nom = n.Key, Commande = val,
                            Admin = true, Emplacement = @"HKLM\Software\Microsoft\Windows NT\CurrentVersion\Winlogon"
                        };
                        Evaluer(e, "T1547.004");
                        // The +30 comes after Evaluer has concluded, so Conclure runs again. A
                        // command scoring 10 reaches 40, which is Suspect.
                        e.Score += 30;
                        // The reason quotes the expected value untrimmed, trailing comma included.
                        e.Raisons.Add(Textes.T("Valeur Winlogon modifiée (normalement") + " " + n.Value + ")");
                        Conclure(e);
                        l.Add(e);
                    }
                }
            } catch { }
        }

        /// <summary>Les programmes sans intérêt légitime qui peuvent se substituer à un programme système pour se
        /// faire exécuter à sa place.</summary>
        static void LireDetournements(List<EntreeDemarrage> l) {
            try {
                // Each subkey here is named after an executable. A non-empty Debugger value makes
                // Windows start that debugger command instead of the named program.
                const string cle = @"Software\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey racine = b.OpenSubKey(cle)) {
                    if (racine == null) return;
                    foreach (string sous in racine.GetSubKeyNames()) {
                        using (RegistryKey k = racine.OpenSubKey(sous)) {
                            // A subkey that cannot be opened is treated as having no Debugger
                            // value.
                            object v = k == null ? null : k.GetValue("Debugger");
                            if (v == null || v.ToString().Trim().Length == 0) continue;
                            var e = new EntreeDemarrage {
                                Type = "detournement", Ruche = RegistryHive.LocalMachine, Vue = RegistryView.Registry64,
                                Cle = cle + "\\" + sous, Nom = "Debugger", Commande = v.ToString(), Admin = true,
                                Emplacement = @"IFEO\" + sous
                            };
                            Evaluer(e, "T1546.012");
                            // A fixed +25 is added on top of the command analysis, followed by a
                            // second Conclure, as for Winlogon.
                            e.Score += 25;
                            e.Raisons.Add(Textes.T("Programme détourné au lancement") + " : " + sous);
                            Conclure(e);
                            l.Add(e);
                        }
                    }
                }
            } catch { }
        }

        /// <summary>Les raccourcis placés dans le dossier Démarrage : un .lnk vers un programme se lance à l'ouverture
        /// de session.</summary>
        static void LireDossierDemarrage(List<EntreeDemarrage> l, string dossier, bool commun) {
            try {
                // A missing folder yields nothing. This includes an empty path returned when the
                // special folder is not defined.
                if (!Directory.Exists(dossier)) return;
                foreach (string f in Directory.GetFiles(dossier)) {
                    // desktop.ini is the folder's own settings file, not something launched at
                    // logon.
                    if (Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    // For a .lnk, the command is the shortcut target with its arguments; any other
                    // file is itself the command. Admin follows commun, since the common folder is
                    // shared by all users.
                    var e = new EntreeDemarrage {
                        Type = "raccourci", Emplacement = dossier, Nom = Path.GetFileName(f), Admin = commun,
                        Commande = f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? CibleRaccourci(f) : f
                    };
                    Evaluer(e, "T1547.001");
                    // Le fichier placé dans le dossier est analysé lui aussi.
                    Verdict v = Moteur.Analyser(f, false);
                    // The file's own score replaces the entry's score only when it is higher; the
                    // two are not added. For example, an entry at 20 with a file at 50 becomes 50,
                    // then Conclure recomputes the level.
                    if (v.Score > e.Score) { e.Score = v.Score; e.Raisons.AddRange(v.Raisons); }
                    Conclure(e);
                    l.Add(e);
                }
            } catch { }
        }

        /// <summary>Lit la cible d'un raccourci .lnk via l'objet d'interface Windows.</summary>
        public static string CibleRaccourci(string lnk) {
            try {
                // Late-bound COM: CreateShortcut on an existing .lnk loads it, so TargetPath and
                // Arguments can be read.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object o = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, o, new object[] { lnk });
                Type ts = sc.GetType();
                string cible = (string)ts.InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, sc, null);
                string args = (string)ts.InvokeMember("Arguments", System.Reflection.BindingFlags.GetProperty, null, sc, null);
                // Both COM objects are released explicitly on success. On an exception they are
                // left to the runtime.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(sc);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
                // When there are arguments, the target is quoted so that Executable can split it
                // from them. On any failure the .lnk path itself is returned.
                return string.IsNullOrEmpty(args) ? cible : "\"" + cible + "\" " + args;
            } catch { return lnk; }
        }

        /// <summary>Les tâches planifiées : les tâches Microsoft sont exclues, le reste est examiné.</summary>
        static void LireTaches(List<EntreeDemarrage> l) {
            // Verbose CSV output with a 30000 ms limit. Column 1 is used as the task name and
            // column 8 as the action.
            string sortie = Systeme.Executer("schtasks.exe", "/query /fo csv /v", 30000);
            string entete = null;
            var vues = new HashSet<string>();
            foreach (string ligne in sortie.Split('\n')) {
                List<string> col = Csv(ligne.TrimEnd('\r'));
                // Lines with fewer than nine fields are skipped, including blank lines and the
                // trailing empty piece after the last newline.
                if (col.Count < 9) continue;
                // The first full row is the header. Its first field is kept so that repeated
                // header rows can be recognised.
                if (entete == null) { entete = col[0]; continue; }
                if (col[0] == entete) continue;   // répétition de l'en-tête à chaque changement de page.
                string nom = col[1];
                string action = col[8];
                // Tasks whose path starts with \Microsoft\ are skipped.
                if (nom.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
                // Empty actions and COM handler actions, under either the English or the French
                // label, have no command line to analyse.
                if (action.Length == 0 || action.Equals("COM handler", StringComparison.OrdinalIgnoreCase)
                    || action.StartsWith("Gestionnaire COM", StringComparison.OrdinalIgnoreCase)) continue;
                // schtasks can print the same task on several rows. The name|action key keeps one
                // entry per pair.
                if (!vues.Add(nom + "|" + action)) continue;
                var e = new EntreeDemarrage { Type = "tache", Emplacement = Textes.T("Planificateur de tâches"), Nom = nom, Commande = action };
                Evaluer(e, "T1053.005");
                l.Add(e);
            }
        }

        /// <summary>Les services démarrés automatiquement dont l'exécutable ne se trouve pas dans les dossiers
        /// système.</summary>
        static void LireServices(List<EntreeDemarrage> l) {
            try {
                // The WQL filter keeps only services whose start mode is Auto.
                using (var q = new ManagementObjectSearcher("SELECT Name, DisplayName, PathName, StartMode FROM Win32_Service WHERE StartMode='Auto'"))
                    foreach (ManagementObject s in q.Get()) {
                        string chemin = (s["PathName"] ?? "").ToString();
                        string exe = Executable(chemin);
                        // A service whose executable Systeme.FichierSysteme accepts is dropped.
                        // When Executable returns null the service is kept, and Evaluer marks it
                        // orphaned. Each ManagementObject is disposed on both paths.
                        if (exe != null && Systeme.FichierSysteme(exe)) { s.Dispose(); continue; }
                        var e = new EntreeDemarrage {
                            Type = "service", Emplacement = Textes.T("Services Windows"), Nom = (s["Name"] ?? "").ToString(),
                            Commande = chemin, Admin = true
                        };
                        Evaluer(e, "T1543.003");
                        l.Add(e);
                        s.Dispose();
                    }
            } catch { }
        }

        /// <summary>Les abonnements WMI permanents : technique couramment utilisée pour la persistance (un script se
        /// déclenche sur un événement).</summary>
        static void LireWmi(List<EntreeDemarrage> l) {
            // Seules deux classes d'abonnement peuvent lancer un programme.
            foreach (string classe in new[] { "CommandLineEventConsumer", "ActiveScriptEventConsumer" })
                try {
                    // Permanent event consumers live in the root\subscription namespace.
                    var scope = new ManagementScope(@"\\.\root\subscription");
                    using (var q = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + classe))) {
                        foreach (ManagementObject o in q.Get()) {
                            string nom = (o["Name"] ?? "").ToString();
                            // These two consumer names are skipped by an exact, case-sensitive
                            // match.
                            if (nom == "BVTConsumer" || nom == "SCM Event Log Consumer") continue;
                            var e = new EntreeDemarrage {
                                Type = "wmi", Emplacement = @"WMI root\subscription", Nom = nom, Admin = true,
                                Commande = classe == "CommandLineEventConsumer" ? (o["CommandLineTemplate"] ?? "").ToString()
                                                                                : (o["ScriptText"] == null ? "" : o["ScriptText"].ToString())
                            };
                            Evaluer(e, "T1546.003");
                            // Each consumer gets a fixed +35 and its reason after Evaluer,
                            // followed by a second Conclure.
                            e.Score += 35;
                            e.Raisons.Add(Textes.T("Abonnement WMI qui lance du code"));
                            Conclure(e);
                            l.Add(e);
                        }
                    }
                } catch { }
        }

        /// <summary>Évalue la commande : ce qu'elle lance réellement, si le programme est signé, et la nécessité d'agir.</summary>
        static void Evaluer(EntreeDemarrage e, string mitre) {
            // The command is analysed first. The source's own technique code is added once, after
            // the codes returned by the analysis.
            Verdict v = Moteur.AnalyserCommande(e.Commande);
            e.Score += v.Score;
            e.Raisons.AddRange(v.Raisons);
            e.Mitre.AddRange(v.Mitre);
            if (!e.Mitre.Contains(mitre)) e.Mitre.Add(mitre);

            // Cible is null when no program can be resolved. A non-empty command in that case is
            // reported as an orphaned entry.
            e.Cible = Executable(e.Commande);
            if (e.Cible == null) {
                if (!string.IsNullOrEmpty(e.Commande)) e.Raisons.Add(Textes.T("Programme introuvable (entrée orpheline)"));
            } else if (File.Exists(e.Cible)) {
                Verdict f = Moteur.Analyser(e.Cible, false);
                // The publisher is recorded for any signed target, with "signé" used when no
                // publisher name is returned.
                if (f.Signe) e.Editeur = f.Editeur ?? Textes.T("signé");
                // On ne propage le score de l'exécutable que s'il est suspect à lui seul.
                if (f.Niveau != Niveau.Sain || f.Score > 0) {
                    e.Score += f.Score;
                    e.Raisons.AddRange(f.Raisons);
                    foreach (string m in f.Mitre) if (!e.Mitre.Contains(m)) e.Mitre.Add(m);
                }
                string chemin = e.Cible.ToLowerInvariant();
                bool dossierPublic = chemin.Contains(@"\appdata\local\temp\") || chemin.Contains(@"\windows\temp\") || chemin.Contains(@"\users\public\")
                    || chemin.Contains(@"\programdata\") && !chemin.Contains(@"\microsoft\");
                if (dossierPublic && !f.Signe) {
                    e.Score += 25;
                    e.Raisons.Add(Textes.T("Programme non signé lancé depuis un dossier temporaire ou public"));
                }
                // A Menace file verdict forces Menace, and Conclure never lowers it.
                if (f.Niveau == Niveau.Menace) e.Niveau = Niveau.Menace;
                // Un interpréteur lancé au démarrage exécute souvent un script : c'est ce script qui est analysé.
                string script = ScriptVise(e.Commande);
                // This step runs only when the target exists. For "powershell.exe -File
                // C:\x\a.ps1", the file C:\x\a.ps1 is analysed and its score is added in full,
                // with no Sain filter.
                if (script != null && File.Exists(script)) {
                    Verdict vs = Moteur.Analyser(script, false);
                    e.Score += vs.Score;
                    e.Raisons.AddRange(vs.Raisons);
                    if (vs.Niveau == Niveau.Menace) e.Niveau = Niveau.Menace;
                }
            }
            // Callers that add bonuses after this point must call Conclure again.
            Conclure(e);
        }

        /// <summary>Note finale selon le score, et raisons sans doublon.</summary>
        static void Conclure(EntreeDemarrage e) {
            // A Menace level set earlier by a file verdict is never lowered here; otherwise the
            // score decides: 70 and above is Menace, 35 to 69 Suspect, below 35 Sain.
            // Example: a WMI consumer gets +35 and is Suspect even with a zero command score.
            if (e.Niveau != Niveau.Menace) e.Niveau = e.Score >= Moteur.SeuilMenace ? Niveau.Menace : (e.Score >= Moteur.SeuilSuspect ? Niveau.Suspect : Niveau.Sain);
            // Distinct keeps the first occurrence of each reason, so reasons repeated by several
            // analyses appear once.
            e.Raisons = e.Raisons.Distinct().ToList();
        }

        /// <summary>Extrait le chemin du programme lancé par une commande d'exécution automatique.</summary>
        public static string Executable(string commande) {
            if (string.IsNullOrWhiteSpace(commande)) return null;
            // Environment variables are expanded first, so %SystemRoot%\x.exe becomes an absolute
            // path.
            string t = Environment.ExpandEnvironmentVariables(commande.Trim());
            // The NT object-path prefix is stripped to leave an ordinary path.
            if (t.StartsWith(@"\??\")) t = t.Substring(4);
            string exe;
            if (t.StartsWith("\"")) {
                int f = t.IndexOf('"', 1);
                // A quoted command yields the text up to the closing quote. With no closing quote,
                // the whole text is used with its quotes trimmed.
                exe = f > 0 ? t.Substring(1, f - 1) : t.Trim('"');
            } else {
                // sans guillemets : on avance jusqu'à reconnaître un fichier
                string[] mots = t.Split(' ');
                string essai = "";
                exe = null;
                for (int i = 0; i < mots.Length; i++) {
                    // An unquoted command grows word by word until a file exists, with or without
                    // .exe. For "C:\Program Files\App\app.exe -x", the first try "C:\Program"
                    // fails and the second, "C:\Program Files\App\app.exe", matches.
                    essai = i == 0 ? mots[0] : essai + " " + mots[i];
                    if (File.Exists(essai)) { exe = essai; break; }
                    if (File.Exists(essai + ".exe")) { exe = essai + ".exe"; break; }
                }
                // When no candidate exists, the first word is used.
                if (exe == null) exe = mots[0];
            }
            // For example, "svchost -k x" yields "svchost", which resolves to
            // System32\svchost.exe. Names not found there give null.
            if (!Path.IsPathRooted(exe)) {
                // certains services indiquent un nom relatif : résolution dans System32, comme Windows
                string sys = Path.Combine(Environment.SystemDirectory, exe);
                if (File.Exists(sys)) return sys;
                if (File.Exists(sys + ".exe")) return sys + ".exe";
                return null;
            }
            // A rooted path is returned even if the file is absent; Evaluer checks existence
            // itself.
            return exe;
        }

        // Programmes capables de lancer un autre fichier à partir d'une simple ligne de commande.
        static readonly string[] Interpretes = { "rundll32.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "cmd.exe", "regsvr32.exe" };

        /// <summary>Premier script ou fichier désigné dans une commande qui appelle un interpréteur.
        /// Nul si la commande n'appelle aucun interpréteur ou ne désigne aucun fichier de ce genre.</summary>
        internal static string ScriptVise(string commande) {
            if (string.IsNullOrEmpty(commande)) return null;
            string c = Environment.ExpandEnvironmentVariables(commande);
            string bas = c.ToLowerInvariant();
            // Interpreter names are matched without .exe, anywhere in the lowercased command, so
            // "powershell" or "cmd" appearing in any position counts.
            if (!Interpretes.Any(i => bas.Contains(i.Replace(".exe", "")))) return null;
            // Le chemin peut être entre guillemets et ne pas être le premier mot de l'argument.
            var regexp = new Regex("\"?([A-Za-z]:\\\\[^\"<>|*?]+?\\.(ps1|vbs|vbe|js|jse|wsf|hta|bat|cmd|dll|sct))\"?",
                RegexOptions.IgnoreCase);
            // Only the first match is returned; null when there is none.
            foreach (Match m in regexp.Matches(c)) return m.Groups[1].Value;
            return null;
        }

        /// <summary>Découpe une ligne CSV en respectant les guillemets.</summary>
        internal static List<string> Csv(string l) {
            // Commas inside quotes stay in the field, and a doubled quote inside quotes gives one
            // literal quote. For example, a,"b,c","d""e" gives a | b,c | d"e. An empty line gives
            // one empty field.
            var champs = new List<string>();
            var b = new StringBuilder();
            bool guillemets = false;
            for (int i = 0; i < l.Length; i++) {
                char c = l[i];
                if (c == '"') {
                    if (guillemets && i + 1 < l.Length && l[i + 1] == '"') { b.Append('"'); i++; }
                    else guillemets = !guillemets;
                } else if (c == ',' && !guillemets) { champs.Add(b.ToString()); b.Clear(); }
                else b.Append(c);
            }
            champs.Add(b.ToString());
            return champs;
        }

        /// <summary>Retire les guillemets d'un nom placé entre guillemets dans une ligne de commande.</summary>
        static string SansGuillemets(string s) {
            return s == null ? "" : s.Replace("\"", "");
        }

        // ---- Désactivation ----

        /// <summary>La valeur du démarrage est sauvegardée avant suppression, pour pouvoir la remettre en place.</summary>
        public static bool Supprimer(EntreeDemarrage e, string menace, out string message) {
            // Returns false with a message on refused rights, a locked file or a WMI entry. Any
            // exception returns false with its message.
            message = null;
            try {
                if (e.Type == "registre" || e.Type == "detournement") {
                    // The backup is built before deletion. It holds exactly the keys that
                    // RestaurerEntree reads back.
                    string sauvegarde = Json.Ecrire(new Dictionary<string, string> {
                        { "ruche", e.Ruche.ToString() }, { "vue", e.Vue.ToString() }, { "cle", e.Cle }, { "nom", e.Nom }, { "valeur", e.Commande }
                    });
                    bool ok = false;
                    // The elevated helper is used only for admin entries when this process is not
                    // already elevated; success means exit code 0. On the direct path, a missing
                    // key leaves ok false and is reported as refused rights.
                    if (e.Admin && !Systeme.EstAdmin()) {
                        ok = Admin.Executer(new OperationAdmin { Action = "reg-supprimer", Ruche = e.Ruche.ToString(), Vue = e.Vue.ToString(), Cle = e.Cle, Nom = e.Nom }) == 0;
                    } else using (RegistryKey b = RegistryKey.OpenBaseKey(e.Ruche, e.Vue))
                    using (RegistryKey r = b.OpenSubKey(e.Cle, true)) { if (r != null) { r.DeleteValue(e.Nom, false); ok = true; } }
                    if (!ok) { message = Textes.T("Droits administrateur refusés"); return false; }
                    // Both registry and IFEO entries are stored under the type "registre", so one
                    // restore path recreates either.
                    Quarantaine.MettreEntree("registre", e.Emplacement, e.Nom, menace, sauvegarde);
                } else if (e.Type == "raccourci") {
                    string f = Path.Combine(e.Emplacement, e.Nom);
                    // The shortcut file itself goes into quarantine; a null result means it could
                    // not be moved.
                    if (Quarantaine.MettreFichier(f, menace, Textes.T("Entrée de démarrage retirée")) == null) { message = Textes.T("Fichier verrouillé"); return false; }
                } else if (e.Type == "tache") {
                    // The task's XML is exported before deletion; RestaurerEntree recreates the
                    // task from it with /create /xml.
                    string xml = Systeme.Executer("schtasks.exe", "/query /tn \"" + SansGuillemets(e.Nom) + "\" /xml", 20000);
                    Systeme.Executer("schtasks.exe", "/delete /tn \"" + SansGuillemets(e.Nom) + "\" /f", 20000);
                    // The task still exists if the query output contains its name without the
                    // leading backslash. In that case deletion is retried with elevation.
                    if (Systeme.Executer("schtasks.exe", "/query /tn \"" + SansGuillemets(e.Nom) + "\"", 20000).Contains(e.Nom.TrimStart('\\')))
                        // La suppression normale a échoué : nouvel essai avec les droits administrateur.
                        if (Admin.Executer(new OperationAdmin { Action = "commande", Exe = "schtasks.exe", Arguments = "/delete /tn \"" + SansGuillemets(e.Nom) + "\" /f" }) != 0) { message = Textes.T("Droits administrateur refusés"); return false; }
                    Quarantaine.MettreEntree("tache", e.Emplacement, e.Nom, menace, xml);
                } else if (e.Type == "service") {
                    // Services are disabled rather than deleted. The stop result is ignored, and
                    // "auto" is saved as the start mode to restore.
                    if (Admin.Executer(new OperationAdmin { Action = "commande", Exe = "sc.exe", Arguments = "config \"" + SansGuillemets(e.Nom) + "\" start= disabled" }) != 0) { message = Textes.T("Droits administrateur refusés"); return false; }
                    Admin.Executer(new OperationAdmin { Action = "commande", Exe = "sc.exe", Arguments = "stop \"" + SansGuillemets(e.Nom) + "\"" });
                    Quarantaine.MettreEntree("service", e.Emplacement, e.Nom, menace, "auto");
                } else { message = Textes.T("Suppression manuelle nécessaire (WMI)"); return false; }

                // The target program is also quarantined, but only when the file exists, is not a
                // system file and the entry is Menace. The result of that move is ignored.
                if (e.Cible != null && File.Exists(e.Cible) && !Systeme.FichierSysteme(e.Cible) && e.Niveau == Niveau.Menace)
                    Quarantaine.MettreFichier(e.Cible, menace, Textes.T("Programme lancé par une entrée de démarrage malveillante"));
                // A journal line records the removal only after every step for the type has
                // succeeded.
                Journal.Ajouter("nettoyage", "moyenne", Textes.T("Entrée de démarrage supprimée"), e.Nom + " — " + e.Commande, e.Emplacement, Textes.T("Supprimé"));
                return true;
            } catch (Exception ex) { message = ex.Message; return false; }
        }

        /// <summary>Remet en place une entrée de démarrage sauvegardée en quarantaine.</summary>
        public static void RestaurerEntree(ElementQuarantaine q) {
            if (q.Type == "registre") {
                var d = Json.Lire<Dictionary<string, string>>(q.Restauration);
                // The hive and view are parsed back from the enum names saved by Supprimer.
                var ruche = (RegistryHive)Enum.Parse(typeof(RegistryHive), d["ruche"]);
                var vue = (RegistryView)Enum.Parse(typeof(RegistryView), d["vue"]);
                // Direct writing is used for HKCU or when already elevated. CreateSubKey recreates
                // the key if it was removed, and the value is written back as a string.
                if (ruche == RegistryHive.CurrentUser || Systeme.EstAdmin()) {
                    using (RegistryKey b = RegistryKey.OpenBaseKey(ruche, vue))
                    using (RegistryKey r = b.CreateSubKey(d["cle"])) r.SetValue(d["nom"], d["valeur"]);
                } else if (Admin.Executer(new OperationAdmin { Action = "reg-ecrire", Ruche = d["ruche"], Vue = d["vue"], Cle = d["cle"], Nom = d["nom"], Valeur = d["valeur"] }) != 0)
                    throw new InvalidOperationException(Textes.T("Droits administrateur refusés"));
            } else if (q.Type == "tache" && !string.IsNullOrEmpty(q.Restauration)) {
                // The saved task XML is written to a temporary file as UTF-16 for schtasks
                // /create. A failure to delete that file afterwards is ignored.
                string xmlFichier = Path.Combine(Path.GetTempPath(), "vdav-tache.xml");
                File.WriteAllText(xmlFichier, q.Restauration, Encoding.Unicode);
                Systeme.Executer("schtasks.exe", "/create /tn \"" + SansGuillemets(q.Nom) + "\" /xml \"" + xmlFichier + "\" /f", 20000);
                try { File.Delete(xmlFichier); } catch { }
            } else if (q.Type == "service" && Admin.Executer(new OperationAdmin { Action = "commande", Exe = "sc.exe", Arguments = "config \"" + SansGuillemets(q.Nom) + "\" start= auto" }) != 0)
                throw new InvalidOperationException(Textes.T("Droits administrateur refusés"));
        }
    }
}
