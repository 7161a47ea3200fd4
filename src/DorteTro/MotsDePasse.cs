/*
 * Stores login entries inside the vault's data object and offers editing, reuse and weakness
 * checks, a random password generator and a CSV import. Liste lazily attaches the list to
 * CoffreFort.D. Enregistrer, Supprimer and ImporterCsv each end by calling CoffreFort.Enregistrer
 * to persist the vault; saving and importing require a connected vault, Supprimer does not check.
 * The generator draws indexes through Hasard, and LireCsv is a small quote-aware parser feeding
 * ImporterCsv.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DorteTro
{
    public class EntreeMdp
    {
        /// <summary>
        /// 32 hex characters; this is the key Reutilises returns for each entry.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Site = "", Adresse = "", Identifiant = "", MotDePasse = "", Notes = "";
        public DateTime Cree = DateTime.Now, Modifie = DateTime.Now;
    }

    /// <summary>Coffre à mots de passe : les identifiants du coffre sont eux-mêmes protégés
    /// par le chiffrement AES-256 du coffre.</summary>
    public static class MotsDePasse
    {
        public static List<EntreeMdp> Liste
        {
            // Creates and attaches an empty list on first access, so callers never see null.
            get { return CoffreFort.D.MotsDePasse ?? (CoffreFort.D.MotsDePasse = new List<EntreeMdp>()); }
        }

        public static void Enregistrer(EntreeMdp e)
        {
            if (!CoffreFort.Connecte) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            if (string.IsNullOrWhiteSpace(e.Site) && string.IsNullOrWhiteSpace(e.Adresse))
                throw new ErreurCoffre(Textes.T("Indiquez au moins le nom du site ou son adresse."));
            e.Modifie = DateTime.Now;
            // Contains compares references, since EntreeMdp does not override Equals: an entry
            // edited in place is saved again without being added twice.
            if (!Liste.Contains(e)) Liste.Add(e);
            CoffreFort.Enregistrer();
        }

        public static void Supprimer(EntreeMdp e)
        {
            Liste.Remove(e);
            CoffreFort.Enregistrer();
        }

        /// <summary>Ids des entrées partageant un mot de passe avec une autre.</summary>
        public static HashSet<string> Reutilises()
        {
            // Groups by exact, case-sensitive password and skips empty ones; e.g. A and B with
            // "x1" and C with "y" give {A.Id, B.Id}.
            return new HashSet<string>(
                Liste.Where(x => x.MotDePasse.Length > 0).GroupBy(x => x.MotDePasse)
                     .Where(g => g.Count() > 1).SelectMany(g => g.Select(x => x.Id)));
        }

        public static bool Faible(EntreeMdp e)
        {
            // An empty password is never reported weak; otherwise the site and identifier are
            // passed to ForceMdp alongside it and a score below 3 counts as weak.
            return e.MotDePasse.Length > 0 && ForceMdp.Evaluer(e.MotDePasse, new[] { e.Site, e.Identifiant }).Score < 3;
        }

        static readonly char[] CasseMinuscules = "abcdefghijkmnopqrstuvwxyz".ToCharArray();
        static readonly char[] CasseMajuscules = "ABCDEFGHJKLMNPQRSTUVWXYZ".ToCharArray();
        static readonly char[] Chiffres = "23456789".ToCharArray();
        static readonly char[] Speciaux = "!#$%&*+-=?@_".ToCharArray();

        public static string Generer(int longueur, bool chiffres, bool symboles)
        {
            // Clamps to 8–64, e.g. 4 becomes 8 and 100 becomes 64; with at most four families
            // there are always enough positions for one of each.
            longueur = Math.Max(8, Math.Min(64, longueur));
            var listes = new List<char[]> { CasseMinuscules, CasseMajuscules };
            // Two independent ifs on one line; the order families are added decides which family
            // goes to which chosen position.
            if (chiffres) listes.Add(Chiffres); if (symboles) listes.Add(Speciaux);
            var tout = string.Concat(listes.Select(l => new string(l)));
            // Hasard cryptographique + au moins un caractère de chaque famille exigée,
            // placé à une position tirée au hasard.
            var mdp = new char[longueur];
            for (int i = 0; i < longueur; i++) mdp[i] = tout[Hasard(tout.Length)];
            // Orders all indexes by random keys and keeps the first distinct ones, one per family,
            // so forced characters never overwrite each other.
            var positions = Enumerable.Range(0, longueur).OrderBy(x => Hasard(1048576)).Take(listes.Count).ToList();
            for (int i = 0; i < listes.Count; i++) mdp[positions[i]] = listes[i][Hasard(listes[i].Length)];
            return new string(mdp);
        }

        /// <summary>
        /// Returns a uniform value in 0..max-1; max must be at least 1, since 0 makes the modulo
        /// throw. Draws at or above limite are repeated: for max 10, limite is 4294967290, leaving
        /// exactly 429496729 values for each result.
        /// </summary>
        internal static int Hasard(int max)
        {
            // Rejet pour éviter le biais de module.
            uint limite = uint.MaxValue - uint.MaxValue % (uint)max;
            uint v;
            do { v = BitConverter.ToUInt32(Crypto.Aleatoire(4), 0); } while (v >= limite);
            return (int)(v % (uint)max);
        }

        /// <summary>
        /// Reads the file as UTF-8, maps columns by header name and appends each usable row;
        /// returns how many were added.
        /// </summary>
        public static int ImporterCsv(string fichier)
        {
            if (!CoffreFort.Connecte) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            var lignes = LireCsv(File.ReadAllText(fichier, Encoding.UTF8));
            // Fewer than two rows means only a header or nothing.
            if (lignes.Count < 2) throw new ErreurCoffre(Textes.T("Ce fichier ne contient aucun mot de passe."));
            var entetes = lignes[0].Select(x => x.Trim().ToLowerInvariant()).ToList();
            Func<string[], int> col = noms => {
                foreach (var n in noms) { int i = entetes.IndexOf(n); if (i >= 0) return i; }
                return -1;
            };
            // Each col call returns the index of the first alias found among the trimmed,
            // lowercased headers, or -1.
            int cName = col(new[] { "name", "title", "nom" }), cUrl = col(new[] { "url", "login_uri", "website", "adresse" });
            int cUser = col(new[] { "username", "login_username", "identifiant", "login" });
            int cPass = col(new[] { "password", "login_password", "mot de passe" });
            int cNote = col(new[] { "note", "notes", "extra" });
            if (cPass < 0 || (cUrl < 0 && cName < 0))
                throw new ErreurCoffre(Textes.T("Format non reconnu : il faut au moins les colonnes « url » ou « name », et « password »."));
            // Missing columns and short rows both read as an empty string.
            Func<List<string>, int, string> v = (l, i) => i >= 0 && i < l.Count ? l[i] : "";
            int importes = 0;
            foreach (var l in lignes.Skip(1))
            {
                string mdp = v(l, cPass), url = v(l, cUrl), user = v(l, cUser);
                // Rows without a password are skipped, as are exact matches of url, user and
                // password; because new entries join Liste at once, repeats inside the same file
                // are skipped too.
                if (mdp.Length == 0 || MotsDePasse.Liste.Any(x => x.Adresse == url && x.Identifiant == user && x.MotDePasse == mdp)) continue;
                string site = v(l, cName); if (site.Length == 0) { Uri u; site = Uri.TryCreate(url, UriKind.Absolute, out u) ? u.Host : url; }
                // Added directly rather than through Enregistrer, so the single save at the end
                // covers all rows.
                MotsDePasse.Liste.Add(new EntreeMdp { Site = site, Adresse = url, Identifiant = user, MotDePasse = mdp, Notes = v(l, cNote) });
                importes++;
            }
            CoffreFort.Journaliser("Mots de passe importés", Path.GetFileName(fichier), importes.ToString(), false);
            CoffreFort.Enregistrer();
            return importes;
        }

        /// <summary>
        /// Splits text into rows of fields with a two-state scanner: guill is true inside quotes,
        /// where commas and line breaks are kept as text. For a,"b ""c""",d the row is a, b "c", d.
        /// A quote in the middle of a field also opens quoted mode, and a byte order mark outside
        /// quotes is dropped.
        /// </summary>
        internal static List<List<string>> LireCsv(string s)
        {
            var res = new List<List<string>>(); var ligne = new List<string>(); var cur = new StringBuilder();
            bool guill = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (guill)
                {
                    // A doubled quote inside quotes is one literal quote; a single one closes
                    // quoted mode.
                    if (c == '"') { if (i + 1 < s.Length && s[i + 1] == '"') { cur.Append('"'); i++; } else guill = false; }
                    else cur.Append(c);
                }
                else if (c == '"') guill = true;
                else if (c == ',') { ligne.Add(cur.ToString()); cur.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    // CRLF is consumed as one line break.
                    if (c == '\r' && i + 1 < s.Length && s[i + 1] == '\n') i++;
                    ligne.Add(cur.ToString()); cur.Clear();
                    // Blank lines, which yield one empty field, are dropped.
                    if (ligne.Count > 1 || ligne[0].Length > 0) res.Add(ligne);
                    ligne = new List<string>();
                }
                else if (c != '\uFEFF') cur.Append(c);
            }
            // Adds a final row lacking a trailing line break; "x," at the very end gives x plus an
            // empty field.
            if (cur.Length > 0 || ligne.Count > 0) { ligne.Add(cur.ToString()); res.Add(ligne); }
            return res;
        }
    }
}
