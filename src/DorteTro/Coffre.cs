/*
 * Turns a file or folder into one encrypted vault file and back, and finishes or undoes operations
 * cut short by a power loss. Locking inventories the target and writes a header of key slots, each
 * opening a fresh 32-byte content key (DEK) directly or through another key. It then streams the
 * encrypted content with an integrity code appended, reads the result back to compare that code,
 * moves it into place and deletes the originals. Unlocking finds a slot the caller's key opens,
 * decrypts into a hidden temporary folder through an IDestination and moves the result to its
 * final name. Each lock or unlock keeps a JSON journal in DossierOperations, which Reprendre reads
 * at startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace DorteTro
{
    /// <summary>
    /// FORMAT v2 - .dortetro (tous encodages little-endian) :
    /// "DORTETRO" | version=2 | drapeaux(1) | date(8) | indice UTF8 préfixé UInt16 (max 1000)
    /// | préfixe de nonce(4) | nEmplacements(1) | emplacements
    /// | [chiffré] "VDP2" type(1) nom racine (élts : 2 dossier / 1 fichier) fin=0
    /// | code d'intégrité (32)
    /// Un coffre n'est utilisable qu'avec une clé : la maîtresse, la secours, le mot de passe
    /// propre ou la clé de récupération.
    /// </summary>
    public static class Coffre
    {
        public const string Extension = ".dortetro";
        /// <summary>
        /// Eight-byte marker at the very start of every vault; EstCoffre and LireEntete compare the
        /// first 8 bytes of a file against it.
        /// </summary>
        private static readonly byte[] Magie = Encoding.ASCII.GetBytes("DORTETRO");
        /// <summary>
        /// Four-byte marker at the start of the decrypted content; a wrong key or corrupt data
        /// shows up here first, before any file is written.
        /// </summary>
        private static readonly byte[] MagieContenu = Encoding.ASCII.GetBytes("VDP2");
        /// <summary>
        /// LireEntete rejects any other version byte, so changing the layout means raising this
        /// value.
        /// </summary>
        private const byte Version = 2;
        private const int Bloc = 1024 * 1024;
        /// <summary>
        /// 64 KiB buffer size shared by the file streams, the copy loops and the zero-fill in
        /// Effacer.
        /// </summary>
        private const int Tampon = 64 * 1024;

        /// <summary>
        /// Characters that VerifierNom refuses in any name stored inside a vault.
        /// </summary>
        private static readonly char[] Invalides = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Dossier où chaque opération en cours est journalisée : une coupure de courant pendant un
        /// verrouillage ou un déverrouillage ne laisse plus de coffre inutilisable ni d'original
        /// coffré non supprimé. Fixé par l'application au démarrage.
        /// </summary>
        public static string DossierOperations;

        internal static string EssaiRelatif;

        /// <summary>
        /// In-memory header. Octets holds the exact serialized header bytes and Empreinte their
        /// SHA-256, which is handed to the cipher streams on both the lock and unlock sides.
        /// </summary>
        private class Entete
        {
            /// <summary>
            /// Bit flags: 1 = folder, 2 = own password slot present, 4 = hidden vault file, 8 =
            /// folder locked in place. A folder locked in place with only a master key gives 1 | 8
            /// = 9.
            /// </summary>
            public byte Drapeaux;
            /// <summary>
            /// DateTime.ToBinary value; read back through DateSure so that an out-of-range value
            /// cannot stop the header from loading.
            /// </summary>
            public long Date;
            public string Indice = "";
            /// <summary>
            /// Four bytes written at lock time and passed to FluxChiffre and FluxDechiffre together
            /// with the DEK.
            /// </summary>
            public byte[] Prefixe;
            public List<Emplacement> Emplacements = new List<Emplacement>();
            public byte[] Octets, Empreinte;
        }

        private static byte[] EcrireEntete(Entete e)
        {
            // The BinaryWriter is not disposed; the MemoryStream is read back with ToArray once
            // the writer has been flushed.
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write(Magie);
            w.Write(Version);
            w.Write(e.Drapeaux);
            w.Write(e.Date);
            byte[] indice = Encoding.UTF8.GetBytes(e.Indice ?? "");
            // Limit checked on the UTF-8 byte count, not on characters, so a 400-character hint in
            // a 3-byte script (1200 bytes) is refused. LireEntete applies the same 1000 limit as a
            // corruption check.
            if (indice.Length > 1000)
            {
                throw new ErreurCoffre(Textes.T("L'indice est trop long."));
            }
            // The hint is prefixed by its byte length as a UInt16, which the 1000-byte cap keeps
            // well within range.
            w.Write((ushort)indice.Length);
            w.Write(indice);
            w.Write(e.Prefixe);
            // The slot count is stored in a single byte; LireEntete accepts only 1 to 8.
            w.Write((byte)e.Emplacements.Count);
            foreach (Emplacement em in e.Emplacements)
            {
                em.Ecrire(w);
            }
            w.Flush();
            // Octets keeps the exact bytes that will be written to disk, so the hash below matches
            // what LireEntete later recomputes from the file.
            e.Octets = m.ToArray();
            using (SHA256 s = SHA256.Create())
            {
                e.Empreinte = s.ComputeHash(e.Octets);
            }
            return e.Octets;
        }

        /// <summary>Lit l'en-tête à la position courante du flux.</summary>
        private static Entete LireEntete(Stream s)
        {
            // The starting position is kept so that, once parsing is done, the exact header bytes
            // can be read again and hashed.
            long debut = s.Position;
            // The reader is not disposed, because disposing a BinaryReader closes its stream and
            // callers keep reading the content from the same stream.
            BinaryReader r = new BinaryReader(s);
            Entete e = new Entete();
            try
            {
                // The marker check comes first, so a non-vault file fails with a clear message
                // instead of a parse error.
                if (!Crypto.Egal(r.ReadBytes(8), Magie))
                {
                    throw new ErreurCoffre(Textes.T("Ce fichier n'est pas un coffre SELTARIX Coffre."));
                }
                byte version = r.ReadByte();
                if (version != Version)
                {
                    throw new ErreurCoffre(Textes.T("Version de coffre inconnue. Mettez SELTARIX Coffre à jour."));
                }
                e.Drapeaux = r.ReadByte();
                e.Date = r.ReadInt64();
                // Length prefix of the hint in bytes; a value above 1000 can only come from
                // damage, because EcrireEntete never writes more.
                int nIndice = r.ReadUInt16();
                if (nIndice > 1000)
                {
                    throw new ErreurCoffre(Textes.T("Coffre endommagé (en-tête invalide)."));
                }
                e.Indice = Encoding.UTF8.GetString(r.ReadBytes(nIndice));
                e.Prefixe = r.ReadBytes(4);
                // The slot count must be 1 to 8, which also bounds the number of Emplacement.Lire
                // calls made on damaged input.
                int n = r.ReadByte();
                if (n < 1 || n > 8)
                {
                    throw new ErreurCoffre(Textes.T("Coffre endommagé (en-tête invalide)."));
                }
                for (int i = 0; i < n; i++)
                {
                    e.Emplacements.Add(Emplacement.Lire(r));
                }
            }
            catch (EndOfStreamException)
            {
                // Any short read inside the header becomes an ErreurCoffre, so callers only need
                // to handle that one exception type for bad files.
                throw new ErreurCoffre(Textes.T("Coffre endommagé ou incomplet."));
            }
            // The stream is rewound to the start of the header and its span read again. This
            // leaves the position at the header end, where Lire begins decrypting.
            long fin = s.Position;
            s.Position = debut;
            e.Octets = new byte[fin - debut];
            if (s.Read(e.Octets, 0, e.Octets.Length) != e.Octets.Length)
            {
                throw new ErreurCoffre(Textes.T("Coffre endommagé ou incomplet."));
            }
            using (SHA256 sha = SHA256.Create())
            {
                // Hashes the bytes as they lie on disk, so any change to the flags, hint or slots
                // gives a different Empreinte than the one used at lock time.
                e.Empreinte = sha.ComputeHash(e.Octets);
            }
            return e;
        }

        public static bool EstCoffre(string chemin)
        {
            try
            {
                // Checks only the 8-byte marker. Any I/O error, a missing file or a file shorter
                // than 8 bytes returns false instead of throwing.
                if (!File.Exists(chemin))
                {
                    return false;
                }
                // Shared read/write/delete access lets the check run while another program holds
                // the file open.
                using (FileStream f = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] b = new byte[8];
                    return f.Read(b, 0, 8) == 8 && Crypto.Egal(b, Magie);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True si ce fichier .dortetro est un coffre en place (dossier unique).</summary>
        public static bool EstCoffreEnPlace(string chemin)
        {
            try
            {
                // Opens the file twice: first the cheap marker check, then a full header parse for
                // the in-place flag. A damaged header makes the result false.
                return EstCoffre(chemin) && LireInfos(chemin).EnPlace;
            }
            catch
            {
                return false;
            }
        }

        // Une date hors de la plage .NET ne doit pas faire échouer toute la lecture pour un
        // détail cosmétique
        private static DateTime DateSure(long binaire)
        {
            try
            {
                // A stored value outside the DateTime range gives DateTime.MinValue instead of an
                // exception.
                return DateTime.FromBinary(binaire);
            }
            catch (ArgumentException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Lit un coffre existant sans le déverrouiller. Aucun secret n'est nécessaire.
        /// </summary>
        public static InfosCoffre LireInfos(string chemin)
        {
            using (FileStream f = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Only the plain header is parsed; no slot is opened, so no key is needed.
                Entete e = LireEntete(f);
                InfosCoffre i = new InfosCoffre();
                i.EstDossier = (e.Drapeaux & 1) != 0;
                i.Propre = (e.Drapeaux & 2) != 0;
                i.Masque = (e.Drapeaux & 4) != 0;
                // In-place applies only to folders: flag 8 alone, without flag 1, reports false.
                // Deverrouiller tests the same pair of bits.
                i.EnPlace = (e.Drapeaux & 8) != 0 && (e.Drapeaux & 1) != 0;
                i.Indice = e.Indice;
                i.Cree = DateSure(e.Date);
                // Size of the whole vault file, header included, not of the original content.
                i.Taille = f.Length;
                // The key id is taken from the first master or backup slot. A vault that has only
                // an own-password slot leaves IdCoffreFort unset.
                Emplacement emplacementCle = e.Emplacements.FirstOrDefault(x => x.Type == Emplacement.DekParMaitre || x.Type == Emplacement.DekParSecours);
                if (emplacementCle != null)
                {
                    i.IdCoffreFort = emplacementCle.IdCle;
                }
                return i;
            }
        }

        // Déverrouille la clé de contenu (DEK) en cherchant un emplacement capable d'ouvrir le
        // coffre : d'abord la maîtresse, puis la secours, le mot de passe (propre ou copie) et
        // enfin la clé de récupération.
        private static byte[] ObtenirDek(Entete e, CleOuverture c)
        {
            // Returns the first DEK that opens, or null when no slot yields one. Every key derived
            // from a password or recovery key is erased in a finally block, whether or not it
            // worked.
            byte[] dek;
            // 1) Clé maîtresse
            if (c.Maitre != null)
            {
                // Master slots are tried only when their stored id matches the caller's
                // IdCoffreFort, so a master key from another key set is never tried against them.
                foreach (Emplacement em in e.Emplacements.Where(x => x.Type == Emplacement.DekParMaitre && Crypto.Egal(x.IdCle, c.IdCoffreFort)))
                {
                    // A null result from Ouvrir means this slot did not open with that key; the
                    // loop then goes on to the next candidate.
                    if ((dek = em.Ouvrir(c.Maitre)) != null)
                    {
                        return dek;
                    }
                }
            }
            // 2) Clé de secours
            if (c.Secours != null)
            {
                foreach (Emplacement em in e.Emplacements.Where(x => x.Type == Emplacement.DekParSecours && Crypto.Egal(x.IdCle, c.IdCoffreFort)))
                {
                    if ((dek = em.Ouvrir(c.Secours)) != null)
                    {
                        return dek;
                    }
                }
            }
            if (!String.IsNullOrEmpty(c.MotDePasse))
            {
                // 3) Mot de passe propre
                foreach (Emplacement em in e.Emplacements.Where(x => x.Type == Emplacement.DekParMdpPropre))
                {
                    // Each slot carries its own KDF settings and salt, so the password is derived
                    // again for every candidate slot.
                    byte[] cle = em.Kdf.Deriver(c.MotDePasse, em.Sel);
                    try
                    {
                        if ((dek = em.Ouvrir(cle)) != null)
                        {
                            return dek;
                        }
                    }
                    finally
                    {
                        Crypto.Effacer(cle);
                    }
                }
                // 4) Copies propres : le mot de passe ouvre la clé maîtresse du même coffre-fort
                foreach (Emplacement em in e.Emplacements.Where(x => x.Type == Emplacement.MaitreParMdp))
                {
                    // Here the opened value is the master key, not the DEK. It is kept in the dek
                    // variable only so that the finally block erases it.
                    byte[] sousCle = em.Kdf.Deriver(c.MotDePasse, em.Sel);
                    // Reset before each try, so the finally block never erases a value left over
                    // from an earlier iteration.
                    dek = null;
                    try
                    {
                        if ((dek = em.Ouvrir(sousCle)) == null)
                        {
                            continue;
                        }
                        // The master key recovered from this copy opens only master slots whose id
                        // matches the copy's id.
                        foreach (Emplacement parMaitre in e.Emplacements.Where(x => x.Type == Emplacement.DekParMaitre && Crypto.Egal(x.IdCle, em.IdCle)))
                        {
                            byte[] d2 = parMaitre.Ouvrir(dek);
                            if (d2 != null)
                            {
                                return d2;
                            }
                        }
                    }
                    finally
                    {
                        Crypto.Effacer(sousCle);
                        Crypto.Effacer(dek);
                    }
                }
            }
            // 5) Clé de récupération : elle ouvre la clé de secours du même coffre-fort
            if (!String.IsNullOrEmpty(c.CleRecuperation))
            {
                // The recovery key is normalized before derivation, so the same key typed with a
                // different layout derives the same sub-key.
                string norm = Crypto.NormaliserCleRecuperation(c.CleRecuperation);
                foreach (Emplacement em in e.Emplacements.Where(x => x.Type == Emplacement.SecoursParCleRecup))
                {
                    byte[] sousCle = em.Kdf.Deriver(norm, em.Sel);
                    dek = null;
                    try
                    {
                        if ((dek = em.Ouvrir(sousCle)) == null)
                        {
                            continue;
                        }
                        // Mirrors step 4: the recovered backup key is tried only on backup slots
                        // with the same id.
                        foreach (Emplacement entree in e.Emplacements.Where(x => x.Type == Emplacement.DekParSecours && Crypto.Egal(x.IdCle, em.IdCle)))
                        {
                            byte[] d2 = entree.Ouvrir(dek);
                            if (d2 != null)
                            {
                                return d2;
                            }
                        }
                    }
                    finally
                    {
                        Crypto.Effacer(sousCle);
                        Crypto.Effacer(dek);
                    }
                }
            }
            // Null tells the caller that no supplied key opened any slot; Deverrouiller turns this
            // into MotDePasseIncorrect.
            return null;
        }

        /// <summary>Vrai si la clé permet d'ouvrir le coffre (aucun secret rendu).</summary>
        public static bool TesterCle(string conteneur, CleOuverture c)
        {
            using (FileStream f = new FileStream(conteneur, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                Entete e = LireEntete(f);
                // Only the header is needed to test a key; the encrypted content is never read.
                byte[] dek = ObtenirDek(e, c);
                // The DEK is erased before the result is returned, so no secret leaves this
                // method.
                Crypto.Effacer(dek);
                return dek != null;
            }
        }

        // ===================================================================
        // Verrouillage
        // ===================================================================

        public static string Normaliser(string chemin)
        {
            // Gives a full path with no trailing separator, so "C:\Data\" and "C:\Data" compare
            // equal; "C:\" becomes "C:".
            return Path.GetFullPath(chemin).TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Refus des cibles dangereuses : disques entiers, dossiers du système et des programmes,
        /// dossiers utilisateur courants (Bureau, Documents, Téléchargements...), données des
        /// applications et dossier de SELTARIX Coffre lui-même.
        /// </summary>
        public static void VerifierCible(string chemin)
        {
            // Every guard below compares against this normalized form, so relative paths or a
            // trailing separator cannot slip past them.
            string n = Normaliser(chemin);
            if (n.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) && File.Exists(n))
            {
                throw new ErreurCoffre(Textes.T("Ce fichier est déjà un coffre."));
            }
            // Whole-drive check: for "C:\", Normaliser gives "C:" and the trimmed path root is
            // also "C:", so it is refused.
            if (String.Equals(Path.GetPathRoot(n).TrimEnd(Path.DirectorySeparatorChar), n, StringComparison.OrdinalIgnoreCase))
            {
                throw new ErreurCoffre(Textes.T("Impossible de verrouiller un disque entier."));
            }
            // Dossiers essentiels du système : les verrouiller rend Windows inutilisable.
            // ProgramData est protégé en entier.
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData })
            {
                string d = Environment.GetFolderPath(f);
                if (!String.IsNullOrEmpty(d))
                {
                    d = Normaliser(d);
                    // The prefix test includes a backslash, so "C:\Windows\System32" is refused
                    // while a sibling such as "C:\WindowsData" is not caught by the Windows entry.
                    if (n.Equals(d, StringComparison.OrdinalIgnoreCase) ||
                        n.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ErreurCoffre(Textes.T("Les dossiers de Windows et des programmes ne peuvent pas être verrouillés."));
                    }
                }
            }
            // Les dossiers utilisateur courants : on refuse le dossier lui-même ; ses
            // sous-dossiers (Mes images\2020...) restent verrouillables.
            var proteges = new List<string>();
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.Personal, Environment.SpecialFolder.MyPictures,
                Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos })
            {
                string d = Environment.GetFolderPath(f);
                if (!String.IsNullOrEmpty(d))
                {
                    // Only exact matches against this list are refused below; sub-folders of these
                    // folders can still be locked.
                    proteges.Add(Normaliser(d));
                }
            }
            string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!String.IsNullOrEmpty(profil))
            {
                // Downloads and the other two folders are built from the profile path because they
                // are not among the SpecialFolder values used above.
                proteges.Add(Normaliser(Path.Combine(profil, "Downloads")));
                proteges.Add(Normaliser(Path.Combine(profil, "AppData")));
                proteges.Add(Normaliser(Path.Combine(profil, "OneDrive")));
            }
            foreach (string d in proteges)
            {
                if (n.Equals(d, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ErreurCoffre(Textes.T("Ce dossier de Windows ne peut pas être verrouillé en entier : verrouillez plutôt un sous-dossier."));
                }
            }
            // Données des applications (%LOCALAPPDATA%) : refusées, sauf les dossiers temporaires
            // et les lecteurs reconnus.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Anything below the local application data folder is refused unless its path contains
            // "\Temp" anywhere or Lecteurs.EstLecteur accepts it.
            if (!String.IsNullOrEmpty(local) && n.StartsWith(Normaliser(local) + "\\", StringComparison.OrdinalIgnoreCase)
                && n.IndexOf("\\Temp", StringComparison.OrdinalIgnoreCase) < 0 && !Lecteurs.EstLecteur(n))
            {
                throw new ErreurCoffre(Textes.T("Les données des applications ne peuvent pas être verrouillées."));
            }
            // Le dossier de SELTARIX Coffre lui-même (on se scierait la branche)
            string monDossier = Normaliser(AppDomain.CurrentDomain.BaseDirectory);
            if (monDossier.Equals(n, StringComparison.OrdinalIgnoreCase) ||
                monDossier.StartsWith(n + "\\", StringComparison.OrdinalIgnoreCase))
            {
                throw new ErreurCoffre(Textes.T("Ce dossier contient SELTARIX Coffre lui-même."));
            }
        }

        /// <summary>Élément inventorié d'un dossier.</summary>
        private class Element
        {
            /// <summary>
            /// Full path on disk, used to read the file and later to delete the original.
            /// </summary>
            public string Plein;
            /// <summary>
            /// Path relative to the locked folder with backslash separators, stored inside the
            /// vault and checked by VerifierRelatif on unlock.
            /// </summary>
            public string Relatif;
            public bool Dossier;
            /// <summary>
            /// Length in bytes for files; stays 0 for folders, so summing over all elements gives
            /// the content size.
            /// </summary>
            public long Taille;
        }

        /// <summary>
        /// Walks the tree depth-first and appends each folder before its contents, which is the
        /// order Lire needs to recreate folders before their files.
        /// </summary>
        private static void Inventorier(DirectoryInfo racine, string rel, List<Element> sortie, HashSet<string> exclus = null)
        {
            foreach (FileSystemInfo fsi in racine.EnumerateFileSystemInfos())
            {
                // Exclusion lets an in-place vault, or its partial file, sit inside the folder
                // being inventoried without being inventoried into itself.
                if (exclus != null && exclus.Contains(fsi.FullName))
                {
                    continue;
                }
                // Builds the relative path one level at a time: "docs", then "docs\2020", then
                // "docs\2020\a.txt".
                string r = rel.Length == 0 ? fsi.Name : rel + "\\" + fsi.Name;
                // The check runs before the recursion, so a link anywhere in the tree stops the
                // whole operation before any data is written.
                if ((fsi.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // Lien symbolique ou jonction : refusé, sinon on lirait le contenu d'une
                    // cible hors du dossier.
                    throw new ErreurCoffre(Textes.T("Le dossier contient un lien système (lien symbolique ou jonction) : ") + r + Textes.T(". Retirez-le avant de verrouiller."));
                }
                DirectoryInfo di = fsi as DirectoryInfo;
                if (di != null)
                {
                    sortie.Add(new Element { Plein = di.FullName, Relatif = r, Dossier = true });
                    Inventorier(di, r, sortie, exclus);
                }
                else
                {
                    // File sizes recorded here feed the free-space check and the progress total;
                    // Verrouiller re-reads the actual length when it copies.
                    sortie.Add(new Element { Plein = fsi.FullName, Relatif = r, Taille = ((FileInfo)fsi).Length });
                }
            }
        }

        public static string NomUnique(string chemin, bool dossier)
        {
            // Returns the path unchanged when nothing of either kind exists there.
            if (!File.Exists(chemin) && !Directory.Exists(chemin))
            {
                return chemin;
            }
            string dir = Path.GetDirectoryName(chemin);
            // L'extension .dortetro reste toujours à la fin, même pour un nom de dossier
            string baseNom = Path.GetFileName(chemin);
            string ext = "";
            // A vault name keeps .dortetro at the end: "photos.dortetro" becomes "photos
            // (2).dortetro", even when it was made from a folder.
            if (baseNom.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            {
                ext = Extension;
                baseNom = baseNom.Substring(0, baseNom.Length - ext.Length);
            }
            else if (!dossier)
            {
                // A file name keeps its own extension after the counter: "rapport.txt" becomes
                // "rapport (2).txt". A folder name such as "a.b" is treated as a whole and becomes
                // "a.b (2)".
                ext = Path.GetExtension(baseNom);
                baseNom = Path.GetFileNameWithoutExtension(baseNom);
            }
            // Counts up from 2 with no upper bound and returns the first name at which neither a
            // file nor a folder exists.
            for (int i = 2; ; i++)
            {
                string essai = Path.Combine(dir, baseNom + " (" + i + ")" + ext);
                if (!File.Exists(essai) && !Directory.Exists(essai))
                {
                    return essai;
                }
            }
        }

        public static string NomAleatoire(string prefixe)
        {
            // Thirty-one characters; each random byte picks one by x % 31, so byte 200 gives index
            // 14, the letter "r".
            const string alpha = "abcdefghjkmnpqrstuvwxyz23456789";
            // Ten random bytes give ten characters after the prefix, such as "coffre-" plus ten
            // letters and digits.
            byte[] b = Crypto.Aleatoire(10);
            StringBuilder sb = new StringBuilder(prefixe);
            foreach (byte x in b)
            {
                sb.Append(alpha[x % alpha.Length]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Verrouille un dossier ou un fichier.
        /// </summary>
        public static Resultat Verrouiller(string chemin, CleVerrou cle, Options opt = null, Progression prog = null)
        {
            if (opt == null)
            {
                opt = new Options();
            }
            if (prog == null)
            {
                prog = delegate { };
            }
            // A vault needs at least a master key or an own-password key to have a slot that opens
            // it; a backup key alone is refused.
            if (cle == null || (cle.Maitre == null && cle.Propre == null))
            {
                throw new ErreurCoffre(Textes.T("Aucune clé de chiffrement."));
            }
            chemin = Normaliser(chemin);
            // The guards run on the normalized path before anything is read or written.
            VerifierCible(chemin);
            bool dossier = Directory.Exists(chemin);
            if (!dossier && !File.Exists(chemin))
            {
                throw new ErreurCoffre(Textes.T("Introuvable : ") + chemin);
            }
            // The vault normally goes beside the locked item, in its parent folder.
            string parent = Path.GetDirectoryName(chemin);
            // Destination imposée : un coffre existant, remplacé par le nouveau
            string cible = opt.Destination != null && File.Exists(opt.Destination) ? Normaliser(opt.Destination) : null;
            // Dossier sur place : le coffre est rangé dans le dossier lui-même (double-clic pour
            // déverrouiller)
            bool enPlace = dossier && opt.EnPlace && (cible == null ||
                String.Equals(Path.GetDirectoryName(cible), chemin, StringComparison.OrdinalIgnoreCase));
            // Choice of vault path: an existing destination file to replace, else a name inside
            // the folder when locking in place, else a unique name in the parent, random when
            // MasquerNom is set.
            string dest = cible ?? (enPlace
                ? NomUnique(Path.Combine(chemin, NomCoffreEnPlace), false)
                : NomUnique(Path.Combine(parent, (opt.MasquerNom ? NomAleatoire("coffre-") : Path.GetFileName(chemin)) + Extension), false));
            // Everything is written to this ".partiel" file first; the real name appears only
            // after verification succeeds.
            string tmp = dest + ".partiel";

            prog.Invoke(0, Textes.T("Inventaire…"));
            List<Element> liste = new List<Element>();
            if (dossier)
            {
                if ((new DirectoryInfo(chemin).Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new ErreurCoffre(Textes.T("Ce dossier est un lien système : verrouillez le dossier réel."));
                }
                // The vault path and its partial file are excluded, since in place they are
                // created inside the very folder being inventoried.
                Inventorier(new DirectoryInfo(chemin), "", liste, new HashSet<string>(new[] { dest, tmp }, StringComparer.OrdinalIgnoreCase));
            }
            else
            {
                liste.Add(new Element { Plein = chemin, Relatif = Path.GetFileName(chemin), Taille = new FileInfo(chemin).Length });
            }
            long total = liste.Sum(x => x.Taille);
            Resultat res = new Resultat { Fichiers = liste.Count(x => !x.Dossier), Octets = total, EstDossier = dossier };

            DriveInfo lecteur;
            try
            {
                lecteur = new DriveInfo(Path.GetPathRoot(chemin));
                // Needs the content size plus 64 MiB free: 1 GiB of content requires 1.0625 GiB.
                // The ArgumentException catch skips the check when no drive can be built from the
                // path root.
                if (lecteur.AvailableFreeSpace < total + 64L * 1024 * 1024)
                {
                    throw new ErreurCoffre(Textes.T("Pas assez d'espace libre sur le disque (il faut ") + Taille(total + 64L * 1024 * 1024) + Textes.T(" de libre pendant le verrouillage)."));
                }
            }
            catch (ArgumentException) { }

            // A partial file left by an earlier failed run is removed, because the output below is
            // opened with CreateNew.
            if (File.Exists(tmp))
            {
                File.Delete(tmp);
            }
            // Journal de l'opération : si le courant coupe, le démarrage suivant finit le travail
            // (coffre terminé → supprimer les originaux / coffre incomplet → annuler)
            Coffre.Operation op = Coffre.Operation.Debuter("verrouiller", chemin, dest, tmp, cible,
                liste.Where(x => !x.Dossier).Select(x => x.Plein).ToList(),
                liste.Where(x => x.Dossier).Select(x => x.Plein).ToList(),
                dossier, enPlace);
            // Fresh content key for this vault. It is erased on both the failure and the success
            // path.
            byte[] dek = Crypto.Aleatoire(32);
            try
            {
                Entete e = new Entete();
                // Flags are built from the key and options; see Entete.Drapeaux for the bit
                // meanings.
                e.Drapeaux = (byte)((dossier ? 1 : 0) | (cle.Propre != null ? 2 : 0) | (opt.Masquer ? 4 : 0) | (enPlace ? 8 : 0));
                e.Date = DateTime.Now.ToBinary();
                e.Indice = opt.Indice ?? "";
                // New 4 random bytes per vault, stored in clear in the header.
                e.Prefixe = Crypto.Aleatoire(4);
                if (cle.Maitre != null)
                {
                    // Master and backup slots carry the key set's id, so ObtenirDek and LireInfos
                    // can match them to a caller's keys.
                    e.Emplacements.Add(Emplacement.Creer(Emplacement.DekParMaitre, cle.IdCoffreFort, cle.Maitre, dek, null, null));
                }
                if (cle.Propre != null)
                {
                    // The own-password slot is written with a zero-filled 16-byte id; ObtenirDek
                    // finds these slots by type alone.
                    e.Emplacements.Add(Emplacement.Creer(Emplacement.DekParMdpPropre, new byte[16], cle.Propre, dek, cle.KdfPropre, cle.SelPropre));
                }
                if (cle.Secours != null)
                {
                    e.Emplacements.Add(Emplacement.Creer(Emplacement.DekParSecours, cle.IdCoffreFort, cle.Secours, dek, null, null));
                }
                foreach (Emplacement copie in cle.Copies)
                {
                    // Une copie correspond à une clé (maîtresse ou secours) : on ne la reprend que
                    // si cette clé est bien mise en place pour ce nouveau coffre
                    if ((copie.Type == Emplacement.MaitreParMdp && cle.Maitre != null)
                        || (copie.Type == Emplacement.SecoursParCleRecup && cle.Secours != null))
                    {
                        // Copies are prepared outside this method and added as they are, without
                        // re-encryption; only their position in this header is new.
                        e.Emplacements.Add(copie);
                    }
                }
                // The header must be serialized before the output is opened, because its hash
                // Empreinte is needed to build the cipher stream.
                byte[] octetsEnTete = EcrireEntete(e);

                byte[] hmac;
                using (FileStream sortie = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, Tampon))
                {
                    // The header goes to disk in clear; only the bytes written through flux below
                    // are encrypted.
                    sortie.Write(octetsEnTete, 0, octetsEnTete.Length);

                    FluxChiffre flux = new FluxChiffre(sortie, dek, e.Prefixe, e.Empreinte);
                    // Layering: the BinaryWriter writes to FluxSha, which computes the integrity
                    // code and passes the bytes on to FluxChiffre, which encrypts into the file.
                    FluxSha sha = new FluxSha(flux, true);
                    BinaryWriter w = new BinaryWriter(sha, Encoding.UTF8);
                    w.Write(MagieContenu);
                    // Content type byte: 2 for a folder, 1 for a single file; Lire enforces the
                    // matching rules.
                    w.Write(dossier ? (byte)2 : (byte)1);
                    // Nom de l'élément contenu : restitution à l'identique même si le fichier à
                    // l'intérieur ne s'appelle pas comme le conteneur
                    w.Write(Path.GetFileName(chemin));
                    // Bytes of file content written so far, used only for the progress value.
                    long fait = 0;
                    byte[] buf = new byte[Tampon];
                    foreach (Element el in liste)
                    {
                        if (el.Dossier)
                        {
                            DirectoryInfo di = new DirectoryInfo(el.Plein);
                            // Folder record: marker 2, relative path, last write time in UTC
                            // ticks, attributes. It carries no size or data.
                            w.Write((byte)2);
                            w.Write(el.Relatif);
                            w.Write(di.LastWriteTimeUtc.Ticks);
                            w.Write((int)di.Attributes);
                        }
                        else
                        {
                            FileInfo fi = new FileInfo(el.Plein);
                            using (FileStream src = new FileStream(el.Plein, FileMode.Open, FileAccess.Read, FileShare.Read, Tampon))
                            {
                                long taille = src.Length;
                                // File record: marker 1, relative path, UTC ticks, attributes and
                                // size, followed by exactly that many bytes of content.
                                w.Write((byte)1);
                                w.Write(EssaiRelatif ?? el.Relatif);
                                w.Write(fi.LastWriteTimeUtc.Ticks);
                                w.Write((int)fi.Attributes);
                                // The size is taken from the open stream rather than the
                                // inventory, so a file that changed since the inventory is
                                // recorded with its current length.
                                w.Write(taille);
                                // The writer is flushed before raw content bytes are written
                                // straight to sha, so the record fields reach the stream ahead of
                                // the data.
                                w.Flush();
                                long reste = taille;
                                while (reste > 0)
                                {
                                    // Reads at most the bytes still owed, so the copy never goes
                                    // past the recorded size even if the file grows meanwhile.
                                    int lu = src.Read(buf, 0, (int)Math.Min(buf.Length, reste));
                                    // A file that shrinks after its size was written would leave
                                    // the record short, so the lock is aborted.
                                    if (lu <= 0)
                                    {
                                        throw new ErreurCoffre(Textes.T("Le fichier a changé pendant la lecture : ") + el.Relatif);
                                    }
                                    sha.Write(buf, 0, lu);
                                    reste -= lu;
                                    fait += lu;
                                    // Encryption fills the first 55 % of the progress bar;
                                    // verification and deletion use the rest. An empty content
                                    // reports 0.5.
                                    prog.Invoke(total == 0 ? 0.5 : 0.55 * fait / total, Textes.T("Chiffrement…"));
                                }
                            }
                        }
                    }
                    // A zero marker ends the record list; Lire stops reading there.
                    w.Write((byte)0);
                    w.Flush();
                    // The integrity code covers everything written through sha, from MagieContenu
                    // to the zero marker.
                    hmac = sha.Terminer();
                    // The code is written to flux directly, so it is encrypted but kept out of its
                    // own calculation; Lire reads it the same way.
                    flux.Write(hmac, 0, hmac.Length);
                    flux.Terminer();
                    // Flush(true) pushes the data to the disk before verification and before any
                    // original is touched.
                    sortie.Flush(true);
                }

                // Vérification : le coffre produit doit s'ouvrir et rendre le même HMAC
                byte[] controle = Lire(tmp, dek, null, (f, s) => prog.Invoke(0.55 + 0.35 * f, Textes.T("Vérification…")));
                // Decrypts the whole new vault with no destination, recomputing the code and
                // mapping its progress onto 55 % to 90 %.
                if (!Crypto.Egal(controle, hmac))
                {
                    throw new ErreurCoffre(Textes.T("La vérification du coffre a échoué : rien n'a été supprimé."));
                }

                // Journal now says "verifie": if power fails from here on, Reprendre moves the
                // partial file into place rather than deleting it.
                op.Etape("verifie");
                // Un ancien coffre à cette cible est remplacé par le nouveau
                Remplacer(tmp, dest, cible);
                // Journal "suppression": the vault is at its final name and only the deletion of
                // originals remains.
                op.Etape("suppression");
            }
            catch
            {
                // On any failure the DEK is erased, the partial file is deleted, the journal
                // removed and the exception rethrown. Originals are untouched on this path, since
                // deletion comes later.
                Crypto.Effacer(dek);
                try
                {
                    // Cleanup errors are swallowed so that the first exception, not a secondary
                    // one, reaches the caller.
                    if (File.Exists(tmp))
                    {
                        File.Delete(tmp);
                    }
                }
                catch { }
                op.Terminer();
                throw;
            }
            Crypto.Effacer(dek);
            res.Chemin = dest;
            res.EnPlace = enPlace;
            try
            {
                // Hidden and System are applied only to a vault beside its source; an in-place
                // vault stays visible so it can be double-clicked. Failures to set attributes are
                // ignored.
                File.SetAttributes(dest, opt.Masquer && !enPlace
                    ? FileAttributes.Hidden | FileAttributes.System | FileAttributes.NotContentIndexed
                    : FileAttributes.Normal);
            }
            catch { }

            prog.Invoke(0.90, Textes.T("Suppression des originaux…"));
            // The locked folder itself is removed only when the vault lies outside it; in place it
            // must stay, because it now holds the vault.
            SupprimerOriginaux(
                liste.Where(x => !x.Dossier).Select(x => x.Plein).ToList(),
                liste.Where(x => x.Dossier).Select(x => x.Plein).ToList(),
                dossier && !enPlace ? chemin : null, opt.EffacementSecurise, res.NonSupprimes,
                f => prog.Invoke(0.90 + 0.10 * f, Textes.T("Suppression des originaux…")));
            // The journal is removed only after deletion, so a power loss during deletion makes
            // Reprendre delete the remaining originals.
            op.Terminer();
            prog.Invoke(1, Textes.T("Verrouillé"));
            return res;
        }

        // Supprime l'ancien coffre éventuel (attribut lecture seule retiré), puis met le nouveau
        // à sa place.
        private static void Remplacer(string tmp, string dest, string ancien)
        {
            // Read-only is cleared first, because File.Delete fails on a read-only file.
            if (ancien != null && File.Exists(ancien))
            {
                File.SetAttributes(ancien, FileAttributes.Normal);
                File.Delete(ancien);
            }
            // The new vault takes its final name only after the old one is gone.
            File.Move(tmp, dest);
        }

        /// <summary>
        /// Retire les originaux. Le coffre est déjà vérifié et en place : une erreur ici n'expose
        /// rien, elle est simplement recensée pour l'utilisateur.
        /// </summary>
        private static void SupprimerOriginaux(List<string> fichiers, List<string> dossiers, string racine,
            bool securise, List<string> echecs, Action<double> prog)
        {
            // Each failure is added to echecs and the loop goes on, so one locked file does not
            // stop the others from being deleted.
            int i = 0;
            foreach (string f in fichiers)
            {
                try
                {
                    if (File.Exists(f))
                    {
                        Effacer(f, securise);
                    }
                }
                catch
                {
                    echecs.Add(f);
                }
                if (prog != null)
                {
                    // Progress runs over files only; Math.Max avoids a division by zero when the
                    // list holds only folders.
                    prog((double)(++i) / Math.Max(1, fichiers.Count));
                }
            }
            // Les dossiers doivent partir du plus profond vers la racine
            foreach (string d in dossiers.OrderByDescending(x => x.Length))
            {
                try
                {
                    // Directory.Delete is non-recursive, so a folder still holding a file that
                    // failed to delete is kept and reported rather than wiped.
                    if (Directory.Exists(d))
                    {
                        // The folders are taken longest path first, so "a\b\c" is removed before
                        // "a\b" and a parent is only attempted once its children are gone.
                        RetirerLectureSeule(d);
                        Directory.Delete(d, false);
                    }
                }
                catch
                {
                    echecs.Add(d);
                }
            }
            // Null when the root must stay, as after an in-place lock.
            if (racine != null)
            {
                try
                {
                    if (Directory.Exists(racine))
                    {
                        RetirerLectureSeule(racine);
                        Directory.Delete(racine, false);
                    }
                }
                catch
                {
                    echecs.Add(racine);
                }
            }
        }

        // Retire les attributs (lecture seule...) d'un dossier avant de le supprimer.
        private static void RetirerLectureSeule(string d)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(d);
                // Setting the attributes to Directory alone clears ReadOnly, Hidden and System
                // before deletion; any error here is ignored and the delete reports it.
                di.Attributes = FileAttributes.Directory;
            }
            catch { }
        }

        public static void Effacer(string f, bool securise)
        {
            // Cleared first, so a read-only file can be opened for writing and deleted.
            File.SetAttributes(f, FileAttributes.Normal);
            if (securise)
            {
                // Une passe de zéros, écritures forcées sur le disque
                long taille = new FileInfo(f).Length;
                // WriteThrough and the Flush(true) below make the zeros reach the disk rather than
                // stay in a cache.
                using (FileStream s = new FileStream(f, FileMode.Open, FileAccess.Write, FileShare.None, Tampon, FileOptions.WriteThrough))
                {
                    byte[] zero = new byte[Tampon];
                    long reste = taille;
                    while (reste > 0)
                    {
                        // Writes exactly the file length: a 100 KiB file gets one 64 KiB block and
                        // one 36 KiB block.
                        s.Write(zero, 0, (int)Math.Min(zero.Length, reste));
                        reste -= zero.Length;
                    }
                    s.Flush(true);
                }
                // Le nom est remplacé par un nom aléatoire avant la suppression
                string autre = Path.Combine(Path.GetDirectoryName(f), NomAleatoire("~") + ".tmp");
                File.Move(f, autre);
                f = autre;
            }
            File.Delete(f);
        }

        /// <summary>
        /// Destruction IRRÉVERSIBLE d'un dossier ou d'un fichier (aucun coffre, aucun déchiffrement).
        /// Mêmes gardes que le verrouillage : jamais les dossiers système ni le dossier de SELTARIX Coffre.
        /// </summary>
        public static void Broyer(string chemin, Progression prog)
        {
            // Same guards as locking, so destruction cannot reach system folders, protected user
            // folders or the program folder.
            chemin = Normaliser(chemin);
            VerifierCible(chemin);
            if (File.Exists(chemin))
            {
                // A single file is zero-filled, renamed and deleted; there is no journal, because
                // nothing is kept.
                Effacer(chemin, true);
                return;
            }
            if (!Directory.Exists(chemin))
            {
                throw new ErreurCoffre(Textes.T("Introuvable : ") + chemin);
            }
            List<Element> liste = new List<Element>();
            // The inventory refuses reparse points here too, so destruction cannot follow a link
            // out of the folder.
            Inventorier(new DirectoryInfo(chemin), "", liste);
            List<string> echecs = new List<string>();
            // Every file is wiped securely; the root folder is deleted last.
            SupprimerOriginaux(liste.Where(x => !x.Dossier).Select(x => x.Plein).ToList(),
                liste.Where(x => x.Dossier).Select(x => x.Plein).ToList(), chemin, true, echecs,
                f => { if (prog != null) { prog(f, Textes.T("Destruction…")); } });
            // Failures do not stop the run; they are counted and reported together in one error at
            // the end.
            if (echecs.Count > 0)
            {
                throw new ErreurCoffre(echecs.Count + Textes.T(" élément(s) n'ont pas pu être détruits (ouverts dans un programme ?)."));
            }
        }

        // ===================================================================
        // Déverrouillage
        // ===================================================================

        public static Resultat Deverrouiller(string conteneur, CleOuverture cle, string destination = null, Progression prog = null)
        {
            if (prog == null)
            {
                prog = delegate { };
            }
            conteneur = Normaliser(conteneur);
            // The header is read and the key tried before anything is created on disk.
            prog.Invoke(0, Textes.T("Vérification du mot de passe…"));

            byte[] dek;
            bool enPlace;
            // The vault is opened with FileShare.Read, so no other program can write to it while
            // the key is tried.
            using (FileStream f = new FileStream(conteneur, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Entete e = LireEntete(f);
                enPlace = (e.Drapeaux & 8) != 0 && (e.Drapeaux & 1) != 0;
                dek = ObtenirDek(e, cle);
            }
            // Wrong or missing keys raise MotDePasseIncorrect, which callers can tell apart from
            // ErreurCoffre, used for damage.
            if (dek == null)
            {
                throw new MotDePasseIncorrect();
            }

            string dossier = Path.GetDirectoryName(conteneur);
            // The temporary folder lies beside the vault, on the same volume, so the final
            // Directory.Move and File.Move are renames within that volume.
            string tmp = Path.Combine(dossier, NomAleatoire(".dortetro-"));

            Resultat res = new Resultat { EnPlace = enPlace };
            // Journal for unlocking: Dest is set only in place, where Reprendre needs the folder
            // to finish moving content back.
            Coffre.Operation op = Coffre.Operation.Debuter("deverrouiller", conteneur,
                enPlace ? dossier : null, tmp, null, null, null, false, enPlace);
            try
            {
                // Dossier caché tant que le contenu n'est pas pleinement identifié (et vérifié)
                DirectoryInfo td = Directory.CreateDirectory(tmp);
                // The folder stays hidden until it has been fully decrypted and verified.
                td.Attributes |= FileAttributes.Hidden;

                string nomRacine = null;
                bool dossierRacine = false;
                // The full content is decrypted into tmp and checked against its integrity code
                // before anything is moved out; the callback records the root name and kind.
                Lire(conteneur, dek, new Extracteur(tmp, res, (n, d) => { nomRacine = n; dossierRacine = d; }), prog);

                // An explicit destination is used only when nothing exists there; otherwise a
                // unique name from the stored root name is placed beside the vault.
                string final = destination != null && !File.Exists(destination) && !Directory.Exists(destination)
                    ? destination : NomUnique(Path.Combine(dossier, nomRacine), dossierRacine);
                // Journal "deplace": after this, a power loss during an in-place unlock is
                // finished by Reprendre.
                op.Etape("deplace");
                // Dossier sur place : le contenu revient dans le dossier qui portait le coffre
                if (enPlace)
                {
                    // In place, the decrypted items go into the folder that holds the vault; final
                    // becomes that folder.
                    RemettreEnPlace(tmp, dossier);
                    final = dossier;
                }
                else if (dossierRacine)
                {
                    // For a folder, the temporary folder itself is renamed to the final name and
                    // its Hidden attribute removed.
                    Directory.Move(tmp, final);
                    DirectoryInfo d = new DirectoryInfo(final);
                    d.Attributes &= ~FileAttributes.Hidden;
                }
                else
                {
                    // For a single file, the only file inside tmp carries the root name, which
                    // Lire checks; it is moved out and tmp removed.
                    string seul = Path.Combine(tmp, nomRacine);
                    if (!File.Exists(seul))
                    {
                        throw new ErreurCoffre(Textes.T("Coffre endommagé : fichier absent."));
                    }
                    File.Move(seul, final);
                    Directory.Delete(tmp, true);
                }
                res.Chemin = final;
                res.EstDossier = dossierRacine;
            }
            catch
            {
                // Rien ne doit rester : le dossier temporaire caché est retiré
                try
                {
                    if (Directory.Exists(tmp))
                    {
                        // Attributs retirés d'abord : un élément en lecture seule ferait échouer
                        // la suppression et masquerait l'erreur réelle
                        foreach (FileSystemInfo x in new DirectoryInfo(tmp).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                        {
                            // Each entry is reset to plain attributes one by one, and each failure
                            // is ignored so cleanup goes as far as it can.
                            try { x.Attributes = x is DirectoryInfo ? FileAttributes.Directory : FileAttributes.Normal; } catch { }
                        }
                        Directory.Delete(tmp, true);
                    }
                }
                catch { }
                op.Terminer();
                throw;
            }
            finally
            {
                // The DEK is erased on both success and failure.
                Crypto.Effacer(dek);
            }
            op.Terminer();
            prog.Invoke(1, Textes.T("Déverrouillé"));
            return res;
        }

        public static string NomCoffreEnPlace
        {
            // The name goes through Textes.T, so the in-place vault name can differ with the
            // interface language; Verrouiller makes it unique inside the folder.
            get { return Textes.T("Dossier protégé - double-cliquez pour ouvrir") + Extension; }
        }

        /// <summary>
        /// Rend au dossier verrouillé sur place le contenu déchiffré, puis retire le dossier
        /// temporaire.
        /// </summary>
        private static void RemettreEnPlace(string tmp, string dossier)
        {
            DirectoryInfo d = new DirectoryInfo(tmp);
            // ToList takes a snapshot, because entries are moved out of this folder while the loop
            // runs.
            foreach (FileSystemInfo fsi in d.EnumerateFileSystemInfos().ToList())
            {
                // A name already taken in the folder gets the NomUnique suffix, such as "notes
                // (2).txt", so nothing existing is overwritten.
                string cible = Path.Combine(dossier, fsi.Name);
                if (File.Exists(cible) || Directory.Exists(cible))
                {
                    // Un élément du même nom existe déjà : nom unique
                    cible = NomUnique(cible, fsi is DirectoryInfo);
                }
                if (fsi is DirectoryInfo)
                {
                    Directory.Move(fsi.FullName, cible);
                }
                else
                {
                    File.Move(fsi.FullName, cible);
                }
            }
            // Plain Directory attributes clear the Hidden flag set at creation before the folder
            // is deleted.
            d.Attributes = FileAttributes.Directory;
            Directory.Delete(tmp, true);
        }

        /// <summary>
        /// Receiver of decrypted content, called by Lire in stream order: Racine once, then
        /// Dossier, or Fichier followed by FinFichier for each record, then Fin only after the
        /// integrity code matches.
        /// </summary>
        public interface IDestination
        {
            void Racine(string nom, bool dossier);   // appelé une fois, AVANT tout fichier
            void Dossier(string rel, long ticks, int attributs);
            /// <summary>
            /// The returned stream receives exactly taille bytes and is disposed by Lire before
            /// FinFichier is called.
            /// </summary>
            Stream Fichier(string rel, long taille);
            void FinFichier(string rel, long ticks, int attributs);
            void Fin();
        }

        private class Extracteur : IDestination
        {
            /// <summary>
            /// Temporary folder into which everything is extracted; every record path must resolve
            /// beneath it.
            /// </summary>
            private readonly string racine;
            private readonly Resultat res;
            /// <summary>
            /// Hands the root name and kind back to Deverrouiller, which needs them to choose the
            /// final path.
            /// </summary>
            private readonly Action<string, bool> surRacine;
            // Les dates des dossiers ne sont fixées qu'à la fin : écrire un fichier dedans
            // les aurait sinon remontées au moment présent
            private readonly List<KeyValuePair<string, long>> dates = new List<KeyValuePair<string, long>>();
            /// <summary>
            /// Folder attributes are applied in Fin, after all content exists.
            /// </summary>
            private readonly List<KeyValuePair<string, int>> attributs = new List<KeyValuePair<string, int>>();

            public Extracteur(string racine, Resultat res, Action<string, bool> surRacine)
            {
                this.racine = racine;
                this.res = res;
                this.surRacine = surRacine;
            }

            private string Plein(string rel)
            {
                // The path is resolved to its full form before the prefix test, so any ".." that
                // escapes the folder is caught: "..\x" resolves outside racine and is refused.
                string p = Path.GetFullPath(Path.Combine(racine, rel));
                if (!p.StartsWith(racine + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ErreurCoffre(Textes.T("Chemin invalide dans le coffre (refusé par sécurité)."));
                }
                return p;
            }

            public void Racine(string nom, bool dossier)
            {
                surRacine(nom, dossier);
            }

            public void Dossier(string rel, long ticks, int attr)
            {
                string p = Plein(rel);
                // CreateDirectory succeeds when the folder already exists, so a duplicate folder
                // record does no harm.
                Directory.CreateDirectory(p);
                dates.Add(new KeyValuePair<string, long>(p, ticks));
                attributs.Add(new KeyValuePair<string, int>(p, attr));
            }

            public Stream Fichier(string rel, long taille)
            {
                string p = Plein(rel);
                // The parent is created on demand, so a file record still extracts when its folder
                // record was not seen first.
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                // CreateNew fails if the file already exists, so a repeated file record stops
                // extraction instead of overwriting.
                return new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None, Tampon);
            }

            public void FinFichier(string rel, long ticks, int attr)
            {
                string p = Plein(rel);
                // Time and attributes are set after the stream is closed; failures are ignored,
                // since only metadata is lost.
                try { File.SetLastWriteTimeUtc(p, new DateTime(ticks, DateTimeKind.Utc)); } catch { }
                // Only ReadOnly, Hidden, System and Archive are restored; any other bit stored in
                // the vault is dropped.
                try { File.SetAttributes(p, (FileAttributes)attr & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive)); } catch { }
                res.Fichiers++;
                // The counted size is the length on disk after writing, not the size recorded in
                // the vault.
                res.Octets += new FileInfo(p).Length;
            }

            public void Fin()
            {
                // Dates are set longest path first, so the deepest folders are done before their
                // parents.
                foreach (KeyValuePair<string, long> kv in dates.OrderByDescending(x => x.Key.Length))
                {
                    try { Directory.SetLastWriteTimeUtc(kv.Key, new DateTime(kv.Value, DateTimeKind.Utc)); } catch { }
                }
                foreach (KeyValuePair<string, int> kv in attributs)
                {
                    try
                    {
                        DirectoryInfo d = new DirectoryInfo(kv.Key);
                        // Only the low three bits (ReadOnly, Hidden, System) are restored,
                        // combined with Directory.
                        d.Attributes = (FileAttributes)(kv.Value & 0x7) | FileAttributes.Directory;
                    }
                    catch { }
                }
            }
        }

        /// <summary>Déchiffre dans une destination (null = vérification seule, sans rien écrire).</summary>
        private static byte[] Lire(string conteneur, byte[] dek, IDestination dest, Progression prog)
        {
            // Used both for the check after locking (dest null) and for real extraction; it
            // returns the integrity code it computed.
            using (FileStream f = new FileStream(conteneur, FileMode.Open, FileAccess.Read, FileShare.Read, Tampon))
            {
                Entete e = LireEntete(f);
                // LireEntete leaves the stream at the end of the header, where the encrypted data
                // begins; the rest of the file is ciphertext.
                long debutChiffres = f.Position;
                long tailleChiffree = f.Length - debutChiffres;

                // The same prefix and header hash as at lock time are passed in, so a header
                // altered on disk does not match.
                FluxDechiffre flux = new FluxDechiffre(f, tailleChiffree, dek, e.Prefixe, e.Empreinte);
                // FluxSha in read mode hashes every byte read through it, mirroring the writing
                // side.
                FluxSha sha = new FluxSha(flux, false);
                BinaryReader r = new BinaryReader(sha, Encoding.UTF8);

                byte[] calcule;
                try
                {
                    // A wrong key or damaged data most likely fails here, before any file is
                    // written.
                    if (!Crypto.Egal(r.ReadBytes(4), MagieContenu))
                    {
                        throw new ErreurCoffre(Textes.T("Contenu du coffre illisible."));
                    }
                    byte type = r.ReadByte();
                    if (type != 1 && type != 2)
                    {
                        throw new ErreurCoffre(Textes.T("Contenu du coffre illisible."));
                    }
                    string nomRacine = r.ReadString();
                    // The root name is checked like any single file name, since Deverrouiller
                    // joins it to the vault's folder.
                    VerifierNom(nomRacine);
                    if (dest != null)
                    {
                        dest.Racine(nomRacine, type == 2);
                    }
                    int fichiers = 0;
                    byte[] buf = new byte[Tampon];
                    while (true)
                    {
                        // Marker 0 ends the list, 2 is a folder, 1 is a file; any other value is
                        // rejected.
                        byte marque = r.ReadByte();
                        if (marque == 0)
                        {
                            break;
                        }
                        string rel = r.ReadString();
                        long ticks = r.ReadInt64();
                        int attr = r.ReadInt32();
                        // The path is checked before any use; a single-file vault also refuses any
                        // backslash in it.
                        VerifierRelatif(rel, type == 1);
                        if (marque == 2)
                        {
                            // A single-file vault may not contain folder records.
                            if (type == 1)
                            {
                                throw new ErreurCoffre(Textes.T("Contenu du coffre illisible."));
                            }
                            if (dest != null)
                            {
                                dest.Dossier(rel, ticks, attr);
                            }
                        }
                        else if (marque == 1)
                        {
                            // A single-file vault carries exactly one file, named like the root;
                            // the count is checked again after the loop.
                            if (type == 1 && (fichiers > 0 || rel != nomRacine))
                            {
                                throw new ErreurCoffre(Textes.T("Contenu du coffre illisible."));
                            }
                            fichiers++;
                            long taille = r.ReadInt64();
                            // A negative size can only come from damage, and it would otherwise
                            // skip the copy loop without error.
                            if (taille < 0)
                            {
                                throw new ErreurCoffre(Textes.T("Contenu du coffre illisible."));
                            }
                            Stream sortie = dest != null ? dest.Fichier(rel, taille) : null;
                            try
                            {
                                long reste = taille;
                                while (reste > 0)
                                {
                                    // Content is read through sha, so these bytes count toward the
                                    // integrity code even when nothing is written.
                                    int lu = sha.Read(buf, 0, (int)Math.Min(buf.Length, reste));
                                    if (lu <= 0)
                                    {
                                        throw new ErreurCoffre(Textes.T("Contenu du coffre tronqué."));
                                    }
                                    if (sortie != null)
                                    {
                                        sortie.Write(buf, 0, lu);
                                    }
                                    reste -= lu;
                                    // Progress is the share of ciphertext consumed so far, capped
                                    // at 1.
                                    prog.Invoke(Math.Min(1, (double)flux.Lu / tailleChiffree), dest != null ? Textes.T("Déchiffrement…") : Textes.T("Vérification…"));
                                }
                            }
                            finally
                            {
                                if (sortie != null)
                                {
                                    sortie.Dispose();
                                }
                            }
                            if (dest != null)
                            {
                                dest.FinFichier(rel, ticks, attr);
                            }
                        }
                        else
                        {
                            throw new ErreurCoffre(Textes.T("Contenu du coffre illisible."));
                        }
                    }
                    // Confirms that a single-file vault held exactly one file; zero file records
                    // are refused here.
                    if (type == 1 && fichiers != 1)
                    {
                        throw new ErreurCoffre(Textes.T("Contenu du coffre illisible."));
                    }
                    // The computed code covers everything read through sha, up to and including
                    // the zero marker.
                    calcule = sha.Terminer();

                    // Le code d'intégrité suit le contenu : il est lu directement dans le flux
                    // déchiffré, hors du calcul
                    byte[] fin = new byte[32];
                    // The 32-byte code is read in a loop, since a stream read can return fewer
                    // bytes than requested.
                    int lus = 0;
                    while (lus < 32)
                    {
                        int n = flux.Read(fin, lus, 32 - lus);
                        if (n <= 0)
                        {
                            break;
                        }
                        lus += n;
                    }
                    // Three conditions: exactly 32 bytes read, equal to the computed code, and no
                    // byte left after them, so a vault with trailing data also fails.
                    if (lus != 32 || !Crypto.Egal(fin, calcule) || flux.Read(new byte[1], 0, 1) != 0)
                    {
                        throw new ErreurCoffre(Textes.T("Contrôle d'intégrité échoué : le contenu ne correspond pas."));
                    }
                    if (dest != null)
                    {
                        // Fin runs only after the code matched, so folder dates and attributes are
                        // applied only to verified content.
                        dest.Fin();
                    }
                }
                catch (EndOfStreamException)
                {
                    // A short read anywhere in the content becomes a "truncated" ErreurCoffre.
                    throw new ErreurCoffre(Textes.T("Contenu du coffre tronqué."));
                }
                return calcule;
            }
        }

        private static void VerifierNom(string nom)
        {
            // Rejects empty names, names over 255 characters, "." and "..", invalid file name
            // characters, and a trailing space or dot.
            if (String.IsNullOrEmpty(nom) || nom.Length > 255 || nom == "." || nom == ".." ||
                nom.IndexOfAny(Invalides) >= 0 || nom.EndsWith(" ") || nom.EndsWith("."))
            {
                throw new ErreurCoffre(Textes.T("Nom invalide dans le coffre (refusé par sécurité)."));
            }
        }

        private static void VerifierRelatif(string rel, bool fichierSeul)
        {
            // Forward slashes, colons and rooted paths are refused outright; only backslash is
            // accepted as a separator.
            if (String.IsNullOrEmpty(rel) || rel.Length > 4000 || rel.IndexOf('/') >= 0
                || rel.IndexOf(':') >= 0 || Path.IsPathRooted(rel))
            {
                throw new ErreurCoffre(Textes.T("Chemin invalide dans le coffre (refusé par sécurité)."));
            }
            // Each segment between backslashes must be a valid name, which rules out "..", empty
            // segments from "a\\b", and a leading or trailing backslash.
            foreach (string part in rel.Split('\\'))
            {
                VerifierNom(part);
            }
            // In a single-file vault the file must sit at the top level, with no folder in its
            // path.
            if (fichierSeul && rel.IndexOf('\\') >= 0)
            {
                throw new ErreurCoffre(Textes.T("Chemin invalide dans le coffre (refusé par sécurité)."));
            }
        }

        public static string Taille(long o)
        {
            // Below 1024 the count is shown in bytes, with the "o" unit.
            if (o < 1024)
            {
                return o + " o";
            }
            string[] u = { "Ko", "Mo", "Go", "To" };
            double v = o;
            int i = -1;
            // Divides by 1024 until below 1024 or the largest unit is reached: 5 000 000 gives
            // 4882.8 (Ko), then 4.77, so "4.8 Mo".
            do
            {
                v /= 1024;
                i++;
            } while (v >= 1024 && i < u.Length - 1);
            // One decimal below 10, none above, with the current culture's decimal separator.
            return v.ToString(v < 10 ? "0.0" : "0") + " " + u[i];
        }

        /// <summary>
        /// Reprend les opérations laissées en suspens par une coupure (verrouillage/déverrouillage).
        /// Appelé au démarrage : si le coffre cible existe entier, l'opération est considérée
        /// terminée (on supprime les originaux restants) ; s'il manque, on purge les fragments.
        /// </summary>
        public static List<string> Reprendre()
        {
            // Returns messages for the user. An empty list means nothing was recovered or that
            // journaling is not set up.
            List<string> notes = new List<string>();
            if (DossierOperations == null || !Directory.Exists(DossierOperations))
            {
                return notes;
            }
            foreach (string fichier in Directory.GetFiles(DossierOperations, "*.json"))
            {
                Operation op;
                try
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    js.MaxJsonLength = Int32.MaxValue;
                    // MaxJsonLength is raised because a journal lists every file and folder of the
                    // locked item and can be large.
                    op = js.Deserialize<Operation>(File.ReadAllText(fichier));
                }
                catch
                {
                    // journal illisible : on l'efface
                    try { File.Delete(fichier); } catch { }
                    continue;
                }
                // A journal without a type cannot be acted on and is removed.
                if (op == null || op.Type == null)
                {
                    try { File.Delete(fichier); } catch { }
                    continue;
                }
                try
                {
                    if (op.Type == "verrouiller")
                    {
                        // Step "ecriture": the vault was never verified, so only the partial file
                        // is deleted and the originals stay.
                        if (op.Etape_ == "ecriture")
                        {
                            // coffre incomplet : rien n'a été touché aux originaux, on annule
                            if (File.Exists(op.Partiel))
                            {
                                File.Delete(op.Partiel);
                            }
                            notes.Add(Textes.T("Verrouillage interrompu annulé (originaux intacts) : ") + op.Source);
                        }
                        else
                        {
                            // coffre vérifié mais pas encore en place : on l'y met
                            if (op.Etape_ == "verifie" && File.Exists(op.Partiel))
                            {
                                // Step "verifie": the verified partial file is moved into place,
                                // replacing any earlier vault.
                                Remplacer(op.Partiel, op.Dest, op.Ancien);
                            }
                            // coffre terminé : on retire les originaux s'il en reste
                            if (File.Exists(op.Dest))
                            {
                                // Deletion resumes only when the vault exists at its final name,
                                // and it is not secure: the secure-wipe option is not part of the
                                // journal.
                                SupprimerOriginaux(op.Fichiers, op.Dossiers,
                                    op.Dossier && !op.EnPlace ? op.Source : null, false, new List<string>(), null);
                                notes.Add(Textes.T("Verrouillage interrompu terminé : ") + op.Dest);
                            }
                        }
                    }
                    else if (op.Type == "deverrouiller")
                    {
                        // In place, both the temporary folder and the target folder must still
                        // exist before the move back is finished.
                        if (op.Etape_ == "deplace" && op.EnPlace && Directory.Exists(op.Partiel) && Directory.Exists(op.Dest))
                        {
                            // Dossier sur place coupé en pleine remise en place : on la termine
                            RemettreEnPlace(op.Partiel, op.Dest);
                            notes.Add(Textes.T("Déverrouillage interrompu terminé : ") + op.Dest);
                        }
                        else if (op.Etape_ == "ecriture" && Directory.Exists(op.Partiel))
                        {
                            // dossier temporaire de déchiffrement non vérifié : on le purge
                            foreach (FileSystemInfo x in new DirectoryInfo(op.Partiel).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                            {
                                // Attributes are reset first, because a read-only entry would make
                                // the recursive delete fail.
                                try { x.Attributes = x is DirectoryInfo ? FileAttributes.Directory : FileAttributes.Normal; } catch { }
                            }
                            Directory.Delete(op.Partiel, true);
                            notes.Add(Textes.T("Déverrouillage interrompu nettoyé (coffre intact) : ") + op.Source);
                        }
                    }
                    // The journal is deleted only when handling succeeded; after an exception it
                    // stays and is tried again at the next start.
                    File.Delete(fichier);
                }
                catch (Exception e)
                {
                    notes.Add(Textes.T("Reprise impossible : ") + e.Message);
                }
            }
            return notes;
        }

        /// <summary>
        /// Journal persistant d'une opération, réécrit à chaque étape : après une coupure de
        /// courant, le démarrage suivant peut reprendre ou annuler l'opération.
        /// </summary>
        public class Operation
        {
            /// <summary>
            /// These public fields are what JavaScriptSerializer writes to and reads from the
            /// journal.
            /// </summary>
            public string Id, Type, Source, Dest, Partiel, Ancien;
            public bool Dossier, EnPlace;
            public List<string> Fichiers = new List<string>(), Dossiers = new List<string>();
            /// <summary>
            /// Current step: "ecriture" on creation, then "verifie", "suppression" or "deplace";
            /// Reprendre decides what to do from it.
            /// </summary>
            public string Etape_ = "ecriture";

            private string Fichier
            {
                // Null when DossierOperations is unset, which turns off all journal writing and
                // deleting.
                get { return DossierOperations == null ? null : Path.Combine(DossierOperations, Id + ".json"); }
            }

            public static Operation Debuter(string type, string source, string dest, string partiel, string ancien,
                List<string> fichiers, List<string> dossiers, bool dossier, bool enPlace = false)
            {
                // A GUID in "N" format, 32 hex digits, names the journal file uniquely.
                Operation o = new Operation { Id = Guid.NewGuid().ToString("N"), Type = type,
                    Source = source, Dest = dest, Partiel = partiel, Ancien = ancien, Dossier = dossier,
                    EnPlace = enPlace, Fichiers = fichiers ?? new List<string>(), Dossiers = dossiers ?? new List<string>() };
                // The journal is on disk before the caller writes any vault data.
                o.Enregistrer();
                return o;
            }

            public void Etape(string e)
            {
                Etape_ = e;
                Enregistrer();
            }

            private void Enregistrer()
            {
                if (Fichier == null)
                {
                    return;
                }
                Directory.CreateDirectory(DossierOperations);
                string t = Fichier + ".tmp";
                // The JSON is written to a ".tmp" file with WriteThrough and Flush(true).
                // Reprendre only lists "*.json", so a half-written ".tmp" is never read.
                using (FileStream s = new FileStream(t, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    js.MaxJsonLength = Int32.MaxValue;
                    byte[] o = Encoding.UTF8.GetBytes(js.Serialize(this));
                    s.Write(o, 0, o.Length);
                    s.Flush(true);
                }
                // File.Move does not overwrite, so the previous journal is deleted before the new
                // one takes its name.
                if (File.Exists(Fichier))
                {
                    File.Delete(Fichier);
                }
                File.Move(t, Fichier);
            }

            public void Terminer()
            {
                // Errors are swallowed; a journal that stays behind is handled again by Reprendre
                // at the next start.
                try { if (Fichier != null && File.Exists(Fichier)) File.Delete(Fichier); } catch { }
            }
        }
    }
}
