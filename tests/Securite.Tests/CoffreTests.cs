/*
 * Tests the Coffre container and the Crypto primitives under it. Verrouiller turns a folder into
 * one container file, using a key derived from a password with a random salt. Deverrouiller
 * rebuilds the tree in another folder and refuses a wrong password or an altered file. Crypto
 * envelopes are checked against wrong keys, wrong associated data and tampering. Argon2id is
 * checked against a fixed digest, and the recovery key format and its normalisation are also
 * covered.
 */
using System;
using System.IO;
using System.Linq;
using DorteTro;
using Xunit;

namespace Securite.Tests
{
    [Collection("coffre-fort")]
    public class CoffreTests
    {
        /// <summary>
        /// Lowercase hex of the bytes, two digits per byte, for comparing against a fixed digest.
        /// </summary>
        static string H(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }

        static string Temporaire()
        {
            string d = Path.Combine(Path.GetTempPath(), "essai-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /* Clé d'un mot de passe propre, dérivée comme le fait FenetrePortable (paramètres rapides). */
        static CleVerrou ClePropre(string mdp)
        {
            // A 16-byte random salt is kept in the key next to the parameters, so the same
            // password can be derived again on unlock.
            byte[] sel = Crypto.Aleatoire(16);
            return new CleVerrou { Propre = ParamsKdf.Rapide.Deriver(mdp, sel), KdfPropre = ParamsKdf.Rapide, SelPropre = sel };
        }

        static string Verrouiller(string racine)
        {
            string dossier = Path.Combine(racine, "Contrats");
            Directory.CreateDirectory(Path.Combine(dossier, "sous"));
            File.WriteAllText(Path.Combine(dossier, "a.txt"), "premier");
            File.WriteAllText(Path.Combine(dossier, "sous", "b.txt"), "second");
            return Coffre.Verrouiller(dossier, ClePropre("Tz9#kq!Lw2-mVb8"), new Options { EnPlace = false }).Chemin;
        }

        [Fact]
        public void Argon2idDonneLeVecteurRfc9106()
        {
            // The four inputs are byte arrays of 32, 16, 8 and 12 bytes, filled with 1, 2, 3 and
            // 4; the result must match the fixed 32-byte digest below.
            byte[] a = Argon2id.Deriver(Enumerable.Repeat((byte)1, 32).ToArray(), Enumerable.Repeat((byte)2, 16).ToArray(), Enumerable.Repeat((byte)3, 8).ToArray(), Enumerable.Repeat((byte)4, 12).ToArray(), 32, 3, 4, 32);
            Assert.Equal("0d640df58d78766c08c037a34a8b53c9d01ef0452d75b65eb52520e96b01e659", H(a));
        }

        [Fact]
        public void VerrouilleEtDeverrouilleUnDossier()
        {
            string racine = Temporaire();
            string coffre = Verrouiller(racine);
            Assert.True(File.Exists(coffre));
            Assert.False(Directory.Exists(Path.Combine(racine, "Contrats")));

            // A wrong password must throw the specific MotDePasseIncorrect, not just any
            // ErreurCoffre.
            Assert.Throws<MotDePasseIncorrect>(() => Coffre.Deverrouiller(coffre, new CleOuverture { MotDePasse = "mauvais" }, Path.Combine(racine, "sortie")));

            string sortie = Path.Combine(racine, "sortie");
            Coffre.Deverrouiller(coffre, new CleOuverture { MotDePasse = "Tz9#kq!Lw2-mVb8" }, sortie);
            // Paths are made relative to sortie and sorted, so "a.txt" comes before the path under
            // "sous" and fichiers[1] is b.txt.
            string[] fichiers = Directory.GetFiles(sortie, "*", SearchOption.AllDirectories).Select(f => f.Substring(sortie.Length)).OrderBy(f => f).ToArray();
            Assert.Equal(2, fichiers.Length);
            Assert.Equal("premier", File.ReadAllText(Directory.GetFiles(sortie, "a.txt", SearchOption.AllDirectories).Single()));
            Assert.Equal("second", File.ReadAllText(Directory.GetFiles(sortie, "b.txt", SearchOption.AllDirectories).Single()));
            Assert.EndsWith("sous" + Path.DirectorySeparatorChar + "b.txt", fichiers[1]);
        }

        [Fact]
        public void CoffreAltereRefuse()
        {
            string racine = Temporaire();
            string coffre = Verrouiller(racine);
            byte[] b = File.ReadAllBytes(coffre);
            // Flips bit 0x40 of the byte 40 positions from the end; unlocking must then fail with
            // an ErreurCoffre.
            b[b.Length - 40] ^= 0x40;
            File.WriteAllBytes(coffre, b);
            Assert.ThrowsAny<ErreurCoffre>(() => Coffre.Deverrouiller(coffre, new CleOuverture { MotDePasse = "Tz9#kq!Lw2-mVb8" }, Path.Combine(racine, "sortie")));
        }

        [Fact]
        public void EnveloppeRefuseMauvaiseCleAlterationEtDonneesAssociees()
        {
            byte[] cle = Crypto.Aleatoire(32), aad = { 1, 2 };
            byte[] env = Crypto.Envelopper(cle, new byte[] { 7, 8, 9 }, aad);
            Assert.Equal(new byte[] { 7, 8, 9 }, Crypto.Developper(cle, env, aad));
            // Developper returns null rather than throwing in four cases: another key, changed
            // associated data ({1,3}), a flipped byte at index 14, and a 3-byte input.
            Assert.Null(Crypto.Developper(Crypto.Aleatoire(32), env, aad));
            Assert.Null(Crypto.Developper(cle, env, new byte[] { 1, 3 }));
            env[14] ^= 1;
            Assert.Null(Crypto.Developper(cle, env, aad));
            Assert.Null(Crypto.Developper(cle, new byte[] { 1, 2, 3 }, aad));
        }

        [Fact]
        public void CleDeRecuperationNormalisee()
        {
            string cr = Crypto.NouvelleCleRecuperation();
            // 29 characters with 5 hyphens means six groups of 4. Normalising drops the separators
            // and case, leaving 24 characters, and the same value comes from a lowercase,
            // space-separated form.
            Assert.Equal(29, cr.Length);
            Assert.Equal(5, cr.Count(c => c == '-'));
            Assert.Equal(Crypto.NormaliserCleRecuperation(cr), Crypto.NormaliserCleRecuperation(cr.ToLower().Replace("-", " ")));
            Assert.Equal(24, Crypto.NormaliserCleRecuperation(cr).Length);
        }
    }
}
