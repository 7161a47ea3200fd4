/*
 * Tests the static CoffreFort account. Creating it with a password returns a recovery key. Tests
 * then cover logins, lockout after repeated failures, TOTP second factor with refusal of a reused
 * code, and folder protection through Gestion. They also cover password storage with Chrome CSV
 * import, backup export and import, and the QR encoder. Every test starts with Nouveau, which
 * resets the shared static state in a fixed order before creating the account. The file also
 * defines the serial "coffre-fort" collection used by the other test classes, and a Fact attribute
 * that skips on non-Windows platforms.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DorteTro;
using Xunit;

namespace Securite.Tests
{
    /* Le coffre-fort est statique : ses essais ne tournent pas en parallèle avec les autres. */
    [CollectionDefinition("coffre-fort", DisableParallelization = true)]
    public class CollectionCoffreFort { }

    /* Essai qui passe par une API de Windows absente sous Mono (gestionnaire de redémarrage, rstrtmgr.dll). */
    public class FactWindowsAttribute : FactAttribute
    {
        /// <summary>
        /// Setting Skip makes xUnit report the test as skipped instead of failing when rstrtmgr.dll
        /// is absent.
        /// </summary>
        public FactWindowsAttribute() { if (Environment.OSVersion.Platform != PlatformID.Win32NT) Skip = "Windows seulement (rstrtmgr.dll)"; }
    }

    [Collection("coffre-fort")]
    public class CoffreFortTests
    {
        /// <summary>
        /// Password given to Creer in Nouveau and used for later logins.
        /// </summary>
        const string Mdp = "Kq7#tW!m2-Lz9vB";

        /* Un coffre-fort neuf dans un dossier temporaire, avec les paramètres de clé rapides. */
        static string Nouveau()
        {
            string d = Path.Combine(Path.GetTempPath(), "essai-" + Guid.NewGuid().ToString("N"));
            // Order matters. Deconnecter drops any session left by an earlier test, the fast KDF
            // parameters keep tests short, and a null DemanderCode means no second-factor prompt.
            // EffacerEtatPourEssai then runs after Initialiser, so it acts on the new folder.
            CoffreFort.Deconnecter();
            CoffreFort.Kdf = ParamsKdf.Rapide; CoffreFort.KdfPin = ParamsKdf.Rapide;
            CoffreFort.DemanderCode = null;
            CoffreFort.Initialiser(Path.Combine(d, "donnees"));
            CoffreFort.EffacerEtatPourEssai();
            string recuperation = CoffreFort.Creer(Mdp);
            Assert.False(string.IsNullOrEmpty(recuperation));
            return recuperation;
        }

        [Fact]
        public void CompteMotDePasseEtCleDeRecuperation()
        {
            string recuperation = Nouveau();
            CoffreFort.Deconnecter();
            Assert.False(CoffreFort.Connecter("mauvais"));
            // A single wrong password gives a count of 1, so the count starts at 0 after Nouveau.
            Assert.Equal(1, CoffreFort.EchecsConsecutifs);
            Assert.True(CoffreFort.Connecter(Mdp));
            CoffreFort.Deconnecter();
            // The recovery key is accepted in lower case; ChangerMdp is then called in the session
            // opened by that key.
            Assert.True(CoffreFort.ConnecterRecuperation(recuperation.ToLower()));
            CoffreFort.ChangerMdp("Nouveau#Mot-2026x");
            CoffreFort.Deconnecter();
            Assert.True(CoffreFort.Connecter("Nouveau#Mot-2026x"));
            CoffreFort.Deconnecter();
        }

        [Fact]
        public void BlocageApresTropDEchecs()
        {
            Nouveau();
            CoffreFort.Deconnecter();
            for (int i = 0; i < CoffreFort.MaxEchecs; i++) CoffreFort.Connecter("mauvais");
            // After MaxEchecs wrong attempts even the right password throws TentativeBloquee. The
            // state is cleared at the end so later tests in the collection are not blocked.
            Assert.Throws<TentativeBloquee>(() => CoffreFort.Connecter(Mdp));
            CoffreFort.EffacerEtatPourEssai();
        }

        [Fact]
        public void DoubleAuthentificationEtRejeu()
        {
            Nouveau();
            byte[] secret = CoffreFort.NouveauSecretTotp();
            // The activation code comes from the previous 30-second step (PasActuel - 1), so
            // activation must accept a code one step old.
            CoffreFort.ActiverDoubleAuth(secret, DoubleAuth.Code(secret, DoubleAuth.PasActuel - 1));
            CoffreFort.Deconnecter();
            CoffreFort.DemanderCode = () => "000000";
            Assert.ThrowsAny<ErreurCoffre>(() => CoffreFort.Connecter(Mdp));
            string code = DoubleAuth.Code(secret, DoubleAuth.PasActuel);
            CoffreFort.DemanderCode = () => code;
            Assert.True(CoffreFort.Connecter(Mdp));
            CoffreFort.Deconnecter();
            // The same code that just worked is refused on the next login, so an accepted code
            // cannot be replayed.
            Assert.ThrowsAny<ErreurCoffre>(() => CoffreFort.Connecter(Mdp));
            CoffreFort.DemanderCode = null;
            CoffreFort.EffacerEtatPourEssai();
        }

        [Fact]
        public void CodesTotpDeLaRfc6238()
        {
            byte[] cle = Encoding.ASCII.GetBytes("12345678901234567890");
            Assert.Equal("287082", DoubleAuth.Code(cle, 1));
            // Time steps are 30 seconds: 1234567890 / 30 gives step 41152263 by integer division.
            Assert.Equal("005924", DoubleAuth.Code(cle, 1234567890 / 30));
            // The test expects DepuisBase32 to ignore lower case, spaces and hyphens.
            Assert.StartsWith("Hello!", Encoding.ASCII.GetString(DoubleAuth.DepuisBase32("jbsw y3dp-ehpk3pxp")));
            // With a window of 0, Verifier returns a negative value both for a code three steps
            // old and for non-digit input.
            Assert.True(DoubleAuth.Verifier(cle, DoubleAuth.Code(cle, DoubleAuth.PasActuel - 3), 0) < 0);
            Assert.True(DoubleAuth.Verifier(cle, "abcdef", 0) < 0);
        }

        [FactWindows]
        public void ProtegerOuvrirReverrouillerUnDossier()
        {
            Nouveau();
            string dossier = Path.Combine(Path.GetDirectoryName(CoffreFort.Dossier), "Mes contrats");
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "contrat.txt"), "Contrat confidentiel");
            // Proteger moves the folder's files into e.Conteneur and registers e in
            // CoffreFort.D.Elements. Ouvrir brings the files back, and Reverrouiller removes them
            // again and clears Deverrouille.
            ElementProtege e = Gestion.Proteger(dossier, new Gestion.OptionsProtection());
            Assert.True(File.Exists(e.Conteneur));
            Assert.False(File.Exists(Path.Combine(dossier, "contrat.txt")));
            Assert.Contains(e, CoffreFort.D.Elements);
            Gestion.Ouvrir(e);
            Assert.Equal("Contrat confidentiel", File.ReadAllText(Path.Combine(dossier, "contrat.txt")));
            Gestion.Reverrouiller(e);
            Assert.False(File.Exists(Path.Combine(dossier, "contrat.txt")));
            Assert.False(e.Deverrouille);
            CoffreFort.Deconnecter();
        }

        [Fact]
        public void MotsDePasseConservesEtImportChrome()
        {
            Nouveau();
            MotsDePasse.Enregistrer(new EntreeMdp { Site = "exemple.fr", Identifiant = "moi", MotDePasse = "Tr0p,Secret" });
            string csv = Path.Combine(Path.GetDirectoryName(CoffreFort.Dossier), "export-chrome.csv");
            // The first row quotes a password that contains a comma and a doubled quote, and a
            // note with a line break. The second row has an empty name, so its site must come from
            // the URL host. The file is written with a UTF-8 byte order mark.
            File.WriteAllText(csv, "name,url,username,password,note\r\n"
                + "banque.fr,https://banque.fr/login,moi@exemple.fr,\"Tr0p,Secret\"\"!\",\"ligne 1\nligne 2\"\r\n"
                + ",https://forum.exemple.fr,moi2,123456,\r\n", new UTF8Encoding(true));
            Assert.Equal(2, MotsDePasse.ImporterCsv(csv));
            // Importing the same file again adds 0 entries: entries already present are skipped.
            Assert.Equal(0, MotsDePasse.ImporterCsv(csv));
            CoffreFort.Deconnecter();
            // The logout and login prove the entries were persisted, not only held in memory.
            Assert.True(CoffreFort.Connecter(Mdp));
            Assert.Equal("Tr0p,Secret", MotsDePasse.Liste.Single(x => x.Site == "exemple.fr").MotDePasse);
            Assert.Equal("ligne 1\nligne 2", MotsDePasse.Liste.Single(x => x.Site == "banque.fr").Notes);
            Assert.Contains(MotsDePasse.Liste, x => x.Site == "forum.exemple.fr");
            CoffreFort.Deconnecter();
        }

        [Fact]
        public void SauvegardeImporteeSOuvreApresPerteDesCles()
        {
            Nouveau();
            // The backup password differs from Mdp, so the successful login at the end can only
            // come from the imported keys.
            CoffreFort.ChangerMdp("Sauvegarde#2026-xK");
            string sauvegarde = Path.Combine(Path.GetTempPath(), "sauvegarde-" + Guid.NewGuid().ToString("N") + ".json");
            CoffreFort.Exporter(sauvegarde);
            Nouveau();
            CoffreFort.Importer(sauvegarde, "Sauvegarde#2026-xK");
            CoffreFort.Deconnecter();
            // le fichier des clés perdu, sa copie de secours doit être celle de la sauvegarde
            File.Delete(Path.Combine(CoffreFort.Dossier, "cles.json"));
            // Initialiser runs again on the same folder with cles.json gone; the login must then
            // succeed from the copy of the keys written by the import.
            CoffreFort.Initialiser(CoffreFort.Dossier);
            Assert.True(CoffreFort.Connecter("Sauvegarde#2026-xK"));
            CoffreFort.Deconnecter();
        }

        [Fact]
        public void QrCodeVersion2()
        {
            // Encodes text mixing ASCII, an accented letter, a symbol and CJK characters, and
            // compares the digest of the result with a fixed hex value.
            Assert.Equal("c0b9affbf3c33a017689093e27b194f63ca646a321bf3d2ef0781c9a452db178", QrCode.Empreinte(QrCode.Encoder("Bonjour é ✓ 文件")));
        }
    }
}
