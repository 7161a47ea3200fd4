using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace DorteTro
{
    public static class Lecteurs
    {
        const int DDD_REMOVE_DEFINITION = 0x2, DDD_EXACT_MATCH_ON_REMOVE = 0x4;
        const int SHCNE_DRIVEADD = 0x100, SHCNE_DRIVEREMOVED = 0x80, SHCNF_PATHW = 0x5;
        const string CleIcones = @"Software\Classes\Applications\Explorer.exe\Drives\";

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool DefineDosDevice(int flags, string nom, string cible);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int QueryDosDevice(string nom, StringBuilder cible, int taille);
        [DllImport("kernel32.dll")]
        static extern int GetLogicalDrives();
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern void SHChangeNotify(int evt, int flags, string a, IntPtr b);

        public static string Racine { get { return Path.Combine(CoffreFort.Dossier, "lecteurs"); } }

        /// <summary>Vrai si ce chemin est un dossier de lecteur chiffré.</summary>
        public static bool EstLecteur(string chemin)
        {
            try
            {
                // The trailing separator stops a sibling folder like "lecteurs2" from counting as
                // a drive.
                return Path.GetFullPath(chemin).StartsWith(
                    Path.GetFullPath(Racine) + "\\", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Bit n of the GetLogicalDrives mask is drive 'A'+n. Callers pass uppercase letters only.
        /// </summary>
        static bool LettreLibre(char l) { return (GetLogicalDrives() & (1 << (l - 'A'))) == 0; }

        /// <summary>La lettre demandée, ou, si elle est prise, n'importe quelle lettre libre
        /// à partir de Z.</summary>
        public static char LettreDisponible(char souhaitee)
        {
            souhaitee = char.ToUpperInvariant(souhaitee);
            // A, B and C are never handed out. A free letter is searched from Z down to D, so new
            // drives avoid low letters.
            if (souhaitee >= 'D' && souhaitee <= 'Z' && LettreLibre(souhaitee)) return souhaitee;
            for (char l = 'Z'; l >= 'D'; l--) if (LettreLibre(l)) return l;
            throw new ErreurCoffre(Textes.T("Aucune lettre de lecteur n'est libre."));
        }

        /// <summary>Crée un lecteur chiffré : un dossier dans le coffre, qui sera monté
        /// comme un disque au verrouillage.</summary>
        public static ElementProtege Creer(string nom, string lettre, Progression prog = null)
        {
            if (!CoffreFort.Connecte) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            nom = (nom ?? "").Trim();
            if (nom.Length == 0) nom = Textes.T("Lecteur chiffré");
            if (nom.Length > 32 || nom.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ErreurCoffre(Textes.T("Nom de lecteur invalide (32 caractères au plus, sans caractères spéciaux)."));

            Directory.CreateDirectory(Racine);
            // Twelve hex characters of a new GUID give a unique folder name that doesn't reveal
            // the drive's name.
            string dossier = Path.Combine(Racine, Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(dossier);
            // Un premier fichier pour que le lecteur ne soit jamais vide.
            File.WriteAllText(Path.Combine(dossier, Textes.T("Bienvenue dans votre lecteur chiffré.txt")),
                Textes.T("Tout ce que vous déposez sur ce lecteur est chiffré (AES-256) dès que vous le verrouillez dans SELTARIX Coffre.")
                + "\r\n" + Textes.T("Verrouillé, le lecteur disparaît de « Ce PC ».") + "\r\n");

            var e = Gestion.Proteger(dossier, new Gestion.OptionsProtection(), prog);
            e.Nom = nom;
            // Only the first character is kept and uppercased. Validity is checked at mount time,
            // when LettreDisponible falls back to a free letter.
            e.Lecteur = string.IsNullOrEmpty(lettre) ? "Z" : lettre.Substring(0, 1).ToUpperInvariant();
            CoffreFort.Journaliser("Lecteur chiffré créé", nom, e.Lecteur + ":", false);
            CoffreFort.Enregistrer();
            return e;
        }

        /// <summary>Monte le lecteur : dossier du coffre vu comme un disque (substitution
        /// via la table des périphériques MS-DOS), visible dans « Ce PC ».</summary>
        internal static void Monter(ElementProtege e)
        {
            if (string.IsNullOrEmpty(e.Lecteur) || !Directory.Exists(e.Chemin)) return;
            // Déjà monté : rien à faire, même avec une lettre d'origine différente
            // (lettre prise par un autre disque au verrouillage).
            if (!string.IsNullOrEmpty(e.LecteurMonte) && Cible(e.LecteurMonte[0]) != null) return;
            char l = LettreDisponible(e.Lecteur[0]);
            if (!DefineDosDevice(0, l + ":", e.Chemin))
                throw new ErreurCoffre(Textes.T("Impossible de créer le lecteur ") + l + ": ("
                    + Marshal.GetLastWin32Error() + ")");
            // Recorded before the registry step, so a later Demonter can still remove the mapping
            // if the label or icon writes fail.
            e.LecteurMonte = l.ToString();
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(CleIcones + l + "\\DefaultLabel"))
                    k.SetValue("", e.Nom);
                using (var k = Registry.CurrentUser.CreateSubKey(CleIcones + l + "\\DefaultIcon"))
                    k.SetValue("", "\"" + Explorateur.Exe + "\",0");
            }
            catch { }
            SHChangeNotify(SHCNE_DRIVEADD, SHCNF_PATHW, l + ":\\", IntPtr.Zero);
        }

        /// <summary>Démonte le lecteur et nettoie l'icône personnalisée.</summary>
        internal static void Demonter(ElementProtege e)
        {
            if (string.IsNullOrEmpty(e.LecteurMonte)) return;
            char l = e.LecteurMonte[0];
            string cible = Cible(l);
            if (cible != null)
            {
                // Ne retirer que si CE lecteur est encore celui de ce dossier (pas un
                // autre qui l'aurait reçue entre-temps).
                string c = cible.TrimEnd('\\');
                // QueryDosDevice returns an NT path such as "\??\C:\...", hence the EndsWith test
                // rather than equality. The exact-match flag removes only this mapping.
                if (c.EndsWith(e.Chemin.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    DefineDosDevice(DDD_REMOVE_DEFINITION | DDD_EXACT_MATCH_ON_REMOVE,
                        l + ":", cible);
            }
            try { Registry.CurrentUser.DeleteSubKeyTree(CleIcones + l, false); } catch { }
            SHChangeNotify(SHCNE_DRIVEREMOVED, SHCNF_PATHW, l + ":\\", IntPtr.Zero);
            e.LecteurMonte = null;
        }

        internal static string Cible(char l)
        {
            var b = new StringBuilder(1024);
            // A 1024-character buffer covers normal paths. A longer target makes the query fail,
            // so the letter reads as unmapped.
            return QueryDosDevice(l + ":", b, b.Capacity) > 0 ? b.ToString() : null;
        }
    }
}
