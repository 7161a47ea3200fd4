/*
 * Runs a console self-check of several vault features and tallies results in two shared static
 * counters. Lancer makes a time-stamped working folder under the given directory, runs Tout inside
 * it, disconnects the vault whatever happens, prints the totals and elapsed time, then tries to
 * clear attributes and delete the folder. It returns 0 only when no check failed. Tout runs its
 * sections in a fixed order because later ones depend on earlier ones: the vault created and
 * logged into during the two-factor section holds the imported passwords and is reused by the
 * virtual-drive and USB-key sections. Every result passes through V.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DorteTro
{
    /// <summary>
    /// Contrôle des nouveautés : QR code, double authentification, photo de l'intrus, générateur de mots de passe,
    /// import Chrome, lecteur virtuel chiffré, clé USB protégée et déverrouillage portable.
    /// N'utilise pas de fenêtre, n'allume pas la webcam, ne contacte pas internet.
    /// </summary>
    internal static partial class VerifNouveautes
    {
        /// <summary>
        /// Used only by Tout to map a drive letter onto an ordinary folder so that it can pose as a
        /// USB key (flags 0), and to remove that mapping again (flags 2).
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool DefineDosDevice(int flags, string nom, string cible);

        /// <summary>
        /// Shared by V, Leve and Lancer; Lancer does not reset them, so totals accumulate across
        /// calls in the same process.
        /// </summary>
        private static int ok, ko;

        // Vérifie qu'une action lève une exception du type attendu (ou d'un type dérivé)
        private static void Leve<T>(Action a, string nom) where T : Exception
        {
            // An action that returns normally is a failure. A thrown exception succeeds if it is T
            // or derives from it; otherwise its type name and message are added to the failure
            // label.
            try { a(); V(false, nom + " (aucune erreur)"); }
            catch (Exception e) { V(e is T, nom + (e is T ? "" : " — " + e.GetType().Name + " : " + e.Message)); }
        }

        /// <summary>
        /// Each call adds exactly one to either ok or ko; detail, when given, is printed in
        /// parentheses after the label.
        /// </summary>
        private static void V(bool condition, string nom, string detail = null)
        {
            if (condition)
            {
                ok++;
                Console.WriteLine("  ok   " + nom + (detail != null ? "  (" + detail + ")" : ""));
            }
            else
            {
                ko++;
                // Only failures are shown in red; ResetColor restores the console colours so the
                // following lines print normally.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("  ÉCHEC " + nom + (detail != null ? "  (" + detail + ")" : ""));
                Console.ResetColor();
            }
        }

        public static int Lancer(string dossier)
        {
            // Needed so the accented labels, and the tick and CJK characters used in the QR test,
            // print correctly.
            Console.OutputEncoding = Encoding.UTF8;
            // The working subfolder carries the time of day, for example 14:05:09 gives
            // "nouveautes-140509".
            string racine = Path.GetFullPath(dossier), racine2 = Path.Combine(racine, "nouveautes-" + DateTime.Now.ToString("HHmmss"));
            Directory.CreateDirectory(racine2);
            var chrono = Stopwatch.StartNew();
            try
            {
                Tout(racine2);
            }
            catch (Exception e)
            {
                ko++;
                Console.WriteLine("  EXCEPTION " + e);
            }
            finally
            {
                // On ne laisse pas le coffre déverrouillé derrière soi, même si une vérification a échoué.
                try { CoffreFort.Deconnecter(); } catch { }
            }
            Console.WriteLine();
            // The elapsed time is printed with one decimal, for example "12 réussis, 0 échecs (3.4
            // s)".
            Console.WriteLine(ok + " réussis, " + ko + " échecs (" + chrono.Elapsed.TotalSeconds.ToString("0.0") + " s)");
            try
            {
                Durcissement.LibererArbre(racine2);
                // Attributes are reset item by item before the recursive delete, because
                // Directory.Delete refuses read-only entries. Cleanup errors are swallowed and do
                // not change the exit code.
                foreach (var element in new DirectoryInfo(racine2).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                    try { element.Attributes = element is DirectoryInfo ? FileAttributes.Directory : FileAttributes.Normal; } catch { }
                Directory.Delete(racine2, true);
            }
            catch { }
            // Process-style exit code: 0 when every check passed, 1 otherwise.
            return ko == 0 ? 0 : 1;
        }

        private static void Tout(string racine)
        {
            Console.WriteLine("— QR code (comparé à l'encodeur de SELTARIX QR Code, vérifié par un lecteur de QR)");
            // Empreintes des dessins produits par l'encodeur de SELTARIX QR Code.
            V(QrCode.Empreinte(QrCode.Encoder(
                    "otpauth://totp/SELTARIX%20S%C3%A9curit%C3%A9:Coffre-fort?secret=JBRFM2OMTUCF3EDIZNKWP9GSDTYA3LWI&issuer=SELTARIX%20S%C3%A9curit%C3%A9&digits=6&period=30"))
                    == "45a292652ebc2afbecb3348bcaae1447f24f9bd3e5643094d2ee31fc8dbb2120",
                "adresse otpauth (version 8, bloc d'information de version) : dessin identique");
            // Mixing accents, a symbol and CJK characters forces multi-byte UTF-8 data into the QR
            // payload.
            V(QrCode.Empreinte(QrCode.Encoder("Bonjour é ✓ 文件")) == "c0b9affbf3c33a017689093e27b194f63ca646a321bf3d2ef0781c9a452db178",
                "texte UTF-8 accentué : dessin identique");

            Console.WriteLine();
            Console.WriteLine("— Double authentification (TOTP RFC 6238)");
            // Vecteurs officiels, tronqués à 6 chiffres (RFC 6238, Appendice B).
            byte[] cleRfc = Encoding.ASCII.GetBytes("12345678901234567890");
            // Code takes a 30-second step number, not a time: integer division gives 59/30 = 1 and
            // 1111111109/30 = 37037036, the steps the published vectors are defined for.
            V(DoubleAuth.Code(cleRfc, 1) == "287082" && DoubleAuth.Code(cleRfc, 1111111109 / 30) == "081804"
                && DoubleAuth.Code(cleRfc, 1234567890 / 30) == "005924", "vecteurs officiels RFC 6238 (59 s, 1111111109 s, 1234567890 s)");
            // Only the decoded prefix is checked. Encoding.ASCII turns the two non-ASCII
            // characters into '?', so the second half only requires Base32 to return something for
            // arbitrary bytes.
            V(Encoding.ASCII.GetString(DoubleAuth.DepuisBase32("JBSWY3DPEHPK3PXP")).StartsWith("Hello!")
                && DoubleAuth.Base32(Encoding.ASCII.GetBytes("Hello!Þ\u00AD")) != null, "base32 lu et écrit");
            byte[] sec = CoffreFort.NouveauSecretTotp();
            // The readable form is split into groups of four, so this round trip requires
            // DepuisBase32 to ignore the group separators.
            V(DoubleAuth.DepuisBase32(DoubleAuth.CleLisible(sec)).SequenceEqual(sec), "clé lisible (groupes de 4) relue à l'identique");
            long pas = DoubleAuth.PasActuel;
            // Verifier's third argument is the last step already used (0 meaning none); it returns
            // the matching step, or a negative value when the code is refused.
            V(DoubleAuth.Verifier(sec, DoubleAuth.Code(sec, pas), 0) == pas, "code du moment accepté");
            V(DoubleAuth.Verifier(sec, DoubleAuth.Code(sec, pas - 1), 0) == pas - 1
                && DoubleAuth.Verifier(sec, DoubleAuth.Code(sec, pas + 1), 0) == pas + 1, "horloge du téléphone décalée de ±30 s : acceptée");
            // Together with the previous check, the window covers at least one step either side of
            // now but not three steps back.
            V(DoubleAuth.Verifier(sec, DoubleAuth.Code(sec, pas - 3), 0) < 0, "code vieux de 90 s : refusé");
            // Passing the current step as already used makes its own code fail, which is what
            // stops replay.
            V(DoubleAuth.Verifier(sec, DoubleAuth.Code(sec, pas), pas) < 0, "code déjà utilisé : refusé (anti-rejeu)");
            V(DoubleAuth.Verifier(sec, "12345", 0) < 0 && DoubleAuth.Verifier(sec, "abcdef", 0) < 0 && DoubleAuth.Verifier(sec, null, 0) < 0,
                "code mal formé : refusé");
            V(DoubleAuth.Adresse(sec, "Coffre-fort").StartsWith("otpauth://totp/")
                && DoubleAuth.Adresse(sec, "Coffre-fort").Contains("secret=" + DoubleAuth.Base32(sec)), "adresse otpauth pour l'application");
            string dossierAuth = Path.Combine(racine, "donnees");
            // The fast KDF parameters must be set before Initialiser and Creer so the vault is
            // created with them rather than the slower defaults.
            CoffreFort.Kdf = ParamsKdf.Rapide; CoffreFort.KdfPin = ParamsKdf.Rapide;
            CoffreFort.Initialiser(dossierAuth);
            CoffreFort.EffacerEtatPourEssai();
            string motAuth = "Kq7#tW!m2-Lz9vB";
            // Creer returns the recovery key, which is kept for the recovery login later on.
            string recuperation = CoffreFort.Creer(motAuth);
            // A null DemanderCode means no code can be supplied at login.
            CoffreFort.DemanderCode = null;
            CoffreFort.ActiverDoubleAuth(sec, DoubleAuth.Code(sec, DoubleAuth.PasActuel));
            // The file is read as raw text, so the Base32 secret must not appear anywhere in it.
            V(CoffreFort.DoubleAuthActive && !File.ReadAllText(Path.Combine(dossierAuth, "cles.json")).Contains(DoubleAuth.Base32(sec)),
                "activée ; le secret n'est pas en clair dans cles.json");
            CoffreFort.Deconnecter();
            Leve<ErreurCoffre>(() => CoffreFort.Connecter(motAuth), "bon mot de passe mais aucun code : refusé");
            V(!CoffreFort.Connecte, "… et la session reste fermée");
            CoffreFort.DemanderCode = () => "000000";
            // The failure counter is captured before the attempt so that the check can require an
            // increase of exactly one.
            int echecs = CoffreFort.EchecsConsecutifs;
            Leve<ErreurCoffre>(() => CoffreFort.Connecter(motAuth), "bon mot de passe + mauvais code : refusé");
            V(!CoffreFort.Connecte && CoffreFort.EchecsConsecutifs == echecs + 1, "… compté comme tentative échouée (anti-intrusion)");
            // The test state is cleared between attempts so that the earlier failure does not
            // affect the next login.
            CoffreFort.EffacerEtatPourEssai();
            CoffreFort.DemanderCode = () => DoubleAuth.Code(sec, DoubleAuth.PasActuel + 1);
            V(CoffreFort.Connecter(motAuth) && CoffreFort.Connecte, "bon mot de passe + bon code : connecté");
            CoffreFort.Deconnecter();
            Leve<ErreurCoffre>(() => CoffreFort.Connecter(motAuth), "le même code ne resert pas (rejeu)");
            // Secret effacé dans cles.json seul (double authentification retirée par un outil) : le mot de passe ne suffit pas.
            CoffreFort.EffacerEtatPourEssai();
            string cles = Path.Combine(dossierAuth, "cles.json"), json = File.ReadAllText(cles);
            // The search key "Totp":" is eight characters long, so dp + 8 is the first character
            // of the value and fp is its closing quote. For example {"Totp":"ABC"} becomes
            // {"Totp":null}.
            int dp = json.IndexOf("\"Totp\":\""), fp = json.IndexOf('"', dp + 8);
            File.WriteAllText(cles, json.Substring(0, dp) + "\"Totp\":null" + json.Substring(fp + 1));
            // The backup copy is removed so that only the edited file remains to be read when the
            // vault is reinitialised on the next line.
            try { File.Delete(cles + ".bak"); } catch { }
            CoffreFort.Initialiser(dossierAuth);
            V(!CoffreFort.DoubleAuthActive, "(essai) secret retiré de cles.json à la main");
            CoffreFort.DemanderCode = () => null;
            // The stored flag is now off, yet the login must still be refused: the check requires
            // the vault to notice the removal by some other means.
            Leve<ErreurCoffre>(() => CoffreFort.Connecter(motAuth), "connexion refusée : retrait de la double authentification détecté");
            V(!CoffreFort.Connecte, "… session fermée");
            // A recovery login must succeed without any code and leave two-factor switched off, so
            // the following password-only login works.
            V(CoffreFort.ConnecterRecuperation(recuperation) && CoffreFort.Connecte && !CoffreFort.D.Securite.DoubleAuth,
                "clé de récupération : connexion sans code (téléphone perdu), double authentification remise à zéro");
            CoffreFort.Deconnecter();
            CoffreFort.DemanderCode = null;
            V(CoffreFort.Connecter(motAuth), "ensuite : mot de passe seul");

            Console.WriteLine();
            Console.WriteLine("— Photo de l'intrus (la webcam n'est pas allumée par les tests)");
            // The expected schedule is consistent with a photo at the third failure and then at
            // every fifth one after it.
            V(!Webcam.DoitPhotographier(1) && !Webcam.DoitPhotographier(2) && Webcam.DoitPhotographier(3)
                && !Webcam.DoitPhotographier(4) && Webcam.DoitPhotographier(8) && Webcam.DoitPhotographier(13), "photo au 3e échec, puis aux 8e, 13e…");
            V(!CoffreFort.Publics.PhotoIntrus, "désactivée par défaut");
            // Rows are 4 bytes per pixel, 128 bytes wide; the negative stride marks bottom-up
            // storage.
            const int largeur = 32, hauteur = 32, stride = -largeur * 4;   // comme WPF : image stockée à l'envers
            var pixels = new byte[largeur * 4 * hauteur];
            for (int y = 0; y < hauteur; y++)
                for (int x = 0; x < largeur; x++)
                {
                    // Picture row y is written to memory row 31 − y. Bytes are in B, G, R, A
                    // order, so the top half is red and the bottom half blue.
                    int ligne = hauteur - 1 - y;                        // la première ligne en mémoire est le bas de l'image
                    bool haut = y < hauteur / 2;
                    int i = ligne * largeur * 4 + x * 4;
                    pixels[i] = (byte)(haut ? 0 : 255); pixels[i + 1] = 0; pixels[i + 2] = (byte)(haut ? 255 : 0); pixels[i + 3] = 255;
                }
            // If Jpeg ignored the negative stride, the decoded picture would have blue at the top,
            // and the colour checks below would fail.
            byte[] jpeg = Webcam.Jpeg(pixels, largeur, hauteur, stride);
            using (var rendu = new System.Drawing.Bitmap(new MemoryStream(jpeg)))
            {
                System.Drawing.Color haut = rendu.GetPixel(4, 4), bas = rendu.GetPixel(4, 28);
                // 255, 216 (FF D8) is the JPEG start-of-image marker. Pixels are sampled well
                // inside each half, and loose thresholds tolerate JPEG loss.
                V(jpeg[0] == 255 && jpeg[1] == 216 && haut.R > 180 && haut.B < 80 && bas.B > 180 && bas.R < 80,
                    "image webcam stockée à l'envers : remise à l'endroit et enregistrée en JPEG", "haut " + haut + ", bas " + bas);
            }
            string fichier = Webcam.Enregistrer(jpeg, "mot de passe");
            var liste = Webcam.Liste();
            // Exactly one photo must be listed, with the given method label and a timestamp less
            // than two minutes old.
            V(liste.Count == 1 && liste[0].Moyen == "mot de passe" && (DateTime.Now - liste[0].Quand).TotalMinutes < 2, "");
            // The stored file must not begin with the JPEG marker, yet Lire must return the
            // original bytes unchanged.
            V(!File.ReadAllBytes(fichier).Take(2).SequenceEqual(new byte[] { 255, 216 }) && Webcam.Lire(liste[0]).SequenceEqual(jpeg), "");
            // 1 + 55 = 56 photos are saved, but only 50 may remain.
            for (int i = 0; i < 55; i++) Webcam.Enregistrer(jpeg, "PIN");
            V(Webcam.Liste().Count == 50, "50 photos au plus (les plus anciennes sont effacées)");
            foreach (var p in Webcam.Liste()) Webcam.Supprimer(p);
            V(Webcam.Liste().Count == 0, "suppression");
            var webcams = Webcam.Cameras();
            // Only the enumeration is tested; no camera is opened.
            V(webcams != null, "webcams trouvées sans les allumer : " + webcams.Count, string.Join(", ", webcams));

            Console.WriteLine();
            Console.WriteLine("— Mots de passe");
            string mdp = MotsDePasse.Generer(20, true, true);
            // The symbol set here must match the generator's own, or the symbol check fails.
            V(mdp.Length == 20 && mdp.Any(char.IsDigit) && mdp.Any(char.IsUpper) && mdp.Any(char.IsLower) && mdp.Any(c => "!#$%&*+-=?@_".IndexOf(c) >= 0),
                "générateur : 20 caractères avec chiffres, majuscules, minuscules et symboles", mdp);
            // Two thousand 12-character passwords without symbols: all must differ, and none may
            // contain a symbol.
            var générés = Enumerable.Range(0, 2000).Select(x => MotsDePasse.Generer(12, true, false)).ToList();
            V(générés.Distinct().Count() == 2000 && générés.All(x => !x.Any(c => "!#$%&*+-=?@_".IndexOf(c) >= 0)),
                "2000 mots de passe générés tous différents ; sans symboles si demandé");

            // Import depuis Chrome : CSV avec les cas qui sortent d'un tableur (guillemets, virgules, retours à la ligne, accents).
            string csv = Path.Combine(racine, "export-chrome.csv");
            // The first data row holds a quoted password containing a comma and a doubled quote,
            // which must come back with the comma kept and the pair collapsed to one quote. The
            // note holds a quoted line break. The last row has an empty name, so the site must
            // come from the URL. The file is written with a UTF-8 byte-order mark.
            File.WriteAllText(csv, "name,url,username,password,note\r\n"
                + "banque.fr,https://banque.fr/login,moi@exemple.fr,\"Tr0p,Secret\"\"!\",\"ligne 1\nligne 2\"\r\n"
                + "mail,https://mail.exemple.fr,moi,123456,\r\n"
                + ",https://forum.exemple.fr,moi2,123456,\r\n", new UTF8Encoding(true));
            // The second import of the same file must add nothing, so duplicates have to be
            // detected.
            V(MotsDePasse.ImporterCsv(csv) == 3 && MotsDePasse.ImporterCsv(csv) == 0,
                "import CSV de Chrome (guillemets, virgules, retours à la ligne) ; pas de doublon au 2e import");
            var banque = MotsDePasse.Liste.First(x => x.Site == "banque.fr");
            V(banque.MotDePasse == "Tr0p,Secret\"!" && banque.Notes == "ligne 1\nligne 2"
                && MotsDePasse.Liste.Any(x => x.Site == "forum.exemple.fr"), "champs relus exactement ; nom déduit de l'adresse");
            var réutilisés = MotsDePasse.Reutilises();
            // The last two rows share one password, so two entries count as reused.
            V(réutilisés.Count == 2 && MotsDePasse.Liste.Count(MotsDePasse.Faible) == 2, "mot de passe réutilisé et mots de passe faibles repérés");

            // Tout cela est chiffré avec le reste du coffre.
            CoffreFort.Enregistrer();
            byte[] enClair = File.ReadAllBytes(Path.Combine(dossierAuth, "donnees.bin"));
            // The saved data file is searched as both UTF-8 and UTF-16 for a fragment of an
            // imported password; neither encoding may contain it.
            V(Encoding.UTF8.GetString(enClair).IndexOf("Tr0p", StringComparison.Ordinal) < 0
                && Encoding.Unicode.GetString(enClair).IndexOf("Tr0p", StringComparison.Ordinal) < 0, "mots de passe chiffrés sur le disque");
            CoffreFort.Deconnecter(); CoffreFort.Connecter(motAuth);
            V(MotsDePasse.Liste.Count == 3, "relus après reconnexion");
            // An entry with neither site nor address must be rejected with ErreurCoffre.
            Leve<ErreurCoffre>(() => MotsDePasse.Enregistrer(new EntreeMdp()), "entrée sans site ni adresse refusée");

            Console.WriteLine();
            Console.WriteLine("— Lecteur virtuel chiffré");
            char lettre = Lecteurs.LettreDisponible('Q');
            var box = Lecteurs.Creer("Essai", lettre.ToString());
            // Cible returning null means no mapping exists for the letter.
            V(box.Lecteur == "" + lettre && !box.Deverrouille && Lecteurs.Cible(lettre) == null, "créé verrouillé : la lettre " + lettre + ": n'existe pas");
            Gestion.Ouvrir(box);
            string racineBox = box.LecteurMonte;
            // Apart from .dortetro files and desktop.ini, the root of the mounted drive must hold
            // exactly one file.
            V(racineBox != null && Lecteurs.Cible(racineBox[0]) != null && Directory.GetFiles(racineBox + ":\\").Where(f => !f.EndsWith(".dortetro") && !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)).Count() == 1,
                "déverrouillé : le lecteur " + racineBox + ": apparaît, avec son fichier d'accueil");
            File.WriteAllText(racineBox + ":\\secret.txt", "contenu du lecteur");
            Gestion.Reverrouiller(box);
            V(Lecteurs.Cible(racineBox[0]) == null && box.LecteurMonte == null, "reverrouillé : le lecteur a disparu");
            // The backing folder may then hold only .dortetro files and desktop.ini; the file
            // written on the drive must not appear in clear text.
            V(!File.Exists(Path.Combine(box.Chemin, "secret.txt")) && Directory.GetFiles(box.Chemin).All(f => f.EndsWith(".dortetro") || Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)), "le contenu n'est plus en clair sur le disque");
            Gestion.Ouvrir(box);
            V(File.ReadAllText(box.LecteurMonte + ":\\secret.txt") == "contenu du lecteur", "rouvert : le fichier déposé sur le lecteur est intact");
            // Relocked again so that no box is left mounted.
            Gestion.Reverrouiller(box);

            Console.WriteLine();
            Console.WriteLine("— Clé USB protégée et déverrouillage portable (clé simulée par un lecteur virtuel)");
            string dossierCle = Path.Combine(racine, "cle-usb");
            Directory.CreateDirectory(Path.Combine(dossierCle, "Photos"));
            File.WriteAllText(Path.Combine(dossierCle, "Photos", "vacances.txt"), "plage");
            File.WriteAllText(Path.Combine(dossierCle, "contrat.txt"), "confidentiel");
            char lettreUsb = Lecteurs.LettreDisponible('P');
            // The mapping is made with flags 0 (create). V records whether it succeeded before the
            // key is locked.
            V(DefineDosDevice(0, lettreUsb + ":", dossierCle), "(essai) clé simulée en " + lettreUsb + ":");
            try
            {
                const string motUsb = "Usb#Cle-2026!xQ";
                // The key is locked with its own password and a hint, and its result is kept for
                // reopening later.
                var cle = Usb.Verrouiller(lettreUsb + ":\\", motUsb, "le chat", true);
                string contenu = Path.Combine(lettreUsb + ":\\", Usb.NomDossier);
                V(cle.Propre && cle.Volume != null && File.Exists(Path.Combine(lettreUsb + ":\\", "Ouvrir la clé.exe")),
                    "clé protégée par son propre mot de passe ; « Ouvrir la clé.exe » copié dessus");
                // Only the unlocker and files whose names begin with "LISEZ" may remain at the
                // root.
                V(!File.Exists(Path.Combine(contenu, "contrat.txt")) && !Directory.Exists(Path.Combine(lettreUsb + ":\\", "Photos"))
                    && Directory.GetFiles(lettreUsb + ":\\").All(x => Path.GetFileName(x) == "Ouvrir la clé.exe" || Path.GetFileName(x).StartsWith("LISEZ")),
                    "plus aucun fichier en clair sur la clé");
                // Sur un autre PC le coffre n'est pas connecté : le déverrouilleur demande le mot de passe du coffre
                // (c'est ce que ferait Portable.Principal avec la fenêtre de demande de mot de passe) et ouvre la clé.
                string vault = Portable.TrouverCoffre(lettreUsb + ":\\");
                // The hint must be readable without any password.
                V(vault != null && Coffre.LireInfos(vault).Indice == "le chat", "le déverrouilleur portable trouve le coffre et son indice");
                // Disconnecting imitates another PC where the main vault is not open.
                CoffreFort.Deconnecter();
                Leve<MotDePasseIncorrect>(() => Coffre.Deverrouiller(vault, new CleOuverture { MotDePasse = "faux" }, contenu), "portable : mauvais mot de passe refusé");
                // Decrypts into the contents folder using only the key's own password.
                Coffre.Deverrouiller(vault, new CleOuverture { MotDePasse = motUsb }, contenu);
                V(File.ReadAllText(Path.Combine(contenu, "contrat.txt")) == "confidentiel"
                    && File.ReadAllText(Path.Combine(contenu, "Photos", "vacances.txt")) == "plage", "portable : ouverte avec son seul mot de passe, fichiers intacts");
                File.WriteAllText(Path.Combine(contenu, "nouveau.txt"), "ajouté sur l'autre PC");
                byte[] selUsb = Crypto.Aleatoire(16);
                // A fresh 16-byte salt and the fast KDF derive the locking key from the same key
                // password.
                var verrousUsb = new CleVerrou { Propre = ParamsKdf.Rapide.Deriver(motUsb, selUsb), KdfPropre = ParamsKdf.Rapide, SelPropre = selUsb };
                Durcissement.LibererArbre(contenu);
                // Destination is the existing vault, so the key is rewritten in place and EnPlace
                // must be set.
                var sortieUsb = Coffre.Verrouiller(contenu, verrousUsb, new Options { Destination = vault });
                V(sortieUsb.EnPlace && !File.Exists(Path.Combine(contenu, "nouveau.txt")), "portable : reverrouillée sur place");
                // Retour sur ce PC : le fichier ajouté ailleurs fait partie de la clé.
                CoffreFort.Connecter(motAuth);
                Gestion.Ouvrir(cle, motUsb);
                V(File.ReadAllText(Path.Combine(contenu, "nouveau.txt")) == "ajouté sur l'autre PC", "de retour sur ce PC : le fichier ajouté ailleurs est là");
                // Relocks with the key password so the key ends locked.
                Gestion.ReverrouillerPropre(cle, motUsb);
                V(!cle.Deverrouille, "reverrouillée");
            }
            finally
            {
                // Runs even if a step threw, so the simulated key's letter is not left mapped.
                DefineDosDevice(2 /* DDD_REMOVE_DEFINITION */, lettreUsb + ":", null);
            }
            V(Lecteurs.Cible(lettreUsb) == null, "(essai) lecteur de la clé simulée retiré");
        }
    }
}
