/*
 * Keeps a local store locked behind a random 32-byte master key and a random 32-byte backup key.
 * Each way of unlocking (password, recovery key, three security answers, PIN, Windows Hello) holds
 * its own wrapped copy of one of these keys in a JSON key file. The element list and the journal
 * live in a data file encrypted with a key derived from the master. Every Connecter* method checks
 * the lockout, unwraps the master, then calls Ouvrir, ExigerCode (except for the recovery key),
 * Reussite and VerifierLienDoubleAuth, in that order. Failures are counted in a security state
 * kept both in a protected file and in a registry value. Key, data, state and settings files are
 * written through EcrireAtomique under the shared Verrou, and Initialiser must run before anything
 * else.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DorteTro
{
    public static class CoffreFort
    {
        /// <summary>
        /// Number of failures per lockout step: Echec starts a lockout at every multiple of this
        /// value (5, 10, 15, …) of the durable failure counter.
        /// </summary>
        public const int MaxEchecs = 5;

        /// <summary>
        /// Session keys, non-null only while connected. Ouvrir sets them, and Deconnecter or
        /// FermerSansEnregistrer erase and clear them. Each can unwrap the other through
        /// MaitreParSecours and SecoursParMaitre.
        /// </summary>
        static byte[] maitre, secours;

        /// <summary>
        /// Folder holding every store file. The path properties below are recomputed on each read,
        /// so changing this value through Initialiser also moves all the files.
        /// </summary>
        public static string Dossier = System.IO.Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "SELTARIX Coffre");
        /// <summary>
        /// Parsed key file, or null when neither cles.json nor its .bak passed the checks in
        /// LireCles.
        /// </summary>
        public static FichierCles Cles;
        /// <summary>
        /// Decrypted data for the open session. It is null before Reussite loads it and after
        /// Deconnecter, and Journaliser uses that null to queue entries instead.
        /// </summary>
        public static Donnees D;
        /// <summary>
        /// Set by Initialiser when the key file is present and non-empty but neither it nor its
        /// backup could be read; Creer refuses to run while this is true.
        /// </summary>
        public static bool ClesIllisibles;
        /// <summary>
        /// Callback that ExigerCode uses to obtain the 6-digit code. If it is null, throws, or
        /// returns an empty string, the login is refused.
        /// </summary>
        public static Func<string> DemanderCode;
        /// <summary>
        /// Parameters used for new password, recovery-key and security-answer slots. Existing slots
        /// keep the parameters stored inside them (em.Kdf), so changing this only affects slots
        /// written later.
        /// </summary>
        public static ParamsKdf Kdf = ParamsKdf.Defaut;     // force des mots de passe
        /// <summary>
        /// Parameters for the PIN: 128 × 1024 KiB = 128 MiB of memory, 3 passes, 4 lanes. They are
        /// not stored with the PIN, so changing them makes any existing PIN stop unlocking.
        /// </summary>
        public static ParamsKdf KdfPin = new ParamsKdf { MemoireKio = 128 * 1024, Passes = 3, Voies = 4 }; // PIN local : verrou rapide

        // Toutes les écritures des fichiers du coffre passent par ce verrou, qui est réentrant.
        public static readonly object Verrou = new object();

        /// <summary>
        /// Display settings readable before login. They are replaced with defaults when
        /// reglages.json is missing, unreadable or deserializes to null.
        /// </summary>
        public static ReglagesPublics Publics = new ReglagesPublics();
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that a large data file or export is not
        /// rejected by the serializer's default length limit.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Must be called before anything else. It fixes the folder, loads the public settings,
        /// then loads the key file with a fallback to its backup, and finally applies the language.
        /// </summary>
        public static void Initialiser(string dossier = null)
        {
            // A null argument keeps the current folder, either the default under
            // LocalApplicationData or a value set earlier.
            if (dossier != null) Dossier = dossier;
            System.IO.Directory.CreateDirectory(Dossier);
            // The operations folder is placed inside Dossier, so it follows the same override.
            Coffre.DossierOperations = System.IO.Path.Combine(Dossier, "operations");

            // Le fichier des réglages peut être édité à la main : un JSON invalide ou des
            // valeurs absurdes ne doivent jamais empêcher l'ouverture de l'application.
            try
            {
                // `?? new` covers a file containing just "null", which deserializes without error
                // to a null object.
                if (System.IO.File.Exists(FPublics))
                    Publics = Json.Deserialize<ReglagesPublics>(
                              System.IO.File.ReadAllText(FPublics)) ?? new ReglagesPublics();
            }
            catch { Publics = new ReglagesPublics(); }

            // LireCles returns null for a missing file as well as for a damaged one, and the two
            // cases are told apart below.
            Cles = LireCles(FCles);
            // Reset on every call, so a later successful Initialiser clears a flag set by an
            // earlier one.
            ClesIllisibles = false;
            if (Cles == null)
            {
                // Fichier courant abîmé ou absent : on retombe sur la sauvegarde valide
                // tenue à jour à chaque écriture.
                var copieSecours = LireCles(FCles + ".bak");
                if (copieSecours != null)
                {
                    // The backup is used in memory even when restoring it to disk fails below; the
                    // next EnregistrerCles rewrites both files anyway.
                    Cles = copieSecours;
                    // The damaged file is copied aside with a timestamp suffix before being
                    // overwritten from the backup, so its bytes stay available. Any error in this
                    // block is ignored, because the keys are already loaded.
                    try
                    {
                        if (System.IO.File.Exists(FCles))
                            System.IO.File.Copy(FCles, FCles + ".endommage-" +
                                DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
                        // Restores the main file from the backup's exact bytes through the atomic
                        // write, rather than reserializing the object.
                        EcrireAtomique(FCles, System.IO.File.ReadAllBytes(FCles + ".bak"));
                    }
                    catch { }
                }
                else
                    // Des clés existent mais aucune sauvegarde n'est saine. On le SIGNALE
                    // au lieu de proposer silencieusement « créer un nouveau coffre » qui
                    // écraserait les clés existantes.
                    ClesIllisibles = System.IO.File.Exists(FCles)
                                     && new System.IO.FileInfo(FCles).Length > 0;
            }

            // Runs even when no keys are found, so the password or creation screen uses the chosen
            // language.
            Textes.Langue = Publics.Langue;
        }

        /// <summary>
        /// A store counts as existing only when a password slot is loaded. Every successful
        /// LireCles result has one, so this is equivalent to Cles != null after Initialiser.
        /// </summary>
        public static bool Existe => Cles != null && Cles.EmplMdp != null;
        /// <summary>
        /// Connected means the master key is in memory, whether or not D has been loaded yet.
        /// </summary>
        public static bool Connecte => maitre != null;
        /// <summary>
        /// Decodes the stored base64 on every read, so each caller gets a fresh array that it may
        /// change freely.
        /// </summary>
        public static byte[] IdCoffreFort => Cles == null ? null : Convert.FromBase64String(Cles.IdCoffreFort);

        // ---------- fichiers ----------

        static string FCles => System.IO.Path.Combine(Dossier, "cles.json");
        /// <summary>
        /// Encrypted data file. Its content is the output of Crypto.Envelopper with the key from
        /// CleDonnees and the label "donnees".
        /// </summary>
        static string FDonnees => System.IO.Path.Combine(Dossier, "donnees.bin");
        /// <summary>
        /// Security state file (counters, lockout, pending journal). It is protected with
        /// Crypto.Proteger and mirrored in the registry by EcrireEtat.
        /// </summary>
        static string FEtat => System.IO.Path.Combine(Dossier, "etat.bin");
        // Réglages d'affichage, lisibles AVANT la connexion (langue de l'écran du mot de passe).
        static string FPublics => System.IO.Path.Combine(Dossier, "reglages.json");

        /// <summary>Écriture atomique : tout ou rien. Empêche la corruption du coffre si
        /// l'ordinateur s'éteint ou plante en pleine écriture.</summary>
        internal static void EcrireAtomique(string f, byte[] b)
        {
            // Holding Verrou makes writes from different threads run one after another. Because C#
            // locks are reentrant, callers that already hold it (Enregistrer) can call in again.
            lock (Verrou)
            {
                // Nom du temporaire unique : plusieurs écritures peuvent avoir lieu en même
                // temps, et un nom fixe ferait s'écraser ou échouer leurs écritures.
                string tmp = f + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                // The temporary file is opened with CreateNew, so an existing name throws instead
                // of being overwritten, and FileShare.None keeps other handles out while writing.
                try
                {
                    using (var s = new System.IO.FileStream(tmp, System.IO.FileMode.CreateNew,
                        System.IO.FileAccess.Write, System.IO.FileShare.None, 4096,
                        System.IO.FileOptions.WriteThrough))
                    {
                        // WriteThrough together with Flush(true) asks the OS to push the bytes to
                        // the disk before the swap, so the replacement never points at data still
                        // held in cache.
                        s.Write(b, 0, b.Length);
                        s.Flush(true);
                    }
                    // File.Replace swaps in the new content in one step when the target exists.
                    // Move is used for a first write, since Replace needs an existing target.
                    if (System.IO.File.Exists(f)) System.IO.File.Replace(tmp, f, null);
                    else System.IO.File.Move(tmp, f);
                }
                finally { try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { } }
            }
        }

        /// <summary>Chaque écriture des clés et des données tient une copie de secours
        /// valide (.bak).</summary>
        static void EcrireAvecSecours(string f, byte[] b)
        {
            // The main file is written first and its errors propagate. A failing backup write is
            // swallowed, so the caller still succeeds with a possibly stale .bak.
            EcrireAtomique(f, b);
            // The backup receives the same bytes as the main file, so it is always a complete
            // earlier or current version, never a partial one.
            try { EcrireAtomique(f + ".bak", b); } catch { }
        }

        /// <summary>
        /// Returns null instead of throwing for a missing file, bad JSON, a missing required field,
        /// or a slot or identifier that does not decode. Initialiser relies on this to choose
        /// between the file and its backup.
        /// </summary>
        static FichierCles LireCles(string f)
        {
            try
            {
                // Note that EmplRecup is not among the required fields checked here, while
                // EmplMdp, IdCoffreFort and both mutual wraps are.
                if (!System.IO.File.Exists(f)) return null;
                var k = Json.Deserialize<FichierCles>(System.IO.File.ReadAllText(f));
                if (k == null || k.EmplMdp == null || k.IdCoffreFort == null
                    || k.MaitreParSecours == null || k.SecoursParMaitre == null) return null;
                // Les emplacements et identifiants doivent être au bon format.
                LireEmplacement(k.EmplMdp);
                // The result is discarded: this call only makes a bad base64 string throw, which
                // the catch turns into null.
                Convert.FromBase64String(k.IdCoffreFort);
                return k;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the display settings without a .bak copy and applies the language right away.
        /// </summary>
        public static void EnregistrerPublics()
        {
            // Uses the atomic write but not EcrireAvecSecours, so reglages.json has no backup;
            // Initialiser falls back to defaults instead.
            EcrireAtomique(FPublics, Encoding.UTF8.GetBytes(Json.Serialize(Publics)));
            Textes.Langue = Publics.Langue;
        }
        /// <summary>
        /// Every change to Cles must be followed by this call to persist it. It rewrites cles.json
        /// and cles.json.bak with the same content.
        /// </summary>
        static void EnregistrerCles() =>
            EcrireAvecSecours(FCles, Encoding.UTF8.GetBytes(Json.Serialize(Cles)));

        /// <summary>Crée un coffre-fort avec un mot de passe.
        /// Renvoie la clé de récupération (à imprimer).</summary>
        public static string Creer(string mdp)
        {
            // Creation is refused when a readable key file exists, and also when an unreadable one
            // exists (next check), so existing slots are never overwritten.
            if (Existe) throw new ErreurCoffre(Textes.T("Un coffre-fort existe déjà."));
            if (ClesIllisibles)
                throw new ErreurCoffre(Textes.T("Le fichier des clés du coffre-fort existant est " +
                    "endommagé. Pour ne rien écraser, aucun nouveau coffre-fort n'est créé : " +
                    "restaurez une sauvegarde (Paramètres › Importer) ou ouvrez vos coffres " +
                    "avec leur mot de passe ou la clé de récupération."));

            // A fresh 16-byte identifier is drawn for the store. The slots built below are tied to
            // it through IdCoffreFort.
            byte[] idFort = Crypto.Aleatoire(16);
            // Both session keys are set before any slot is built, because DefinirMdp and
            // DefinirCleRecuperation wrap these fields.
            maitre = Crypto.Aleatoire(32);
            secours = Crypto.Aleatoire(32);

            // Cles must exist with its identifier before DefinirMdp runs, since the IdCoffreFort
            // property reads it from Cles.
            Cles = new FichierCles { IdCoffreFort = Convert.ToBase64String(idFort) };
            DefinirMdp(mdp);
            string cle = DefinirCleRecuperation();

            // Les deux clés se débloquent mutuellement.
            Cles.MaitreParSecours = Convert.ToBase64String(Crypto.Envelopper(secours, maitre, Encoding.ASCII.GetBytes("maitre")));
            // Backup wrapped under the master with the label "secours"; Ouvrir unwraps it at every
            // login. The labels must match on both sides or unwrapping returns null.
            Cles.SecoursParMaitre = Convert.ToBase64String(Crypto.Envelopper(maitre, secours, Encoding.ASCII.GetBytes("secours")));

            // Keys are written before the data file. A crash between the two leaves valid keys,
            // and ChargerDonnees then starts from an empty Donnees.
            EnregistrerCles();
            // D is set before Journaliser so the creation entry goes straight into the new journal
            // instead of the pending queue.
            D = new Donnees();
            Journaliser("Création du coffre-fort", "", "");
            Enregistrer();
            return cle;
        }

        /// <summary>
        /// Serializes a slot through its own Ecrire into bytes, which callers base64-encode into
        /// the key file.
        /// </summary>
        static byte[] OctetsEmplacement(Emplacement e)
        {
            var ms = new System.IO.MemoryStream();
            var w = new System.IO.BinaryWriter(ms);
            e.Ecrire(w); w.Flush();
            return ms.ToArray();
        }
        /// <summary>
        /// Inverse of OctetsEmplacement. It throws on bad base64 or bad layout, which LireCles uses
        /// for validation.
        /// </summary>
        static Emplacement LireEmplacement(string b64) =>
            Emplacement.Lire(new System.IO.BinaryReader(new System.IO.MemoryStream(Convert.FromBase64String(b64))));

        /// <summary>
        /// Builds a new password slot with a fresh 16-byte salt and the current Kdf. The master
        /// itself is unchanged, so existing data stays readable.
        /// </summary>
        static void DefinirMdp(string mdp)
        {
            var sel = Crypto.Aleatoire(16);
            var c = Kdf.Deriver(mdp, sel);
            // The slot records its KDF parameters and salt, which is how Connecter can derive the
            // same key later. The derived key is erased whether or not Creer throws.
            try { Cles.EmplMdp = Convert.ToBase64String(OctetsEmplacement(Emplacement.Creer(Emplacement.MaitreParMdp, IdCoffreFort, c, maitre, Kdf, sel))); }
            finally { Crypto.Effacer(c); }
        }

        /// <summary>
        /// Draws a new recovery key and stores a slot wrapping the backup key under a key derived
        /// from its normalized form. Only the clear key is returned and it is never stored.
        /// </summary>
        static string DefinirCleRecuperation()
        {
            string cle = Crypto.NouvelleCleRecuperation();
            var sel = Crypto.Aleatoire(16);
            // The same normalization runs in ConnecterRecuperation, so formatting differences in
            // how the user types the key do not change the derived key.
            var c = Kdf.Deriver(Crypto.NormaliserCleRecuperation(cle), sel);
            try { Cles.EmplRecup = Convert.ToBase64String(OctetsEmplacement(Emplacement.Creer(Emplacement.SecoursParCleRecup, IdCoffreFort, c, secours, Kdf, sel))); }
            finally { Crypto.Effacer(c); }
            return cle;
        }

        // ---------- l'état du compteur vit aussi dans le registre ----------

        static string CleRegistreEtat
        {
            // Gives each store folder its own registry subkey: the lowercase path is hashed with
            // SHA-256 and the first 16 hex characters (8 bytes) are kept. Two folders whose paths
            // differ only by case share one key.
            get
            {
                using (var s = System.Security.Cryptography.SHA256.Create())
                    return @"Software\DorteTro\" + BitConverter.ToString(
                        s.ComputeHash(Encoding.UTF8.GetBytes(Dossier.ToLowerInvariant()))
                    ).Replace("-", "").Substring(0, 16);
            }
        }

        /// <summary>
        /// Any failure to unprotect or deserialize gives null, so a damaged copy counts as missing
        /// in LireEtat.
        /// </summary>
        static EtatSecurite LireUn(byte[] b)
        {
            try { return b == null ? null : Json.Deserialize<EtatSecurite>(Encoding.UTF8.GetString(Crypto.Deproteger(b))); }
            catch { return null; }
        }

        /// <summary>
        /// Reads the state from both the file and the registry. If only one is readable it wins,
        /// and if neither is, a fresh default state is returned.
        /// </summary>
        static EtatSecurite LireEtat()
        {
            EtatSecurite depuisFichier = null, depuisRegistre = null;
            try { if (System.IO.File.Exists(FEtat)) depuisFichier = LireUn(System.IO.File.ReadAllBytes(FEtat)); } catch { }
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CleRegistreEtat))
                    if (k != null) depuisRegistre = LireUn(k.GetValue("e") as byte[]);
            }
            catch { }
            if (depuisFichier == null && depuisRegistre == null) return new EtatSecurite();
            if (depuisFichier == null) return depuisRegistre;
            if (depuisRegistre == null) return depuisFichier;
            // Le plus sévère gagne : le compteur durable, la date de blocage la plus tardive,
            // et la file de journalisation la plus fournie (fusionnée au prochain succès).
            var retenu = depuisFichier.EnAttente.Count >= depuisRegistre.EnAttente.Count ? depuisFichier : depuisRegistre;
            // Taking the maximum means deleting or rolling back one store alone does not reset the
            // failure count: file 7, registry 3 gives 7.
            retenu.Echecs = Math.Max(depuisFichier.Echecs, depuisRegistre.Echecs);
            retenu.EchecsPin = Math.Max(depuisFichier.EchecsPin, depuisRegistre.EchecsPin);
            // The highest TOTP step already used is kept, so a code accepted before cannot be
            // replayed after one copy is rolled back.
            retenu.DernierPasTotp = Math.Max(depuisFichier.DernierPasTotp, depuisRegistre.DernierPasTotp);
            // Both dates are compared in UTC so a local-kind and a UTC-kind value are not compared
            // by their raw ticks; the later of the two is kept.
            retenu.BloqueJusqua = depuisFichier.BloqueJusqua.ToUniversalTime() > depuisRegistre.BloqueJusqua.ToUniversalTime()
                                 ? depuisFichier.BloqueJusqua : depuisRegistre.BloqueJusqua;
            return retenu;
        }

        /// <summary>
        /// The same protected bytes go to both places. A file write error propagates, while a
        /// registry error is ignored.
        /// </summary>
        static void EcrireEtat(EtatSecurite e)
        {
            var brut = Crypto.Proteger(Encoding.UTF8.GetBytes(Json.Serialize(e)));
            EcrireAtomique(FEtat, brut);
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CleRegistreEtat))
                    k.SetValue("e", brut, Microsoft.Win32.RegistryValueKind.Binary);
            }
            catch { }
        }

        /// <summary>Exclusivement pour les essais automatisés : un compteur d'échecs
        /// laissé par un test bloquerait des mots de passe parfaitement corrects.</summary>
        internal static void EffacerEtatPourEssai()
        {
            // Both stores are cleared. Clearing only one would not reset anything, since LireEtat
            // keeps the maximum.
            try { System.IO.File.Delete(FEtat); } catch { }
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(CleRegistreEtat, false); } catch { }
        }

        /// <summary>
        /// Remaining lockout time, never negative. The default BloqueJusqua of DateTime.MinValue
        /// gives a negative difference and so returns zero.
        /// </summary>
        public static TimeSpan BlocageRestant()
        {
            var r = LireEtat().BloqueJusqua.ToUniversalTime() - DateTime.UtcNow;
            return r > TimeSpan.Zero ? r : TimeSpan.Zero;
        }

        static void VerifierBlocage()
        {
            // Called at the start of every login path and by VerifierMdp, before any key
            // derivation.
            var r = BlocageRestant();
            if (r > TimeSpan.Zero) throw new TentativeBloquee(r);
        }

        /// <summary>
        /// Records one failed attempt in the security state, not in D. It works with no session
        /// open and survives until the next Reussite.
        /// </summary>
        static void Echec(string moyen)
        {
            var e = LireEtat();
            e.Echecs++;
            // Failures are queued here and merged into the encrypted journal at the next
            // successful login.
            e.EnAttente.Add(new EntreeJournal { Action = "Tentative échouée", Cible = moyen, Echec = true });
            // Only the 200 newest pending entries are kept: with 203 entries the oldest 3 are
            // removed.
            if (e.EnAttente.Count > 200) e.EnAttente.RemoveRange(0, e.EnAttente.Count - 200);
            // A lockout starts only when the counter reaches an exact multiple of MaxEchecs.
            // Failures 6 to 9 add nothing, failure 10 locks again.
            if (e.Echecs >= MaxEchecs && e.Echecs % MaxEchecs == 0)
            {
                // The duration doubles per step and is capped at 60 minutes. Echecs 5 gives 5/5−1
                // = 0 and 1<<0 = 1 minute; 10 gives 2; 15 gives 4; 30 gives 32; 35 gives 1<<6 =
                // 64, capped to 60.
                int min = Math.Min(60, 1 << Math.Min(6, e.Echecs / MaxEchecs - 1));
                e.BloqueJusqua = DateTime.UtcNow.AddMinutes(min);
                e.EnAttente.Add(new EntreeJournal { Action = "Blocage anti-intrusion", Cible = moyen, Detail = min + " min", Echec = true });
            }
            // The photo entry is added only when the public setting is on and Webcam decides that
            // this failure count calls for a photo.
            if (Publics.PhotoIntrus && Webcam.DoitPhotographier(e.Echecs))
                e.EnAttente.Add(new EntreeJournal { Action = "Photo de l'intrus", Cible = moyen, Detail = e.Echecs + " " + Textes.T("échec(s)"), Echec = true });
            // The state is saved before notifying Webcam, so the counter is stored even if that
            // call throws.
            EcrireEtat(e);
            Webcam.ApresEchec(e.Echecs, moyen);
        }

        /// <summary>
        /// Reads the stored state on each call; it is not cached.
        /// </summary>
        public static int EchecsConsecutifs => LireEtat().Echecs;

        /// <summary>
        /// Called after a successful unlock, once maitre is set. It loads the data, moves the
        /// pending entries into the journal, resets every counter and the lockout, then saves both
        /// the state and the data.
        /// </summary>
        static void Reussite(string moyen)
        {
            var e = LireEtat();
            // ChargerDonnees needs maitre to derive the data key, which is why Ouvrir must come
            // before this method.
            ChargerDonnees();
            // Pending dates are converted to local time like the journal entries loaded by
            // ChargerDonnees.
            foreach (var it in e.EnAttente) { it.Date = Local(it.Date); D.Journal.Add(it); }
            D.Journal.Add(new EntreeJournal { Action = "Connexion", Cible = moyen,
                Detail = e.Echecs > 0 ? e.Echecs + " " + Textes.T("échec(s) avant") : "" });
            // EchecsPin is reset here as well, so five PIN errors disable the PIN only if no
            // successful login happens in between.
            e.Echecs = 0; e.EchecsPin = 0; e.EnAttente.Clear(); e.BloqueJusqua = DateTime.MinValue;
            EcrireEtat(e);
            Enregistrer();
        }

        // ---------- moyens de déverrouillage ----------

        public static bool Connecter(string mdp)
        {
            // Checks the environment first, then the lockout, then derives the key: a locked store
            // spends no time on the KDF.
            Durcissement.ExigerEnvironnementSain();
            VerifierBlocage();
            var em = LireEmplacement(Cles.EmplMdp);
            // Uses the KDF parameters and salt stored in the slot, not the current Kdf, so slots
            // made with older settings still open.
            var c = em.Kdf.Deriver(mdp, em.Sel);
            // A null result is a wrong password, since the slot could not be opened with the
            // derived key.
            var mk = em.Ouvrir(c);
            Crypto.Effacer(c);
            if (mk == null) { Echec(Textes.T("mot de passe")); return false; }
            // ExigerCode runs before Reussite, so a wrong or missing second-factor code leaves the
            // counters untouched and D not loaded.
            Ouvrir(mk); ExigerCode(); Reussite(Textes.T("mot de passe")); VerifierLienDoubleAuth(false); return true;
        }

        /// <summary>
        /// Opens the recovery slot to get the backup key, then unwraps the master with it. This
        /// path does not ask for the 6-digit code.
        /// </summary>
        public static bool ConnecterRecuperation(string cle)
        {
            Durcissement.ExigerEnvironnementSain();
            VerifierBlocage();
            var em = LireEmplacement(Cles.EmplRecup);
            var c = em.Kdf.Deriver(Crypto.NormaliserCleRecuperation(cle), em.Sel);
            var sk = em.Ouvrir(c);
            Crypto.Effacer(c);
            if (sk == null) { Echec(Textes.T("clé de récupération")); return false; }
            // A failing unwrap here means the recovery slot opened but MaitreParSecours does not
            // match it; it is counted as a failure like a wrong key.
            var mk = Crypto.Developper(sk, Convert.FromBase64String(Cles.MaitreParSecours), Encoding.ASCII.GetBytes("maitre"));
            Crypto.Effacer(sk);
            if (mk == null) { Echec(Textes.T("clé de récupération")); return false; }
            // Passing true lets VerifierLienDoubleAuth clear a second-factor requirement that the
            // key file no longer carries.
            Ouvrir(mk); Reussite(Textes.T("clé de récupération")); VerifierLienDoubleAuth(true); return true;
        }

        // ---------- questions de sécurité ----------

        public static bool QuestionsDefinies => Cles != null && Cles.EmplQuestions != null
                                               && Cles.Questions != null && Cles.Questions.Count == 3;

        /// <summary>Minuscules, accents retirés, espaces compactés : « Forêt  NOIRE » et
        /// « foret noire » donnent le même secret.</summary>
        public static string NormaliserReponse(string r)
        {
            // Lowercases, splits accents off with FormD and drops them, keeps letters and digits,
            // and turns each run of anything else into one space. "  L'Été!  " gives "l ete".
            var sb = new StringBuilder();
            foreach (char ch in (r ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                {
                    // A separator is added only after a kept character, so leading separators
                    // never appear and runs collapse to a single space.
                    if (Char.IsLetterOrDigit(ch)) sb.Append(ch);
                    else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                }
            // The final Trim removes a trailing space left by a separator at the end.
            return sb.ToString().Trim();
        }

        /// <summary>Les trois réponses forment UN SEUL secret, et leurs longueurs sont
        /// liées au codage : « anges|lion » ne pourra jamais être confondu avec
        /// « ang|eslion ». Moins bon qu'une clé de récupération ; c'est un filet de
        /// sécurité, pas une clé principale.</summary>
        static string ReponsesJointes(string[] reponses)
        {
            // Exactly three answers are required, matching the three stored questions.
            if (reponses == null || reponses.Length != 3)
                throw new ErreurCoffre(Textes.T("Répondez aux trois questions."));
            var n = new[] { NormaliserReponse(reponses[0]), NormaliserReponse(reponses[1]), NormaliserReponse(reponses[2]) };
            // The length is checked after normalization, so an answer made only of punctuation or
            // of one letter is rejected.
            if (n.Any(x => x.Length < 2))
                throw new ErreurCoffre(Textes.T("Chaque réponse doit contenir au moins 2 caractères."));
            // Each answer is prefixed by its length: "Forêt Noire", "Rex", "Lyon" give
            // "VDQ1|11:foret noire|3:rex|4:lyon". The answer order matters, since it must follow
            // the order of the questions.
            return "VDQ1|" + string.Join("|", n.Select(x => x.Length + ":" + x));
        }

        /// <summary>Choisit trois questions et leurs réponses. Les réponses ne sont
        /// jamais stockées : seule leur dérivation par KDF protège une copie de la clé
        /// de secours.</summary>
        public static void DefinirQuestions(string[] questions, string[] reponses)
        {
            // The answers protect a copy of the backup key, so a session is needed to have that
            // key in memory.
            if (maitre == null) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            // The question texts must be three, non-blank and pairwise different. Distinct
            // compares them exactly, including case.
            if (questions == null || questions.Length != 3 || questions.Any(string.IsNullOrWhiteSpace)
                || questions.Distinct().Count() != 3) throw new ErreurCoffre(Textes.T("Choisissez trois questions différentes."));
            string secret = ReponsesJointes(reponses);
            var sel = Crypto.Aleatoire(16);
            var c = Kdf.Deriver(secret, sel);
            // The slot uses the same type as the recovery-key slot and wraps the backup key, so
            // ConnecterQuestions follows the recovery path to reach the master.
            try { Cles.EmplQuestions = Convert.ToBase64String(OctetsEmplacement(Emplacement.Creer(Emplacement.SecoursParCleRecup, IdCoffreFort, c, secours, Kdf, sel))); }
            finally { Crypto.Effacer(c); }
            // Only the question texts are stored in clear, so that they can be shown before login.
            Cles.Questions = questions.ToList();
            EnregistrerCles();
            Journaliser("Questions de sécurité définies", "", "");
            Enregistrer();
        }

        /// <summary>
        /// Follows the recovery-key path with the joined answers. Unlike the recovery key, it still
        /// asks for the 6-digit code.
        /// </summary>
        public static bool ConnecterQuestions(params string[] reponses)
        {
            Durcissement.ExigerEnvironnementSain();
            VerifierBlocage();
            // Checked before the answers are normalized, so stores without questions throw instead
            // of counting a failure.
            if (!QuestionsDefinies) throw new ErreurCoffre(Textes.T("Aucune question de sécurité n'est définie."));
            // Missing or too-short answers throw here, before the lockout state is touched.
            string secret = ReponsesJointes(reponses);
            var em = LireEmplacement(Cles.EmplQuestions);
            var c = em.Kdf.Deriver(secret, em.Sel);
            var sk = em.Ouvrir(c);
            Crypto.Effacer(c);
            if (sk == null) { Echec(Textes.T("questions de sécurité")); return false; }
            var mk = Crypto.Developper(sk, Convert.FromBase64String(Cles.MaitreParSecours), Encoding.ASCII.GetBytes("maitre"));
            Crypto.Effacer(sk);
            if (mk == null) { Echec(Textes.T("questions de sécurité")); return false; }
            Ouvrir(mk); ExigerCode(); Reussite(Textes.T("questions de sécurité")); VerifierLienDoubleAuth(false);
            return true;
        }

        /// <summary>
        /// The PIN unwraps the master directly, with the cheaper KdfPin parameters. A separate PIN
        /// counter disables it after five errors.
        /// </summary>
        public static bool ConnecterPin(string pin)
        {
            Durcissement.ExigerEnvironnementSain();
            VerifierBlocage();
            if (!PinActif) throw new ErreurCoffre(Textes.T("Aucun code PIN n'est défini."));
            // Layout after Crypto.Deproteger: the first 16 bytes are the salt, the rest is the
            // master wrapped with the label "pin", as built by DefinirPin.
            var bloc = Crypto.Deproteger(Convert.FromBase64String(Cles.Pin));
            var sel = new byte[16]; Buffer.BlockCopy(bloc, 0, sel, 0, 16);
            var enveloppe = new byte[bloc.Length - 16]; Buffer.BlockCopy(bloc, 16, enveloppe, 0, enveloppe.Length);
            // KdfPin is read from the current static value, so the parameters must be the same as
            // when the PIN was set.
            var c = KdfPin.Deriver(pin, sel);
            var mk = Crypto.Developper(c, enveloppe, Encoding.ASCII.GetBytes("pin"));
            Crypto.Effacer(c); Crypto.Effacer(bloc);
            if (mk == null)
            {
                // The PIN counter is written first. Echec then reads the state again, so this
                // increment is kept while Echecs is raised as well.
                var e = LireEtat(); e.EchecsPin++; EcrireEtat(e);
                Echec(Textes.T("code PIN"));
                // On the fifth PIN error in a row, counted since the last success, the PIN wrap is
                // deleted from the key file and only the other methods remain.
                if (e.EchecsPin >= 5) { Cles.Pin = null; EnregistrerCles(); throw new ErreurCoffre(Textes.T("Trop d'erreurs de PIN : le PIN est désactivé. Utilisez votre mot de passe.")); }
                return false;
            }
            Ouvrir(mk); ExigerCode(); Reussite(Textes.T("code PIN")); VerifierLienDoubleAuth(false);
            return true;
        }

        /// <summary>
        /// Opens with the master stored under Crypto.Proteger after the user passes the Windows
        /// Hello check.
        /// </summary>
        public static bool ConnecterHello(IntPtr fenetre)
        {
            VerifierBlocage();
            if (!HelloActif) throw new ErreurCoffre(Textes.T("Windows Hello n'est pas activé."));
            string detail;
            // A failure with no detail is a refusal and counts as a failed attempt. A failure with
            // a detail message is reported but not counted.
            if (!Hello.Verifier(fenetre, Textes.T("Déverrouiller SELTARIX Coffre"), out detail))
            { if (detail == null) Echec("Windows Hello"); throw new ErreurCoffre(detail ?? Textes.T("Vérification Windows Hello refusée.")); }
            // The stored master is checked before use by requiring 32 bytes and a successful
            // unwrap of SecoursParMaitre.
            var mk = Crypto.Deproteger(Convert.FromBase64String(Cles.Hello));
            // Un fichier Hello copié d'un autre coffre ou inventé doit disparaître au
            // premier essai : accepter une mauvaise clé maître et échouer plus tard
            // bloquerait tous les moyens « connus » du coffre.
            if (mk.Length != 32 ||
                Crypto.Developper(mk, Convert.FromBase64String(Cles.SecoursParMaitre), Encoding.ASCII.GetBytes("secours")) == null)
            {
                // An invalid Hello entry is removed from the key file, so the next attempt reports
                // that Hello is inactive.
                Cles.Hello = null; EnregistrerCles();
                throw new ErreurCoffre(Textes.T("Windows Hello doit être réactivé."));
            }
            Ouvrir(mk); ExigerCode(); Reussite("Windows Hello"); VerifierLienDoubleAuth(false);
            return true;
        }

        /// <summary>
        /// Takes ownership of mk as the session master and derives the backup key from it. If the
        /// unwrap fails the session stays closed.
        /// </summary>
        static void Ouvrir(byte[] mk)
        {
            maitre = mk;
            secours = Crypto.Developper(mk, Convert.FromBase64String(Cles.SecoursParMaitre), Encoding.ASCII.GetBytes("secours"));
            // maitre is cleared so that Connecte stays false when the key file and the master do
            // not match.
            if (secours == null) { maitre = null; throw new ErreurCoffre(Textes.T("Fichier des clés endommagé.")); }
        }

        // ---------- double authentification (code à 6 chiffres) ----------

        public static bool DoubleAuthActive => Cles != null && Cles.Totp != null;

        /// <summary>Connexion annulée avant vérification du code : la clé maître en
        /// mémoire ne doit pas survivre à un abandon.</summary>
        static void FermerSansEnregistrer()
        {
            // Clears keys only; D is not touched and nothing is saved, so an abandoned login
            // writes no data.
            Crypto.Effacer(maitre); Crypto.Effacer(secours); maitre = null; secours = null;
        }

        /// <summary>
        /// Does nothing when no TOTP secret is stored. Otherwise it unwraps the secret with the
        /// master and demands a valid, unused code.
        /// </summary>
        static void ExigerCode()
        {
            if (!DoubleAuthActive) return;
            // The TOTP secret is wrapped under the master with the label "totp" by
            // ActiverDoubleAuth.
            var sk = Crypto.Developper(maitre, Convert.FromBase64String(Cles.Totp), Encoding.ASCII.GetBytes("totp"));
            if (sk == null) { FermerSansEnregistrer(); throw new ErreurCoffre(Textes.T("Fichier des clés endommagé.")); }
            try
            {
                // Un délégué absent ou défaillant ne doit pas planter la connexion en
                // pleine étape : sans saisie possible, la connexion est refusée proprement.
                string c = null;
                // Exceptions from the callback are swallowed and treated like an empty entry,
                // which refuses the login below.
                try { if (DemanderCode != null) c = DemanderCode(); } catch { }
                if (string.IsNullOrEmpty(c))
                {
                    FermerSansEnregistrer();
                    throw new ErreurCoffre(Textes.T("Saisissez le code à 6 chiffres de votre application d'authentification."));
                }
                var e = LireEtat();
                // The last accepted step is passed so that a code already used, or an older one,
                // is rejected; a negative result means refusal.
                long pas = DoubleAuth.Verifier(sk, c, e.DernierPasTotp);
                if (pas < 0)
                {
                    // Keys are erased before Echec is recorded, so the throw below leaves no
                    // session open.
                    FermerSansEnregistrer();
                    Echec(Textes.T("code d'authentification"));
                    throw new ErreurCoffre(Textes.T("Code d'authentification incorrect ou déjà utilisé."));
                }
                // The state is read again and only the step is updated, so the write starts from
                // the stored state.
                e = LireEtat(); e.DernierPasTotp = pas; EcrireEtat(e);
            }
            finally { Crypto.Effacer(sk); }
        }

        /// <summary>La double authentification peut être retirée du fichier des clés
        /// hors de l'application. Si les données attendent encore un second facteur alors
        /// que le fichier des clés n'en a plus, la connexion est refusée ; seule une
        /// connexion par clé de récupération retire définitivement cette exigence.</summary>
        static void VerifierLienDoubleAuth(bool parRecuperation)
        {
            // Acts only when the data says a second factor is required and the key file has no
            // TOTP secret. D must be loaded, which is why it runs after Reussite.
            if (D == null || !D.Securite.DoubleAuth || DoubleAuthActive) return;
            if (parRecuperation)
            {
                D.Securite.DoubleAuth = false;
                // Journaliser with D loaded adds to the journal directly; Enregistrer then
                // persists the cleared flag.
                Journaliser("Double authentification désactivée", "", Textes.T("retirée du fichier des clés ; connexion par clé de récupération"), true);
                Enregistrer();
                return;
            }
            // The entry is logged before Deconnecter, which saves D first, so it ends up in the
            // encrypted journal.
            Journaliser("Double authentification contournée", "", Textes.T("le fichier des clés a été modifié hors de l'application"), true);
            Deconnecter();
            throw new ErreurCoffre(Textes.T("La double authentification a été retirée du fichier des clés sans passer par l'application. Par sécurité, connectez-vous avec votre clé de récupération."));
        }

        /// <summary>
        /// 20 random bytes as the TOTP secret. Nothing is stored until ActiverDoubleAuth accepts a
        /// code made with it.
        /// </summary>
        public static byte[] NouveauSecretTotp() => Crypto.Aleatoire(20);

        /// <summary>Un code est vérifié AVANT d'activer la double authentification.</summary>
        public static void ActiverDoubleAuth(byte[] secret, string code)
        {
            if (maitre == null) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            // A last step of 0 accepts any valid current step. The accepted step is then saved, so
            // the same code cannot be reused at the next login.
            long pas = DoubleAuth.Verifier(secret, code, 0);
            if (pas < 0) throw new ErreurCoffre(Textes.T("Code incorrect. Vérifiez l'heure du téléphone et saisissez le code affiché maintenant."));
            // The secret is stored wrapped under the master, so it is readable only during a
            // session.
            Cles.Totp = Convert.ToBase64String(Crypto.Envelopper(maitre, secret, Encoding.ASCII.GetBytes("totp")));
            EnregistrerCles();
            var e = LireEtat(); e.DernierPasTotp = pas; EcrireEtat(e);
            // The flag in the encrypted data lets VerifierLienDoubleAuth notice if the secret
            // later disappears from the key file.
            D.Securite.DoubleAuth = true;
            Journaliser("Double authentification activée", "", "");
            Enregistrer();
        }

        public static void DesactiverDoubleAuth()
        {
            if (maitre == null) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            // Key file and data flag are cleared together, so VerifierLienDoubleAuth sees no
            // mismatch.
            Cles.Totp = null;
            EnregistrerCles();
            D.Securite.DoubleAuth = false;
            Journaliser("Double authentification désactivée", "", "");
            Enregistrer();
        }

        /// <summary>
        /// Saves, wipes the session keys, drops D, and raises Change. It is safe to call with no
        /// session, since each step checks for null or tolerates it.
        /// </summary>
        public static void Deconnecter()
        {
            // On enregistre avant d'effacer les clés, sinon le journal de la séance serait perdu.
            if (D != null && maitre != null) { try { Enregistrer(); } catch { } }
            Crypto.Effacer(maitre); Crypto.Effacer(secours);
            maitre = null; secours = null; D = null;
            Gestion.OublierClesPropres();
            // Requests a garbage collection after the references are dropped.
            GC.Collect();
            if (Change != null) Change();
        }

        // ---------- données chiffrées ----------

        static byte[] CleDonnees() => Crypto.Hmac(maitre, "DorteTro-donnees");

        /// <summary>
        /// Loads D from donnees.bin, falling back to the .bak copy, and always leaves D non-null
        /// with non-null lists and settings.
        /// </summary>
        static void ChargerDonnees()
        {
            var k = CleDonnees();
            // Any error or failed unwrap gives null, so an unreadable file and a file that does
            // not match the key are handled the same way.
            Func<string, Donnees> lire = f =>
            {
                try
                {
                    if (!System.IO.File.Exists(f)) return null;
                    var b = Crypto.Developper(k, System.IO.File.ReadAllBytes(f), Encoding.ASCII.GetBytes("donnees"));
                    return b == null ? null : Json.Deserialize<Donnees>(Encoding.UTF8.GetString(b));
                }
                catch { return null; }
            };
            string avertissement = null;
            D = lire(FDonnees);
            // The main file exists but cannot be read: it is copied aside, the backup is tried,
            // and a warning is recorded in either case.
            if (D == null && System.IO.File.Exists(FDonnees))
            {
                // Fichier de données illisible : on le garde intact (diagnostic, manuel)
                // et on se rabat sur la copie de secours si elle existe.
                try { System.IO.File.Copy(FDonnees, FDonnees + ".endommage-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); }
                catch { }
                D = lire(FDonnees + ".bak");
                avertissement = D != null ? Textes.T("Configuration endommagée : copie de secours utilisée.")
                    : Textes.T("Configuration endommagée et sans copie de secours : liste des éléments vide. Vos coffres sont intacts : double-cliquez dessus pour les rouvrir.");
            }
            else if (D == null)
                D = lire(FDonnees + ".bak");
            // The derived key is erased once both candidate files have been tried.
            Crypto.Effacer(k);
            // With no readable file, the session starts from empty data; the element files
            // themselves are not touched here.
            if (D == null) D = new Donnees();
            if (D.Elements == null) D.Elements = new List<ElementProtege>();
            if (D.Journal == null) D.Journal = new List<EntreeJournal>();
            if (avertissement != null)
                D.Journal.Add(new EntreeJournal { Action = "Réparation de la configuration", Detail = avertissement, Echec = true });
            if (D.Securite == null) D.Securite = new ReglagesSecurite();
            foreach (var e in D.Elements)
            {
                // Stored dates are turned into local time once, at load.
                e.Ajoute = Local(e.Ajoute);
                e.DerniereOuverture = Local(e.DerniereOuverture);
                e.DernierVerrouillage = Local(e.DernierVerrouillage);
            }
            foreach (var it in D.Journal) it.Date = Local(it.Date);
        }

        // 0001-01-01 signifie « jamais » : cette date est laissée telle quelle.
        static DateTime Local(DateTime d)
        {
            // Local and Unspecified dates are returned unchanged; the serializer used here reads
            // dates back as UTC, which is the case converted.
            if (d.Kind != DateTimeKind.Utc) return d;
            // DateTime.MinValue has 0 ticks. Keeping it as it is stops the "never" marker from
            // being moved by the time-zone offset.
            if (d.Ticks <= 0) return d; // sentinelle 0001-01-01
            return d.ToLocalTime();
        }

        /// <summary>
        /// Encrypts and writes D with a backup copy, then raises Change. It silently does nothing
        /// when no session is open or no data is loaded.
        /// </summary>
        public static void Enregistrer()
        {
            byte[] k, b;
            lock (Verrou)
            {
                if (maitre == null || D == null) return;
                // Only the 5000 newest journal entries are kept: with 5003 the 3 oldest are
                // dropped.
                if (D.Journal.Count > 5000) D.Journal.RemoveRange(0, D.Journal.Count - 5000);
                k = CleDonnees();
                // Serialization happens inside the lock so that Journaliser cannot change the list
                // while it is being read.
                b = Encoding.UTF8.GetBytes(Json.Serialize(D));
                EcrireAvecSecours(FDonnees, Crypto.Envelopper(k, b, Encoding.ASCII.GetBytes("donnees")));
            }
            // The key and plaintext buffers are erased after the write, outside the lock.
            Crypto.Effacer(k); Crypto.Effacer(b);
            if (Change != null) Change();
        }

        /// <summary>
        /// Raised after each save and on logout.
        /// </summary>
        public static event Action Change;

        /// <summary>
        /// Adds an entry only in memory; the caller must call Enregistrer to persist it when a
        /// session is open.
        /// </summary>
        public static void Journaliser(string action, string cible, string detail = "", bool echec = false)
        {
            // Sans session ouverte, la trace est mise en attente dans l'état de sécurité
            // et rejoint le journal à la prochaine connexion.
            if (D == null)
            {
                var e = LireEtat();
                e.EnAttente.Add(new EntreeJournal { Action = action, Cible = cible, Detail = detail, Echec = echec });
                EcrireEtat(e);
                return;
            }
            // The lock matches the one held while Enregistrer serializes the journal.
            lock (Verrou)
                D.Journal.Add(new EntreeJournal { Action = action, Cible = cible, Detail = detail, Echec = echec });
        }

        // ---------- montage ----------

        /// <summary>Clé d'ouverture complète : clés maître et de secours, avec les copies
        /// par mot de passe et par clé de récupération. Suppose la session ouverte.</summary>
        public static CleVerrou CleMaitre()
        {
            // Copies are cloned so the receiver can erase its own copy without wiping the session
            // keys.
            if (maitre == null) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            var c = new CleVerrou
            {
                Maitre = (byte[])maitre.Clone(),
                Secours = (byte[])secours.Clone(),
                IdCoffreFort = IdCoffreFort
            };
            // Carries the password and recovery slots so the receiver can later reach these keys
            // with either secret.
            c.Copies.Add(LireEmplacement(Cles.EmplMdp));
            c.Copies.Add(LireEmplacement(Cles.EmplRecup));
            return c;
        }

        /// <summary>
        /// Builds a key from the given password instead of the master, plus the backup key and the
        /// recovery slot, so the recovery key can still open what it protects.
        /// </summary>
        public static CleVerrou ClePropre(string mdp)
        {
            if (maitre == null) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            // A fresh salt is drawn per call, so two calls with the same password give different
            // keys.
            var sel = Crypto.Aleatoire(16);
            var c = new CleVerrou
            {
                Propre = Kdf.Deriver(mdp, sel),
                KdfPropre = Kdf,
                SelPropre = sel,
                Secours = (byte[])secours.Clone(),
                IdCoffreFort = IdCoffreFort
            };
            c.Copies.Add(LireEmplacement(Cles.EmplRecup));
            return c;
        }

        /// <summary>Copie des clés de la session ouverte ; vide si personne n'est connecté.</summary>
        public static CleOuverture CleSession()
        {
            // An empty object rather than null, so callers need no null check.
            if (maitre == null) return new CleOuverture();
            return new CleOuverture
            {
                Maitre = (byte[])maitre.Clone(),
                Secours = (byte[])secours.Clone(),
                IdCoffreFort = IdCoffreFort
            };
        }

        // ---------- changements avec confirmation ----------

        /// <summary>Vérifie le mot de passe principal sans rien changer. Le mot de passe
        /// est redemandé avant les actions irréversibles.</summary>
        public static bool VerifierMdp(string mdp)
        {
            // Same lockout and derivation as Connecter, but it only compares the unwrapped master
            // with the session's. A mismatch counts as a failure.
            Durcissement.ExigerEnvironnementSain();
            VerifierBlocage();
            var em = LireEmplacement(Cles.EmplMdp);
            var c = em.Kdf.Deriver(mdp, em.Sel);
            var mk = em.Ouvrir(c);
            Crypto.Effacer(c);
            // With no session open, the result is false and is counted as a failure even for the
            // right password.
            bool ok = mk != null && maitre != null && Crypto.Egal(mk, maitre);
            // The unwrapped copy is erased whatever the result.
            Crypto.Effacer(mk);
            if (!ok) Echec(Textes.T("confirmation du mot de passe"));
            return ok;
        }

        public static void ChangerMdp(string nouveau)
        {
            if (maitre == null) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            // Only the password slot is replaced; the master, the data and the other slots stay
            // valid.
            DefinirMdp(nouveau); EnregistrerCles();
            Journaliser("Mot de passe principal changé", "", ""); Enregistrer();
        }

        /// <summary>Régénère la clé de récupération. L'ancienne ne fonctionne plus.</summary>
        public static string NouvelleCleRecuperation()
        {
            if (maitre == null) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            // The backup key does not change, so MaitreParSecours and the security-answer slot
            // keep working.
            string cle = DefinirCleRecuperation(); EnregistrerCles();
            Journaliser("Nouvelle clé de récupération", "", ""); Enregistrer();
            return cle;
        }

        // ---------- PIN local ----------

        public static bool PinActif => Cles != null && Cles.Pin != null;

        /// <summary>La version protégée est liée à cet utilisateur et à cet ordinateur,
        /// et son enveloppe est effacée à cinq erreurs.</summary>
        public static void DefinirPin(string pin)
        {
            // The master must be in memory, since the PIN wraps it directly.
            if (maitre == null) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            // Accepts 4 to 6 characters that are all digits; char.IsDigit also accepts non-ASCII
            // decimal digits.
            if (pin == null || pin.Length < 4 || pin.Length > 6 || !pin.All(char.IsDigit))
                throw new ErreurCoffre(Textes.T("Le PIN doit avoir 4 à 6 chiffres."));
            var sel = Crypto.Aleatoire(16);
            var c = KdfPin.Deriver(pin, sel);
            var env = Crypto.Envelopper(c, maitre, Encoding.ASCII.GetBytes("pin"));
            Crypto.Effacer(c);
            // Salt followed by envelope, the layout ConnecterPin splits again at offset 16.
            var bloc = new byte[16 + env.Length];
            Buffer.BlockCopy(sel, 0, bloc, 0, 16); Buffer.BlockCopy(env, 0, bloc, 16, env.Length);
            // The whole block is protected with Crypto.Proteger as well, tying it to this user and
            // this computer as the summary states.
            Cles.Pin = Convert.ToBase64String(Crypto.Proteger(bloc));
            EnregistrerCles(); Journaliser("Code PIN défini", "", ""); Enregistrer();
        }

        /// <summary>
        /// Works with or without a session. Without one, the journal entry goes to the pending
        /// queue and Enregistrer does nothing.
        /// </summary>
        public static void RetirerPin()
        {
            if (Cles != null)
            {
                Cles.Pin = null; EnregistrerCles(); Journaliser("Code PIN retiré", "", ""); Enregistrer();
            }
        }

        // ---------- Windows Hello ----------

        public static bool HelloActif => Cles != null && Cles.Hello != null;

        /// <summary>
        /// Stores the master itself under Crypto.Proteger after a successful Windows Hello check.
        /// </summary>
        public static void ActiverHello(IntPtr fenetre)
        {
            if (maitre == null) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            string detail;
            // Any refusal throws, and no failure is counted, since the user is already connected.
            if (!Hello.Verifier(fenetre, Textes.T("Activer Windows Hello pour SELTARIX Coffre"), out detail))
                throw new ErreurCoffre(detail ?? Textes.T("Vérification Windows Hello refusée."));
            Cles.Hello = Convert.ToBase64String(Crypto.Proteger(maitre));
            EnregistrerCles(); Journaliser("Windows Hello activé", "", ""); Enregistrer();
        }

        /// <summary>
        /// Like RetirerPin, it needs no session and queues its journal entry when D is null.
        /// </summary>
        public static void DesactiverHello()
        {
            if (Cles != null)
            {
                Cles.Hello = null; EnregistrerCles(); Journaliser("Windows Hello désactivé", "", ""); Enregistrer();
            }
        }

        // ---------- sauvegarde ----------

        public static void Exporter(string fichier)
        {
            // Saves first so the data file copied below holds the current session.
            Enregistrer();
            var pkg = new Dictionary<string, string>
            {
                { "format", "DorteTro-sauvegarde-1" }, { "date", DateTime.Now.ToString("o") },
                { "cles", System.IO.File.ReadAllText(FCles) },
                { "donnees", Convert.ToBase64String(System.IO.File.ReadAllBytes(FDonnees)) }
            };
            // PIN and Hello entries are removed from the exported copy; both are protected with
            // Crypto.Proteger and are only useful on this computer.
            var k = Json.Deserialize<FichierCles>(pkg["cles"]);
            k.Pin = null; k.Hello = null;
            // The key file is reserialized after the change, so the exported text may differ from
            // cles.json apart from these two fields.
            pkg["cles"] = Json.Serialize(k);
            System.IO.File.WriteAllText(fichier, Json.Serialize(pkg), Encoding.UTF8);
            // The export itself is done before this entry, so the journal inside the export does
            // not contain it.
            Journaliser("Sauvegarde exportée", fichier, ""); Enregistrer();
        }

        /// <summary>Restaure une sauvegarde : exige son mot de passe. Remplace le coffre-fort actuel.</summary>
        public static void Importer(string fichier, string mdp)
        {
            // Everything is checked before the current store is touched: the format tag, the
            // password, then the data integrity.
            var pkg = Json.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(fichier));
            string fmt; if (pkg == null || !pkg.TryGetValue("format", out fmt) || fmt != "DorteTro-sauvegarde-1")
                throw new ErreurCoffre(Textes.T("Ce fichier n'est pas une sauvegarde SELTARIX Coffre."));
            var cles = Json.Deserialize<FichierCles>(pkg["cles"]);
            var em = LireEmplacement(cles.EmplMdp);
            var c = em.Kdf.Deriver(mdp, em.Sel);
            var mk = em.Ouvrir(c);
            Crypto.Effacer(c);
            // A wrong password is reported without counting a failure or checking the lockout.
            if (mk == null) throw new MotDePasseIncorrect();
            var data = Convert.FromBase64String(pkg["donnees"]);
            // The data key is derived from the imported master the same way as CleDonnees.
            var k = Crypto.Hmac(mk, "DorteTro-donnees");
            // The data must unwrap under the imported key; otherwise nothing is written and the
            // current store stays as it was.
            if (Crypto.Developper(k, data, Encoding.ASCII.GetBytes("donnees")) == null)
                throw new ErreurCoffre(Textes.T("Sauvegarde endommagée."));
            // The current session is saved and closed before its files are overwritten.
            Deconnecter();
            // Both files are written with backups, so the import replaces the old .bak copies too.
            EcrireAvecSecours(FCles, Encoding.UTF8.GetBytes(pkg["cles"]));
            EcrireAvecSecours(FDonnees, data);
            // Cles must be set before Ouvrir, which reads SecoursParMaitre from it. Reussite then
            // loads the imported data and resets the counters.
            Cles = cles; Ouvrir(mk);
            Reussite(Textes.T("sauvegarde importée"));
        }

        /// <summary>Banque de 50 questions couvrant des souvenirs différents : enfance,
        /// famille, études, premier emploi, lieux, goûts. L'utilisateur en choisit trois.</summary>
        public static readonly string[] QuestionsProposees = {
            "Quel est le prénom de votre mère ?",
            "Dans quelle ville êtes-vous né(e) ?",
            "Quel est le nom de votre premier animal ?",
            "Quel est le nom de votre école primaire ?",
            "Quel est le prénom de votre meilleur(e) ami(e) d'enfance ?",
            "Quel était votre surnom d'enfance ?",
            "Quel est le métier de votre père ?",
            "Quel est votre plat préféré ?",
            "Dans quelle rue avez-vous grandi ?",
            "Quelle est la marque de votre première voiture ou moto ?",
            "Quel est le prénom de votre père ?",
            "Quel est le nom de jeune fille de votre mère ?",
            "Quel est le prénom de votre grand-mère paternelle ?",
            "Quel est le prénom de votre grand-père maternel ?",
            "Quel est le deuxième prénom de votre aîné(e) ?",
            "Quel est le prénom de votre cousin(e) préféré(e) ?",
            "Dans quelle ville vos parents se sont-ils rencontrés ?",
            "Quel est le prénom de votre oncle préféré ?",
            "Quel est le prénom de votre tante préférée ?",
            "Quel est le village d'origine de votre famille ?",
            "Quel était le nom de votre institutrice ou instituteur de CP ?",
            "Quel était votre jouet préféré ?",
            "Quel était votre dessin animé préféré ?",
            "Quel était le nom de votre quartier d'enfance ?",
            "Quel était le métier que vous rêviez de faire enfant ?",
            "Quelle était votre matière préférée à l'école ?",
            "Quel est le nom de votre collège ?",
            "Quel est le nom de votre lycée ?",
            "Quel était le prénom de votre premier amour ?",
            "Quel était le nom de votre équipe de sport d'enfance ?",
            "Dans quelle ville avez-vous passé vos premières vacances ?",
            "Quelle est la première ville étrangère que vous avez visitée ?",
            "Dans quelle ville avez-vous eu votre premier emploi ?",
            "Dans quelle ville s'est déroulé votre mariage ?",
            "Quel est le nom de l'hôpital où vous êtes né(e) ?",
            "Quel pays rêvez-vous de visiter ?",
            "Dans quelle ville habitait votre meilleur(e) ami(e) d'enfance ?",
            "Quel est votre fruit préféré ?",
            "Quel est votre livre préféré ?",
            "Quel est votre film préféré ?",
            "Quel est le nom de votre chanteur ou chanteuse préféré(e) ?",
            "Quel est votre sport préféré ?",
            "Quel est votre animal préféré ?",
            "Quelle est votre boisson préférée ?",
            "Quel était le nom de votre premier employeur ?",
            "Quel était votre premier poste de travail ?",
            "Quelle est la marque de votre premier téléphone ?",
            "Quel est le prénom de votre témoin de mariage ?",
            "Quel est le nom de votre parrain ou de votre marraine ?",
            "Quel est le nom du restaurant de votre premier rendez-vous ?"
        };
    }
}
