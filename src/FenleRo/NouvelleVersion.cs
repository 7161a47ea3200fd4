using System;
using System.IO;
using System.Net;
using System.Text;

namespace FenleRo {
    /// <summary>
    /// Vérifie sur le site de l'éditeur si une version plus récente du produit est disponible. Le fichier
    /// version.txt donne la version disponible et sa page de téléchargement.
    /// </summary>
    static class NouvelleVersion {
        const string Produit = "vd-securite";
        const string Site = "https://logiciels.example/";

        /// <summary>Adresse du fichier annonçant la dernière version produite.</summary>
        public static string Adresse {
            get { return Site + Produit + "/version.txt"; }
        }
        /// <summary>Page ouverte quand on appuie sur « Téléchargements » sans lien précis.</summary>
        public static string PageParDefaut {
            get { return Site + Produit + "/"; }
        }

        /// <summary>
        /// Lit un fichier version.txt : la première ligne est le numéro de version, la seconde la page de
        /// téléchargement. Nul si le contenu est illisible. On n'ouvre que les pages du site en https, et la page
        /// habituelle si l'adresse n'est pas sûre.
        /// </summary>
        internal static string[] Lire(string texte) {
            if (string.IsNullOrEmpty(texte) || texte.Length > 2000) return null;
            string[] l = texte.Replace("\r", "").Split('\n');
            // Forme « 1.2 » ou « 1.2.0 » ; un simple « 2 » est lu comme « 2.0 ».
            string v = l[0].Trim();
            Version parsev;
            // A bare number such as "2" gets ".0" appended because Version.TryParse rejects a
            // single component.
            if (v.Length == 0 || v.Length > 20 || !Version.TryParse(v.Contains(".") ? v : v + ".0", out parsev)) return null;
            string page = l.Length > 1 ? l[1].Trim() : "";
            // An unsafe or missing page is replaced by the default page rather than rejecting the
            // whole file.
            if (!PageSure(page)) page = PageParDefaut;
            return new[] { v, page };
        }

        /// <summary>Seulement les pages du site servies en https, sans identifiants ni port inhabituel.</summary>
        internal static bool PageSure(string page) {
            Uri u;
            return !string.IsNullOrEmpty(page) && Uri.TryCreate(page, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps
                && (u.Host == Site.Substring(8, Site.Length - 9) || u.Host == "www." + Site.Substring(8, Site.Length - 9))
                && u.Port == 443 && string.IsNullOrEmpty(u.UserInfo);
        }

        /// <summary>Vrai seulement si la version distante est strictement plus récente ; une forme illisible d'un côté
        /// ou de l'autre donne faux.</summary>
        internal static bool PlusRecente(string distante, string locale) {
            Version dv, lv;
            return Version.TryParse(distante.Contains(".") ? distante : distante + ".0", out dv)
                 && Version.TryParse(locale.Contains(".") ? locale : locale + ".0", out lv)
                 && Complete(dv) > Complete(lv);
        }

        private static Version Complete(Version v) {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// <summary>Interroge le serveur. Nul en cas d'échec ou si aucune version plus récente n'est annoncée.</summary>
        public static string[] Verifier() { bool j; return Verifier(out j); }
        public static string[] Verifier(out bool joint) {
            joint = false;
            try {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var requete = (HttpWebRequest)WebRequest.Create(Adresse);
                requete.UserAgent = "vd-securite/1.2";
                requete.Timeout = 15000; requete.ReadWriteTimeout = 15000;
                // A redirect is not followed, so a 3xx answer fails the OK check and yields null.
                requete.AllowAutoRedirect = false;                 // pas de redirection chez un tiers
                requete.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (var reponse = (HttpWebResponse)requete.GetResponse()) {
                    if (reponse.StatusCode != HttpStatusCode.OK) return null;
                    // 2001 characters, one more than Lire accepts, so an oversized file is
                    // detected and rejected.
                    char[] tampon = new char[2001];
                    int c;
                    using (var lecteur = new StreamReader(reponse.GetResponseStream(), Encoding.UTF8))
                        // Un caractère de plus que la limite : un contenu trop long est refusé par Lire.
                        c = lecteur.ReadBlock(tampon, 0, tampon.Length);
                    string[] f = Lire(new string(tampon, 0, c));
                    if (f == null) return null;
                    joint = true;
                    var r = Reglages.Actuel;
                    r.DerniereVerifVersion = DateTime.Now.ToString("yyyy-MM-dd");
                    // The offer is stored only when strictly newer than 1.2; otherwise it is
                    // cleared, so an older announcement removes a stale one.
                    r.VersionDisponible = f != null && PlusRecente(f[0], Appli.Version) ? f[0] + "\n" + f[1] : null;
                    r.Enregistrer();
                    return r.VersionDisponible != null ? f : null;
                }
            } catch { return null; }
        }

        /// <summary>Une offre connue d'une session précédente reste affichable sans interroger le serveur.</summary>
        public static string[] Connue() {
            string v = Reglages.Actuel.VersionDisponible;
            if (string.IsNullOrEmpty(v)) return null;
            string[] c = v.Split('\n');
            // A stored offer is checked again before display, so a bad page or a non-newer version
            // is not shown.
            return c.Length >= 2 && PlusRecente(c[0], Appli.Version) && PageSure(c[1]) ? c : null;
        }
    }
}
