using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DorteTro
{
    /// <summary>Mode clé USB : le programme et le coffre voyagent sur la même clé.
    /// Un programme portable (lancé avec « --portable » ou par l'exécutable renommé
    /// « Ouvrir la clé ») travaille dans un dossier temporaire de la session, effacé
    /// en fin de session.</summary>
    public static class Portable
    {
        public static bool EstPortable(string[] args)
        {
            if (args.Length > 0 && args[0] == "--portable") return true;
            // The check stops at "Ouvrir la cl" so the name matches whatever follows. If the
            // module path can't be read, the program counts as not portable.
            try { return Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName)
                .StartsWith("Ouvrir la cl", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>Le coffre posé à côté de l'exécutable (dossier « Contenu protégé »).</summary>
        public static string TrouverCoffre(string racine)
        {
            // The translated folder name is tried first, then the French and English names, so a
            // stick made in the other language still opens.
            foreach (var d in new[] { Path.Combine(racine, Textes.T("Contenu protégé")),
                                      Path.Combine(racine, "Contenu protégé"),
                                      Path.Combine(racine, "Protected content") })
            {
                if (!Directory.Exists(d)) continue;
                var c = Directory.GetFiles(d, "*.dortetro").FirstOrDefault(Coffre.EstCoffreEnPlace);
                if (c != null) return c;
            }
            return null;
        }

        public static int Lancer()
        {
            Textes.Langue = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";
            string temp = Path.Combine(Path.GetTempPath(), "vdcle-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // All working data goes to a session temp folder rather than the stick, and is deleted
            // when the window closes.
            CoffreFort.Dossier = temp;
            Directory.CreateDirectory(temp);
            try
            {
                // An existing Application is reused, because WPF allows only one per process.
                var app = System.Windows.Application.Current ?? new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
                var w = new FenetrePortable(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
                app.Run(w);
            }
            finally
            {
                // Runs even if the window throws. Files that are still locked may remain behind.
                try { Directory.Delete(temp, true); } catch { }
            }
            return 0;
        }
    }
}
