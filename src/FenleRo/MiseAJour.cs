using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace FenleRo {
    // Mise à jour des signatures : empreintes récentes de MalwareBazaar et domaines d'URLhaus (abuse.ch, avec la clé
    // de l'utilisateur), puis listes VirusShare et base ClamAV. Une source en échec est signalée, jamais levée.
    internal static class MiseAJour {
        const string UrlBazaar = "https://bazaar.abuse.ch/export/csv/recent/";
        const string UrlUrlhaus = "https://urlhaus.abuse.ch/downloads/hostfile/";
        public static string FichierBazaar { get { return Path.Combine(Chemins.Signatures, "malwarebazaar.txt"); } }
        public static string FichierDomaines { get { return Path.Combine(Chemins.Signatures, "urlhaus.lst"); } }

        public static string Executer() {
            Reglages r = Reglages.Actuel;
            string cle = (r.CleAbuseCh ?? "").Trim();
            var lignes = new List<string> {
                "MalwareBazaar : " + Source(() => cle.Length == 0 ? Textes.T("clé abuse.ch manquante") : Bazaar(cle)),
                "URLhaus : " + Source(() => cle.Length == 0 ? Textes.T("clé abuse.ch manquante") : Urlhaus(cle)),
                "VirusShare : " + Source(() => BaseVirale.MettreAJourVirusShare(r.VirusShareFichiers)),
                "ClamAV : " + Source(BaseVirale.MettreAJourClamAV)
            };
            // Les verdicts déjà rendus sont oubliés : un fichier analysé avant la mise à jour l'est à nouveau.
            Moteur.ViderCache();
            string resume = string.Join("\n", lignes);
            r.DerniereMiseAJour = DateTime.Now.ToString("o");
            try { r.Enregistrer(); } catch { }
            Journal.Ajouter("signature", "info", Textes.T("Mise à jour des signatures"), resume.Replace("\n", " · "));
            return resume;
        }

        private static string Source(Func<string> source) {
            try { return source(); }
            catch (Exception e) { return Textes.T("échec") + " (" + e.Message + ")"; }
        }

        private static string Telecharger(string url, string cle) {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) }) {
                http.DefaultRequestHeaders.Add("Auth-Key", cle);
                http.DefaultRequestHeaders.UserAgent.ParseAdd("FenleRo/1.2");
                return http.GetStringAsync(url).GetAwaiter().GetResult();
            }
        }

        // Export CSV des échantillons récents : empreinte SHA-256 (colonne 2) et famille (colonne 9), écrites au format
        // que Moteur.AjouterLigne relit.
        private static string Bazaar(string cle) {
            var sortie = new StringBuilder();
            int n = 0;
            foreach (string l in Telecharger(UrlBazaar, cle).Split('\n')) {
                if (l.TrimStart().StartsWith("#") || l.Trim().Length == 0) continue;
                List<string> c = Csv(l);
                if (c.Count < 9 || c[1].Length != 64) continue;
                string famille = c[8] == "n/a" ? "" : c[8].Replace(' ', '_');
                sortie.Append(c[1].ToLowerInvariant()).Append(famille.Length > 0 ? " " + famille : "").Append('\n');
                n++;
            }
            if (n == 0) return Textes.T("échec");
            File.WriteAllText(FichierBazaar, sortie.ToString(), new UTF8Encoding(false));
            Moteur.RechargerSignatures();
            return n.ToString("N0") + " " + Textes.T("empreintes");
        }

        // Fichier hosts d'URLhaus : une adresse puis un domaine par ligne ; seuls les domaines sont gardés.
        private static string Urlhaus(string cle) {
            var domaines = new List<string>();
            foreach (string l in Telecharger(UrlUrlhaus, cle).Split('\n')) {
                string t = l.Trim();
                if (t.Length == 0 || t.StartsWith("#")) continue;
                string[] m = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                domaines.Add(m[m.Length - 1].ToLowerInvariant());
            }
            domaines = domaines.Distinct().ToList();
            if (domaines.Count == 0) return Textes.T("échec");
            File.WriteAllLines(FichierDomaines, domaines, new UTF8Encoding(false));
            Reglages.Actuel.DomainesWeb = domaines.Count;
            return Textes.T("Sites malveillants") + " : " + domaines.Count.ToString("N0") + " " + Textes.T("domaines");
        }

        // Une ligne de l'export CSV d'abuse.ch : champs entre guillemets séparés par ", ".
        public static List<string> Csv(string ligne) {
            return Nettoyage.Csv(ligne).Select(c => c.Trim()).ToList();
        }
    }

    // Domaines malveillants connus (liste d'URLhaus enregistrée par MiseAJour), pour la section hosts et les navigateurs.
    internal static class ProtectionWeb {
        public static List<string> Domaines() {
            try {
                if (File.Exists(MiseAJour.FichierDomaines))
                    return File.ReadAllLines(MiseAJour.FichierDomaines).Select(d => d.Trim().ToLowerInvariant())
                        .Where(d => d.Length > 0 && !d.StartsWith("#")).Distinct().ToList();
            } catch { }
            return new List<string>();
        }
    }
}
