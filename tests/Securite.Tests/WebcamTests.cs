/*
 * Tests webcam photo storage. Raw 32-bit pixels are encoded to JPEG, saved encrypted under the
 * CoffreFort data folder, then listed and read back unchanged. The list keeps only the 50 most
 * recent photos, newest first. Each test gives CoffreFort a new temporary folder and deletes it at
 * the end.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DorteTro;
using Xunit;

namespace Securite.Tests
{
    [Collection("coffre-fort")]
    public class WebcamTests
    {
        [Fact]
        public void PhotoChiffreeListeeEtRelue()
        {
            string racine = Path.Combine(Path.GetTempPath(), "essai-" + Guid.NewGuid().ToString("N"));
            CoffreFort.Initialiser(racine);
            // 16 × 16, lignes de bas en haut (pas négatif) : le haut est rouge, le bas bleu
            var px = new byte[16 * 16 * 4];
            // The 128 lower-index pixels are the first 8 rows in memory. The stride of -64 (16
            // pixels × 4 bytes) marks rows as stored bottom-up, so those rows are the bottom of
            // the image. In BGRA order byte 0 is blue and byte 2 is red.
            for (int i = 0; i < 256; i++) { bool bas = i < 128; px[i * 4] = (byte)(bas ? 255 : 0); px[i * 4 + 2] = (byte)(bas ? 0 : 255); px[i * 4 + 3] = 255; }
            byte[] jpeg = Webcam.Jpeg(px, 16, 16, -64);
            using (var b = new Bitmap(new MemoryStream(jpeg))) { Assert.True(b.GetPixel(4, 2).R > 180); Assert.True(b.GetPixel(4, 13).B > 180); }
            string f = Webcam.Enregistrer(jpeg, "mot de passe");
            // The saved file must not start with the JPEG marker FF D8, so the photo is not stored
            // in clear.
            Assert.False(File.ReadAllBytes(f).Take(2).SequenceEqual(new byte[] { 0xFF, 0xD8 }));
            var l = Webcam.Liste();
            Assert.Single(l);
            Assert.Equal("mot de passe", l[0].Moyen);
            // Lire on the listed entry must give back the exact JPEG bytes that were saved.
            Assert.Equal(jpeg, Webcam.Lire(l[0]));
            Directory.Delete(racine, true);
        }

        [Fact]
        public void CinquantePlusRecentesGardeesDansLOrdre()
        {
            string racine = Path.Combine(Path.GetTempPath(), "essai-" + Guid.NewGuid().ToString("N"));
            CoffreFort.Initialiser(racine);
            // Saves 53 entries whose Moyen is "0" to "52". Newest first, l[0] is "52" and l[49] is
            // "3", so the three oldest were dropped.
            for (int i = 0; i < 53; i++) Webcam.Enregistrer(new byte[] { 1 }, i.ToString());
            var l = Webcam.Liste();
            Assert.Equal(50, l.Count);
            Assert.Equal("52", l[0].Moyen);
            Assert.Equal("3", l[49].Moyen);
            Assert.NotNull(Webcam.Cameras());
            Directory.Delete(racine, true);
        }
    }
}
