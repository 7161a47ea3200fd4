/*
 * Moves files and other entries into an encrypted store and brings them back out. A file's bytes
 * are AES-encrypted with a random per-account key and written as an Id.vdq capsule beside an
 * Id.json record. The key is kept DPAPI-protected in cle.bin and cached after first use. Restaurer
 * decrypts a capsule back to its path, or hands "registre", "tache" and "service" entries to
 * Nettoyage. Supprimer overwrites a capsule before Retirer deletes the capsule and its record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace FenleRo
{
    internal static class Quarantaine
    {
        /// <summary>
        /// Null until Cle first runs, then reused for every later encrypt and decrypt in the
        /// process.
        /// </summary>
        private static byte[] cle;

        // -------------------------------------------------------------------
        // Clé de chiffrement (liée au compte Windows via DPAPI)
        // -------------------------------------------------------------------
        private static byte[] Cle()
        {
            if (cle != null) return cle;
            string fichier = Path.Combine(Chemins.Racine, "cle.bin");
            try
            {
                if (File.Exists(fichier))
                {
                    // A read failure is passed to the caller, so the stored key is never replaced
                    // by a passing lock. A key this account can no longer unprotect is kept aside.
                    cle = ProtectedData.Unprotect(File.ReadAllBytes(fichier), null, DataProtectionScope.CurrentUser);
                    return cle;
                }
            }
            catch (CryptographicException) { File.Copy(fichier, fichier + ".illisible-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); }
            // Reached when no key file exists or it could not be unprotected; 32 random bytes give
            // an AES-256 key that overwrites cle.bin.
            cle = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(cle);
            File.WriteAllBytes(fichier, ProtectedData.Protect(cle, null, DataProtectionScope.CurrentUser));
            return cle;
        }

        private static byte[] Chiffrer(byte[] donnees)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Cle();
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    // Capsule layout is the 4-byte "VDQ1" marker, the 16-byte IV, then the
                    // ciphertext; with the default PKCS7 padding, 100 input bytes give 4 + 16 +
                    // 112 = 132 bytes.
                    ms.Write(Encoding.ASCII.GetBytes("VDQ1"), 0, 4);
                    ms.Write(aes.IV, 0, 16);
                    // Disposing the CryptoStream flushes the final padded block before ToArray,
                    // which still works on the closed MemoryStream.
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        cs.Write(donnees, 0, donnees.Length);
                    return ms.ToArray();
                }
            }
        }

        private static byte[] Dechiffrer(byte[] b)
        {
            // Anything shorter than the 20-byte header or lacking the marker is rejected; a wrong
            // key surfaces instead as a CryptographicException when the padding fails.
            if (b.Length < 20 || Encoding.ASCII.GetString(b, 0, 4) != "VDQ1")
                throw new InvalidDataException();
            using (Aes aes = Aes.Create())
            {
                aes.Key = Cle();
                byte[] iv = new byte[16];
                // The IV comes from bytes 4 to 19, and the ciphertext starts at offset 20.
                Array.Copy(b, 4, iv, 0, 16);
                aes.IV = iv;
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        cs.Write(b, 20, b.Length - 20);
                    return ms.ToArray();
                }
            }
        }

        // -------------------------------------------------------------------
        // Quarantaine fichier
        // -------------------------------------------------------------------
        public static List<ElementQuarantaine> Liste()
        {
            List<ElementQuarantaine> elements = new List<ElementQuarantaine>();
            foreach (string f in Directory.GetFiles(Chemins.Quarantaine, "*.json"))
            {
                // A record that fails to read or parse is skipped, so it does not hide the others.
                try { elements.Add(Json.Lire<ElementQuarantaine>(File.ReadAllText(f, Encoding.UTF8))); }
                catch { }
            }
            // Sorts newest first; Date uses the round-trip "o" format, so ordinal order follows
            // time for entries written with the same offset.
            elements.Sort(delegate(ElementQuarantaine a, ElementQuarantaine b) { return String.CompareOrdinal(b.Date, a.Date); });
            return elements;
        }

        private static void Enregistrer(ElementQuarantaine e)
        {
            File.WriteAllText(Path.Combine(Chemins.Quarantaine, e.Id + ".json"), Json.Ecrire(e), Encoding.UTF8);
        }

        /// <summary>Déplace un fichier dans la quarantaine (chiffré) et l'efface de l'original.</summary>
        public static ElementQuarantaine MettreFichier(string chemin, string menace, string raison)
        {
            byte[] contenu;
            // If the file cannot be read, nothing is written and the caller gets null.
            try { contenu = Moteur.LireCompletement(chemin); }
            catch { return null; }

            ElementQuarantaine e = new ElementQuarantaine();
            // A local timestamp to the second plus 8 hex digits of a GUID keeps two items from the
            // same second apart; both stored files are named from this Id.
            e.Id = DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            e.Type = "fichier";
            e.CheminOrigine = chemin;
            e.Nom = Path.GetFileName(chemin);
            e.Menace = menace;
            e.Raison = raison;
            e.Date = DateTime.Now.ToString("o");
            e.Sha256 = Moteur.Sha256(contenu);
            e.Taille = contenu.Length;

            // The capsule is written before the original is deleted, so an interruption between
            // the two leaves the content in both places, not in neither.
            File.WriteAllBytes(Path.Combine(Chemins.Quarantaine, e.Id + ".vdq"), Chiffrer(contenu));
            if (!Effacer(chemin))
            {
                // le fichier est verrouillé (souvent en cours d'exécution) : on arrête les
                // processus qui l'utilisent puis on réessaye
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        string cheminP = Systeme.CheminProcessus(p.Id);
                        if (cheminP != null && cheminP.Equals(chemin, StringComparison.OrdinalIgnoreCase))
                            Systeme.Arreter(p.Id);
                    }
                    catch { }
                    // Each Process is disposed outside the try, so it is released even when the
                    // path lookup throws.
                    p.Dispose();
                }
                if (!Effacer(chemin))
                {
                    // toujours verrouillé : l'élément ne doit pas rester comme une copie fantôme
                    File.Delete(Path.Combine(Chemins.Quarantaine, e.Id + ".vdq"));
                    return null;
                }
            }
            // The record is written only after the original is gone, so Liste never shows an item
            // whose file still exists.
            Enregistrer(e);
            Moteur.ViderCache();
            return e;
        }

        private static bool Effacer(string chemin)
        {
            // Up to three attempts, with a 150 ms pause after each failure; an already missing
            // file counts as deleted, and the attributes are reset so a read-only flag does not
            // block the delete.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (!File.Exists(chemin)) return true;
                    File.SetAttributes(chemin, FileAttributes.Normal);
                    File.Delete(chemin);
                    return true;
                }
                catch { System.Threading.Thread.Sleep(150); }
            }
            return false;
        }

        // -------------------------------------------------------------------
        // Quarantaine d'éléments non fichier (registre, tâches, services)
        // -------------------------------------------------------------------
        public static ElementQuarantaine MettreEntree(string type, string emplacement, string nom,
            string menace, string restauration, byte[] contenu = null)
        {
            ElementQuarantaine e = new ElementQuarantaine();
            e.Id = DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            e.Type = type;
            e.CheminOrigine = emplacement;
            e.Nom = nom;
            e.Menace = menace;
            e.Raison = Textes.T("Entrée de démarrage retirée");
            e.Date = DateTime.Now.ToString("o");
            e.Restauration = restauration;
            // Without content, only the .json record exists, and Echantillon returns null for this
            // entry.
            if (contenu != null)
            {
                e.Taille = contenu.Length;
                e.Sha256 = Moteur.Sha256(contenu);
                File.WriteAllBytes(Path.Combine(Chemins.Quarantaine, e.Id + ".vdq"), Chiffrer(contenu));
            }
            Enregistrer(e);
            return e;
        }

        /// <summary>Restaure un élément de la quarantaine.</summary>
        public static string Restaurer(ElementQuarantaine e)
        {
            string capsule = Path.Combine(Chemins.Quarantaine, e.Id + ".vdq");
            string destination = e.CheminOrigine;

            // These three types are put back by Nettoyage from the record; any other type is
            // treated as a file capsule.
            if (e.Type == "registre" || e.Type == "tache" || e.Type == "service")
            {
                Nettoyage.RestaurerEntree(e);
            }
            else
            {
                // A missing or corrupt capsule throws here, before anything is removed, so the
                // item stays listed.
                byte[] contenu = Dechiffrer(File.ReadAllBytes(capsule));
                // An existing file is never overwritten: a.exe is written as "a (restauré).exe",
                // using the translated word beside it.
                if (File.Exists(destination))
                    destination = Path.Combine(Path.GetDirectoryName(destination),
                        Path.GetFileNameWithoutExtension(destination)
                        + " (" + Textes.T("restauré") + ")" + Path.GetExtension(destination));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.WriteAllBytes(destination, contenu);
                // pour qu'il ne soit pas re-mis en quarantaine au prochain scan
                Reglages r = Reglages.Actuel;
                // The path actually written, possibly the renamed copy, is what gets excluded.
                if (!r.Exclusions.Contains(destination)) { r.Exclusions.Add(destination); r.Enregistrer(); }
            }
            // Capsule and record are removed only after every earlier step succeeded.
            Retirer(e);
            Journal.Ajouter("info", "info", Textes.T("Élément restauré"), e.Nom, destination, Textes.T("Restauré"));
            return destination;
        }

        /// <summary>Supprime définitivement un élément de la quarantaine.</summary>
        public static void Supprimer(ElementQuarantaine e)
        {
            string capsule = Path.Combine(Chemins.Quarantaine, e.Id + ".vdq");
            if (File.Exists(capsule))
            {
                try
                {
                    // destruction sécurisée : écrasement avant suppression
                    long longueur = new FileInfo(capsule).Length;
                    using (FileStream fs = new FileStream(capsule, FileMode.Open, FileAccess.Write))
                    {
                        byte[] alea = new byte[65536];
                        long ecrits = 0;
                        while (ecrits < longueur)
                        {
                            fs.Write(alea, 0, (int)Math.Min(alea.Length, longueur - ecrits));
                            // The counter adds a full buffer even after a short final write; for
                            // 100000 bytes it writes 65536 then 34464, reaches 131072 and stops.
                            ecrits += alea.Length;
                        }
                    }
                }
                catch { }
            }
            Retirer(e);
            Journal.Ajouter("info", "info", Textes.T("Élément supprimé définitivement"), e.Nom, e.CheminOrigine, Textes.T("Supprimé"));
        }

        private static void Retirer(ElementQuarantaine e)
        {
            // Each delete is guarded on its own, so a failure on the capsule does not keep the
            // record.
            try { File.Delete(Path.Combine(Chemins.Quarantaine, e.Id + ".vdq")); } catch { }
            try { File.Delete(Path.Combine(Chemins.Quarantaine, e.Id + ".json")); } catch { }
        }

        public static byte[] Echantillon(ElementQuarantaine e)
        {
            string capsule = Path.Combine(Chemins.Quarantaine, e.Id + ".vdq");
            // Returns the decrypted bytes, or null for entries stored without a capsule.
            return File.Exists(capsule) ? Dechiffrer(File.ReadAllBytes(capsule)) : null;
        }
    }
}
