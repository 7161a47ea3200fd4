/*
 * Exercises folder decoration and its saved record. Appliquer writes a desktop.ini and sets the
 * folder's ReadOnly bit, and Reinitialiser or Retirer undo this. Each test first points the static
 * CoffreFort at a fresh data folder through Dossier, because Apparence reads and writes its saved
 * choices (apparences.bin) in CoffreFort.Dossier. The tests run in the "coffre-fort" collection
 * because that state is static and shared. They also cover the merge of choices written from
 * another application domain, a damaged store file and the multi-size .ico writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorteTro;
using Xunit;

namespace Securite.Tests
{
    [Collection("coffre-fort")]
    public class ApparenceTests
    {
        /* Un dossier de données neuf et un dossier à décorer. */
        static string Dossier(out string racine)
        {
            // A new GUID-named root per call keeps each test's desktop.ini and saved choices
            // apart; the caller deletes racine when done.
            racine = Path.Combine(Path.GetTempPath(), "essai-" + Guid.NewGuid().ToString("N"));
            CoffreFort.Initialiser(Path.Combine(racine, "donnees"));
            string d = Path.Combine(racine, "Clients");
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void AppliquerPuisReinitialiser()
        {
            string racine, d = Dossier(out racine);
            string ini = Path.Combine(d, "desktop.ini");
            Apparence.Appliquer(new[] { d }, couleur: "#E5484D", etiquettes: new List<string> { "Client", "Urgent" });
            Assert.Contains("IconResource", File.ReadAllText(ini));
            Assert.Contains("Client, Urgent", File.ReadAllText(ini));
            Assert.NotEqual((FileAttributes)0, new DirectoryInfo(d).Attributes & FileAttributes.ReadOnly);
            // null garde la couleur enregistrée ; l'enregistrement survit à une relecture
            Apparence.Appliquer(new[] { d }, embleme: "etoile");
            Apparence.Recharger();
            Assert.Equal("#E5484D", Apparence.Lire(d).Couleur);
            Assert.Equal("etoile", Apparence.Lire(d).Embleme);
            // Reinitialiser must do three things, checked below: delete the desktop.ini, drop the
            // saved record so Lire returns null, and clear ReadOnly.
            Apparence.Reinitialiser(d);
            Assert.False(File.Exists(ini));
            Assert.Null(Apparence.Lire(d));
            Assert.Equal((FileAttributes)0, new DirectoryInfo(d).Attributes & FileAttributes.ReadOnly);
            Directory.Delete(racine, true);
        }

        [Fact]
        public void ChoixDuClicDroitGardeParLeCoffreOuvert()
        {
            string racine, d = Dossier(out racine);
            Apparence.Appliquer(new[] { d }, embleme: "etoile");
            // le clic droit tourne dans un autre processus : ici, un autre domaine d'application
            var autre = AppDomain.CreateDomain("clic-droit", null, AppDomain.CurrentDomain.SetupInformation);
            // DoCallBack takes a static method with no arguments, so the data folder and target
            // folder are passed as domain data; the other domain has its own copy of every static
            // and starts unopened.
            autre.SetData("donnees", CoffreFort.Dossier);
            autre.SetData("dossier", d);
            autre.DoCallBack(ClicDroit);
            AppDomain.Unload(autre);
            // le coffre ouvert enregistre ensuite une nouvelle étiquette
            Apparence.S.Etiquettes.Add(new Etiquette { Nom = "Client", Couleur = "#E5484D" });
            Apparence.Enregistrer();
            Apparence.Recharger();
            Assert.Equal("#3E7BFA", Apparence.Lire(d).Couleur);
            Assert.Equal("etoile", Apparence.Lire(d).Embleme);
            Assert.Equal("Client", Apparence.S.Etiquettes.Single().Nom);
            Apparence.Reinitialiser(d);
            Directory.Delete(racine, true);
        }

        /// <summary>
        /// Runs in the second domain: it opens the same data folder, then passes only a colour, so
        /// the emblem saved by the first domain is left as it was.
        /// </summary>
        static void ClicDroit()
        {
            CoffreFort.Initialiser((string)AppDomain.CurrentDomain.GetData("donnees"));
            Apparence.Appliquer(new[] { (string)AppDomain.CurrentDomain.GetData("dossier") }, couleur: "#3E7BFA");
        }

        [Fact]
        public void SignatureEtDesktopIniEtranger()
        {
            string racine, d = Dossier(out racine);
            string ini = Path.Combine(d, "desktop.ini");
            // le desktop.ini d'un autre programme n'est pas retiré
            File.WriteAllText(ini, "[.ShellClassInfo]\r\nLocalizedResourceName=x\r\n");
            // The file written just above carries none of this program's content, and Retirer must
            // leave it in place.
            Apparence.Retirer(d);
            Assert.True(File.Exists(ini));
            File.Delete(ini);
            // One file with the container extension is present. Even so, EstVerrouilleSurPlace
            // stays false until MarquerVerrouille and SignatureVerrouille(d, true) have both run.
            File.WriteAllBytes(Path.Combine(d, "x" + Coffre.Extension), new byte[] { 1 });
            Assert.False(Apparence.EstVerrouilleSurPlace(d));
            Apparence.MarquerVerrouille(d);
            Apparence.SignatureVerrouille(d, true);
            Assert.True(Apparence.EstVerrouilleSurPlace(d));
            Apparence.SignatureVerrouille(d, false);
            Assert.False(Apparence.EstVerrouilleSurPlace(d));
            // Turning the signature off keeps the desktop.ini. Because that file is now this
            // program's own, the following Retirer deletes it.
            Assert.True(File.Exists(ini));
            Apparence.Retirer(d);
            Assert.False(File.Exists(ini));
            Directory.Delete(racine, true);
        }

        [Fact]
        public void FichierAbimeDonneDesChoixVides()
        {
            string racine;
            Dossier(out racine);
            // Dossier is called only for its Initialiser side effect. The content written is not a
            // valid store, and Recharger must come back with empty choices rather than throw.
            File.WriteAllText(Path.Combine(CoffreFort.Dossier, "apparences.bin"), "\0\x01 abîmé {[[");
            Apparence.Recharger();
            Assert.Empty(Apparence.S.Dossiers);
            Directory.Delete(racine, true);
        }

        [Fact]
        public void IconeDeLApplication()
        {
            // --icone-app : .ico à entrées PNG, de 16 à 256 px
            string f = Path.Combine(Path.GetTempPath(), "essai-" + Guid.NewGuid().ToString("N") + ".ico");
            Apparence.EcrireIco(f, Icones.Dessiner);
            byte[] ico = File.ReadAllBytes(f);
            File.Delete(f);
            // ICO header: reserved 0, type 1, image count 7 (16-bit little-endian). Width and
            // height 16 follow, as the first bytes of the first 16-byte directory entry.
            Assert.Equal(new byte[] { 0, 0, 1, 0, 7, 0, 16, 16 }, ico.Take(8).ToArray());
            // The first directory entry starts at byte 6, and its 32-bit image offset sits 12
            // bytes into it, at byte 18.
            int decalage = BitConverter.ToInt32(ico, 6 + 12);
            // The first image is stored as PNG, so its data begins with the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, ico.Skip(decalage).Take(4).ToArray());
            // Draws a 64 px folder for every library entry, using ic[0], with the "cadenas"
            // emblem; the loop only requires that drawing and disposal do not throw.
            foreach (string[] ic in Apparence.Bibliotheque) using (Apparence.DessinerDossier(64, "#3E7BFA", ic[0], "cadenas")) { }
        }
    }
}
