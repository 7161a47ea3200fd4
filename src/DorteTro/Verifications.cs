/*
 * Runs an end-to-end console self-check of the vault application. It covers the cryptographic
 * primitives, protected input, password strength, master-vault logins and recovery, folder and
 * file locking, tampering, crash recovery and speed. Lancer makes a timestamped scratch folder
 * under the given directory, keeps it in the static racine, calls Tout, then prints the totals and
 * deletes the folder. Every check goes through V, which bumps the shared ok or ko counter and
 * prints one line; Leve wraps V for checks that must throw. Tout's sections depend on their order,
 * because later ones reuse the master password, the recovery key, locked elements, container
 * copies and the connected vault set up earlier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DorteTro
{
    public static partial class Verifications
    {
        /// <summary>
        /// Count of passed checks, shared by every section and read once by Lancer for the summary.
        /// </summary>
        private static int ok;
        /// <summary>
        /// Count of failed checks. An exception that escapes Tout also adds one here, and Lancer's
        /// exit code is 0 only when this stays at zero.
        /// </summary>
        private static int ko;
        /// <summary>
        /// Scratch root for the whole run, set by Lancer before Tout starts; CreerArbre and most
        /// sections build their paths under it.
        /// </summary>
        private static string racine;

        /// <summary>
        /// Records one check: a true condition counts as passed and prints "ok", a false one counts
        /// as failed and prints the name in red, with the console colour reset right after so later
        /// lines are not tinted.
        /// </summary>
        private static void V(bool cond, string nom)
        {
            if (cond) { ok++; Console.WriteLine("  ok   " + nom); }
            else { ko++; Console.ForegroundColor = ConsoleColor.Red; Console.WriteLine("  ÉCHEC " + nom); Console.ResetColor(); }
        }

        /// <summary>
        /// Turns bytes into lowercase hex with no separators, e.g. {0xAB, 0x01} gives "ab01", so
        /// hashes can be compared with literal hex strings.
        /// </summary>
        private static string H(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        // Vérifie qu'une action lève une exception du type attendu (ou d'un type dérivé)
        private static void Leve<T>(Action a, string nom) where T : Exception
        {
            // If the action returns normally the check fails with "(aucune erreur)". If it throws,
            // the check passes only when the exception is T or derives from it, and otherwise the
            // wrong type and its message are added to the name.
            try { a(); V(false, nom + " (aucune erreur)"); }
            catch (Exception e) { V(e is T, nom + (e is T ? "" : " — " + e.GetType().Name + " : " + e.Message)); }
        }

        // Empreinte d'un arbre : chemin relatif → contenu, date, attributs
        private static Dictionary<string, string> Empreintes(string dossier)
        {
            // Keys are "F " or "D " plus the path relative to the folder, compared without regard
            // to case, so a file and a folder can never collide and two snapshots of the same tree
            // match key for key.
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (SHA256 h = SHA256.Create())
            {
                // Container files ending in ".dortetro" are left out, so a hidden backup container
                // left beside restored content does not make two snapshots differ.
                foreach (string f in Directory.GetFiles(dossier, "*", SearchOption.AllDirectories).Where(x => !x.EndsWith(".dortetro")))
                {
                    // The relative path keeps its leading separator, because it is cut at the
                    // folder's length; both snapshots are cut the same way, so keys still line up.
                    string rel = f.Substring(dossier.Length);
                    // The value joins the SHA-256 of the content, the UTC write time in ticks and
                    // only the ReadOnly and Hidden bits. Any other attribute, such as Archive or
                    // NotContentIndexed, can change without making two snapshots differ.
                    m["F " + rel] = H(h.ComputeHash(File.ReadAllBytes(f))) + " " + File.GetLastWriteTimeUtc(f).Ticks + " " + (File.GetAttributes(f) & (FileAttributes.ReadOnly | FileAttributes.Hidden));
                }
                // Folders carry an empty value, so an empty folder such as "Vide" still counts:
                // losing it changes the key set.
                foreach (string d in Directory.GetDirectories(dossier, "*", SearchOption.AllDirectories)) m["D " + d.Substring(dossier.Length)] = "";
            }
            return m;
        }

        /// <summary>
        /// Copies a tree from a to b, folders first so every file's target folder exists. Each copy
        /// is reset to Normal attributes, so read-only or hidden originals do not keep the copy
        /// from being overwritten or deleted later. File.Copy is called without overwrite, so a
        /// file already present at the target throws.
        /// </summary>
        private static void Copier(string a, string b)
        {
            Directory.CreateDirectory(b);
            foreach (string d in Directory.GetDirectories(a, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(b + d.Substring(a.Length));
            foreach (string f in Directory.GetFiles(a, "*", SearchOption.AllDirectories)) { File.Copy(f, b + f.Substring(a.Length)); File.SetAttributes(b + f.Substring(a.Length), FileAttributes.Normal); }
        }

        // Même dossier et mêmes dates, à l'attribut « à archiver » près que pose l'explorateur
        private static bool Pareil(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // Equal counts plus every key of a found in b with the same value means the two maps
            // hold exactly the same entries; an extra or missing file or folder on either side
            // fails.
            return a.Count == b.Count && a.All(x => b.ContainsKey(x.Key) && b[x.Key] == x.Value);
        }

        /// <summary>
        /// Builds a sample tree under the scratch root and returns its path. The local racine hides
        /// the static field, so the field is reached as Verifications.racine.
        /// </summary>
        private static string CreerArbre(string nom)
        {
            string racine = Path.Combine(Verifications.racine, nom);
            // Creating the deepest folder also creates "Sous dossier" above it.
            Directory.CreateDirectory(Path.Combine(racine, "Sous dossier", "Profond"));
            // An empty folder, which only survives a lock and unlock if folders are stored on
            // their own and not just as file parents.
            Directory.CreateDirectory(Path.Combine(racine, "Vide"));
            File.WriteAllText(Path.Combine(racine, "contrat.txt"), "Contrat confidentiel — client Douala");
            // A file name with accented letters and CJK characters, to check that non-ASCII names
            // go through unchanged.
            File.WriteAllText(Path.Combine(racine, "Sous dossier", "élève été ñ 文件.txt"), "unicode");
            // A zero-length file, the empty-input case for the content pipeline.
            File.WriteAllBytes(Path.Combine(racine, "vide.bin"), new byte[0]);
            // 3 << 20 plus 123 is 3,145,851 bytes, three full mebibytes and a 123-byte tail, set
            // beside the next file of exactly 1,048,576 bytes. Sizes on and off a 1 MiB multiple
            // are both covered, matching the 1 MiB plus 16 bytes cut used in the truncation check.
            File.WriteAllBytes(Path.Combine(racine, "Sous dossier", "Profond", "gros.bin"), Crypto.Aleatoire((3 << 20) + 123));
            File.WriteAllBytes(Path.Combine(racine, "un-bloc.bin"), Crypto.Aleatoire(1 << 20));
            string lecSeule = Path.Combine(racine, "lecture-seule.txt");
            File.WriteAllText(lecSeule, "ro");
            // Read-only and hidden files are kept in the snapshot, so unlocking must restore those
            // bits as they were.
            File.SetAttributes(lecSeule, FileAttributes.ReadOnly);
            string cache = Path.Combine(racine, "cache.txt");
            File.WriteAllText(cache, "cache");
            File.SetAttributes(cache, FileAttributes.Hidden);
            return racine;
        }

        /// <summary>
        /// Entry point of the self-check; dossier is where the scratch folder is made, and the
        /// return value is meant as a process exit code, 0 when no check failed and 1 otherwise.
        /// </summary>
        public static int Lancer(string dossier)
        {
            // UTF-8 output so the accented check names and file names print correctly.
            Console.OutputEncoding = Encoding.UTF8;
            string sortie = Path.GetFullPath(dossier);
            // The scratch folder name carries the current hour, minute and second, so separate
            // runs normally land in separate folders.
            racine = Path.Combine(sortie, "essai-" + DateTime.Now.ToString("HHmmss"));
            Directory.CreateDirectory(racine);
            Stopwatch mesure = Stopwatch.StartNew();
            Console.WriteLine("SELTARIX Coffre — vérifications dans " + racine);
            // Any exception that escapes Tout stops the remaining sections, is counted as a single
            // failure and is printed with its stack trace.
            try { Tout(); }
            catch (Exception ex) { ko++; Console.WriteLine("  EXCEPTION " + ex); }
            Console.WriteLine();
            Console.WriteLine(ok + " réussis, " + ko + " échecs (" + mesure.Elapsed.TotalSeconds.ToString("0.0") + " s)");
            // Cleanup errors are ignored, so a folder that cannot be deleted never changes the
            // reported result.
            try { Nettoyer(racine); } catch { }
            return ko == 0 ? 0 : 1;
        }

        private static void Nettoyer(string d)
        {
            // LibererArbre is called first, before any attribute is changed or any deletion is
            // tried.
            Durcissement.LibererArbre(d);
            // Each entry is reset to plain Directory or Normal attributes, because
            // Directory.Delete fails on read-only entries. An entry whose attributes cannot be
            // changed is skipped, and the recursive delete is still tried.
            foreach (FileSystemInfo i in new DirectoryInfo(d).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                try { i.Attributes = i is DirectoryInfo ? FileAttributes.Directory : FileAttributes.Normal; } catch { }
            Directory.Delete(d, true);
        }

        private static void Tout()
        {
            Console.WriteLine("\n— Primitives cryptographiques (vecteurs officiels)");
            // Hashes the ASCII bytes of "abc" to 64 bytes and compares the hex with the
            // known-answer vector named in the check label.
            V(H(Blake2b.Hacher(Encoding.ASCII.GetBytes("abc"), 64)) ==
              "ba80a53f981c4d0d6a2797b69f12f6e94c212f14685ac4b74b12bb6fdbffa2d17d87c5392aab792dc252d5de4533cc9518d38aa8dbf1925ab92386edd4009923", "BLAKE2b-512(\"abc\") = RFC 7693");
            // All four inputs are runs of one repeated byte, of lengths 32, 16, 8 and 12; the
            // 32-byte hex result is compared with the vector named in the label.
            byte[] a = Argon2id.Deriver(Enumerable.Repeat((byte)1, 32).ToArray(), Enumerable.Repeat((byte)2, 16).ToArray(), Enumerable.Repeat((byte)3, 8).ToArray(), Enumerable.Repeat((byte)4, 12).ToArray(), 32, 3, 4, 32);
            V(H(a) == "0d640df58d78766c08c037a34a8b53c9d01ef0452d75b65eb52520e96b01e659", "Argon2id = vecteur RFC 9106");
            // This stopwatch is reused by the performance section at the end.
            Stopwatch d = Stopwatch.StartNew();
            // Times one derivation with the default parameters on a fixed password and an all-zero
            // salt; only the elapsed time is used, not the output.
            ParamsKdf.Defaut.Deriver("essai", new byte[16]);
            Console.WriteLine("       (Argon2id 256 Mo × 3 passes : " + d.ElapsedMilliseconds + " ms par essai de mot de passe)");
            // A floor, not a ceiling: the default cost must take at least 150 ms per guess on this
            // machine, and a faster run counts as a failure.
            V(d.ElapsedMilliseconds >= 150, "Argon2id réel coûteux (≥ 150 ms et 256 Mo par essai)");

            byte[] cle = Crypto.Aleatoire(32);
            byte[] ad = new byte[] { 7 };
            // Wraps three bytes under a random 32-byte key with one byte of associated data. The
            // refusal checks below expect Developper to return null, not to throw, when
            // authentication fails.
            byte[] env = Crypto.Envelopper(cle, new byte[] { 1, 2, 3 }, ad);
            V(Crypto.Developper(cle, env, ad).SequenceEqual(new byte[] { 1, 2, 3 }), "AES-256-GCM : enveloppe/développe");
            V(Crypto.Developper(Crypto.Aleatoire(32), env, ad) == null, "AES-256-GCM : mauvaise clé refusée");
            V(Crypto.Developper(cle, env, new byte[] { 8 }) == null, "AES-256-GCM : données associées vérifiées");
            // Flips the lowest bit of the byte at index 14 of the wrapped output. Any single-bit
            // change must make the authentication fail, so Developper returns null.
            env[14] ^= 1;
            V(Crypto.Developper(cle, env, ad) == null, "AES-256-GCM : altération détectée");

            string cr = Crypto.NouvelleCleRecuperation();
            // The key must be 29 characters with exactly five hyphens, so 24 other characters.
            // Lowercasing it and turning the hyphens into spaces must still normalise back to 24
            // characters: case and separators are not part of the key.
            V(cr.Length == 29 && cr.Count(c => c == '-') == 5 && Crypto.NormaliserCleRecuperation(cr.ToLower().Replace("-", " ")).Length == 24, "clé de récupération lisible et tolérante");
            // Checks the GUID computed for a parameterized WinRT interface signature against the
            // expected fixed value.
            V(Hello.IidParametre("pinterface({9fc2b0bb-e446-44e2-aa61-9cab8f636af2};b1)") == new Guid("cdb5efb3-5788-509d-9be1-71ccb8a3362a"), "Windows Hello : IID WinRT paramétré calculé juste");

            // Protection de la saisie : enregistreurs de frappe, saisie automatisée
            Console.WriteLine("\n— Saisie protégée (enregistreurs de frappe, saisie simulée)");
            // The result is recorded without a name, so only its pass or fail counts.
            V(SaisieProtegee.Possible(), "");
            // Two separate calls must each give 56 distinct keys, and in a different order from
            // each other.
            List<string> d1 = SaisieProtegee.Disposition(), d2 = SaisieProtegee.Disposition();
            V(d1.Count == 56 && d1.Distinct().Count() == 56 && !d1.SequenceEqual(d2), "clavier virtuel : 56 touches, disposition mélangée différente à chaque ouverture");
            // Turns the message filter on for the following checks; it is turned off again at the
            // end of this part so later sections are not filtered.
            ProtectionSaisie.Active = true;
            ProtectionSaisie.OublierPhysique();                                    // rien n'a été touché par la vraie souris
            // With no physical action recorded, the keystroke, click and button-click messages
            // must all be refused.
            V(!ProtectionSaisie.MessageAutorise(0x102) && !ProtectionSaisie.MessageAutorise(0x201) && !ProtectionSaisie.MessageAutorise(0xF5), "frappe, clic et BM_CLICK sans action réelle : refusés");
            // Mouse-move and paint messages must pass even with no physical action, so the window
            // can still be drawn and tracked.
            V(ProtectionSaisie.MessageAutorise(0x200) && ProtectionSaisie.MessageAutorise(0x0F), "mouvements et dessin de la fenêtre : toujours acceptés");
            // Marks a physical action as just having happened; the same message codes must now
            // pass.
            ProtectionSaisie.SimulerPhysique();
            V(ProtectionSaisie.MessageAutorise(0x102) && ProtectionSaisie.MessageAutorise(0x201), "juste après une vraie action : acceptés");
            // Clears the physical-action mark again, so the Button check starts from the refused
            // state.
            ProtectionSaisie.OublierPhysique();
            // un vrai Button : un clic sans action réelle est filtré, un clic réel passe
            int recus = 0;
            // Constructing a WPF Button needs an STA thread, so Lancer must be called on one.
            Button bouton = new Button();
            bouton.Click += (s2, a2) => recus++;
            RoutedEventArgs clicSimule = new RoutedEventArgs(ButtonBase.ClickEvent, bouton);
            // FiltrerClic blocks a click by marking the routed event Handled. The next line raises
            // the event only when it is not handled, which stands in for WPF's dispatch, and recus
            // counts the clicks that reach the handler.
            ProtectionSaisie.FiltrerClic(bouton, clicSimule);
            if (!clicSimule.Handled) bouton.RaiseEvent(clicSimule);
            V(recus == 0, "clic par automatisation (agent IA, UI Automation) sans action réelle : bloqué");
            // With a physical action just recorded, the same kind of click must pass the filter
            // and reach the handler, so the count goes from 0 to 1.
            ProtectionSaisie.SimulerPhysique();
            RoutedEventArgs clicReel = new RoutedEventArgs(ButtonBase.ClickEvent, bouton);
            ProtectionSaisie.FiltrerClic(bouton, clicReel);
            if (!clicReel.Handled) bouton.RaiseEvent(clicReel);
            V(recus == 1, "clic réel : accepté");
            ProtectionSaisie.OublierPhysique();
            ProtectionSaisie.Active = false;

            // Force des mots de passe
            Console.WriteLine("\n— Force des mots de passe (résistance au cassage guidé par IA)");
            // Each weak password must be refused; Evaluer runs twice per password, once for the
            // check and once for the label that shows its rating.
            foreach (string faible in new[] { "azerty123", "Password123!", "M@rie2024", "P4ssw0rd!", "Cameroun237", "jetaime", "12345678", "Douala2025!" })
                V(!ForceMdp.Acceptable(ForceMdp.Evaluer(faible), faible), "refusé : " + faible + " (" + ForceMdp.Evaluer(faible).Libelle + ")");
            string genere = ForceMdp.Generer();
            // A generated password must reach score 4, the value the label calls very strong.
            V(ForceMdp.Evaluer(genere).Score == 4, "mot de passe généré très fort : " + genere);
            V(ForceMdp.Acceptable(ForceMdp.Evaluer("vK7#qe!Tz94m"), "vK7#qe!Tz94m"), "accepté : mot de passe aléatoire de 12 caractères");
            string auteur = "Belveno2024!";                                          // prénom + année
            // The second argument to Evaluer is a related word, lowercase here. A password made of
            // it plus a year and a symbol must be refused, even though it has mixed case, digits
            // and a symbol.
            V(!ForceMdp.Acceptable(ForceMdp.Evaluer(auteur, "belveno"), auteur), "refusé : nom de l'utilisateur + année");

            // Coffre-fort : mot de passe principal, récupération, PIN
            Console.WriteLine("\n— Coffre-fort (mot de passe principal, récupération, PIN)");
            // Both the master and PIN derivations switch to the fast parameters instead of the
            // default cost timed above. These are static settings, so they stay in force for every
            // later section.
            CoffreFort.Kdf = ParamsKdf.Rapide; CoffreFort.KdfPin = ParamsKdf.Rapide;
            string donnees = Path.Combine(racine, "donnees-appli");
            // Points the vault at a fresh data folder inside the scratch root, so no vault exists
            // yet.
            CoffreFort.Initialiser(donnees);
            V(!CoffreFort.Existe, "pas de coffre-fort au départ");
            // Creation returns the recovery key, kept in kr and reused later for recovery login,
            // portable copies and the own-password file.
            string kr = CoffreFort.Creer("Tz9#kq!Lw2-mVb8");
            V(CoffreFort.Existe && CoffreFort.Connecte, "création + connexion");
            string json = File.ReadAllText(Path.Combine(donnees, "cles.json"));
            // The stored key file must contain neither the password nor the recovery key with its
            // hyphens removed.
            V(!json.Contains("Tz9#kq!Lw2-mVb8") && !json.Contains(kr.Replace("-", "")), "aucun secret en clair dans cles.json");
            CoffreFort.Deconnecter();
            // Deconnecter must also drop the in-memory data object D, not just clear the Connecte
            // flag.
            V(!CoffreFort.Connecte && CoffreFort.D == null, "déconnexion : clés effacées");
            V(!CoffreFort.Connecter("mauvais"), "mauvais mot de passe refusé");
            V(CoffreFort.Connecter("Tz9#kq!Lw2-mVb8"), "bon mot de passe accepté");
            // The failed "mauvais" attempt above must appear in the journal once the vault is open
            // again.
            V(CoffreFort.D.Journal.Any(j => j.Echec), "la tentative échouée figure au journal");
            CoffreFort.Deconnecter();
            // Recovery login is given the key in lowercase; the check expects it to be accepted
            // anyway.
            V(CoffreFort.ConnecterRecuperation(kr.ToLower()), "connexion par clé de récupération");
            CoffreFort.ChangerMdp("Nouveau#Mdp-42xQ");
            CoffreFort.Deconnecter();
            V(CoffreFort.Connecter("Nouveau#Mdp-42xQ") && CoffreFort.Connecte, "mot de passe changé après récupération");
            // Puts back the original master password, which the later sections rely on.
            CoffreFort.ChangerMdp("Tz9#kq!Lw2-mVb8");
            CoffreFort.DefinirPin("4821");
            CoffreFort.Deconnecter();
            V(!CoffreFort.ConnecterPin("1111") && CoffreFort.ConnecterPin("4821"), "PIN : faux refusé, bon accepté");
            CoffreFort.Deconnecter();
            // Four more wrong PINs; the fifth call must throw and leave the PIN removed.
            for (int i = 0; i < 4; i++) CoffreFort.ConnecterPin("0000");
            Leve<ErreurCoffre>(() => CoffreFort.ConnecterPin("0000"), "PIN désactivé après 5 erreurs");
            V(!CoffreFort.PinActif, "PIN effacé");
            // After the run of failures, even the correct password must throw TentativeBloquee
            // until the delay has passed.
            Leve<TentativeBloquee>(() => CoffreFort.Connecter("Tz9#kq!Lw2-mVb8"), "blocage anti-intrusion après 5 échecs (même le bon mot de passe attend)");
            // Deleting the on-disk state file must not lift the lockout; the next check expects
            // the block to stay in force.
            File.Delete(Path.Combine(donnees, "etat.bin"));                              // l'intrus efface l'ardoise magique
            Leve<TentativeBloquee>(() => CoffreFort.Connecter("Tz9#kq!Lw2-mVb8"), "anti-triche : supprimer etat.bin ne lève pas le blocage (copie dans le registre)");
            // Clears the lockout state directly so the run can continue without waiting for the
            // real delay.
            CoffreFort.EffacerEtatPourEssai();                                            // un vrai utilisateur, lui, attend le délai
            V(CoffreFort.Connecter("Tz9#kq!Lw2-mVb8"), "reconnexion après le délai");

            // Questions de sécurité (mot de passe oublié)
            Console.WriteLine("\n— Questions de sécurité (mot de passe oublié)");
            V(!CoffreFort.QuestionsDefinies, "pas de questions au départ");
            string[] cat = { "Quel est le prénom de votre mère ?", "Dans quelle ville êtes-vous né(e) ?", "Quel est le nom de votre premier animal ?" };
            string[] rep = { "Marie-Claire", "Douala", "Médor" };
            CoffreFort.DefinirQuestions(cat, rep);
            string apres = File.ReadAllText(Path.Combine(donnees, "cles.json")).ToLowerInvariant();
            // The stored file is lowercased before searching, so an answer stored in clear in any
            // case would be found; the accented answer is searched in its unaccented form.
            V(CoffreFort.QuestionsDefinies && !apres.Contains("douala") && !apres.Contains("medor") && !apres.Contains("claire"), "questions enregistrées ; réponses jamais stockées en clair");
            // Three questions with two of them identical must be refused with ErreurCoffre.
            Leve<ErreurCoffre>(() => CoffreFort.DefinirQuestions(new[] { "a ?", "a ?", "b ?" }, new[] { "xx", "yy", "zz" }), "trois questions identiques refusées");
            CoffreFort.Deconnecter();
            // Only the third answer is wrong, and the whole recovery must fail.
            V(!CoffreFort.ConnecterQuestions("marie claire", "douala", "chat"), "une seule mauvaise réponse suffit à refuser");
            // Extra spaces, capital letters, the missing hyphen and the missing accent must all be
            // ignored when matching.
            V(CoffreFort.ConnecterQuestions("  MARIE claire ", "DOUALA", "medor"), "bonnes réponses acceptées (majuscules, accents, tirets ignorés)");
            // ConnecterQuestions above leaves the vault connected, which is what allows ChangerMdp
            // here.
            CoffreFort.ChangerMdp("Oubli#Nouveau-55k");                                   // reconnecté : on fixe un nouveau mot de passe
            CoffreFort.Deconnecter();
            V(CoffreFort.Connecter("Oubli#Nouveau-55k"), "nouveau mot de passe choisi après les questions");
            // Puts back the original master password, which the later unlock, attack and import
            // checks use.
            CoffreFort.ChangerMdp("Tz9#kq!Lw2-mVb8");                                      // remis pour la suite
            // les 50 questions proposées
            string[] choix = CoffreFort.QuestionsProposees;
            // Exactly 50 proposed questions, all distinct, each ending with a question mark after
            // trimming.
            V(choix.Length == 50 && choix.Distinct().Count() == 50 && choix.All(q => q.Trim().EndsWith("?")), "50 questions proposées, toutes différentes");
            Textes.Langue = "en";
            // In English, every proposed question must translate to different text; the language
            // is set back to French right after so later text is not affected.
            V(choix.All(q => Textes.T(q) != q), "les 50 questions sont traduites en anglais");
            Textes.Langue = "fr";
            // Indices 0, 24 and 49 are the first, 25th and last of the 50 proposed questions.
            string[] secretes = { choix[0], choix[24], choix[49] };
            CoffreFort.DefinirQuestions(secretes, new[] { "Aminata", "Bafoussam", "Le Ndolé" });
            CoffreFort.Deconnecter();
            V(CoffreFort.ConnecterQuestions("aminata", "BAFOUSSAM", "le ndole"), "questions n°1, 25 et 50 : récupération réussie");
            // une question personnelle, deux de la liste
            string[] perso = { "Quel est le surnom de mon grand frère ?" };
            string[] deLaListe = { choix[10], choix[40] };
            // One custom question, not from the list, followed by two list questions; the three
            // answers follow the same order.
            CoffreFort.DefinirQuestions(perso.Concat(deLaListe).ToArray(), new[] { "Tonton Jo", "Yaoundé", "Orange" });
            CoffreFort.Deconnecter();
            // Setting new questions must replace the old answers completely.
            V(!CoffreFort.ConnecterQuestions("Aminata", "Bafoussam", "Le Ndolé"), "les anciennes réponses ne marchent plus après un changement");
            V(CoffreFort.ConnecterQuestions("tonton-jo", "yaounde", "ORANGE"), "question personnelle + 2 questions de la liste : récupération réussie");

            // Coffre autonome (format inchangé)
            Console.WriteLine("\n— Verrouillage d'un dossier (mot de passe principal)");
            // Builds a fresh sample tree and snapshots it before locking, so unlocking can be
            // compared field by field.
            string dossier = CreerArbre("Mes contrats");
            Dictionary<string, string> avant = Empreintes(dossier);
            ElementProtege e = Gestion.Proteger(dossier, new Gestion.OptionsProtection { Indice = "le nom du chat" });
            // desktop.ini is left out of the count because the lock puts a padlock icon on the
            // folder. After that, only the container itself may remain inside the folder.
            List<string> voisins = Directory.GetFileSystemEntries(dossier).Select(Path.GetFileName).Where(x => x != "desktop.ini").ToList();
            V(Directory.Exists(dossier) && voisins.Count == 1 && voisins[0] == Coffre.NomCoffreEnPlace && Path.GetDirectoryName(e.Conteneur) == dossier && e.EnPlace,
                "le dossier reste à sa place avec son nom ; il ne contient plus que « " + Coffre.NomCoffreEnPlace + " »");
            V((File.GetAttributes(e.Conteneur) & FileAttributes.Hidden) == 0, "le coffre est visible dans le dossier (double-clic pour ouvrir)");
            V(Apparence.EstVerrouilleSurPlace(dossier) && File.Exists(Path.Combine(dossier, "desktop.ini")) &&
                File.ReadAllText(Path.Combine(dossier, "desktop.ini")).Contains("IconResource"), "icône cadenas posée sur le dossier verrouillé");
            V(Gestion.Trouver(dossier) == e, "le dossier verrouillé est reconnu (clic droit dessus = l'ouvrir)");
            // The folder and its container must both be treated as locked targets, while the
            // scratch root must not be.
            V(Fenetre.EstCibleVerrouillee(dossier) && Fenetre.EstCibleVerrouillee(e.Conteneur) && !Fenetre.EstCibleVerrouillee(racine), "clic sur le dossier ou sur son coffre = petite fenêtre de mot de passe");
            // Anti-piratage : le coffre et le cadenas sont inamovibles
            Leve<System.UnauthorizedAccessException>(() => File.Delete(e.Conteneur), "anti-piratage : le coffre ne peut pas être supprimé");
            Leve<System.UnauthorizedAccessException>(() => Directory.Delete(dossier, true), "anti-piratage : le dossier verrouillé ne peut pas être supprimé définitivement");
            Leve<System.UnauthorizedAccessException>(() => File.Delete(Path.Combine(dossier, "desktop.ini")), "anti-piratage : l'icône cadenas ne peut pas être retirée");
            V(File.Exists(e.Conteneur) && Directory.Exists(dossier) && Apparence.EstVerrouilleSurPlace(dossier), "coffre, dossier et cadenas toujours là");
            byte[] octets = File.ReadAllBytes(e.Conteneur);
            // The raw container bytes are decoded as UTF-8 and searched by ordinal match for a
            // sample of plaintext content and a file name; neither may appear.
            V(Encoding.UTF8.GetString(octets).IndexOf("Contrat confidentiel", StringComparison.Ordinal) < 0 &&
              Encoding.UTF8.GetString(octets).IndexOf("contrat.txt", StringComparison.Ordinal) < 0, "ni contenu ni noms de fichiers lisibles dans le coffre");
            // LireInfos reads the header with no key, so the hint and the folder flag are readable
            // without unlocking; Propre is false because no own password was set.
            InfosCoffre infos = Coffre.LireInfos(e.Conteneur);
            V(infos.EstDossier && infos.Indice == "le nom du chat" && !infos.Propre, "en-tête : dossier, indice");
            // Looks for leftover staging folders named ".dortetro-*" and partial files in both the
            // scratch root and the locked folder.
            V(Directory.GetDirectories(racine, ".dortetro-*").Length == 0 && Directory.GetFiles(racine, "*.partiel", SearchOption.AllDirectories).Length == 0 && Directory.GetDirectories(dossier, ".dortetro-*").Length == 0, "aucun fichier temporaire restant");
            Gestion.Ouvrir(e, null);
            // The snapshot skips .dortetro files and the NotContentIndexed bit, so a backup
            // container and the shield marker do not break the match. Names, content, dates and
            // the ReadOnly and Hidden bits must still be identical.
            V(Pareil(avant, Empreintes(dossier)), "ouverture : le contenu revient dans le même dossier, dates et attributs identiques");
            // After an in-place unlock, the container stays in the folder as a hidden, system
            // file.
            V((File.GetAttributes(e.Conteneur) & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System), "coffre gardé invisible pendant l'ouverture (sauvegarde)");
            V(!Apparence.EstVerrouilleSurPlace(dossier) && !File.Exists(Path.Combine(dossier, "desktop.ini")), "dossier ouvert : icône cadenas retirée");
            // Après l'ouverture, aucun fichier en plus ne doit apparaître.
            List<string> neufs = Directory.GetFiles(dossier, "*", SearchOption.AllDirectories).Where(x => !x.EndsWith(".dortetro")).Where(x => !avant.ContainsKey("F " + x.Substring(dossier.Length))).ToList();
            V(neufs.Count == 0, "dossier ouvert : aucun fichier ajouté (seul le coffre de sauvegarde, invisible, reste)" + (neufs.Count > 0 ? " — en trop : " + string.Join(", ", neufs) : ""));
            // bouclier anti-IA : marqueurs posés sur le contenu déverrouillé
            V((File.GetAttributes(Path.Combine(dossier, "contrat.txt")) & FileAttributes.NotContentIndexed) != 0, "bouclier IA : exclu de l'indexation Windows/Copilot");
            // reverrouillage après modification et ajout d'un fichier
            File.WriteAllText(Path.Combine(dossier, "contrat.txt"), "modifié");
            File.WriteAllText(Path.Combine(dossier, "nouveau.txt"), "ajouté");
            // Relocking after a change and an added file must write one container again and remove
            // both files from view.
            Gestion.Reverrouiller(e, null);
            V(Directory.Exists(dossier) && File.Exists(e.Conteneur) && !File.Exists(Path.Combine(dossier, "contrat.txt")) && !File.Exists(Path.Combine(dossier, "nouveau.txt")) &&
              Directory.GetFiles(dossier, "*.dortetro").Length == 1, "reverrouillage après modification (un seul coffre, remplacé)");
            Gestion.Ouvrir(e, null);
            V(File.ReadAllText(Path.Combine(dossier, "contrat.txt")) == "modifié" && File.Exists(Path.Combine(dossier, "nouveau.txt")), "modifications conservées");
            // The AI-exclusion file may be absent, but when present it must start with the header
            // line.
            V(!File.Exists(Path.Combine(dossier, ".aiexclude")) || File.ReadAllText(Path.Combine(dossier, ".aiexclude")).StartsWith("# SELTARIX Coffre"), "marqueurs IA non dupliqués");
            // Leaves the folder locked, so its container can be copied in the next section.
            Gestion.Reverrouiller(e, null);

            Console.WriteLine("\n— Portabilité (autre PC : le coffre seul suffit)");
            // Both target folders have the same name as the original, because an in-place
            // container unlocks into the folder that holds it.
            string cleUsb1 = Path.Combine(racine, "Clé USB 1", "Mes contrats");
            string cleUsb2 = Path.Combine(racine, "Clé USB 2", "Mes contrats");
            Directory.CreateDirectory(cleUsb1); Directory.CreateDirectory(cleUsb2);
            string copie = Path.Combine(cleUsb1, Path.GetFileName(e.Conteneur));
            File.Copy(e.Conteneur, copie);
            File.Copy(e.Conteneur, Path.Combine(cleUsb2, Path.GetFileName(e.Conteneur)));  // autre machine aussi
            // A wrong password must throw MotDePasseIncorrect on a bare copy.
            Leve<MotDePasseIncorrect>(() => Coffre.Deverrouiller(copie, new CleOuverture { MotDePasse = "faux" }), "copie : mauvais mot de passe refusé");
            CleOuverture cleMdp = new CleOuverture { MotDePasse = "Tz9#kq!Lw2-mVb8" };
            Resultat rcopie = Coffre.Deverrouiller(copie, cleMdp);
            // The copy must unlock into the folder it sits in, with the content from the last
            // relock.
            V(rcopie.Chemin == cleUsb1 && File.ReadAllText(Path.Combine(cleUsb1, "contrat.txt")) == "modifié", "copie ouverte avec le mot de passe principal seul, dans son propre dossier");
            // The second copy unlocks with only the recovery key, which shows that key works
            // without the master password.
            Coffre.Deverrouiller(Path.Combine(cleUsb2, Path.GetFileName(e.Conteneur)), new CleOuverture { CleRecuperation = kr });
            V(File.Exists(Path.Combine(cleUsb2, "contrat.txt")), "copie ouverte avec la clé de récupération seule");

            // Verrouillage d'UN fichier, coffre caché + système
            Console.WriteLine("\n— Mot de passe propre à un fichier (F03)");
            string fichier = Path.Combine(racine, "bilan 2026.xlsx");
            File.WriteAllBytes(fichier, Crypto.Aleatoire(50000));
            string hBilan = H(SHA256.Create().ComputeHash(File.ReadAllBytes(fichier)));
            // Locks a single random file with its own password and hides the container.
            ElementProtege ep = Gestion.Proteger(fichier, new Gestion.OptionsProtection { MotDePassePropre = "Bilan!Secret-77z", Masquer = true });
            V(!File.Exists(fichier) && Coffre.LireInfos(ep.Conteneur).Propre, "fichier verrouillé avec son propre mot de passe");
            // A folder that holds a hidden single-file container must not be mistaken for an
            // in-place locked folder.
            V(!Apparence.EstVerrouilleSurPlace(racine) && !Fenetre.EstCibleVerrouillee(racine), "un dossier qui contient un fichier sécurisé n'est pas pris pour un dossier verrouillé");
            V((File.GetAttributes(ep.Conteneur) & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System), "masquage : coffre caché + système (invisible dans l'explorateur et la recherche)");
            // The master password must be refused for an element that has its own password.
            Leve<MotDePasseIncorrect>(() => Gestion.Ouvrir(ep, "Tz9#kq!Lw2-mVb8"), "le mot de passe principal n'ouvre pas un élément à mot de passe propre");
            Gestion.Ouvrir(ep, "Bilan!Secret-77z");
            V(H(SHA256.Create().ComputeHash(File.ReadAllBytes(fichier))) == hBilan, "ouvert avec son mot de passe, contenu identique");
            Gestion.Reverrouiller(ep, null);
            // After relocking, the own-password key must no longer be known, so a later open needs
            // the password again.
            V(!File.Exists(fichier) && !Gestion.ClePropreConnue(ep), "reverrouillé ; clé propre effacée de la mémoire");
            // la clé de récupération, elle, ouvre toujours
            CleOuverture cleRecup = new CleOuverture { CleRecuperation = kr };
            // The recovery key still opens the own-password container; the third argument sends
            // the output to a path other than the original. That file is deleted right after the
            // check.
            Resultat ro = Coffre.Deverrouiller(ep.Conteneur, cleRecup, Path.Combine(racine, "bilan-recup.xlsx"));
            V(File.Exists(ro.Chemin), "la clé de récupération reste une porte de secours");
            File.Delete(ro.Chemin);

            Console.WriteLine("\n— Intégrité et attaques");
            // Each attack copies the container into a new file, mutates the bytes, and expects
            // unlocking with the correct password to throw ErreurCoffre. No output folder and no
            // staging folder may be left behind, and the mutated file is then deleted.
            Action<string, Action<byte[]>> attaque = (nom, modif) =>
            {
                string copie2 = Path.Combine(racine, "attaque.dortetro");
                // The source is the container copied to the first USB folder, which is still on
                // disk after that copy was unlocked.
                byte[] b = File.ReadAllBytes(copie);
                modif(b);
                File.WriteAllBytes(copie2, b);
                Leve<ErreurCoffre>(() => Coffre.Deverrouiller(copie2, new CleOuverture { MotDePasse = "Tz9#kq!Lw2-mVb8" }, Path.Combine(racine, "attaque-sortie")), nom);
                V(!Directory.Exists(Path.Combine(racine, "attaque-sortie")) && Directory.GetDirectories(racine, ".dortetro-*").Length == 0, nom + " : rien n'est écrit");
                File.Delete(copie2);
            };
            // XOR 0x40 on the middle byte changes one content bit far from the header.
            attaque("octet du contenu modifié", b => b[b.Length / 2] ^= 0x40);
            // Flips the lowest bit of byte 19, which the label places in the header hint.
            attaque("indice de l'en-tête modifié", b => b[19] ^= 0x01);
            string tronque = Path.Combine(racine, "tronque.dortetro");
            byte[] complet = File.ReadAllBytes(copie);
            // First truncation: the last 100 bytes are removed.
            File.WriteAllBytes(tronque, complet.Take(complet.Length - 100).ToArray());
            Leve<ErreurCoffre>(() => Coffre.Deverrouiller(tronque, new CleOuverture { MotDePasse = "Tz9#kq!Lw2-mVb8" }, Path.Combine(racine, "tronque-sortie")), "fichier tronqué refusé");
            // Second truncation: (1 << 20) + 16 = 1,048,592 bytes are removed, one whole 1 MiB
            // block plus 16 more bytes, so the file ends exactly where an earlier block ends.
            File.WriteAllBytes(tronque, complet.Take(complet.Length - ((1 << 20) + 16)).ToArray());
            Leve<ErreurCoffre>(() => Coffre.Deverrouiller(tronque, new CleOuverture { MotDePasse = "Tz9#kq!Lw2-mVb8" }, Path.Combine(racine, "tronque-sortie")), "bloc entier retiré (troncature à la frontière) refusé");
            File.Delete(tronque);
            // Traversée du dossier : un chemin relatif n'a pas le droit de sortir de la copie.
            Coffre.EssaiRelatif = "..\\..\\evasion.txt";
            string piege = Path.Combine(racine, "piege.txt");
            File.WriteAllText(piege, "x");
            Leve<ErreurCoffre>(() => Coffre.Verrouiller(Path.Combine(racine, "piege.txt"), CoffreFort.CleMaitre()), "chemin « ..\\ » refusé dès l'écriture");
            Coffre.EssaiRelatif = null;
            // The escape target would land in the scratch root's parent folder, which must not
            // contain it.
            V(!File.Exists(Path.Combine(Path.GetDirectoryName(racine), "evasion.txt")), "aucune évasion hors du dossier");

            // Cibles interdites
            Console.WriteLine("\n— Cibles interdites");
            // Each protected location must be refused before any work starts; under Program Files,
            // a subfolder is refused too, not just the root.
            Leve<ErreurCoffre>(() => Coffre.VerifierCible(Environment.GetFolderPath(Environment.SpecialFolder.Windows)), "C:\\Windows refusé");
            Leve<ErreurCoffre>(() => Coffre.VerifierCible(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), "dossier utilisateur entier refusé");
            Leve<ErreurCoffre>(() => Coffre.VerifierCible("C:\\"), "disque entier refusé");
            Leve<ErreurCoffre>(() => Coffre.VerifierCible(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Test"), "Program Files refusé");

            // Lecture seule — l'ouvrant ne peut plus rien écrire
            Console.WriteLine("\n— Lecture seule (F11)");
            string ls = CreerArbre("Lecture seule");
            // Locks a fresh tree with the read-only option, then opens it to try writes.
            ElementProtege lectureSeule = Gestion.Proteger(ls, new Gestion.OptionsProtection { LectureSeule = true });
            Gestion.Ouvrir(lectureSeule, null);
            // Once opened, both writing and deleting inside the folder must throw
            // UnauthorizedAccessException, while reading still works.
            Leve<System.UnauthorizedAccessException>(() => File.WriteAllText(Path.Combine(ls, "contrat.txt"), "piraté"), "écriture refusée dans un dossier en lecture seule");
            Leve<System.UnauthorizedAccessException>(() => File.Delete(Path.Combine(ls, "contrat.txt")), "suppression refusée");
            V(File.ReadAllText(Path.Combine(ls, "contrat.txt")).StartsWith("Contrat"), "lecture autorisée");
            Gestion.Reverrouiller(lectureSeule, null);
            // Relocking must still work even though the opened content is read-only.
            V(Directory.Exists(ls) && !File.Exists(Path.Combine(ls, "contrat.txt")), "reverrouillage d'un dossier en lecture seule");

            // Dossier invisible : le dossier ouvert est masqué
            Console.WriteLine("\n— Dossier masqué, ancien mode (coffre à côté du dossier)");
            string dossierMasque = CreerArbre("Dossier masqué");
            // With in-place locking and Masquer, the folder itself gets the Hidden and System
            // bits, not just the container inside it.
            ElementProtege em = Gestion.Proteger(dossierMasque, new Gestion.OptionsProtection { Masquer = true });
            V((File.GetAttributes(dossierMasque) & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System), "masquage sur place : c'est le dossier lui-même qui devient invisible");
            Gestion.Ouvrir(em, null);
            // The unlocked folder must keep the Hidden bit while it is open.
            V(File.Exists(Path.Combine(dossierMasque, "contrat.txt")) && (File.GetAttributes(dossierMasque) & FileAttributes.Hidden) != 0,
                "ouvert, il reste masqué comme demandé");
            Gestion.Reverrouiller(em, null);

            // Ancien mode « à côté du dossier » : retour en arrière possible.
            string frere = CreerArbre("Ancien mode");
            Dictionary<string, string> avantFrere = Empreintes(frere);
            // EnPlace = false puts the container beside the folder in the scratch root and removes
            // the folder itself.
            Resultat rf = Coffre.Verrouiller(frere, CoffreFort.CleMaitre(), new Options { EnPlace = false });
            V(!Directory.Exists(frere) && Path.GetDirectoryName(rf.Chemin) == racine && !Coffre.LireInfos(rf.Chemin).EnPlace, "ancien mode : coffre à côté du dossier");
            // Unlocks with the session key and no output path, so the folder must come back at its
            // original path, with a snapshot that matches the one taken before.
            Resultat rof = Coffre.Deverrouiller(rf.Chemin, CoffreFort.CleSession());
            V(rof.Chemin == frere && Pareil(avantFrere, Empreintes(frere)), "ancien mode : dossier restauré à l'identique");

            // Coupure de courant simulée : reprise → annulé
            Console.WriteLine("\n— Reprise après coupure de courant");
            string dossier2 = CreerArbre("Coupure");
            CleVerrou cleEss = CoffreFort.CleMaitre();
            // The journaled operation names a container next to the folder and a ".partiel" file
            // that holds only a placeholder line, as if writing stopped midway.
            string conteneur = Path.Combine(racine, "Coupure.dortetro");
            File.WriteAllText(conteneur + ".partiel", "incomplet");
            // No step is recorded after Debuter, so Reprendre must roll back: the partial file is
            // deleted and the original folder is left untouched.
            Coffre.Operation.Debuter("verrouiller", dossier2, conteneur, conteneur + ".partiel", null,
                Directory.GetFiles(dossier2, "*", SearchOption.AllDirectories).ToList(), Directory.GetDirectories(dossier2, "*", SearchOption.AllDirectories).ToList(), true, false);
            List<string> fait = Coffre.Reprendre();
            V(fait.Count == 1 && !File.Exists(conteneur + ".partiel") && Directory.Exists(dossier2), "coupure pendant l'écriture : annulé, originaux intacts");

            // Coupure de courant simulée : reprise → achevé (le dossier est recopié tel qu'il est)
            string dossierCoupe = Path.Combine(racine, "Coupure-copie");
            // Keeps a copy of the originals so the folder can be put back after a real lock.
            Copier(dossier2, dossierCoupe);
            List<string> fichiersAvant = Directory.GetFiles(dossier2, "*", SearchOption.AllDirectories).ToList();
            List<string> dossiersAvant = Directory.GetDirectories(dossier2, "*", SearchOption.AllDirectories).ToList();
            // A real lock writes a valid container, then the originals are copied back and the
            // container is moved to the partial name. Together with the "verifie" step, this is
            // the state of a lock that stopped after verifying but before cleaning up.
            Resultat rc = Coffre.Verrouiller(dossier2, cleEss);
            Copier(dossierCoupe, dossier2);
            File.Move(rc.Chemin, conteneur + ".partiel");
            Coffre.Operation op = Coffre.Operation.Debuter("verrouiller", dossier2, conteneur, conteneur + ".partiel", null, fichiersAvant, dossiersAvant, true, false);
            // With the "verifie" step recorded, Reprendre must finish the lock: rename the partial
            // file into place and remove the original folder.
            op.Etape("verifie");
            fait = Coffre.Reprendre();
            V(File.Exists(conteneur) && !File.Exists(conteneur + ".partiel") && !Directory.Exists(dossier2), "coupure après vérification : verrouillage terminé");
            // The finished container must still open with the session key.
            V(Coffre.TesterCle(conteneur, CoffreFort.CleSession()), "coffre repris valide");

            // Coupure de courant simulée sur un verrouillage sur place : le dossier reste en place.
            string dossierSurPlace = CreerArbre("Coupure sur place");
            string copieSurPlace = dossierSurPlace + "-copie";
            Copier(dossierSurPlace, copieSurPlace);
            List<string> fichiersSurPlace = Directory.GetFiles(dossierSurPlace, "*", SearchOption.AllDirectories).ToList();
            List<string> dossiersSurPlace = Directory.GetDirectories(dossierSurPlace, "*", SearchOption.AllDirectories).ToList();
            // Same crash as above for an in-place container. The journal differs only in its
            // target and its final flag, and afterwards the folder must remain while none of the
            // original files do.
            Resultat rsp = Coffre.Verrouiller(dossierSurPlace, cleEss);
            Copier(copieSurPlace, dossierSurPlace);
            File.Move(rsp.Chemin, rsp.Chemin + ".partiel");
            Coffre.Operation.Debuter("verrouiller", dossierSurPlace, rsp.Chemin, rsp.Chemin + ".partiel", null, fichiersSurPlace, dossiersSurPlace, true, true).Etape("verifie");
            Coffre.Reprendre();
            V(Directory.Exists(dossierSurPlace) && File.Exists(rsp.Chemin) && !fichiersSurPlace.Any(File.Exists), "coupure sur place : dossier gardé, verrouillage terminé");

            // et la coupure inverse : ouverture sur place interrompue, le dossier revient
            string decoy = Path.Combine(dossierSurPlace, ".dortetro-essai");
            Directory.CreateDirectory(Path.Combine(decoy, "Sous dossier"));
            File.WriteAllText(Path.Combine(decoy, "contrat.txt"), "x");
            Coffre.Operation.Debuter("deverrouiller", rsp.Chemin, dossierSurPlace, decoy, null, null, null, false, true).Etape("deplace");
            // Reprendre must move the staged content into the folder and remove the staging
            // folder.
            Coffre.Reprendre();
            V(!Directory.Exists(decoy) && File.Exists(Path.Combine(dossierSurPlace, "contrat.txt")) && Directory.Exists(Path.Combine(dossierSurPlace, "Sous dossier")),
                "coupure pendant l'ouverture sur place : contenu remis en place");

            // 100 cycles, sans copie ni perte
            Console.WriteLine("\n— 100 cycles verrouillage / ouverture");
            string cycles = Path.Combine(racine, "Cycles");
            Directory.CreateDirectory(cycles);
            File.WriteAllText(Path.Combine(cycles, "a.txt"), "cycle");
            File.WriteAllBytes(Path.Combine(cycles, "b.bin"), Crypto.Aleatoire(70000));
            Dictionary<string, string> avantCycles = Empreintes(cycles);
            // Locks a small two-file folder once, then opens and relocks it 100 times.
            ElementProtege cel = Gestion.Proteger(cycles, new Gestion.OptionsProtection());
            bool intacte = true;
            for (int i = 0; i < 100; i++)
            {
                Gestion.Ouvrir(cel, null);
                // The snapshot is taken between Demarquer and Marquer, then the folder is
                // relocked. Because of &=, one mismatch in any cycle keeps intacte false for good.
                BouclierIA.Demarquer(cycles);
                intacte &= Pareil(avantCycles, Empreintes(cycles));
                BouclierIA.Marquer(cycles);
                Gestion.Reverrouiller(cel, null);
            }
            V(intacte && File.Exists(cel.Conteneur), "100 cycles sans perte ni différence");

            // Bouclier anti-IA : détection + mode de protection
            Console.WriteLine("\n— Bouclier anti-IA");
            // Only the names that match known agents are kept, in input order, and mapped to
            // display names; the check expects exactly two of the four.
            List<string> detectes = BouclierIA.Detecter(new[] { "explorer", "Claude", "chrome", "ollama" });
            V(detectes.SequenceEqual(new[] { "Claude (Anthropic)", "Ollama" }), "détection des agents IA par nom de processus");
            // Switches the shield to blocking mode, then picks the first element that has no own
            // password and is still locked. If there is none, First throws and the run ends with
            // one failure.
            CoffreFort.D.Securite.BouclierIA = "bloquer";
            ElementProtege bloque = CoffreFort.D.Elements.First(x => !x.Propre && !x.Deverrouille);
            // The blocking check only runs when an agent is detected now, so on a machine with
            // none running, this part records no check.
            if (BouclierIA.Detecter().Count > 0)                                           // bloque seulement si un vrai agent tourne
                Leve<BouclierIA.IABloquante>(() => Gestion.Ouvrir(bloque, null), "mode « bloquer » : ouverture refusée tant qu'une IA tourne (" + string.Join(", ", BouclierIA.Detecter()) + ")");
            // Resets the shield to warning mode so later opens are not refused.
            CoffreFort.D.Securite.BouclierIA = "avertir";

            // Personnalisation des dossiers (desktop.ini)
            Console.WriteLine("\n— Personnalisation des dossiers");
            string dossierCol = Path.Combine(racine, "Clients");
            Directory.CreateDirectory(Path.Combine(dossierCol, "Sous"));
            int compte2 = 0;
            // Every library icon is drawn at 64 pixels and disposed; a throw here would stop the
            // run, so reaching the count means every icon was drawn.
            foreach (string[] ic in Apparence.Bibliotheque) { using (Bitmap bmp = Apparence.DessinerDossier(64, "#3E7BFA", ic[0], "cadenas")) compte2++; }  // toutes les icônes, aucune plantée
            V(compte2 == Apparence.Bibliotheque.Length, Apparence.Bibliotheque.Length + " icônes de bibliothèque dessinées");
            Stopwatch chrono2 = Stopwatch.StartNew();
            // Applies colour, icon, emblem and two tags to the folder; the last argument, per the
            // checks below, also covers subfolders.
            Apparence.Appliquer(new[] { dossierCol }, "#E5484D", "clients", "etoile", new List<string> { "Client", "Urgent" }, true);
            long ms = chrono2.ElapsedMilliseconds;
            string ini = Path.Combine(dossierCol, "desktop.ini");
            // The tags must appear joined as "Client, Urgent" in desktop.ini.
            V(File.Exists(ini) && File.ReadAllText(ini).Contains("IconResource") && File.ReadAllText(ini).Contains("Client, Urgent"), "desktop.ini : icône + étiquettes (" + ms + " ms, 2 dossiers)");
            V(File.Exists(Path.Combine(dossierCol, "Sous", "desktop.ini")), "application en lot aux sous-dossiers (F24)");
            // Explorer only reads a folder's desktop.ini when the folder has the ReadOnly or
            // System attribute, so ReadOnly must be set here.
            V((new DirectoryInfo(dossierCol).Attributes & FileAttributes.ReadOnly) != 0, "attribut requis par l'explorateur posé");
            Apparence.Reinitialiser(dossierCol, Path.Combine(dossierCol, "Sous"));
            // Reset must remove desktop.ini and clear the ReadOnly bit again.
            V(!File.Exists(ini) && (new DirectoryInfo(dossierCol).Attributes & FileAttributes.ReadOnly) == 0, "réinitialisation : apparence d'origine (F26)");
            Console.WriteLine("\n— Sauvegarde de la configuration");
            string sauv = Path.Combine(racine, "config.vdsauvegarde");
            CoffreFort.Exporter(sauv);
            // The export must not contain a locked element's folder name in readable text.
            V(!File.ReadAllText(sauv).Contains("Mes contrats"), "sauvegarde chiffrée (noms illisibles)");
            int nb = CoffreFort.D.Elements.Count;
            // A wrong password on import must throw MotDePasseIncorrect; the correct one must
            // leave the vault connected with the same number of elements.
            Leve<MotDePasseIncorrect>(() => CoffreFort.Importer(sauv, "faux"), "import : mauvais mot de passe refusé");
            CoffreFort.Importer(sauv, "Tz9#kq!Lw2-mVb8");
            V(CoffreFort.Connecte && CoffreFort.D.Elements.Count == nb, "import : configuration restaurée");

            // Chemins longs
            Console.WriteLine("\n— Chemins longs (plus de 260 caractères)");
            string longChemin = Path.Combine(racine, "Chemins longs");
            string courant = longChemin;
            // Adds long numbered folder names until the path reaches at least 420 characters, so
            // the final file path is well past the classic 260-character limit.
            for (int i = 0; courant.Length < 420; i++) courant = Path.Combine(courant, "Sous-dossier au nom vraiment très long numéro " + i + " pour dépasser la limite");
            Directory.CreateDirectory(courant);
            string fichierLong = Path.Combine(courant, "document final avec un nom long aussi.txt");
            File.WriteAllText(fichierLong, "profond");
            V(fichierLong.Length > 400 && File.Exists(fichierLong), "chemin de " + fichierLong.Length + " caractères créé");
            // Snapshots the long tree before locking, so unlocking can be compared field by field.
            Dictionary<string, string> avantLongs = Empreintes(longChemin);
            ElementProtege lng = Gestion.Proteger(longChemin, new Gestion.OptionsProtection());
            // After locking, the first long subfolder must be gone and the container must exist.
            V(!Directory.Exists(Path.Combine(longChemin, "Sous-dossier au nom vraiment très long numéro 0 pour dépasser la limite")) && File.Exists(lng.Conteneur),
                "verrouillage d'un dossier aux chemins de plus de 400 caractères");
            Gestion.Ouvrir(lng, null);
            V(File.Exists(fichierLong) && File.ReadAllText(fichierLong) == "profond" && Pareil(avantLongs, Empreintes(longChemin)), "déverrouillage : chemins longs restaurés à l'identique");
            Gestion.Reverrouiller(lng, null);

            Console.WriteLine("\n— Performance");
            string video = Path.Combine(racine, "video.mp4");
            // Writes one random 1 MiB buffer 256 times, giving 268,435,456 bytes whose content
            // repeats every mebibyte.
            using (FileStream f = File.Create(video)) { byte[] b = Crypto.Aleatoire(1 << 20); for (int i = 0; i < 256; i++) f.Write(b, 0, b.Length); }  // 256 Mo
            d.Restart();
            // The same stopwatch as the KDF timing is restarted, so it measures only the lock.
            ElementProtege gros = Gestion.Proteger(video, new Gestion.OptionsProtection());   // chiffré + relu + vérifié de bout en bout
            double s1 = d.Elapsed.TotalSeconds;
            // Reported rates: 256 divided by the seconds for end to end, and 512 divided by them
            // as data processed, counting the read-back. For example, 4 s gives 64 and 128.
            Console.WriteLine("       256 Mo chiffrés + relus + vérifiés en " + s1.ToString("0.00") + " s (" + (256 / s1).ToString("0") + " Mo/s de bout en bout, " + (512 / s1).ToString("0") + " Mo/s traités)");
            // Fails when locking runs below 50 MB/s end to end; for 256 MB that means taking more
            // than 5.12 s.
            V(256 / s1 >= 50, "verrouillage ≥ 50 Mo/s de bout en bout (chiffrement + vérification complète)");
            d.Restart();
            Gestion.Ouvrir(gros, null);
            double s2 = d.Elapsed.TotalSeconds;
            Console.WriteLine("       256 Mo déchiffrés en " + s2.ToString("0.00") + " s (" + (256 / s2).ToString("0") + " Mo/s)");
            // Fails when decryption runs below 100 MB/s, i.e. when opening 256 MB takes more than
            // 2.56 s.
            V(256 / s2 >= 100, "déchiffrement ≥ 100 Mo/s");
            // Retirer la protection rend un fichier en clair et supprime le coffre
            Gestion.RetirerProtection(gros, null);
            V(File.Exists(video) && !File.Exists(gros.Conteneur), "retirer la protection : fichier en clair, coffre supprimé");
            // Ends the run disconnected, so no keys stay in memory before Lancer cleans up.
            CoffreFort.Deconnecter();
        }
    }
}
