/*
 * Tests the FenleRo antivirus engine. Covered are a folder and file-list scan with SHA-256
 * signatures and an archive, the quarantine round trip, an update run without an abuse.ch key, and
 * a ClamAV import that keeps the good base when a new one is damaged. Also covered are concurrent
 * settings saves, CSV and domain-list parsing, the ICO builder and translation. Signatures are
 * added by writing "sha256 name" lines into Chemins.Signatures and then calling
 * RechargerSignatures. All data goes under the folder named by VDAV_DONNEES, set before first use,
 * and the "antivirus" collection runs the tests one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using FenleRo;
using Xunit;

namespace Securite.Tests
{
    /* Les données, les signatures et la langue de l'antivirus sont communes : ses essais tournent l'un après l'autre. */
    [CollectionDefinition("antivirus", DisableParallelization = true)]
    public class CollectionAntivirus { }

    [Collection("antivirus")]
    public class MoteurTests
    {
        // Les données de l'antivirus vont dans un dossier temporaire (VDAV_DONNEES, lu une fois par Chemins.Racine).
        static MoteurTests()
        {
            // The variable is set only if empty. ProgrammeTests has the same constructor, so
            // whichever runs first chooses the folder and both classes share it.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VDAV_DONNEES")))
                Environment.SetEnvironmentVariable("VDAV_DONNEES", Path.Combine(Path.GetTempPath(), "securite-tests-" + Guid.NewGuid().ToString("N")));
        }

        static string Dossier() { string d = Path.Combine(Path.GetTempPath(), "moteur-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        [Fact]
        public void AnalyseSignaleLaSignatureEtLArchiveMaisPasLeTexte()
        {
            string d = Dossier(), liste = Path.Combine(d, "outil.bin");
            // Sixteen random bytes, so the file's hash matches only the signature written for this
            // test.
            byte[] o = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(liste, o);
            File.WriteAllText(Path.Combine(Chemins.Signatures, "essai.txt"), Moteur.Sha256(o) + " Essai.Liste\n");
            Moteur.RechargerSignatures();
            File.WriteAllText(Path.Combine(d, "notes.txt"), "Liste des courses : pain, lait.");
            using (var arch = new ZipArchive(File.Create(Path.Combine(d, "courrier.zip")), ZipArchiveMode.Create))
            using (var w = arch.CreateEntry("facture.pdf.exe").Open()) { var mz = new byte[512]; mz[0] = 0x4D; mz[1] = 0x5A; w.Write(mz, 0, 512); }

            // le fichier listé est aussi une cible à lui seul : il n'est analysé qu'une fois
            var s = new SessionAnalyse("personnalisée", new[] { d, liste }, true);
            var vus = new List<Verdict>();
            bool fini = false;
            s.Detection += vus.Add;
            s.Fini += () => fini = s.Termine;
            s.Executer();

            Assert.Contains(vus, v => v.Chemin == liste && v.Niveau == Niveau.Menace && v.Nom == "Essai.Liste");
            Assert.Contains(vus, v => v.Chemin.EndsWith("courrier.zip") && v.Niveau != Niveau.Sain);
            Assert.Equal(2, vus.Count);
            // Three files are counted: outil.bin once although it is listed twice, notes.txt and
            // courrier.zip. The entry inside the zip does not add to Analyses.
            Assert.Equal(3, s.Analyses);
            Assert.Equal(vus.Count(v => v.Niveau == Niveau.Menace), s.Menaces);
            // Of the two detections, those that are not threats count as suspects.
            Assert.Equal(2 - s.Menaces, s.Suspects);
            Assert.True(fini);
            // The scan also writes a journal entry of type "analyse" whose detail starts with the
            // file count 3.
            Assert.Contains(Journal.Tous(), e => e.Type == "analyse" && e.Detail.StartsWith("3 "));
        }

        [Fact]
        public void QuarantaineRetireLeFichierEtLeRestaure()
        {
            string f = Path.Combine(Dossier(), "piece.exe");
            byte[] o = { 0x4D, 0x5A, 1, 2, 3 };
            File.WriteAllBytes(f, o);
            ElementQuarantaine e = Quarantaine.MettreFichier(f, "Essai", "test");
            Assert.False(File.Exists(f));
            Assert.Contains(Quarantaine.Liste(), x => x.Id == e.Id);
            // Restaurer returns the original path, and the file comes back byte for byte.
            Assert.Equal(f, Quarantaine.Restaurer(e));
            Assert.Equal(o, File.ReadAllBytes(f));
        }

        [Fact]
        public void MiseAJourSansCleNommeLaCleSansLeverEtOublieLesVerdicts()
        {
            string f = Path.Combine(Dossier(), "outil.bin");
            byte[] o = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(f, o);
            // The file is Sain before the signature exists. After the update it is Menace, so the
            // update must also drop any verdict cached for it.
            Assert.Equal(Niveau.Sain, Moteur.Analyser(f).Niveau);
            File.WriteAllText(Path.Combine(Chemins.Signatures, "maj.txt"), Moteur.Sha256(o) + " Essai.MiseAJour\n");
            Moteur.RechargerSignatures();
            // With no abuse.ch key, Executer still returns normally. Its 4-line report names the
            // missing key in the current language, and DerniereMiseAJour is set anyway.
            Reglages.Actuel.CleAbuseCh = null;
            string res = MiseAJour.Executer();
            Assert.Contains(Textes.T("clé abuse.ch manquante"), res);
            Assert.Equal(4, res.Split('\n').Length);
            Assert.NotNull(Reglages.Actuel.DerniereMiseAJour);
            Assert.Equal(Niveau.Menace, Moteur.Analyser(f).Niveau);
        }

        [Fact]
        public void BaseClamAVGardeeQuandUneBaseTelechargeeEstEndommagee()
        {
            var o = new byte[3000];
            // A 3000-byte buffer with random first bytes. Its MD5 and size go into an .hdb line
            // "md5:size:name" inside a database built by the private CvdEssai, called through
            // reflection.
            Guid.NewGuid().ToByteArray().CopyTo(o, 0);
            string md5;
            using (var m = MD5.Create()) md5 = BitConverter.ToString(m.ComputeHash(o)).Replace("-", "").ToLowerInvariant();
            var cvd = (byte[])typeof(Verifications).GetMethod("CvdEssai", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new Dictionary<string, string> { { "essai.hdb", md5 + ":3000:Essai.ClamAV-1\n" } } });
            string d = Dossier(), bonne = Path.Combine(d, "main.cvd"), abimee = Path.Combine(d, "daily.cvd");
            File.WriteAllBytes(bonne, cvd);
            Assert.NotNull(BaseVirale.ImporterClamAV(new[] { bonne }));
            Assert.Equal("Essai.ClamAV-1", Moteur.AnalyserOctets("a.bin", o).Nom);
            // même en-tête et même début gzip, puis des données compressées illisibles
            File.WriteAllBytes(abimee, cvd.Take(522).Concat(Enumerable.Repeat((byte)0xFF, 64)).ToArray());
            Assert.Null(BaseVirale.ImporterClamAV(new[] { abimee }));
            Moteur.ViderCache();
            Assert.Equal("Essai.ClamAV-1", Moteur.AnalyserOctets("a.bin", o).Nom);
        }

        [Fact]
        public void ReglagesEnregistresEnMemeTempsParLInterfaceEtLeService()
        {
            var erreurs = new List<Exception>();
            // Two separate Reglages instances each save 100 times on their own thread; any
            // exception from the shared file fails the test.
            var fils = new[] { new Reglages(), new Reglages() }.Select(r => new Thread(() =>
            {
                try { for (int i = 0; i < 100; i++) r.Enregistrer(); }
                catch (Exception e) { lock (erreurs) erreurs.Add(e); }
            })).ToList();
            fils.ForEach(f => f.Start());
            fils.ForEach(f => f.Join());
            Assert.Empty(erreurs);
        }

        [Fact]
        public void CsvDAbuseChEtDomainesEnregistres()
        {
            // Ten quoted fields separated by ", ". Csv must strip the quotes and spaces, so c[1]
            // is the 64-character hash and c[8] the family name.
            var c = MiseAJour.Csv("\"2026-11-06 07:00:00\", \"" + new string('a', 64) + "\", \"md5\", \"sha1\", \"rep\", \"f.exe\", \"exe\", \"app\", \"AgentTesla\", \"n/a\"");
            Assert.True(c.Count == 10 && c[1].Length == 64 && c[8] == "AgentTesla");
            File.WriteAllLines(MiseAJour.FichierDomaines, new[] { "Mal.example", "mal.example", "autre.example" });
            // Domaines lowercases the lines and drops duplicates, keeping the first order:
            // "Mal.example" and "mal.example" give one entry.
            Assert.Equal(new[] { "mal.example", "autre.example" }, ProtectionWeb.Domaines());
        }

        [Fact]
        public void IcoATroisEntrees()
        {
            byte[] ico = Icones.Ico(16, 32, 256);
            Assert.Equal(new byte[] { 0, 0, 1, 0, 3, 0 }, ico.Take(6));
            // Directory entries are 16 bytes from offset 6, so widths sit at 6, 22 and 38; a width
            // byte of 0 means 256.
            Assert.Equal(new byte[] { 16, 32, 0 }, new[] { ico[6], ico[22], ico[38] });
            // In each entry, the 32-bit size is at 14 + 16i and the offset at 18 + 16i; offset
            // plus size must fit inside the file.
            for (int i = 0; i < 3; i++) Assert.True(BitConverter.ToInt32(ico, 18 + 16 * i) + BitConverter.ToInt32(ico, 14 + 16 * i) <= ico.Length);
        }

        [Fact]
        public void TextesTraduitEtRenommeLeLibelleDesAppelants()
        {
            string avant = Reglages.Actuel.Langue;
            Reglages.Actuel.Langue = "en";
            // In English, T translates the French text and puts Textes.NomAff in place of the name
            // written there. The language is restored in finally because Reglages.Actuel is
            // shared.
            try { Assert.Equal("Attempt to block " + Textes.NomAff, Textes.T("Tentative de blocage de SELTARIX Antivirus")); }
            finally { Reglages.Actuel.Langue = avant; }
        }
    }
}
