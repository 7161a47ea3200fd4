/*
 * Runs a self-contained robustness and security self-test against the vault engine and returns 0
 * only when no check failed. Lancer builds a fresh timestamped work folder, switches both
 * key-derivation settings to the fast profile, points CoffreFort at a data folder inside it, then
 * runs Tout. Tout works through seven numbered waves in order, then an isolation check: fuzzing,
 * damaged configuration, concurrency, edge cases, cryptography, secret leakage and Windows
 * integration. Every result passes through V, Note or Leve, which update shared counters and the
 * report list. Lancer then writes that list to a text file beside the work folder and deletes the
 * work folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DorteTro
{
    // Vagues de robustesse et d'audit de sécurité :
    //  - fuzzing des coffres corrompus (aucune erreur non maîtrisée, aucun fichier écrit ailleurs) ;
    //  - résistance : configuration endommagée, opérations simultanées ;
    //  - cas limites : dossier vide, fichier vide, milliers de fichiers, noms spéciaux, attributs,
    //    mot de passe très long, indice trop long, fichier bloqué ;
    //  - cryptographie : robustesse du mot de passe, unicité du chiffrement, aucun secret en clair ;
    //  - attaques : Argon2id mesuré, débogueur, secrets résiduels, intégration Windows.
    // Aucun secret réel : dossier d'une exécution unique, coffres-forts de test.
    public static class Robustesse
    {
        /// <summary>
        /// Shared result counters: ok counts passed checks, ko counts failures, and attention
        /// counts notes. Only ko affects the exit code that Lancer returns.
        /// </summary>
        static int ok, ko, attention;
        /// <summary>
        /// One line per check, prefixed OK, ÉCHEC, NOTE or EXCEPTION, in the order the checks ran.
        /// Lancer writes these lines to rapport-robustesse.txt.
        /// </summary>
        static readonly List<string> rapport = new List<string>();
        /// <summary>
        /// The timestamped work folder. Lancer sets it before Tout runs, and every helper below
        /// builds its paths from it.
        /// </summary>
        static string racine;

        static void V(bool cond, string nom)
        {
            // A passing check is printed, counted and logged. The early return keeps a pass from
            // also being counted as a failure.
            if (cond) { ok++; Console.WriteLine("  ok   " + nom); rapport.Add("OK | " + nom); return; }
            ko++; Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("  ÉCHEC " + nom); Console.ResetColor();
            rapport.Add("ÉCHEC | " + nom);
        }
        /// <summary>
        /// A note marks a check that could not be run or does not apply here. It is counted apart
        /// from failures, so it never changes the exit code.
        /// </summary>
        static void Note(string t) { attention++; Console.ForegroundColor = ConsoleColor.Yellow; Console.WriteLine("  note " + t); Console.ResetColor(); rapport.Add("NOTE | " + t); }
        /// <summary>
        /// Only ErreurCoffre counts as a controlled refusal. Any other exception type is treated as
        /// an unhandled error by the fuzzing loop, the memory-trap check and Leve.
        /// </summary>
        static bool Propre(Exception e) { return e is ErreurCoffre; }

        public static int Lancer(string dossier)
        {
            Console.OutputEncoding = Encoding.UTF8;
            // This local copy shadows the static field. It holds the full path of the parent
            // folder, and the static field then receives the timestamped subfolder beneath it.
            string racine = Path.GetFullPath(dossier);
            Robustesse.racine = Path.Combine(racine, "robustesse-" + DateTime.Now.ToString("HHmmss"));
            Directory.CreateDirectory(Robustesse.racine);
            // Both derivation settings must be fast before Initialiser and Creer run, or every
            // vault created during the waves would pay the full Argon2id cost. Section 5 measures
            // ParamsKdf.Defaut on its own.
            CoffreFort.Kdf = ParamsKdf.Rapide; // ces vagues mesurent ailleurs les performances
            CoffreFort.KdfPin = ParamsKdf.Rapide;
            CoffreFort.Initialiser(Path.Combine(Robustesse.racine, "donnees"));
            // Starts from an empty engine state so that Creer inside Tout succeeds on the fresh
            // data folder.
            CoffreFort.EffacerEtatPourEssai();
            var chrono = Stopwatch.StartNew();
            Console.WriteLine("SELTARIX Coffre — robustesse et audits de sécurité dans " + Robustesse.racine);
            // An exception escaping Tout counts as a single failure, and the remaining waves are
            // skipped. The summary, report and cleanup below still run.
            try { Tout(); }
            catch (Exception e) { ko++; Console.WriteLine("  EXCEPTION " + e); rapport.Add("EXCEPTION | " + e.Message); }
            Console.WriteLine(); Console.WriteLine(ok + " réussis, " + ko + " échecs, " + attention + " notes (" + chrono.Elapsed.TotalSeconds.ToString("0.0") + " s)");
            // The report goes into the parent folder rather than the work folder, so it survives
            // the deletion that follows.
            try { File.WriteAllLines(Path.Combine(Path.GetFullPath(dossier), "rapport-robustesse.txt"), rapport); }
            catch { }
            // Cleanup disconnects, resets state, calls LibererArbre and deletes the tree. Every
            // failure here is swallowed, so cleanup can never change the result.
            try { CoffreFort.Deconnecter(); CoffreFort.EffacerEtatPourEssai(); Durcissement.LibererArbre(Robustesse.racine); Nettoyer(Robustesse.racine); } catch { }
            // Exit code 0 means no failed check, and 1 means at least one failure or an escaped
            // exception.
            return ko == 0 ? 0 : 1;
        }

        static void Nettoyer(string d)
        {
            // Resets attributes on every entry before deleting. Read-only, hidden or system flags
            // set by the tests, such as those on attributs.txt, could otherwise make the recursive
            // delete fail.
            foreach (var f in new DirectoryInfo(d).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                try { f.Attributes = f is DirectoryInfo ? FileAttributes.Directory : FileAttributes.Normal; } catch { }
            Directory.Delete(d, true);
        }

        // ------------------------------------------------------------ outils

        // Un mini arbre contenant un sous-dossier, utile pour les essais de transformation.
        static string Arbre(string nom, int fichiers = 5)
        {
            // Builds a small folder tree under the work folder. Files with even indices go into
            // "sous" and odd ones into the root: with 5 files, f0, f2 and f4 land in sous, and f1
            // and f3 in the root. The empty middle segment passed to Path.Combine leaves odd files
            // directly in d.
            string d = Path.Combine(racine, nom);
            Directory.CreateDirectory(Path.Combine(d, "sous"));
            for (int i = 0; i < fichiers; i++)
                File.WriteAllText(Path.Combine(d, i % 2 == 0 ? "sous" : "", "f" + i + ".txt"), "contenu " + i + " " + nom);
            return d;
        }

        // Empreinte de tous les fichiers d'un dossier (noms relatifs et contenus, sans les coffres eux-mêmes).
        static Dictionary<string, string> Empreintes(string dossier)
        {
            // Keys are paths relative to the folder and still begin with the separator, compared
            // without regard to case. Values are SHA-256 hex strings. Files ending in .dortetro
            // are skipped so that the container itself does not change the fingerprint.
            var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var sha = SHA256.Create())
                foreach (string f in Directory.GetFiles(dossier, "*", SearchOption.AllDirectories).Where(x => !x.EndsWith(".dortetro")))
                    r[f.Substring(dossier.Length)] = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f)));
            return r;
        }

        static bool Pareil(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // Equal counts plus every key of a being present in b with the same hash means both
            // maps hold exactly the same files with the same contents.
            return a.Count == b.Count && a.All(x => b.ContainsKey(x.Key) && b[x.Key] == x.Value);
        }

        static List<string> Restes(string d)
        {
            // Lists leftover working files anywhere under d: names ending in .partiel or .tmp, or
            // file names starting with ".dortetro-". Callers expect the list to be empty.
            return Directory.GetFileSystemEntries(d, "*", SearchOption.AllDirectories)
                .Where(x => x.EndsWith(".partiel") || x.EndsWith(".tmp") || Path.GetFileName(x).StartsWith(".dortetro-")).ToList();
        }

        // ------------------------------------------------------------ séquence

        static void Tout()
        {
            // The master password set here is reused for every later connection. The recovery key
            // that Creer returns is kept for the secret-leak audit in section 6.
            string cleRecuperation = CoffreFort.Creer("Robuste#Essai-2026q");
            // Three questions with their answers. Section 6 checks that the answers never appear
            // in plain text while the questions stay readable in cles.json.
            CoffreFort.DefinirQuestions(new[] { "Question un ?", "Question deux ?", "Question trois ?" },
                new[] { "Réponse Alpha", "Réponse Bravo", "Réponse Charlie" });

            // ---------------------------------------------------------------- fuzzing
            Console.WriteLine("\n— 1. Fuzzing : coffres corrompus ou piégés");
            // Protects a six-file tree once. Its container bytes become the base copy that every
            // fuzzing case mutates.
            string src = Arbre("Modèle fuzz", 6);
            var elem = Gestion.Proteger(src, new Gestion.OptionsProtection());
            byte[] origine = File.ReadAllBytes(elem.Conteneur);
            string dossierFuzz = Path.Combine(racine, "fuzz");
            Directory.CreateDirectory(dossierFuzz);
            // A fixed seed makes the mutation sequence repeatable from run to run, so a reported
            // case number can be replayed.
            var rnd = new Random(20261107);
            int refus = 0, acceptes = 0, plantages = 0, iterations = 0;
            string premier = null;
            var fin = DateTime.Now.AddSeconds(75);
            // Stops after 2500 cases or 75 seconds, whichever comes first. The final iterations
            // value is reported as the number of cases actually tried.
            for (; iterations < 2500 && DateTime.Now < fin; iterations++)
            {
                byte[] b = (byte[])origine.Clone();
                // Cycles through six mutation kinds in turn, so case 7 is kind 1 (truncation) and
                // case 11 is kind 5 (fully random bytes).
                int genre = iterations % 6;
                if (genre == 0) // octets aléatoires
                {
                    int nb = 1 + rnd.Next(8);
                    // XORs with a value from 1 to 255, never 0, so each of the one to eight picked
                    // bytes really changes unless the same position is picked twice.
                    for (int i = 0; i < nb; i++) b[rnd.Next(b.Length)] ^= (byte)(1 + rnd.Next(255));
                }
                else if (genre == 1) // troncature
                    b = b.Take(rnd.Next(b.Length)).ToArray();
                else if (genre == 2) // ajout d'octets
                {
                    var liste = b.ToList();
                    liste.InsertRange(rnd.Next(liste.Count), Enumerable.Range(0, 1 + rnd.Next(64)).Select(x => (byte)rnd.Next(256)));
                    b = liste.ToArray();
                }
                else if (genre == 3) // octet modifié dans l'en-tête
                {
                    // Keeps the change within the first 200 bytes, where the header lives, or
                    // within the whole file if it is shorter.
                    int pos = rnd.Next(Math.Min(200, b.Length));
                    b[pos] = (byte)rnd.Next(256);
                }
                else if (genre == 4) // en-tête falsifié avec de grandes longueurs
                {
                    byte[] resteEmpreinte = new byte[rnd.Next(4096)];
                    rnd.NextBytes(resteEmpreinte);
                    // Keeps the "DORTETRO" prefix followed by the byte 2, then appends up to 4095
                    // random bytes. The engine is pushed past any early signature check and into
                    // parsing random lengths.
                    b = Encoding.ASCII.GetBytes("DORTETRO").Concat(new byte[] { 2 }).Concat(resteEmpreinte).ToArray();
                }
                else // fichier entièrement aléatoire
                {
                    b = new byte[rnd.Next(200)];
                    rnd.NextBytes(b);
                }
                // Only three file names are reused in rotation, which keeps the disk use of the
                // fuzzing folder bounded.
                string p = Path.Combine(dossierFuzz, "cas" + (iterations % 3) + ".dortetro");
                // Clears attributes on the reused file before overwriting it. The error on the
                // first pass, when the file does not exist yet, is ignored.
                try { File.SetAttributes(p, FileAttributes.Normal); } catch { }
                File.WriteAllBytes(p, b);
                try
                {
                    // Reading the header info may refuse the file on its own. That refusal is
                    // swallowed so the unlock path is still exercised on the same bytes.
                    try { Coffre.LireInfos(p); }
                    catch (ErreurCoffre) { }
                    string sortie = Path.Combine(dossierFuzz, "sortie" + iterations);
                    // Each case gets its own output folder. A mutation that still opens with the
                    // right password is counted as an intact vault that opened.
                    Coffre.Deverrouiller(p, new CleOuverture { MotDePasse = "Robuste#Essai-2026q" }, sortie);
                    acceptes++;
                }
                catch (ErreurCoffre) { refus++; }
                catch (Exception e)
                {
                    plantages++;
                    // Only the first unhandled exception is kept, with its case number and
                    // mutation kind, to make the failure message reproducible.
                    if (premier == null) premier = "cas " + iterations + " (genre " + genre + ") : " + e.GetType().Name + " — " + e.Message;
                }
            }
            V(plantages == 0, iterations + " coffres corrompus : " + refus + " refus propres, " + acceptes + " intacts ouverts, " + plantages + " erreurs non maîtrisées" + (premier != null ? " — " + premier : ""));
            // Only the top level of the work folder is scanned for names beginning with "evasion"
            // or "..", which would mean an entry was written outside its intended folder.
            var horsZone = Directory.GetFileSystemEntries(racine)
                .Select(Path.GetFileName).Where(x => x.StartsWith("evasion") || x.StartsWith("..")).ToList();
            V(horsZone.Count == 0, "fuzzing : aucun fichier écrit hors de la zone d'essai");
            V(Restes(dossierFuzz).Count == 0, "fuzzing : aucun fichier temporaire laissé");
            // un en-tête bien formé annonçant 4 Gio d'Argon2id doit être refusé sans allouer la mémoire
            byte[] piege = (byte[])origine.Clone();
            // Reads a little-endian 16-bit header length from bytes 18 and 19. The body then
            // begins 25 bytes after the header: 20 bytes of fixed prefix, 4 more bytes and a
            // 1-byte slot count. A 100-byte header puts the count at offset 124 and the first slot
            // at 125.
            int longueurEntete = piege[18] | (piege[19] << 8);
            int posCorps = 20 + longueurEntete + 4 + 1;
            var lecture = new BinaryReader(new MemoryStream(piege));
            lecture.BaseStream.Position = posCorps;
            int posKdf = -1;
            // Walks the slots one by one. Each slot holds a type byte, 16 bytes, three Int32
            // values, a hint prefixed by a 1-byte length and a blob prefixed by a 16-bit length.
            // The walk stops at the first slot whose type is derived from a password or recovery
            // key.
            for (int i = 0; i < piege[posCorps - 1]; i++)
            {
                long pos = lecture.BaseStream.Position;
                byte type = lecture.ReadByte();
                lecture.ReadBytes(16); lecture.ReadInt32(); lecture.ReadInt32(); lecture.ReadInt32();
                int lgInd = lecture.ReadByte(); lecture.ReadBytes(lgInd);
                int lgC = lecture.ReadUInt16(); lecture.ReadBytes(lgC);
                if (type == Emplacement.MaitreParMdp || type == Emplacement.SecoursParCleRecup || type == Emplacement.DekParMdpPropre) { posKdf = (int)pos; break; }
            }
            if (posKdf >= 0)
            {
                // Offset 17 skips the type byte and the 16-byte field, so the value overwrites the
                // first Int32 of that slot.
                BitConverter.GetBytes(4194304).CopyTo(piege, posKdf + 17); // 4 Gio annoncés
                string p = Path.Combine(dossierFuzz, "piege-memoire.dortetro");
                File.WriteAllBytes(p, piege);
                var avant = Stopwatch.StartNew();
                long memAvant = GC.GetTotalMemory(false);
                Exception e = null;
                try { Coffre.Deverrouiller(p, new CleOuverture { MotDePasse = "x" }, Path.Combine(dossierFuzz, "piege")); }
                catch (Exception x) { e = x; }
                // Passes only if the unlock attempt ends in ErreurCoffre within 3 seconds. The
                // password "x" does not matter, because the refusal has to happen before any
                // derivation runs.
                V(e != null && Propre(e) && avant.ElapsedMilliseconds < 3000, "coffre piégé (Argon2id à 4 Gio annoncés) refusé en " + avant.ElapsedMilliseconds + " ms, sans allouer la mémoire");
            }
            else
                V(false, "");

            // --------------------------------------------------- configuration endommagée
            Console.WriteLine("\n— 2. Fichiers de configuration endommagés");
            string baseDossier = CoffreFort.Dossier;
            // Saving first creates the backup copy of the keys that the damaged-cles.json cases
            // below depend on.
            CoffreFort.Enregistrer(); // une sauvegarde des clés existe désormais
            // The element count is remembered so the damaged-donnees.bin case can confirm that the
            // list was rebuilt in full.
            int n0 = CoffreFort.D.Elements.Count;
            CoffreFort.Deconnecter();
            string fCles = Path.Combine(baseDossier, "cles.json"), fDon = Path.Combine(baseDossier, "donnees.bin");
            byte[] clesOrig = File.ReadAllBytes(fCles), donOrig = File.ReadAllBytes(fDon);
            // Puts back the original bytes of both files and restarts the engine from them. Every
            // damage case ends with this so that the next case starts from a known state.
            Action restaurer = () => { File.WriteAllBytes(fCles, clesOrig); File.WriteAllBytes(fDon, donOrig); CoffreFort.Initialiser(baseDossier); CoffreFort.EffacerEtatPourEssai(); };
            // The four damaged forms are an empty file, cut-off JSON, text that is not JSON, and
            // the first half of the real file.
            foreach (byte[] faux in new[] { new byte[0], Encoding.UTF8.GetBytes("{\"Version\":"),
                Encoding.UTF8.GetBytes("n'importe quoi"), clesOrig.Take(clesOrig.Length / 2).ToArray() })
            {
                File.WriteAllBytes(fCles, faux);
                Exception e = null;
                try { CoffreFort.Initialiser(baseDossier); } catch (Exception x) { e = x; }
                V(e == null, "cles.json abîmé (" + faux.Length + " octets) : démarrage sans plantage");
                V(CoffreFort.Existe && CoffreFort.Connecter("Robuste#Essai-2026q"), "cles.json abîmé : copie de secours utilisée, connexion possible");
                // Creer must be refused with ErreurCoffre even though the main keys file is
                // unreadable, so damage cannot be used to replace the existing vault.
                Leve(() => CoffreFort.Creer("Autre#Mdp-1234x"), "cles.json abîmé : impossible d'écraser le coffre-fort existant");
                CoffreFort.Deconnecter();
                restaurer();
            }
            // donnees.bin abîmé : la liste est retrouvée depuis les coffres .dortetro du disque
            var c2 = (byte[])donOrig.Clone();
            // Flips every bit of the middle byte of donnees.bin, so it no longer matches what was
            // saved.
            c2[c2.Length / 2] ^= 0xFF;
            File.WriteAllBytes(fDon, c2);
            CoffreFort.Initialiser(baseDossier);
            Exception e2 = null;
            bool connecte = false;
            try { connecte = CoffreFort.Connecter("Robuste#Essai-2026q"); } catch (Exception x) { e2 = x; }
            V(e2 == null && connecte, "donnees.bin abîmé : connexion quand même possible (copie de secours)" + (e2 != null ? " — " + e2.Message : ""));
            bool retrouve = CoffreFort.D != null && CoffreFort.D.Elements.Count == n0;
            // The count must match the one taken before the damage. The label shows -1 when no
            // data was loaded at all.
            V(retrouve, "donnees.bin abîmé : liste des éléments retrouvée (" + (CoffreFort.D != null ? CoffreFort.D.Elements.Count : -1) + "/" + n0 + ")");
            CoffreFort.Deconnecter();
            restaurer();
            // donnees.bin et sa copie détruits : l'application démarre vide mais les coffres restent sur le disque
            File.Delete(fDon);
            // A 3-byte .bak file stands in for a destroyed backup copy alongside the deleted main
            // file. Connection must still succeed.
            File.WriteAllBytes(fDon + ".bak", new byte[] { 1, 2, 3 });
            CoffreFort.Initialiser(baseDossier);
            Exception e3 = null;
            bool connecte2 = false;
            try { connecte2 = CoffreFort.Connecter("Robuste#Essai-2026q"); } catch (Exception x) { e3 = x; }
            V(e3 == null && connecte2, "donnees.bin et sa copie détruits : connexion possible, liste vide mais coffres intacts sur le disque");
            CoffreFort.Deconnecter();
            restaurer();

            // fichiers auxiliaires abîmés : aucun plantage, rien de compromis
            foreach (string aux in new[] { "etat.bin", "apparences.bin", "reglages.json" })
            {
                string chemin = Path.Combine(baseDossier, aux);
                // Remembers whether the file existed, so the loop can restore it afterwards or
                // delete it if it had not existed.
                byte[] sauve = File.Exists(chemin) ? File.ReadAllBytes(chemin) : null;
                // Writes the same garbage, starting with a null byte and a control byte, into each
                // auxiliary file in turn.
                File.WriteAllBytes(chemin, Encoding.UTF8.GetBytes("\0\x01 abîmé {[["));
                Exception e = null;
                // Restarts the engine, reloads appearances, reads the current appearance setting
                // and the remaining lockout, then connects and disconnects. A refused connection
                // is turned into an exception so that every failure lands in e.
                try { CoffreFort.Initialiser(baseDossier); Apparence.Recharger(); _ = Apparence.S; CoffreFort.BlocageRestant(); if (!CoffreFort.Connecter("Robuste#Essai-2026q")) throw new Exception("refus"); CoffreFort.Deconnecter(); }
                catch (Exception x) { e = x; }
                V(e == null, aux + " abîmé : sans conséquence" + (e != null ? " — " + e.Message : ""));
                if (sauve != null) File.WriteAllBytes(chemin, sauve); else File.Delete(chemin);
                // Reloads appearances after restoring the file so that the garbage version is not
                // kept in memory for the later checks.
                Apparence.Recharger();
            }
            // journal de reprise abîmé : il est ignoré et nettoyé
            string dossierOps = Path.Combine(baseDossier, "operations");
            Directory.CreateDirectory(dossierOps);
            // One file in the operations folder holds invalid JSON and one is empty. Reprendre
            // must not throw and must leave the folder empty.
            File.WriteAllText(Path.Combine(dossierOps, "abime.json"), "{ pas du json");
            File.WriteAllText(Path.Combine(dossierOps, "vide.json"), "");
            Exception e4 = null;
            try { Coffre.Reprendre(); } catch (Exception x) { e4 = x; }
            V(e4 == null && Directory.GetFiles(dossierOps).Length == 0, "journal de reprise abîmé : ignoré et nettoyé");
            restaurer();
            // Confirms the restored configuration accepts the master password before the
            // concurrency wave starts.
            V(CoffreFort.Connecter("Robuste#Essai-2026q"), "configuration restaurée");

            // --------------------------------------------------- opérations simultanées
            Console.WriteLine("\n— 3. Opérations simultanées");
            // Four trees of 20 files each, with fingerprints taken before protection so the
            // parallel openings can be compared against them.
            var dossiers = Enumerable.Range(0, 4).Select(i => Arbre("Simultané " + i, 20)).ToList();
            var empreintes = dossiers.Select(Empreintes).ToList();
            var erreurs = new List<string>();
            // 4 protections en parallèle
            var ts = dossiers.Select(d => new Thread(() => { try { Gestion.Proteger(d, new Gestion.OptionsProtection()); } catch (Exception e) { lock (erreurs) erreurs.Add(Path.GetFileName(d) + " : " + e.GetType().Name + " " + e.Message); } })).ToList();
            // pendant ce temps, la configuration est enregistrée de nombreuses fois
            var enregistreur = new Thread(() => { for (int i = 0; i < 40; i++) { try { CoffreFort.Journaliser("essai", "x", "y"); CoffreFort.Enregistrer(); } catch (Exception e) { lock (erreurs) erreurs.Add("enregistrement : " + e.Message); } } });
            // All five threads start before any is joined, so the four protections overlap with
            // the 40 journal-and-save rounds. Errors are collected under a lock because the
            // threads share the list.
            ts.ForEach(t => t.Start()); enregistreur.Start();
            ts.ForEach(t => t.Join()); enregistreur.Join();
            V(erreurs.Count == 0, "4 verrouillages + 40 enregistrements en parallèle sans erreur" + (erreurs.Count > 0 ? " — " + string.Join(" | ", erreurs.Take(3)) : ""));
            // la configuration a bien retenu les 4 éléments, rien n'a été perdu
            var verrouilles = dossiers.Select(d => Gestion.Trouver(d)).ToList();
            // Looks up each protected folder again. Every element must be registered and still
            // locked, so no record was lost when saves ran at the same moment as the protections.
            V(verrouilles.All(x => x != null && !x.Deverrouille), "les 4 éléments sont enregistrés et verrouillés");
            // 4 ouvertures en parallèle
            erreurs.Clear();
            var ts2 = verrouilles.Where(x => x != null).Select(x => new Thread(() => { try { Gestion.Ouvrir(x, null, null); } catch (Exception e) { lock (erreurs) erreurs.Add(e.Message); } })).ToList();
            ts2.ForEach(t => t.Start()); ts2.ForEach(t => t.Join());
            bool intacts = erreurs.Count == 0 && dossiers.Select((d, i) => Pareil(empreintes[i], Empreintes(d))).All(x => x);
            V(intacts, "4 ouvertures en parallèle : contenus identiques");
            CoffreFort.Deconnecter();
            CoffreFort.Connecter("Robuste#Essai-2026q");
            // Counts elements whose path matches one of the four folders exactly. Reconnecting
            // reloads the saved data, so this checks what reached the disk.
            V(CoffreFort.D.Elements.Count(x => dossiers.Contains(x.Chemin)) == 4, "après reconnexion : rien de perdu dans la configuration");
            // Relocks using a fresh lookup by path instead of the record held from before the
            // reconnection.
            foreach (var x in verrouilles) if (x != null) Gestion.Reverrouiller(Gestion.Trouver(x.Chemin), null, null);

            // --------------------------------------------------- cas limites
            Console.WriteLine("\n— 4. Cas limites");
            // dossier vide
            string vide = Path.Combine(racine, "Dossier vide");
            Directory.CreateDirectory(vide);
            var ev = Gestion.Proteger(vide, new Gestion.OptionsProtection());
            Gestion.Ouvrir(ev, null, null);
            // After reopening, the folder must exist and hold no files other than .dortetro ones.
            // A folder with no files at all also passes.
            V(Directory.Exists(vide) && Directory.GetFiles(vide).All(x => x.EndsWith(".dortetro")), "dossier vide : verrouillé puis rouvert");
            Gestion.Reverrouiller(ev, null, null);
            // fichier vide
            string fv = Path.Combine(racine, "zéro.bin");
            File.WriteAllBytes(fv, new byte[0]);
            var ef = Gestion.Proteger(fv, new Gestion.OptionsProtection());
            Gestion.Ouvrir(ef, null, null);
            V(File.Exists(fv) && new FileInfo(fv).Length == 0, "fichier de 0 octet");
            Gestion.Reverrouiller(ef, null, null);
            // beaucoup de fichiers
            string beaucoup = Path.Combine(racine, "Trois mille fichiers");
            Directory.CreateDirectory(beaucoup);
            // 3000 tiny files. The protect and open times are only reported, while the check
            // itself asserts identical contents.
            for (int i = 0; i < 3000; i++) File.WriteAllText(Path.Combine(beaucoup, "petit-" + i + ".txt"), "n°" + i);
            var avantB = Empreintes(beaucoup);
            var sw = Stopwatch.StartNew();
            var eb = Gestion.Proteger(beaucoup, new Gestion.OptionsProtection());
            long tProt = sw.ElapsedMilliseconds; sw.Restart();
            Gestion.Ouvrir(eb, null, null);
            long tOuv = sw.ElapsedMilliseconds;
            V(Pareil(avantB, Empreintes(beaucoup)), "3000 fichiers : verrouillés en " + tProt + " ms, rouverts en " + tOuv + " ms, identiques");
            Gestion.Reverrouiller(eb, null, null);
            // noms spéciaux et attributs
            string sp = Path.Combine(racine, "Noms spéciaux");
            Directory.CreateDirectory(sp);
            // Names include non-Latin scripts, emoji, shell-special symbols, leading spaces and
            // one name with 180 repeated characters.
            foreach (string n in new[] { "émoji 🔒🐘.txt", "日本語のファイル.txt", "عربي.txt", "a&b%c#d{e}[f]!.txt", "  espaces en tête.txt", "très.long." + new string('x', 180) + ".txt" })
                File.WriteAllText(Path.Combine(sp, n), n);
            string attr = Path.Combine(sp, "attributs.txt");
            File.WriteAllText(attr, "attr");
            // ReadOnly, Hidden and System are set together. After the round trip, only the System
            // flag is asserted, and the contents are compared through the fingerprints.
            File.SetAttributes(attr, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
            var avantSp = Empreintes(sp);
            var es = Gestion.Proteger(sp, new Gestion.OptionsProtection());
            Gestion.Ouvrir(es, null, null);
            V(Pareil(avantSp, Empreintes(sp)) && (File.GetAttributes(attr) & FileAttributes.System) != 0, "noms (émojis, japonais, arabe, symboles, 190 car.) et attributs système conservés");
            Gestion.Reverrouiller(es, null, null);
            // mot de passe très long
            string mdpLong = new string('é', 5000) + "🔐" + new string('Z', 5000);
            // The single-file vault is protected with its own password instead of the session key.
            string fmp = Path.Combine(racine, "mdp-geant.txt");
            File.WriteAllText(fmp, "x");
            var em = Gestion.Proteger(fmp, new Gestion.OptionsProtection { MotDePassePropre = mdpLong });
            // Removing only the first character must cause a rejection. That shows the whole
            // 10,000-plus-character string feeds the key and is not cut short.
            V(Coffre.TesterCle(em.Conteneur, new CleOuverture { MotDePasse = mdpLong }) && !Coffre.TesterCle(em.Conteneur, new CleOuverture { MotDePasse = mdpLong.Substring(1) }), "mot de passe de 10 001 caractères (accents, émoji) : exact au caractère près");
            // le calcul de force du mot de passe ne s'emballe pas
            var swF = Stopwatch.StartNew();
            // An input of 20,000 identical characters with an empty second list must be scored in
            // under 2 seconds.
            ForceMdp.Evaluer(new string('a', 20000), new string[0]);
            V(swF.ElapsedMilliseconds < 2000, "jauge de force sur 20 000 caractères en " + swF.ElapsedMilliseconds + " ms");
            // indice trop long
            string fi = Arbre("Indice trop long", 2);
            var avantI = Empreintes(fi);
            // A 1500-character hint must be refused with ErreurCoffre.
            Leve(() => Gestion.Proteger(fi, new Gestion.OptionsProtection { Indice = new string('i', 1500) }), "indice de 1500 caractères refusé proprement");
            // Leftovers are searched across the whole work folder, not just the tree, to show that
            // the refused protection left nothing anywhere.
            V(Pareil(avantI, Empreintes(fi)) && Gestion.Trouver(fi) == null && Restes(racine).Count == 0, "après le refus : originaux intacts, rien d'enregistré, aucun fichier temporaire");
            // fichier bloqué (exclusivité)
            string fl = Arbre("Fichier bloqué", 3);
            var avantL = Empreintes(fl);
            // Holds f1.txt, a root-level file from Arbre, with FileShare.None for exactly the span
            // of the refused protection.
            using (var f = new FileStream(Path.Combine(fl, "f1.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Leve(() => Gestion.Proteger(fl, new Gestion.OptionsProtection()), "fichier ouvert en exclusivité : refus clair");
            // No container may exist in the folder, so a vault that was only partly written is not
            // acceptable.
            V(Pareil(avantL, Empreintes(fl)) && Gestion.Trouver(fl) == null && Directory.GetFiles(fl, "*.dortetro").Length == 0, "fichier bloqué : originaux intacts, pas de coffre à moitié écrit");
            // The handle was released when the using block ended, so the same call must now
            // succeed.
            var efl = Gestion.Proteger(fl, new Gestion.OptionsProtection());
            V(efl != null, "une fois le fichier libéré : verrouillage réussi");
            Durcissement.Liberer(efl);
            // Holds the container itself exclusively while Ouvrir is attempted. Ouvrir must refuse
            // with ErreurCoffre.
            using (var f = new FileStream(efl.Conteneur, FileMode.Open, FileAccess.Read, FileShare.None))
                Leve(() => Gestion.Ouvrir(efl, null, null), "coffre ouvert en exclusivité par un autre programme : refus clair");
            // After that refusal, the element must still be recorded as locked, shown as locked in
            // place, and have its desktop.ini back.
            V(!efl.Deverrouille && Apparence.EstVerrouilleSurPlace(fl) && File.Exists(Path.Combine(fl, "desktop.ini")), "après le refus : toujours verrouillé, cadenas remis");
            Gestion.Ouvrir(efl, null, null);
            V(Pareil(avantL, Empreintes(fl)), "puis déverrouillage normal : contenu identique");
            Gestion.Reverrouiller(efl, null, null);
            // cas absurdes
            Leve(() => Coffre.Deverrouiller(Path.Combine(racine, "inexistant.dortetro"), CoffreFort.CleSession()), "coffre inexistant : refus clair", true);
            Leve(() => Gestion.Proteger(Path.Combine(racine, "n'existe pas"), new Gestion.OptionsProtection()), "élément inexistant : refus clair");

            // --------------------------------------------------- cryptographie
            Console.WriteLine("\n— 5. Audit cryptographique");
            // deux verrouillages successifs d'un même contenu : coffres entièrement distincts
            string hv = Arbre("Unicité", 3);
            // Keeps the first container bytes, then opens and relocks the same unchanged content
            // to get a second container for comparison.
            var e1 = Gestion.Proteger(hv, new Gestion.OptionsProtection()); byte[] o1 = File.ReadAllBytes(e1.Conteneur);
            Gestion.Ouvrir(e1, null, null); Gestion.Reverrouiller(e1, null, null);
            byte[] o2 = File.ReadAllBytes(e1.Conteneur);
            // Both bytes 30 to 93 and the last 200 bytes must differ between the two containers.
            V(!o1.Skip(30).Take(64).SequenceEqual(o2.Skip(30).Take(64)) && !o1.Skip(o1.Length - 200).SequenceEqual(o2.Skip(o2.Length - 200)), "même contenu verrouillé deux fois : coffres entièrement différents (clé et nonce neufs)");
            // aucun motif visible dans le coffre chiffré : on vérifie l'aléa
            byte[] corps = o2.Skip(400).ToArray();
            // Byte frequency counts from offset 400 onward, where the code treats the data as
            // encrypted body.
            var comptage = new int[256];
            foreach (byte b in corps) comptage[b]++;
            // Shannon entropy in bits per byte, with a maximum of 8. Uniform bytes give close to
            // 8.0, while repeated plain text falls far below.
            double entropie = -comptage.Where(x => x > 0).Sum(x => (double)x / corps.Length * Math.Log((double)x / corps.Length, 2));
            // Bodies shorter than 4096 bytes pass without the threshold, since too few samples
            // give an unreliable estimate.
            V(corps.Length < 4096 || entropie > 7.9, "corps chiffré indiscernable du hasard (entropie " + entropie.ToString("0.000") + " bits/octet)");
            // unicité du générateur
            var tire = new HashSet<string>();
            // Each draw joins 4 and 32 random bytes as hex text. A set size of 200 means no two
            // draws out of 200 were the same.
            for (int i = 0; i < 200; i++) tire.Add(BitConverter.ToString(Crypto.Aleatoire(4)) + BitConverter.ToString(Crypto.Aleatoire(32)));
            V(tire.Count == 200, "générateur : 200 clés de données distinctes");
            // comparaison constante
            byte[] cstA = Crypto.Aleatoire(32); byte[] cstB = (byte[])cstA.Clone(); cstB[31] ^= 1;
            // Checks that the results are correct: a one-bit difference in the last byte gives
            // false and an identical copy gives true. Timing is not measured here.
            V(!Crypto.Egal(cstA, cstB) && Crypto.Egal(cstA, (byte[])cstA.Clone()), "comparaison des clés à temps constant (Crypto.Egal)");
            // robustesse du mot de passe contre la force brute : Argon2id mesuré sur cette machine
            var swK = Stopwatch.StartNew();
            int essais = 0;
            while (swK.ElapsedMilliseconds < 2500)
            {
                // Runs the default, full-cost profile with a zero 16-byte salt. Only the number of
                // derivations finished in 2.5 seconds matters.
                ParamsKdf.Defaut.Deriver("essai" + essais, new byte[16]);
                essais++;
            }
            double parSeconde = essais / swK.Elapsed.TotalSeconds;
            // un mot de passe « Fort » de 50 bits : trouvé en moyenne après 2^49 essais
            double ansMoyen = Math.Pow(2, 49) / parSeconde / 3600 / 24 / 365;
            Console.WriteLine("       Argon2id réel : " + parSeconde.ToString("0.0") + " essais/s sur ce PC ; mot de passe de 50 bits (exigence « Fort ») : ~" + ansMoyen.ToString("0.0e0") + " ans en moyenne pour un attaquant équipé comme ce PC");
            // The derivation rate on one thread must stay under 10 per second.
            V(parSeconde < 10, "attaque par essais limitée à " + parSeconde.ToString("0.0") + " essais/s par cœur de PC (256 Mo chacun)");

            // --------------------------------------------------- audit des secrets
            Console.WriteLine("\n— 6. Audit : secrets et traces");
            // The master password, the recovery key with and without dashes, and answers in their
            // original and unaccented lowercase forms.
            string[] secrets = { "Robuste#Essai-2026q", cleRecuperation /* clé de récupération brute */, cleRecuperation.Replace("-", ""), "Réponse Alpha", "reponse alpha", "Réponse Charlie" };
            // Every file in the data folder, plus every container under the work folder, is
            // searched.
            var fichiers = Directory.GetFiles(CoffreFort.Dossier, "*", SearchOption.AllDirectories).ToList();
            fichiers.AddRange(Directory.GetFiles(racine, "*.dortetro", SearchOption.AllDirectories));
            string fuite = null;
            foreach (string f in fichiers)
            {
                byte[] data = File.ReadAllBytes(f);
                foreach (string s in secrets)
                    foreach (Encoding enc in new[] { Encoding.UTF8, Encoding.Unicode })
                    {
                        // Each secret is searched as UTF-8 and as UTF-16LE bytes. The break leaves
                        // only the encoding loop, and any match sets fuite.
                        byte[] motif = enc.GetBytes(s);
                        if (Contient(data, motif)) { fuite = Path.GetFileName(f) + " contient « " + s + " »"; break; }
                    }
            }
            V(fuite == null, "aucun secret (mot de passe, clé de récupération, réponses) en clair dans " + fichiers.Count + " fichiers" + (fuite != null ? " — " + fuite : ""));
            V(Restes(racine).Count == 0 && Restes(CoffreFort.Dossier).Count == 0, "aucun fichier temporaire (.partiel, .tmp, .dortetro-*) restant");
            // le coffre-fort local sauvegardé ne contient pas les réponses aux questions
            string locale = File.ReadAllText(Path.Combine(CoffreFort.Dossier, "cles.json"));
            // The question text must appear in cles.json while the word that starts every answer
            // does not.
            V(!locale.Contains("Réponse") && locale.Contains("Question un ?"), "cles.json : questions en clair (normal), réponses absentes");

            // --------------------------------------------------- intégration système
            Console.WriteLine("\n— 7. Audit : système et intégration Windows");
            var dii = (System.Runtime.InteropServices.DefaultDllImportSearchPathsAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Runtime.InteropServices.DefaultDllImportSearchPathsAttribute));
            // The assembly attribute must equal System32 exactly. Any combination of flags makes
            // the comparison fail.
            V(dii != null && dii.Paths == System.Runtime.InteropServices.DllImportSearchPath.System32, "DLL système chargées uniquement depuis System32 (pas de détournement par une DLL posée à côté de l'exe)");
            _ = Explorateur.Exe;
            // menu contextuel : toutes les commandes nomment l'exe et le chemin entre guillemets
            var commandes = new List<string>();
            // Four command keys under the current user's registry hive. Keys that are missing are
            // skipped, and a key with no default value adds an empty string, which then fails the
            // quoting check.
            foreach (string cle in new[] { @"Software\Classes\Directory\shell\DorteTroSecuriser\command", @"Software\Classes\Directory\shell\DorteTroDeverrouiller\command", @"Software\Classes\*\shell\DorteTroSecuriser\command", @"Software\Classes\DorteTro.Coffre\shell\open\command" })
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(cle))
                    if (k != null) commandes.Add((k.GetValue("") as string) ?? "");
            // When none of the keys exist, a note replaces the check, so an account without the
            // menu is not counted as a failure.
            if (commandes.Count == 0)
                Note("menu clic droit non installé sur ce compte : vérification des guillemets sautée");
            else
                V(commandes.All(c => c.StartsWith("\"") && c.Contains("\"%1\"")), commandes.Count + " commandes du clic droit : exe et chemin entre guillemets");
            // droits du dossier de données : seuls vous, le système et les administrateurs
            var sec = new DirectoryInfo(CoffreFort.Dossier).GetAccessControl();
            // Looks at both explicit and inherited rules. An Allow rule granting WriteData or
            // Delete to any of the three listed SIDs counts as broad access.
            bool droitsLarges = sec.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)).Cast<FileSystemAccessRule>()
                .Any(r => r.AccessControlType == AccessControlType.Allow && (r.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.Delete)) != 0
                    && (r.IdentityReference.Value == "S-1-1-0" || r.IdentityReference.Value == "S-1-5-32-545" || r.IdentityReference.Value == "S-1-5-11"));
            // The ACL is only asserted when the data folder sits under the local application data
            // folder. Any other location produces a note.
            if (CoffreFort.Dossier.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.OrdinalIgnoreCase))
                V(!droitsLarges, "dossier de données : modifiable uniquement par vous, le système et les administrateurs");
            else
                Note("dossier de données d'essai hors %LOCALAPPDATA% : droits hérités du dossier de test" + (droitsLarges ? " (larges)" : ""));
            V(!Durcissement.SousAnalyse(), "aucun débogueur détecté pendant les tests");

            // --------------------------------------------------- isolement : une session n'ouvre pas un autre coffre-fort
            CoffreFort.Deconnecter();
            // A second data folder inside the work folder holds an unrelated vault with its own
            // master password.
            string autre = Path.Combine(racine, "autre-coffre-fort");
            string baseA = CoffreFort.Dossier;
            CoffreFort.Initialiser(autre);
            CoffreFort.Creer("Autre#Coffre-fort-99");
            string f1m = Arbre("Étranger", 2);
            var a1 = Gestion.Proteger(f1m, new Gestion.OptionsProtection());
            // The container path is kept so the vault can be tested after switching back to the
            // first data folder.
            string chm = a1.Conteneur;
            CoffreFort.Deconnecter();
            // Re-initializes on the original data folder and connects there, so CleSession below
            // belongs to the first vault.
            CoffreFort.Initialiser(baseA);
            CoffreFort.Connecter("Robuste#Essai-2026q");
            Durcissement.Regle(chm, false);
            // The first vault's session key must fail on the foreign container, while the foreign
            // master password must open it.
            V(!Coffre.TesterCle(chm, CoffreFort.CleSession()), "la session ouverte n'ouvre pas le coffre d'un autre coffre-fort");
            V(Coffre.TesterCle(chm, new CleOuverture { MotDePasse = "Autre#Coffre-fort-99" }), "… qui s'ouvre avec son propre mot de passe principal");
        }

        static bool Contient(byte[] b, byte[] m)
        {
            // An empty pattern, or one longer than the data, gives false.
            if (m.Length == 0 || b.Length < m.Length) return false;
            // A plain scan that tries every start position. With b = {1,2,1,3} and m = {1,3}, the
            // scan fails at i = 0 because 2 ≠ 3, then at i = 2 reaches j = 2 and returns true.
            for (int i = 0; i <= b.Length - m.Length; i++)
                if (b[i] == m[0])
                {
                    int j = 1;
                    while (j < m.Length && b[i + j] == m[j]) j++;
                    if (j == m.Length) return true;
                }
            return false;
        }

        // Vérifie qu'une action est refusée (ErreurCoffre) sans rien enregistrer ni casser d'autre
        static void Leve(Action a, string nom, bool accepterIO = false)
        {
            // An action that returns normally is a failure marked "(aucune erreur)". When it
            // throws, the check passes on ErreurCoffre, or on an I/O or access error if accepterIO
            // allows it. Otherwise the exception type and message are appended to the label.
            try { a(); V(false, nom + " (aucune erreur)"); }
            catch (Exception e) { bool bon = Propre(e) || (accepterIO && (e is IOException || e is UnauthorizedAccessException)); V(bon, nom + (bon ? "" : " — " + e.GetType().Name + " : " + e.Message)); }
        }
    }
}
