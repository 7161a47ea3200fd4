/*
 * Runs the command-line scan through reflection on the private static Programme.AnalyseLigne,
 * because Main names WPF types. It expects exit code 2 for a folder holding a file that matches a
 * signature and 0 for a clean folder, and the console report must contain "MENACE" and the
 * signature name. The class shares the "antivirus" collection and the same VDAV_DONNEES setup as
 * MoteurTests.
 */
using System;
using System.IO;
using System.Reflection;
using FenleRo;
using Xunit;

namespace Securite.Tests
{
    [Collection("antivirus")]
    public class ProgrammeTests
    {
        // Les données de l'antivirus vont dans un dossier temporaire (VDAV_DONNEES, lu une fois par Chemins.Racine).
        static ProgrammeTests()
        {
            // Set only if empty, because MoteurTests may already have chosen the folder that
            // Chemins.Racine reads once.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VDAV_DONNEES")))
                Environment.SetEnvironmentVariable("VDAV_DONNEES", Path.Combine(Path.GetTempPath(), "securite-tests-" + Guid.NewGuid().ToString("N")));
        }

        static string Dossier() { string d = Path.Combine(Path.GetTempPath(), "ligne-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        // FenleRo.exe --analyser <dossier> : Main nomme des types WPF, on passe donc par AnalyseLigne.
        static int Analyser(string dossier)
        {
            MethodInfo m = typeof(Moteur).Assembly.GetType("FenleRo.Programme").GetMethod("AnalyseLigne", BindingFlags.NonPublic | BindingFlags.Static);
            // The argument is passed as a string array, the form command-line arguments take.
            return (int)m.Invoke(null, new object[] { new[] { dossier } });
        }

        [Fact]
        public void AnalyserRendDeuxPourUneSignatureEtZeroPourUnDossierSain()
        {
            string infecte = Dossier(), sain = Dossier();
            byte[] o = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(Path.Combine(infecte, "outil.bin"), o);
            File.WriteAllText(Path.Combine(Chemins.Signatures, "ligne.txt"), Moteur.Sha256(o) + " Essai.Ligne\n");
            Moteur.RechargerSignatures();
            File.WriteAllText(Path.Combine(sain, "notes.txt"), "Liste des courses : pain, lait.");

            TextWriter avant = Console.Out;
            StringWriter sortie = new StringWriter();
            // Console.Out is process-wide, so the report is captured in a StringWriter, and the
            // finally block puts the old writer back even if a scan throws.
            Console.SetOut(sortie);
            int codeInfecte, codeSain;
            try { codeInfecte = Analyser(infecte); codeSain = Analyser(sain); }
            finally { Console.SetOut(avant); }

            Assert.Equal(2, codeInfecte);
            Assert.Equal(0, codeSain);
            Assert.Contains("MENACE", sortie.ToString());
            Assert.Contains("Essai.Ligne", sortie.ToString());
        }
    }
}
