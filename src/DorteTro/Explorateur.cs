using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace DorteTro
{
    /// <summary>
    /// Intégration à l'explorateur, pour l'utilisateur courant (HKCU\Software\Classes, aucun
    /// droit d'administrateur) : menu clic droit et double-clic sur les coffres .dortetro.
    /// Chaque commande ne passe que des options de Programme.CommandesCoffre, avec le nombre
    /// d'arguments que racine.cs attend.
    /// </summary>
    public static class Explorateur
    {
        const string Classes = @"Software\Classes\";

        /// <summary>Chemin de l'exe en cours (DorteTro.exe, ou l'antivirus qui héberge le coffre).</summary>
        public static string Exe
        {
            get
            {
                try { return Process.GetCurrentProcess().MainModule.FileName; }
                catch { return typeof(Explorateur).Assembly.Location; }
            }
        }

        static string Commande(string options) { return "\"" + Exe + "\" " + options + " \"%1\""; }

        public static void Installer()
        {
            string icone = "\"" + Exe + "\",0";
            Verbe(@"*\shell\DorteTroSecuriser", Textes.T("Sécuriser par mot de passe"), icone, "--securiser");
            Verbe(@"Directory\shell\DorteTroSecuriser", Textes.T("Sécuriser par mot de passe"), icone, "--securiser");
            // Sur un dossier verrouillé, --securiser ouvre la petite fenêtre de mot de passe.
            Verbe(@"Directory\shell\DorteTroDeverrouiller", Textes.T("Déverrouiller"), icone, "--securiser");
            Verbe(@"*\shell\DorteTroMasquer", Textes.T("Masquer / afficher"), null, "--masquer");
            Verbe(@"Directory\shell\DorteTroMasquer", Textes.T("Masquer / afficher"), null, "--masquer");

            // Sous-menus Couleur et Emblème (SubCommands vide : les entrées sont dans leur clé shell).
            Cascade(@"Directory\shell\DorteTroCouleur", Textes.T("Couleur"), icone);
            for (int i = 0; i < Apparence.Palette.Length; i++)
                Verbe(@"Directory\shell\DorteTroCouleur\shell\" + i.ToString("00"), Textes.T(Apparence.Palette[i][0]), null, "--couleur " + Apparence.Palette[i][1]);
            Verbe(@"Directory\shell\DorteTroCouleur\shell\20", Textes.T("Réinitialiser l'apparence"), null, "--reinitialiser");
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + @"Directory\shell\DorteTroCouleur\shell\20")) k.SetValue("CommandFlags", 0x20);   // séparateur avant
            Verbe(@"Directory\shell\DorteTroCouleur\shell\21", Textes.T("Autre couleur, icône, emblème…"), null, "--apparence");
            Cascade(@"Directory\shell\DorteTroEmbleme", Textes.T("Emblème"), null);
            for (int i = 0; i < Apparence.Emblemes.Length; i++)
                Verbe(@"Directory\shell\DorteTroEmbleme\shell\" + i.ToString("00"), Textes.T(Apparence.Emblemes[i][1]), null, "--embleme " + Apparence.Emblemes[i][0]);
            Verbe(@"Directory\shell\DorteTroApparence", Textes.T("Icône et étiquettes…"), null, "--apparence");

            // Coffres : type de fichier, icône et double-clic.
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + Coffre.Extension)) k.SetValue("", "DorteTro.Coffre");
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + "DorteTro.Coffre"))
            {
                k.SetValue("", Textes.T("Coffre chiffré SELTARIX Coffre"));
                k.SetValue("FriendlyTypeName", Textes.T("Coffre chiffré SELTARIX Coffre"));
            }
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + @"DorteTro.Coffre\DefaultIcon")) k.SetValue("", icone);
            Verbe(@"DorteTro.Coffre\shell\open", Textes.T("Ouvrir ce coffre"), null, "--securiser");
            Lecteurs.SHChangeNotify(0x08000000, 0, null, IntPtr.Zero);   // SHCNE_ASSOCCHANGED, SHCNF_IDLIST
        }

        /// <summary>Au démarrage : une intégration déjà posée est réécrite si l'exe a changé de place.</summary>
        public static void Actualiser()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Classes + @"Directory\shell\DorteTroSecuriser\command"))
                    if (k == null || string.Equals(k.GetValue("") as string, Commande("--securiser"), StringComparison.OrdinalIgnoreCase)) return;
                Installer();
            }
            catch { }
        }

        static void Verbe(string cle, string libelle, string icone, string options)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + cle))
            {
                k.SetValue("MUIVerb", libelle);
                if (icone != null) k.SetValue("Icon", icone);
            }
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + cle + @"\command")) k.SetValue("", Commande(options));
        }

        static void Cascade(string cle, string libelle, string icone)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + cle))
            {
                k.SetValue("MUIVerb", libelle);
                k.SetValue("SubCommands", "");
                if (icone != null) k.SetValue("Icon", icone);
            }
        }
    }
}
