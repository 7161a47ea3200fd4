/*
 * Lists removable drives, reads volume serial numbers, and locks a drive's root content inside one
 * folder. Verrouiller checks that the user is connected and that the drive is not the Windows
 * drive. It then moves the root entries into NomDossier, hands that folder to Gestion.Proteger and
 * records the volume serial. Retrouver later uses that serial to rewrite the stored paths when the
 * same volume comes back under another drive letter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DorteTro
{
    /// <summary>Clés USB : verrouillage du dossier « Contenu protégé » à la racine, et outil
    ///   portable gratuit (« Ouvrir la clé.exe ») à emporter pour ouvrir la clé sur un autre PC.</summary>
    public static class Usb
    {
        /// <summary>
        /// Unlike the other names, this one is not passed through Textes.T, so the copied tool
        /// keeps the same file name in every language.
        /// </summary>
        public const string NomPortable = "Ouvrir la clé.exe";
        private static string NomLisezMoi { get { return Textes.T("LISEZ-MOI - clé protégée.txt"); } }
        public static string NomDossier { get { return Textes.T("Contenu protégé"); } }

        /// <summary>
        /// Used only by Serie, to read the volume serial number.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(string racine, StringBuilder nom, int tn,
            out uint serie, out uint maxComp, out uint drapeaux, StringBuilder fs, int tf);

        public class Disque
        {
            public string Racine, Nom, Systeme;
            public long Taille, Libre;
            public bool Amovible;
        }

        /// <summary>
        /// Skips drives that are not ready, the drive holding the Windows folder, and every
        /// non-removable drive. Any exception while reading one drive drops only that drive.
        /// </summary>
        public static List<Disque> Disques()
        {
            var liste = new List<Disque>();
            string systemeRacine = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady) continue;
                    if (string.Equals(d.Name, systemeRacine, StringComparison.OrdinalIgnoreCase)) continue;
                    if (d.DriveType != DriveType.Removable) continue; // clés/disques USB seulement
                    liste.Add(new Disque { Racine = d.Name,
                        Nom = string.IsNullOrEmpty(d.VolumeLabel) ? Textes.T("Clé USB") : d.VolumeLabel,
                        Systeme = d.DriveFormat, Taille = d.TotalSize, Libre = d.AvailableFreeSpace,
                        Amovible = true });
                }
                catch { }
            }
            return liste;
        }

        public static string Serie(string racine)
        {
            // Buffers of 261 characters are passed with their capacity; only the serial is used
            // afterwards.
            uint serie, comp, drap; StringBuilder fs = new StringBuilder(261), nom = new StringBuilder(261);
            if (!GetVolumeInformation(racine, nom, nom.Capacity, out serie, out comp, out drap, fs, fs.Capacity))
                return null;
            // Formats as eight uppercase hex digits, for example 0x1A2B3C4D becomes "1A2B3C4D". A
            // failed call returns null instead.
            return serie.ToString("X8");
        }

        /// <summary>Contenu que Windows crée à la racine d'une clé : on ne le déplace pas.</summary>
        private static readonly string[] Systeme = { "System Volume Information", "$RECYCLE.BIN", "RECYCLER", "autorun.inf" };
        /// <summary>
        /// Case-insensitive match on the bare entry name. This keeps Windows entries, the portable
        /// tool, the read-me and the protected folder at the root.
        /// </summary>
        private static bool AGarder(string nom)
        {
            return Systeme.Any(x => string.Equals(x, nom, StringComparison.OrdinalIgnoreCase))
                || string.Equals(nom, NomPortable, StringComparison.OrdinalIgnoreCase)
                || string.Equals(nom, NomLisezMoi, StringComparison.OrdinalIgnoreCase)
                || string.Equals(nom, NomDossier, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Verrouille tout le contenu de la clé dans « Contenu protégé ».</summary>
        public static ElementProtege Verrouiller(string racine, string mdp, string indice,
                                                 bool copierPortable, Progression prog = null)
        {
            if (!CoffreFort.Connecte) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            racine = Path.GetPathRoot(Path.GetFullPath(racine));
            var di = new DriveInfo(racine);
            if (!di.IsReady) throw new ErreurCoffre(Textes.T("La clé n'est pas prête."));
            if (string.Equals(racine, Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)),
                              StringComparison.OrdinalIgnoreCase))
                throw new ErreurCoffre(Textes.T("Le disque de Windows ne peut pas être verrouillé ainsi."));
            string dossier = Path.Combine(racine, NomDossier);
            // Refuses before anything is moved, so an already protected drive is left untouched.
            if (Gestion.Trouver(dossier) != null)
                throw new ErreurCoffre(Textes.T("Cette clé est déjà protégée."));
            // The folder exists before the enumeration. AGarder matching NomDossier is what stops
            // it from being moved into itself.
            Directory.CreateDirectory(dossier);
            // déplace le contenu (pas le dossier tout juste créé, ni le système de la clé)
            foreach (var fsi in new DirectoryInfo(racine).EnumerateFileSystemInfos())
            {
                if (AGarder(fsi.Name)) continue;
                string destination = Path.Combine(dossier, fsi.Name);
                // Source and destination are on the same volume, so these are renames. An
                // exception here stops the lock partway, with some entries already moved.
                if (fsi is DirectoryInfo) Directory.Move(fsi.FullName, destination);
                else File.Move(fsi.FullName, destination);
            }
            var e = Gestion.Proteger(dossier, new Gestion.OptionsProtection {
                MotDePassePropre = mdp, Indice = indice ?? "" }, prog);
            // With an empty label on root "E:\", the name becomes "Clé USB « E: »".
            e.Nom = Textes.T("Clé USB") + " « " + (string.IsNullOrEmpty(di.VolumeLabel) ? racine.TrimEnd('\\') : di.VolumeLabel) + " »";
            // The serial stored here is the value Retrouver compares against each drive.
            e.Volume = Serie(racine);
            // The copy runs after protection, so the tool and read-me stay outside the protected
            // folder.
            if (copierPortable) CopierPortable(racine);
            CoffreFort.Journaliser("Clé USB protégée", e.Nom, racine, false);
            CoffreFort.Enregistrer();
            return e;
        }

        /// <summary>Copie l'outil gratuit sur la clé : monte-la sur n'importe quel PC,
        ///   rien à installer.</summary>
        public static void CopierPortable(string racine)
        {
            File.Copy(Explorateur.Exe, Path.Combine(racine, NomPortable), true);
            File.WriteAllText(Path.Combine(racine, NomLisezMoi),
                Textes.T("Cette clé est protégée par mot de passe (chiffrement AES-256).") + "\r\n\r\n" +
                Textes.T("Pour l'ouvrir sur n'importe quel PC Windows : double-cliquez sur « Ouvrir la clé.exe », saisissez le mot de passe de la clé.") + "\r\n" +
                Textes.T("Rien n'est installé sur le PC. Pensez à reverrouiller avant de retirer la clé.") + "\r\n",
                Encoding.UTF8);
        }

        /// <summary>Retrouve la clé si elle a été rebranchée sous une autre lettre.</summary>
        internal static void Retrouver(ElementProtege e)
        {
            // && binds tighter than ||. Nothing is searched when no serial is stored, when the
            // container is found, or when the item is unlocked and its folder exists.
            if (string.IsNullOrEmpty(e.Volume) || File.Exists(e.Conteneur) || Directory.Exists(e.Chemin) && e.Deverrouille)
                return;
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready, or whose serial differs, are skipped. An
                    // exception while reading a drive also just moves on.
                    if (!d.IsReady || Serie(d.Name) != e.Volume) continue;
                    string vieille = Path.GetPathRoot(e.Chemin);
                    // Only the root is swapped: a path "E:\Contenu protégé" found on drive "F:\"
                    // becomes "F:\Contenu protégé".
                    e.Chemin = d.Name + e.Chemin.Substring(vieille.Length);
                    e.Conteneur = d.Name + e.Conteneur.Substring(vieille.Length);
                }
                catch { continue; }
                // Stops at the first drive whose serial matches.
                return;
            }
            // Reached only when no ready drive has the stored serial.
            throw new ErreurCoffre(Textes.T("Branchez la clé « ") + e.Nom + Textes.T(" » puis réessayez."));
        }
    }
}
