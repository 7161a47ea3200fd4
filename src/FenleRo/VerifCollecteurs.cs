using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace FenleRo
{
    /// <summary>Vérification des collecteurs : catalogue connu, capacités, extensions, lignes de
    /// commande, accès aux fichiers — sur des faux programmes construits en mémoire.</summary>
    internal static class VerifCollecteurs
    {
        /// <summary>
        /// The counters are static and never reset, so calling Tout twice adds the second run's
        /// results to the first.
        /// </summary>
        private static int ok, ko;
        private static void V(bool c, string nom, string detail = null)
        {
            if (c) { ok++; Console.WriteLine("  OK   " + nom + (detail != null ? "  (" + detail + ")" : "")); }
            else { ko++; Console.WriteLine("  ECHEC " + nom + (detail != null ? "  (" + detail + ")" : "")); }
        }

        /// <summary>Faux programme en mémoire : des indices de certaines familles séparés par des
        /// zéros, puis du remplissage.</summary>
        private static byte[] Faux(params string[] familles)
        {
            // The fixed seed makes the padding lengths identical on every run, so a failure can be
            // reproduced with the same bytes.
            var r = new Random(7);
            var sb = new StringBuilder("MZ");
            // Clues are added in the order of IndicesInternes, not the order of the arguments. A
            // family name with no matching key adds nothing and does not fail.
            foreach (var k in Collecteurs.IndicesInternes.Where(k => familles.Contains(k.Key)))
            {
                // Each clue is preceded by 3 to 42 zero characters, since Next(40) returns 0 to
                // 39. This keeps the clues apart as separate strings, like the string tables of a
                // real program.
                sb.Append(new string('\0', 3 + r.Next(40)));
                sb.Append(k.Value);
            }
            // The 2000 trailing characters give the fake program some bulk beyond its clues.
            sb.Append(new string('x', 2000));
            // Code page 28591 maps each character from 0 to 255 to exactly one byte. The zero
            // separators and any accented clue text therefore stay one byte each instead of being
            // expanded as UTF-8 would.
            var octets = Encoding.GetEncoding(28591).GetBytes(sb.ToString());
            return octets;
        }

        public static int Tout()
        {
            // UTF-8 output lets the accented check names and the dash print correctly.
            Console.OutputEncoding = Encoding.UTF8;

            Console.WriteLine("Confidentialité — catalogue");
            // Un logiciel espion connu reconnu par son nom.
            V(Collecteurs.ParCatalogue("mSpy", null) != null && Collecteurs.ParCatalogue("mSpy", null).Categorie == "espion", "logiciel espion connu reconnu par son nom", null);
            var s2 = Collecteurs.ParCatalogue("Teramind Agent", null);
            V(s2 != null && s2.Categorie == "surveillance", "logiciel de surveillance d'employés reconnu", null);
            var s3 = Collecteurs.ParCatalogue("WebCompanion", null);
            V(s3 != null && s3.Categorie == "publicitaire", "publiciel reconnu", null);
            var s4 = Collecteurs.ParCatalogue("CompatTelRunner", null); // télémétrie Windows connue
            V(s4 != null && s4.Niveau == "info", "télémétrie Windows : simple information", null);
            // Un programme ordinaire n'est pas signalé.
            V(Collecteurs.ParCatalogue("notepad", @"C:\Windows\notepad.exe") == null
                && Collecteurs.ParCatalogue("explorer", null) == null
                && Collecteurs.ParCatalogue("chrome", null) == null, "programmes ordinaires : pas de fausse alerte", null);
            // Les sigles courts ne se rattachent pas par inclusion (anti faux positif).
            V(Collecteurs.ParCatalogue("bpk", null) != null && Collecteurs.ParCatalogue("bpkzzz", null) == null,
              "sigles courts : nom exact uniquement", null);

            Console.WriteLine("Confidentialité — capacités des programmes (faux programmes en mémoire)");
            // Voleur de mots de passe : navigateur + déchiffrement + envoi vers Telegram/Discord.
            var voleur = Collecteurs.Juger(Collecteurs.CapacitesDe(Faux("navigateur", "dechiffre", "envoi")),
                @"C:\x\facture.exe", false, null);
            // The detail argument is evaluated before V runs. The ?. avoids an exception when
            // voleur is null, but Preuves[0] still needs at least one entry.
            V(voleur != null && voleur.Categorie == "voleur" && voleur.Niveau == "haute", "voleur de mots de passe (navigateurs + déchiffrement + envoi Telegram/Discord) : DANGEREUX",
              voleur?.Preuves[0]);
            // Enregistreur de frappe : clavier + fenêtre active + capture d'écran + envoi.
            var espion = Collecteurs.Juger(Collecteurs.CapacitesDe(Faux("clavier", "fenetre", "ecran", "envoi")),
                @"C:\x\maj.exe", false, null);
            V(espion != null && espion.Categorie == "espion" && espion.Niveau == "haute", "enregistreur de frappe (clavier + fenêtre active + capture + envoi) : DANGEREUX", null);
            // Le même ensemble dans un programme SIGNÉ : pas d'alerte (des logiciels l'ont).
            V(Collecteurs.Juger(Collecteurs.CapacitesDe(Faux("clavier", "fenetre", "ecran")), @"C:\x\outil.exe", true, "Éditeur SA") == null,
              "clavier + fenêtre + écran dans un programme signé (utilitaires, téléchargeurs) : pas d'alerte", null);
            // … mais l'envoi discret reste remarqué.
            var signeDiscret = Collecteurs.Juger(Collecteurs.CapacitesDe(Faux("clavier", "fenetre", "envoi")), @"C:\x\outil.exe", true, "Éditeur SA");
            V(signeDiscret != null && signeDiscret.Niveau == "moyenne", "frappes + envoi discret dans un programme signé : à vérifier", null);
            // Espionnage complet (+ copie du presse-papiers) dans un programme non signé.
            var espionComplet = Collecteurs.Juger(Collecteurs.CapacitesDe(Faux("clavier", "fenetre", "ecran", "presse")), @"C:\x\svc.exe", false, null);
            V(espionComplet != null && espionComplet.Niveau == "haute", "espionnage complet (clavier, fenêtre, écran, presse-papiers) non signé : DANGEREUX", null);
            // Les propres programmes de SELTARIX Sécurité ne se signalent pas eux-mêmes.
            V(Collecteurs.EstNotreProgramme(Process.GetCurrentProcess().MainModule.FileName),
              "SELTARIX Sécurité ne se dénonce pas lui-même", null);
            // Only the path is tested here: a file outside the product's location must not count
            // as ours just because of its name.
            V(!Collecteurs.EstNotreProgramme(@"C:\Users\x\Downloads\SELTARIX Antivirus.exe"),
              "un faux « SELTARIX Antivirus.exe » ailleurs n'est pas protégé par son nom", null);

            // Programme Windows signé par catalogue (rundll32).
            string signeEditeur;
            // The publisher returned through signeEditeur is only shown as detail and may be null.
            V(Collecteurs.Signe(Path.Combine(Environment.SystemDirectory, "rundll32.exe"), out signeEditeur),
              "programme Windows signé par catalogue (rundll32) reconnu comme signé", signeEditeur);

            // Programme non signé qui sait envoyer discrètement : remarqué (niveau moyen).
            var discret = Collecteurs.Juger(Collecteurs.CapacitesDe(Faux("envoi")), @"C:\x\a.exe", false, null);
            V(discret != null && discret.Niveau == "moyenne", "programme non signé avec canal d'envoi discret : à vérifier", null);
            // Un programme qui lit le clavier tout seul (jeu, raccourcis) : pas d'alerte.
            V(Collecteurs.Juger(Collecteurs.CapacitesDe(Faux("clavier", "fenetre")), @"C:\x\jeu.exe", false, null) == null,
              "lecture du clavier seule (jeux, raccourcis) : pas d'alerte", null);
            // D'autres reconnaissent les fichiers du navigateur SANS les voler : pas d'alerte.
            V(Collecteurs.Juger(Collecteurs.CapacitesDe(Faux("navigateur")), @"C:\x\b.exe", false, null) == null,
              "simple mention des fichiers du navigateur : pas d'alerte", null);
            // Programme sans le moindre indice : pas d'alerte.
            V(Collecteurs.Juger(Collecteurs.CapacitesDe(Encoding.ASCII.GetBytes("MZ programme ordinaire " + new string('y', 5000))),
              @"C:\x\c.exe", false, null) == null, "programme ordinaire : pas d'alerte", null);

            // Indices en UTF-16 (programmes .NET) aussi reconnus.
            var u16espaces = string.Join("\0\0", Collecteurs.IndicesInternes.Where(k => k.Key == "navigateur" || k.Key == "dechiffre" || k.Key == "envoi").Select(k => k.Value));
            // This input has no "MZ" header and no padding. Encoding.Unicode turns each "\0\0"
            // separator into four zero bytes and each clue character into two bytes.
            var sansFond = Collecteurs.Juger(Collecteurs.CapacitesDe(Encoding.Unicode.GetBytes(u16espaces)), @"C:\x\net.exe", false, null);
            V(sansFond != null && sansFond.Categorie == "voleur", "indices en UTF-16 (programmes .NET) reconnus", null);

            Console.WriteLine("Confidentialité — extensions, lignes de commande, accès aux fichiers");
            // Extension de navigateur demandant tous les sites + les cookies + requêtes + onglets.
            V(Collecteurs.JugerExtension("Chrome", "Test", new[] { "<all_urls>", "cookies", "webRequest", "tabs" }, "id", null).Niveau == "moyenne",
              "extension : tous les sites + cookies + requêtes + onglets = à vérifier", null);
            V(Collecteurs.JugerExtension("Chrome", "Test", new[] { "activeTab", "storage" }, "id", null) == null,
              "extension sobre (onglet actif) : pas d'alerte", null);
            // Bloqueur de pistage : simple information.
            V(Collecteurs.JugerExtension("Firefox", "Bloqueur", new[] { "<all_urls>", "tabs", "webRequest", "webNavigation" }, "id", null).Niveau == "info",
              "bloqueur de pistage (onglets, requêtes, sans cookies ni historique) : simple information", null);

            // Programme lancé depuis la ligne de commande : on retrouve l'exécutable.
            V(Collecteurs.Executable("\"" + Process.GetCurrentProcess().MainModule.FileName + "\" --demarrage")
              == Process.GetCurrentProcess().MainModule.FileName, "ligne de commande de démarrage : exécutable retrouvé", null);

            // « Qui ouvre ce fichier ? » : un fichier ouvert en lecture (partagé en écriture) est
            // bien rattaché à ce processus.
            var nom = Path.Combine(Path.GetTempPath(), "vdav-acces-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(nom, "x");
            // FileShare.ReadWrite lets other processes open the file, while the handle stays open
            // for the whole QuiOuvre call.
            using (var f = new FileStream(nom, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var qui = Collecteurs.QuiOuvre(new List<string> { nom });
                V(qui.ContainsKey(Process.GetCurrentProcess().Id), "« qui ouvre ce fichier ? » : le programme qui le tient est retrouvé", null);
            }
            // The file is deleted only after the using block has closed the handle.
            File.Delete(nom);

            Console.WriteLine("Nouvelle version du logiciel (sans réseau)");
            // Comparaison des versions (nombres, pas de l'alphabétique).
            V(NouvelleVersion.PlusRecente("1.2", "1.0") && NouvelleVersion.PlusRecente("1.10", "1.9")
              && !NouvelleVersion.PlusRecente("1.0", "1.0") && !NouvelleVersion.PlusRecente("0.9", "1.0") && !NouvelleVersion.PlusRecente("abc", "1.0"),
              "comparaison des numéros de version (1.10 > 1.9)", null);
            // Lecture du fichier de version : version puis page de téléchargement.
            var v = NouvelleVersion.Lire("1.2\r\nhttps://editeur.example/produit/\r\n");
            V(v != null && v[0] == "1.2" && v[1] == "https://editeur.example/produit/", "fichier de version lu", null);
            // If Lire returns null, the ?[1] gives null, the comparison is false, and the check
            // fails instead of throwing.
            V(NouvelleVersion.Lire("1.3\nhttps://pirate.example/faux.exe")?[1] == NouvelleVersion.PageParDefaut,
              "page de téléchargement falsifiée remplacée par le site officiel", null);
            V(!NouvelleVersion.PageSure("http://editeur.example/") && NouvelleVersion.PageSure("https://editeur.example/produit/")
              && !NouvelleVersion.PageSure("https://editeur.example.pirate.example/") && !NouvelleVersion.PageSure("https://x@editeur.example/")
              && !NouvelleVersion.PageSure("file:///C:/x.exe"), "seules les pages https://editeur.example sont ouvertes", null);
            // Réponse invalide : ignorée (pas de fausse « nouvelle version »).
            V(NouvelleVersion.Lire("<html>404</html>") == null && NouvelleVersion.Lire("") == null && NouvelleVersion.Lire(new string('9', 5000)) == null,
              "réponse illisible ou page d'erreur ignorée", null);

            Console.WriteLine("Confidentialité — analyse réelle de ce PC (lecture seule)");
            var sw = Stopwatch.StartNew();
            List<Collecteur> trouves = null;
            Exception cEx = null;
            // Any exception from the full scan is captured and reported as one failed check, so
            // the remaining output and the exit code are still produced.
            try { trouves = Collecteurs.Analyser(null); } catch (Exception e) { cEx = e; }
            // The elapsed time is read after Analyser returns, so it covers the whole scan,
            // including a scan that failed.
            V(cEx == null && trouves != null, "analyse complète sans erreur en " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s",
              cEx?.Message);
            if (trouves != null)
            {
                Console.WriteLine();
                // Sorting by rank before grouping matters because GroupBy keeps the source order
                // inside each group. Take(8) then shows the entries with the lowest Rang first,
                // and groups appear in the order of their first element.
                foreach (var g in trouves.OrderBy(x => Collecteurs.Rang(x.Niveau)).GroupBy(x => x.Categorie))
                {
                    Console.WriteLine("  [" + g.Key + "] " + g.Count());
                    foreach (var c in g.Take(8))
                        Console.WriteLine("     " + c.Niveau.PadRight(8) + (c.EnCours ? "* " : "  ") + c.Nom + " — " + string.Join(" | ", c.Preuves.Take(2)));
                }
                // A duplicate is two findings sharing the same Id, and at most three of them are
                // listed in the detail.
                var doublons = trouves.GroupBy(x => x.Id).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                V(doublons.Count == 0, "aucun élément en double", doublons.Count > 0 ? string.Join(", ", doublons.Take(3)) : null);
            }

            Console.WriteLine();
            Console.WriteLine(ok + " reussies, " + ko + " echouees");
            // The process returns 0 only when every check passed, and 1 otherwise.
            return ko == 0 ? 0 : 1;
        }
    }
}
