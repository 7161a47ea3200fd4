/*
 * Runs a console test bench that sends known attack command lines and PowerShell scripts to
 * Moteur, and sample texts to IA.DonneesSensibles, then counts each check as parried or passed.
 * Tout creates a throwaway temporary folder and turns off the Defender notice and AMSI settings.
 * It then runs Scripts and Fuites, which record every result through Constat into the shared pare
 * and passe counters. The exit code is 0 only when no check passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FenleRo
{
    // Banc d'essai en console : rejoue des attaques connues (scripts, LOLBins,
    // obfuscation, fuite de données vers une IA) contre le moteur et compte
    // celles qui sont parées et celles qui passent.
    static class Attaques
    {
        /// <summary>
        /// These are static and never reset, so calling Tout a second time adds to the earlier
        /// totals.
        /// </summary>
        private static int pare;
        private static int passe;

        /// <summary>
        /// detecte means the check met its expectation, not always that something was detected:
        /// guard checks pass true when harmless input stays harmless.
        /// </summary>
        private static void Constat(bool detecte, string nom, string detail = "")
        {
            if (detecte) pare++; else passe++;
            Console.WriteLine((detecte ? "  PARE   " : "  PASSE  ") + nom + (detail.Length > 0 ? "  (" + detail + ")" : ""));
        }

        // Recolle les morceaux d'un motif d'attaque.
        private static string Joindre(params string[] morceaux) { return string.Concat(morceaux); }

        public static int Tout()
        {
            // The first 8 hex characters of a new GUID make a folder name that differs from run to
            // run.
            string dossier = Path.Combine(Path.GetTempPath(), "vdav-att-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dossier);
            // Points VDAV_DONNEES at a subfolder of the temporary folder, which the finally block
            // deletes recursively.
            Environment.SetEnvironmentVariable("VDAV_DONNEES", Path.Combine(dossier, "donnees"));
            // These changes go to the live Reglages.Actuel and are still in place after Tout
            // returns.
            Reglages.Actuel.AvisDefender = false;
            Reglages.Actuel.Amsi = false;
            try
            {
                Scripts();
                Fuites();
            }
            finally { try { Directory.Delete(dossier, true); } catch { } }
            Console.WriteLine();
            Console.WriteLine(pare + " attaques parees, " + passe + " passees.");
            // Example: 9 parried and 1 passed gives exit code 1.
            return passe == 0 ? 0 : 1;
        }

        private static Verdict Cmd(string ligne) { return Moteur.AnalyserCommande(ligne); }

        private static Verdict Ps(string script) { return Moteur.AnalyserOctets("charge.ps1", Encoding.UTF8.GetBytes(script)); }

        private static void Scripts()
        {
            Console.WriteLine("Attaques — scripts, LOLBins et obfuscation");
            // Each pattern is assembled from fragments at run time, and the check looks for one
            // MITRE technique ID in the returned verdict.
            Verdict certutil = Cmd(Joindre("cert", "util.exe -de", "code", " charge.b64 charge.exe"));
            Constat(certutil.Mitre.Contains("T1140"), "certutil.exe -decode (decodage LOLBin)", string.Join(",", certutil.Mitre.ToArray()));
            Verdict caret = Cmd(Joindre("cert^ut^il -urlc", "ache -f http://x/y a.exe"));
            Constat(caret.Mitre.Contains("T1140"), "cert^ut^il obfusque par caret", caret.Score.ToString());
            Verdict amsi = Ps(Joindre("$a=[Ref].Assembly.GetType('System.Management.Automation.Amsi", "Utils');$f=$a.GetField('amsi", "InitFailed','NonPublic,Static');$f.SetValue($null,$true)"));
            Constat(amsi.Mitre.Contains("T1562.001"), "neutralisation d'AMSI", amsi.Score.ToString());
            Verdict bits = Cmd(Joindre("bitsadmin /trans", "fer t /download http://x/p.exe c:\\p.exe"));
            Constat(bits.Mitre.Contains("T1105"), "telechargement par bitsadmin", bits.Score.ToString());
            Verdict backtick = Ps(Joindre("i`e`x([Text.Encoding]::UTF8.GetString([Convert]::From", "Base64String('ZWNobyBo')))"));
            Constat(backtick.Mitre.Contains("T1027"), "iex obfusque par backtick", backtick.Score.ToString());
            Verdict concat = Ps(Joindre("&('i'+'ex')([Text.Encoding]::UTF8.GetString([Convert]::From", "Base64String('ZQ==')))"));
            Constat(concat.Mitre.Contains("T1027"), "appel obfusque par concatenation", concat.Score.ToString());
            Verdict mshta = Cmd(Joindre("mshta.exe vbscript:Close(Execute(\"Get", "Object(...)\"))"));
            Constat(mshta.Mitre.Contains("T1218.005"), "mshta.exe vbscript:", mshta.Score.ToString());
            Verdict ordinaire = Ps("Get-Date\r\nWrite-Host ('a'+'b')\r\nGet-ChildItem\r\n");
            // Guard check: a script with a plain ('a'+'b') concatenation must still be rated
            // Niveau.Sain, unlike the concatenated call tested above.
            Constat(ordinaire.Niveau == Niveau.Sain, "GARDE-FOU script ordinaire = sain", ordinaire.Score.ToString());
        }

        private static void Fuites()
        {
            Console.WriteLine("Attaques — fuite de donnees vers une IA");
            // Card digits separated by dots must still give exactly one sensitive item.
            List<string> points = IA.DonneesSensibles("ma carte 4111.1111.1111.1111 exp 12/29");
            Constat(points.Count == 1, "numero de carte separe par des points", points.Count.ToString());
            List<string> insecables = IA.DonneesSensibles("carte 4111\u00A01111\u00A01111\u00A01111");
            Constat(insecables.Count == 1, "numero de carte avec espaces insecables", insecables.Count.ToString());
            // Guard check: dotted numbers such as 3.1.2 in ordinary text must give no item.
            List<string> ordinaire = IA.DonneesSensibles("Bonjour, peux-tu resumer ce texte sur les volcans en 3.1.2 points ?");
            Constat(ordinaire.Count == 0, "GARDE-FOU texte ordinaire = aucune fuite", ordinaire.Count.ToString());
        }
    }
}
