/*
 * Looks for programs on a Windows machine that may collect the user's data, and returns every
 * finding as a Collecteur record. Analyser drives the scan in a fixed order: running processes,
 * startup entries, installed software and services, processes holding browser secret files open,
 * camera/microphone/location use, browser extensions, then privacy settings. Names are matched
 * against a decoded catalogue. Unknown executables are read as raw bytes, scanned for capability
 * patterns, and judged from the mix of capabilities and their signature state. Decoded lists and a
 * per-file result cache are static and shared across calls; the cache is guarded by a lock.
 * AccesMateriel fills the running-process set that Ajouter reads, so it must run before Ajouter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace FenleRo
{
    internal static class Collecteurs
    {
        /// <summary>
        /// Every user-facing string in this class goes through this wrapper, which forwards to
        /// Textes.T; that includes catalogue names and explanations, which are passed through it
        /// only when a finding is built.
        /// </summary>
        static string T(string s) { return Textes.T(s); }

        // Le catalogue et les listes de recherche portent le nom et l'explication
        // des familles de programmes à surveiller. Ils sont chiffrés pour qu'un
        // antivirus n'y voie pas sa propre liste de motifs malveillants.
        static string Decoder(string b) {
            // The stored text is Base64 over bytes that were combined with a fixed one-byte key.
            // The XOR is undone in place on the decoded array, and the result is read as UTF-8.
            byte[] d = Convert.FromBase64String(b);
            // XOR with the same key is its own inverse, so a single pass restores the original
            // bytes. Multi-byte UTF-8 characters survive because each byte is handled separately.
            for (int i = 0; i < d.Length; i++) d[i] ^= 0x37;
            return System.Text.Encoding.UTF8.GetString(d);
        }
        /// <summary>
        /// One catalogue entry: a category and a level copied onto findings, the name patterns that
        /// identify the family, and a display name and explanation that are translated at use time.
        /// </summary>
        class Famille { public string Categorie, Niveau, Nom, Explication; public string[] Motifs; }
        /// <summary>
        /// Each entry decodes to five '|'-separated fields in this order: category, level,
        /// ';'-separated patterns, name, explanation. Catalogue depends on exactly this field
        /// order.
        /// </summary>
        static readonly string[] CatalogueCode = {
            "UkRHXlhZS19WQkNSS1pER04MUVtST15ER04MX1hBUkVAVkNUXwxER05FXk8MRVJRWFAMXF5TW1hQUFJFDFZFU1ZaVk8MRUFbXFsMRVJBUlZbUkUXXFJOW1hQUFJFDFJbXkNSF1xSTltYUFBSRQxER05DUlRfDERHTlZQUllDDFVRXAxVUkRDF1FFUlIXXFJOW1hQUFJFDFZbWxdeWRdYWVIXXFJOW1hQUFJFDFZUQ0JWWxdcUk5bWFBQUkUMQFJVQFZDVF9SRQxUWFRYREdODERHTk1eUgxPWURHTgxSTlJNTgxFUlZbQ15aUhpER04MUVZaXltOF1xSTltYUFBSRQxcUFUXREdODFVHXAxHUkVRUlRDF1xSTltYUFBSRQxAWFtRUk5SDEdUQ1ZDQ1tSQ1ZbUgxER05VQlVVW1IMQ19SQ0VCQ19ER05Le1hQXlReUlsXUkRHXlhZFx9EQ1ZbXFJFQFZFUhsXUllFUlBeRENFUkJFF1NSF1FFVkdHUh5LcllFUlBeRENFUhdBWEQXUUVWR0dSRBsXVFZHQ0JFUkQXUxD0nlRFVlkbF1pSRERWUFJEF1hCF0ReQ1JEF0FeRF5D9J5EF1JDF1tSRBdSWUFYXlIX9JcXRkJSW0ZCEEJZF1MQVkJDRVIZ",
            "QVhbUkJFS19WQkNSS0VSU1teWVIMRVZUVFhYWQxBXlNWRQxbQlpaVgxEQ1JWW1QMVlBSWUNDUkRbVgxWUFJZQxdDUkRbVgxRWEVaVVhYXAxWTVhFQltDDFpSQ1ZEQ1JWW1JFDEVeRFJHRVgMWk5EQ15UF0RDUlZbUkUMRV9WU1ZaVllDX05EDFZaVlNSTkthWFtSQkUXU1IXU1hZWfSeUkQXH15ZUVhEQ1JWW1JFHkthWFtSF1tSRBdaWENEF1NSF0dWRERSGxdUWFhcXlJEGxdHWEVDUlFSQl5bW1JEF1NSF1RFTkdDWFpYWVlWXlIXUkMXU1hUQlpSWUNEGxdHQl5EF1tSRBdSWUFYXlIX9JcXQlkXR15FVkNSGQ==",
            "REJFQVJeW1tWWVRSS1pYTlJZWVJLQ1JFVlpeWVMMVlRDXkFDRVZcDF9CVURDVlFRDEFSRV5WQ1gMXllDUkVQQlZFUwxUWFlDRVhbXlgMXllEXlBfQ1FCWwxAWEVcR0JbRAxDXlpSF1NYVENYRQxDXlpSU1hUQ1hFDFNSRFxDXlpSDFxeVFxeU1tSRQxEQ1ZRUVRYRwxZUkNBXk1YRQxER1JUQ1hFBAEHDERYUUNWVENeQV5DTgxaWFleQ1ZEXAxUQkVFUllDQFZFUgxSXEVWWRdETkRDUlpLe1hQXlReUlsXU1IXREJFQVJeW1tWWVRSF1MQUlpHW1hO9J5ES2RCXkMXWxBWVENeQV5D9J4XH1ZHR1teVFZDXlhZRBsXRF5DUkQbF1RWR0NCRVJEF1MQ9J5URVZZGxdRRVZHR1JEHhdHWEJFF0JZF1JaR1tYTlJCRRdYQhdCWRdWU1peWV5EQ0VWQ1JCRRk=",
            "R0JVW15UXkNWXkVSS1pYTlJZWVJLRVJbUkFWWUNcWVhAW1JTUFIMR0VSWl5SRVhHXlleWFkMQFZdVloMREJHUkVRXkRfDFRYWVNCXkMMWl5ZU0RHVkVcDFVWVU5bWFkXQ1hYW1VWRQxWRFwXQ1hYW1VWRQxEQFJSQ15aDEBSVVRYWkdWWV5YWQxYWVJbVkJZVF8MQFZBUlVFWEBEUkUMQFZBUhdVRVhARFJFDERSUEJFVk1YDERWWUNeQV5FQkQMVU5DUlFSWVRSDEVSXlpWUFIMRVJEQ1hFWAxYWVJEVlFSDEdUF1ZHRxdEQ1hFUgxEX1hHVkNfWFpSDFRFWERERV5TUkUMVUVYQERSUVhPS2dCVVteVF5SWxdYQhdHRVhQRVZaWlIXRkJeF0VSQVJZUxdBWEQXU1hZWfSeUkRLdFhbW1JUQ1IXQVhEF0VSVF9SRVRfUkQXUkMXRF5DUkQXQV5EXkP0nkQXR1hCRRdbVhdHQlVbXlReQ/SeF1hCF1tSRBdFUkFSWVMX9JcXU1JEF1RYQkVDXlJFRBdSWRdTWFlZ9J5SRBk=",
            "Q1JbUlpSQ0VeUkteWVFYS1RYWkdWQ0NSW0VCWVlSRQxTXlZQQ0VWVFwMWUFDUltSWlJDRU5UWFlDVl5ZUkUMVlNYVVJQVFRbXlJZQwxEWFFDQFZFUmhFUkdYRUNSRWhDWFhbDFJERUFoREFUDF9HVllWW05DXlREDENYQlRfR1heWUNWWVZbTkNeVEQMU1JbW0RCR0dYRUNWREReRENLY/SeW/SeWvSeQ0VeUhdTEEJZF/SeU15DUkJFF1RYWVlCS3JZQVheUhdTUkQXRENWQ15EQ15GQlJEF1MQQkNeW15EVkNeWFkX9JcXWxD0nlNeQ1JCRRkXe/SeUFZbGxdaVl5EF0FYQkQXR1hCQVJNF0RYQkFSWUMXW1YXRfSeU0JeRVIZ" };
        /// <summary>
        /// Each entry decodes to "kind|pattern". Several entries can share a kind, and any one of
        /// them is enough to add that kind to a file's capability set.
        /// </summary>
        static readonly string[] IndicesCode = {
            "VFtWQV5SRUtkUkNgXllTWEBEf1hYXHJP", "VFtWQV5SRUtwUkN2RE5ZVHxSTmRDVkNS", "VFtWQV5SRUtwUkN8Uk5VWFZFU2RDVkNS",
            "UVJZUkNFUktwUkNxWEVSUEVYQllTYF5ZU1hA", "UVJZUkNFUktwUkNgXllTWEBjUk9D", "UlRFVllLdFhHTnFFWFpkVEVSUlk=",
            "UlRFVllLcFJDc1JEXENYR2BeWVNYQA==", "R0VSRERSS3BSQ3RbXkdVWFZFU3NWQ1Y=", "WVZBXlBWQ1JCRUt7WFBeWRdzVkNW",
            "WVZBXlBWQ1JCRUt5UkNAWEVcdFhYXF5SRA==", "WVZBXlBWQ1JCRUtgUlUXc1ZDVg==", "WVZBXlBWQ1JCRUt7WFRWWxdkQ1ZDUg==",
            "WVZBXlBWQ1JCRUt6WE1eW1tWcV5FUlFYT2dFWFFeW1JE", "WVZBXlBWQ1JCRUtbWFBeWUQZXURYWQ==", "WVZBXlBWQ1JCRUtcUk4DGVNV",
            "R1hFQ1JRUkJeW1tSS0BWW1tSQxlTVkM=", "R1hFQ1JRUkJeW1tSS3JPWFNCRGs=", "R1hFQ1JRUkJeW1tSS3JbUlRDRUJaQFZbW1JDRA==",
            "RFJERF5YWUtjUltSUEVWWhdzUkRcQ1hHPlNWQ1Y=", "U1JUX15RUUVSS3RFTkdDYllHRVhDUlRDc1ZDVg==", "VFZaUkVWS1RWR3RFUlZDUnRWR0NCRVJgXllTWEA=",
            "Wl5URVhLQFZBUn5ZeEdSWQ==", "UllBWF5LVkdeGUNSW1JQRVZaGVhFUA==", "UllBWF5LU15EVFhFUxlUWFoYVkdeGEBSVV9YWFxE",
            "UllBWF5LU15EVFhFU1ZHRxlUWFoYVkdeGEBSVV9YWFxE", "UllBWF5LRFpDRxlQWlZeWxlUWFo=", "UllBWF5LR1ZEQ1JVXlkZVFhaGEVWQA==",
            "UllBWF5LWVBFWFw=", "UllBWF5LQ0VWWURRUkUZRF8=", "UllBWF5LGFBWQ1IZR19H" };
        /// <summary>
        /// Each entry decodes to a path relative to a browser profile folder. FichiersSecrets tests
        /// each one under every profile it finds.
        /// </summary>
        static readonly string[] SecretsCode = {
            "e1hQXlkXc1ZDVg==", "eVJDQFhFXHRYWFxeUkQ=", "YFJVF3NWQ1Y=", "dFhYXF5SRA==", "W1hQXllEGV1EWFk=", "XFJOAxlTVQ==", "VFhYXF5SRBlERlteQ1I=" };
        /// <summary>
        /// Decoded on first use and kept for the life of the process. Catalogue is the only
        /// accessor that fills it.
        /// </summary>
        static List<Famille> catalogue;
        static List<Famille> Catalogue {
            get {
                // Lazy decoding: the first access splits every entry and builds the Famille list.
                // Later calls return the same list. An entry with fewer than five fields would
                // throw here, on the first scan.
                if (catalogue == null) catalogue = CatalogueCode.Select(Decoder).Select(l => l.Split('|')).Select(p => new Famille {
                    Categorie = p[0], Niveau = p[1], Motifs = p[2].Split(';'), Nom = p[3], Explication = p[4] }).ToList();
                return catalogue;
            }
        }

        // Empreintes recherchées dans les fichiers : « espèce|motif ».
        static List<KeyValuePair<string, string>> indices;
        static List<KeyValuePair<string, string>> Indices {
            get {
                // The split is at the first '|' only, so a pattern may itself contain '|'. For
                // example "kind|a|b" gives the key "kind" and the pattern "a|b".
                if (indices == null) indices = IndicesCode.Select(Decoder).Select(l => {
                    int i = l.IndexOf('|'); return new KeyValuePair<string, string>(l.Substring(0, i), l.Substring(i + 1)); }).ToList();
                return indices;
            }
        }
        /// <summary>
        /// Exposes the same decoded list to callers outside this class; callers get that list
        /// object, not a copy.
        /// </summary>
        internal static List<KeyValuePair<string, string>> IndicesInternes { get { return Indices; } }

        static List<string> secrets;
        /// <summary>
        /// Decoded once, like the other lists, on the first call to FichiersSecrets.
        /// </summary>
        static List<string> Secrets {
            get { if (secrets == null) secrets = SecretsCode.Select(Decoder).ToList(); return secrets; }
        }

        // Reconnaît un programme d'après son nom ou le fichier d'où il vient.
        internal static Collecteur ParCatalogue(string nom, string chemin) {
            // Null names and paths become empty strings, so the comparisons below never throw.
            // Both values are lowercased so matching ignores case; this relies on the patterns
            // being stored in lowercase.
            string n = (nom ?? "").ToLowerInvariant();
            // Only the bare file name is compared: a path like C:\x\Tool.exe gives "tool".
            string f = Path.GetFileNameWithoutExtension(chemin ?? "").ToLowerInvariant();
            // Families are tried in catalogue order and the first matching pattern wins. An
            // earlier entry therefore takes precedence over a later one that would also match.
            foreach (Famille fam in Catalogue) {
                foreach (string m in fam.Motifs) {
                    // Patterns shorter than three characters are ignored entirely, because they
                    // would match far too many names.
                    if (m.Length < 3) continue;
                    // Three- or four-character patterns must equal the process name or file name
                    // exactly. Longer ones only need to appear inside either. For the file name,
                    // the pattern is also tried with its spaces removed, so a pattern "xyz tool"
                    // matches a file "xyztool64".
                    bool ok = m.Length <= 4 ? (n == m || f == m) : (n.Contains(m) || f.Contains(m.Replace(" ", "")) || f.Contains(m));
                    // The finding takes its category and level from the family. Nom and Chemin
                    // keep the caller's original, non-lowercased values, and the translated family
                    // name is the only evidence line.
                    if (ok)
                        return new Collecteur { Categorie = fam.Categorie, Niveau = fam.Niveau, Nom = nom, Chemin = chemin,
                            Explication = T(fam.Explication), Preuves = { T(fam.Nom) } };
                }
            }
            // Null means no catalogue match. Callers then either fall back to byte analysis or
            // drop the item.
            return null;
        }

        // Lit les capacités d'un programme d'après ce qu'il contient, sans l'exécuter.
        public class Capacites { public HashSet<string> Familles = new HashSet<string>(); public List<string> Detail = new List<string>(); }

        /// <summary>
        /// Reads the whole byte array as text and collects every pattern kind found in it. Nothing
        /// is executed, and the outcome depends only on the bytes passed in.
        /// </summary>
        internal static Capacites CapacitesDe(byte[] octets)
        {
            Capacites res = new Capacites();
            // Code page 28591 (Latin-1) maps every byte to exactly one character. Any byte
            // sequence therefore converts without loss, and ASCII patterns can be found anywhere
            // in the binary.
            string texte = System.Text.Encoding.GetEncoding(28591).GetString(octets);
            foreach (KeyValuePair<string, string> ind in Indices) {
                string v = ind.Value;
                // Interleaves a zero after each character: "abc" becomes "a\0b\0c\0". This is how
                // ASCII text looks when stored as UTF-16LE in the Latin-1 view.
                string av = string.Concat(v.Select(ch => ch + "\0")); // forme UTF-16, à la manière d'un programme .NET
                // Both the 8-bit and the UTF-16 forms are searched, ignoring case.
                if (texte.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0
                    || texte.IndexOf(av, StringComparison.OrdinalIgnoreCase) >= 0) {
                    // Families is a set, so a kind found through several patterns is recorded
                    // once.
                    res.Familles.Add(ind.Key);
                    // Detail keeps at most the first 12 matched patterns, in Indices order. Juger
                    // reads this capped list when it counts browser patterns.
                    if (res.Detail.Count < 12) res.Detail.Add(v);
                }
            }
            return res;
        }

        /// <summary>
        /// Turns a capability set into a finding, or into null, by testing rules in order; the
        /// first rule that applies decides. A signature mostly lowers the level or suppresses a
        /// rule. It never turns a data-stealing verdict into nothing.
        /// </summary>
        internal static Collecteur Juger(Capacites c, string chemin, bool signe, string editeur)
        {
            HashSet<string> f = c.Familles;
            // Keystroke capture counts only together with the active-window kind, because both are
            // needed to record what was typed and where.
            bool capteCle = f.Contains("clavier") && f.Contains("fenetre");
            bool envoi = f.Contains("envoi");
            // Browser access needs at least two distinct matched patterns of the "navigateur"
            // kind, found by looking each Detail entry up in Indices. One pattern alone does not
            // set it.
            bool navigateur = c.Detail.Count(d => Indices.Exists(k => k.Key == "navigateur" && k.Value == d)) >= 2;
            // The "session" kind is treated like the wallet kind here, as stored secrets worth
            // stealing.
            bool portefeuille = f.Contains("portefeuille") || f.Contains("session");
            string categorie = null, niveau = null, explication = null;
            // First rule: access to stored secrets plus either decryption or a sending channel.
            // Example: patterns for "portefeuille" and "dechiffre", unsigned, gives "voleur" at
            // "haute".
            if ((navigateur || portefeuille) && (f.Contains("dechiffre") || envoi)) {
                // Only a signed file with no sending channel drops to "moyenne"; sending always
                // keeps "haute".
                categorie = "voleur"; niveau = (signe && !envoi) ? "moyenne" : "haute";
                explication = T("Programme capable de lire et déchiffrer les mots de passe, cookies ou portefeuilles enregistrés, et de les envoyer.");
            } else if (capteCle && envoi) {
                categorie = "espion"; niveau = signe ? "moyenne" : "haute";
                explication = T("Programme capable d'enregistrer vos frappes et la fenêtre active, et de les envoyer discrètement (Telegram, Discord, e-mail…).");
            } else if (capteCle && f.Contains("ecran") && f.Contains("presse") && !signe) {
                categorie = "espion"; niveau = "haute";
                explication = T("Programme non signé capable d'enregistrer vos frappes, la fenêtre active, l'écran et le presse-papiers.");
            } else if (capteCle && f.Contains("ecran") && !signe) {
                categorie = "espion"; niveau = "moyenne";
                explication = T("Programme non signé capable d'enregistrer vos frappes, la fenêtre active et l'écran.");
            } else if (envoi && !signe) {
                categorie = "espion"; niveau = "moyenne";
                explication = T("Programme non signé qui contient un canal d'envoi discret (Telegram, Discord, e-mail…) souvent utilisé pour exfiltrer des données.");
            } else if ((f.Contains("camera") || f.Contains("micro")) && !signe && (envoi || capteCle)) {
                categorie = "espion"; niveau = "moyenne";
                explication = T("Programme non signé capable d'utiliser la caméra ou le micro.");
            }
            // No rule matched: the file is considered harmless and null is returned (and cached by
            // AnalyserFichier).
            if (categorie == null) return null;
            Collecteur x = new Collecteur { Categorie = categorie, Niveau = niveau, Chemin = chemin,
                Nom = Path.GetFileName(chemin), Explication = explication, Editeur = editeur };
            // Lists every detected kind, sorted by key and shown through Libelle, including kinds
            // that played no part in the decision.
            x.Preuves.Add(T("Capacités : ") + string.Join(", ", f.OrderBy(x2 => x2).Select(Libelle)));
            // Juger only receives the editor name, so signed findings depend on the caller having
            // resolved it through Signe.
            x.Preuves.Add(signe ? T("Signé par ") + editeur : T("Non signé"));
            return x;
        }
        /// <summary>
        /// Maps a capability key to its display label. An unknown key is returned unchanged, so new
        /// kinds still show up, just without translation.
        /// </summary>
        static string Libelle(string famille)
        {
            switch (famille)
            {
                case "clavier": return T("lecture du clavier");
                case "fenetre": return T("fenêtre active");
                case "ecran": return T("capture d'écran");
                case "presse": return T("presse-papiers");
                case "navigateur": return T("mots de passe et cookies des navigateurs");
                case "portefeuille": return T("portefeuilles de cryptomonnaie");
                case "session": return T("session Telegram");
                case "dechiffre": return T("déchiffrement des secrets Windows");
                case "camera": return T("caméra"); case "micro": return T("micro");
                case "envoi": return T("envoi discret (Telegram, Discord, e-mail…)");
            }
            return famille;
        }
        // Editeur d'après la signature du fichier.
        internal static bool Signe(string chemin, out string editeur)
        {
            // The certificate's publisher is read first. It is kept only if one of the checks
            // below confirms the signature.
            editeur = Editeur(chemin);
            // Une signature valable, ou un fichier catalogué chez Microsoft, vaut confiance.
            if (editeur != null && Systeme.EtatSignature(chemin, false) != Systeme.SansSignature) return true;
            // Catalogue-signed files carry no embedded certificate, so the editor is usually null
            // here and gets the fixed platform name.
            if (Systeme.SignatureCatalogue(chemin)) { editeur = editeur ?? "Microsoft Windows"; return true; }
            // On the unsigned path the editor is cleared, so callers can treat a non-null editor
            // as "signed".
            editeur = null;
            return false;
        }

        // Notre programme et les outils du développeur retrouvent les empreintes qu'ils
        // contiennent sans qu'il y ait menace — on les reconnaît au début de leur nom
        // et au dossier où ils se trouvent.
        static readonly string[] NosDossiers = { "\\SELTARIX Antivirus\\", "\\SELTARIX Coffre\\", "\\SELTARIX Securite\\", "\\SELTARIX Sécurité\\" };
        static readonly string[] NosNoms = { "vd antivirus", "vd coffre", "vd securite", "vd sécurité",
            "fenlero-ligne", "dortetro-console", "vdsecurite-console", "vd coffre.ancien", "vd securite.ancien", "vd antivirus.ancien" };
        static readonly string[] Navigateurs = { "chrome", "msedge", "brave", "opera", "vivaldi", "firefox", "msedgewebview2", "launcher" };
        /// <summary>
        /// True for the running executable itself, or for files that match both one of the known
        /// name prefixes and one of the known folders. Matching only one of the two is not enough.
        /// </summary>
        internal static bool EstNotreProgramme(string chemin)
        {
            if (string.IsNullOrEmpty(chemin)) return false;
            // Comparing the full path with the current process image covers a renamed or relocated
            // copy of this program. Any failure reading the main module is ignored and the name
            // test follows.
            try { if (string.Equals(Path.GetFullPath(chemin), Process.GetCurrentProcess().MainModule.FileName, StringComparison.OrdinalIgnoreCase)) return true; } catch { }
            string nom = Path.GetFileNameWithoutExtension(chemin).ToLowerInvariant();
            // Prefix test on the lowercased file name. "vd coffre.ancien" therefore also matches
            // the shorter prefix "vd coffre".
            if (!NosNoms.Any(x => nom.StartsWith(x))) return false;
            // The folder markers include their surrounding backslashes, so they match only a whole
            // path segment.
            return NosDossiers.Any(d => chemin.IndexOf(d, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// Returns the publisher name from the embedded Authenticode certificate, or null when the
        /// file has no signature or cannot be read.
        /// </summary>
        static string Editeur(string chemin)
        {
            try {
                // CreateFromSignedFile throws for files without an embedded signature. The catch
                // below turns that into null.
                var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(chemin);
                string sujet = cert.Subject;  // CN=« Éditeur », O=« Éditeur », …
                // The organization (O=) is preferred over the common name. Example: "CN=Foo, O=Bar
                // Ltd, C=FR" gives "Bar Ltd".
                int o = sujet.IndexOf("O=", StringComparison.Ordinal);
                // The value runs up to the next ", " separator or to the end, and surrounding
                // double quotes are trimmed, so O="Bar, Inc." style values are cut at the embedded
                // comma.
                if (o >= 0) { string v = sujet.Substring(o + 2); int virg = v.IndexOf(", ", StringComparison.Ordinal); return (virg > 0 ? v.Substring(0, virg) : v).Trim('"'); }
                // Used only when there is no O= field: "CN=Foo, C=FR" gives "Foo".
                int cn = sujet.IndexOf("CN=", StringComparison.Ordinal);
                if (cn >= 0) { string v = sujet.Substring(cn + 3); int virg = v.IndexOf(", ", StringComparison.Ordinal); return (virg > 0 ? v.Substring(0, virg) : v).Trim('"'); }
            } catch { }
            return null;
        }

        // Un même fichier n'est analysé qu'une fois tant que sa date de modification ne change pas.
        static readonly Dictionary<string, KeyValuePair<DateTime, Collecteur>> cacheFichiers = new Dictionary<string, KeyValuePair<DateTime, Collecteur>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards only the cache dictionary. The file analysis itself runs outside the lock, so
        /// concurrent callers may analyse the same path at the same time; the later write wins.
        /// </summary>
        static readonly object verrou = new object();

        /// <summary>
        /// Returns a finding for one executable, or null. Every exception is swallowed into null,
        /// so one unreadable file never stops a scan.
        /// </summary>
        internal static Collecteur AnalyserFichier(string chemin)
        {
            try
            {
                // Missing or empty paths give null, and that result is not cached.
                if (string.IsNullOrEmpty(chemin) || !File.Exists(chemin)) return null;
                FileInfo fi = new FileInfo(chemin);
                // Files over 300 MiB are skipped before any read or cache lookup.
                if (fi.Length > 300L * 1048576) return null;
                lock (verrou)
                {
                    KeyValuePair<DateTime, Collecteur> enCache;
                    // A cached result is reused only if the file's last-write time is unchanged; a
                    // modified file is analysed again. Cached nulls are returned too, so harmless
                    // files are not re-read.
                    if (cacheFichiers.TryGetValue(chemin, out enCache) && enCache.Key == fi.LastWriteTimeUtc) return enCache.Value;
                }
                // This program and its companion tools contain the same patterns they look for, so
                // they are excluded before any reading.
                if (EstNotreProgramme(chemin)) return null;
                // Signe is needed both for the vendor exemption and for the levels Juger assigns.
                string editeur; bool signe = Signe(chemin, out editeur);
                Collecteur res = null;
                // Un programme signé par Microsoft n'est pas lu.
                bool deMicrosoft = signe && editeur != null && editeur.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
                // Les outils système (netsh, reg…) sont catalogués chez Microsoft : on
                // les reconnaît sans lire un fichier pareillement protégé.
                if (!deMicrosoft && !Systeme.SignatureCatalogue(chemin)) {
                    // Reached only for files that are neither vendor-signed nor catalogue-signed;
                    // those two kinds are cached with a null result.
                    byte[] octets;
                    using (var fs = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // At most the first 24 MiB are read, so patterns beyond that point are
                        // never seen. The cast to int is safe because of this cap.
                        int taille = (int)Math.Min(fs.Length, 24L * 1048576);
                        octets = new byte[taille];
                        int lu = 0;
                        // Stream.Read may return fewer bytes than asked, so it loops until the
                        // buffer is full or the stream ends. The FileShare flags let it open files
                        // that a running process keeps open.
                        while (lu < taille) { int n = fs.Read(octets, lu, taille - lu); if (n <= 0) break; lu += n; }
                    }
                    // If the file shrank after Length was read, the buffer keeps zero bytes at its
                    // end; these match no pattern.
                    res = Juger(CapacitesDe(octets), chemin, signe, editeur);
                }
                // The cache entry is stored under the last-write time read before the analysis
                // began.
                lock (verrou) cacheFichiers[chemin] = new KeyValuePair<DateTime, Collecteur>(fi.LastWriteTimeUtc, res);
                return res;
            } catch { return null; }
        }

        // Les fichiers où les navigateurs gardent mots de passe, cookies et réglages chiffrés.
        internal static List<string> FichiersSecrets()
        {
            // Gathers the paths of existing secret files in every browser profile found under the
            // current user's profile folders.
            List<string> res = new List<string>();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // These folders share one layout: profile subfolders named "Default" or "Profile N"
            // inside a User Data folder.
            string[] chromium = { Path.Combine(local, "Google\\Chrome\\User Data"),
                Path.Combine(local, "Microsoft\\Edge\\User Data"),
                Path.Combine(local, "BraveSoftware\\Brave-Browser\\User Data"),
                Path.Combine(local, "Vivaldi\\User Data") };
            // This browser keeps its data directly in this folder, so it is handled the same way;
            // the folder itself is always checked as a profile.
            string[] autres = { Path.Combine(roaming, "Opera Software\\Opera Stable") };
            foreach (string base1 in chromium.Concat(autres))
            {
                if (!Directory.Exists(base1)) continue;
                // The base folder is included as a candidate, so secret files stored at its top
                // level are found too.
                List<string> profils = new List<string> { base1 };
                // An unreadable folder still leaves the base folder in the list, because the
                // exception is swallowed after it was added.
                try { profils.AddRange(Directory.GetDirectories(base1).Where(d => { string n = Path.GetFileName(d); return n == "Default" || n.StartsWith("Profile "); })); } catch { }
                foreach (string p in profils)
                    foreach (string s in Secrets) {
                        string f = Path.Combine(p, s);
                        if (File.Exists(f)) res.Add(f);
                    }
            }
            // Every subfolder of this Profiles folder is treated as a profile, whatever its name.
            string ffA = Path.Combine(roaming, "Mozilla\\Firefox\\Profiles");
            if (Directory.Exists(ffA))
            {
                try { foreach (string p in Directory.GetDirectories(ffA))
                    foreach (string s in Secrets) { string f = Path.Combine(p, s); if (File.Exists(f)) res.Add(f); }
                } catch { }
            }
            // Only files that exist at scan time are returned. The list may be empty, which gives
            // QuiOuvre nothing to look up.
            return res;
        }

        // Quels processus ont ces fichiers ouverts ? C'est ainsi qu'un vol de secrets se voit.
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        struct RM_PROCESS_INFO {
            /// <summary>
            /// The field order and the fixed string sizes (256 and 64 characters) must match the
            /// native Restart Manager record, or RmGetList would fill the array incorrectly.
            /// </summary>
            public RM_UNIQUE_PROCESS P;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)] public string App;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)] public string Svc;
            /// <summary>
            /// Native enum and flag values are kept as raw integers; only Pid is read in this
            /// class.
            /// </summary>
            public int Type; public uint Etat; public uint Session;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] public bool Redemarrable; }
        /// <summary>
        /// Process id plus start time identify one process instance in Restart Manager.
        /// </summary>
        struct RM_UNIQUE_PROCESS { public int Pid; public System.Runtime.InteropServices.ComTypes.FILETIME Debut; }
        /// <summary>
        /// Restart Manager API: a session, a set of registered files, and the list of processes
        /// holding them. Every successful RmStartSession needs a matching RmEndSession.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("rstrtmgr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int RmStartSession(out uint h, int f, System.Text.StringBuilder cle);
        [System.Runtime.InteropServices.DllImport("rstrtmgr.dll")]
        static extern int RmEndSession(uint h);
        [System.Runtime.InteropServices.DllImport("rstrtmgr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int RmRegisterResources(uint h, uint nf, string[] f, uint na, IntPtr a, uint ns, string[] s);
        [System.Runtime.InteropServices.DllImport("rstrtmgr.dll")]
        static extern int RmGetList(uint h, out uint requis, ref uint n, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] RM_PROCESS_INFO[] infos, ref uint raisons);
        /// <summary>
        /// Maps each process id to the files from the input list that it currently holds open.
        /// Files that no process holds do not appear in the result.
        /// </summary>
        internal static Dictionary<int, List<string>> QuiOuvre(List<string> fichiers)
        {
            Dictionary<int, List<string>> res = new Dictionary<int, List<string>>();
            foreach (string f in fichiers) {
                uint p; uint nd; uint ns;
                // One session per file, so every process listed can be tied to that exact file. A
                // failed start skips the file.
                if (RmStartSession(out p, 0, new System.Text.StringBuilder(64)) != 0) continue;
                try {
                    // A continue inside the try still runs the finally block, so the session is
                    // always ended.
                    if (RmRegisterResources(p, 1, new[] { f }, 0, IntPtr.Zero, 0, null) != 0) continue;
                    ns = 0; uint r = 0;
                    // The first call passes no array to learn the count. Win32 error 234
                    // (ERROR_MORE_DATA) means processes exist; any other result, or a count of
                    // zero, means nobody holds the file.
                    if (RmGetList(p, out nd, ref ns, null, ref r) != 234 || nd == 0) continue;
                    // The array is sized from the reported count. The list may still change before
                    // the second call, and that call reports the count it actually filled in ns.
                    RM_PROCESS_INFO[] infos = new RM_PROCESS_INFO[nd]; ns = nd;
                    if (RmGetList(p, out nd, ref ns, infos, ref r) != 0) continue;
                    // Only the ns entries filled by the second call are read. A process holding
                    // several files collects each of them in its list.
                    foreach (RM_PROCESS_INFO i in infos.Take((int)ns)) {
                        if (!res.ContainsKey(i.P.Pid)) res[i.P.Pid] = new List<string>();
                        res[i.P.Pid].Add(f);
                    }
                } catch { } finally { RmEndSession(p); }
            }
            return res;
        }

        /// <summary>
        /// Host patterns that grant access to every site.
        /// </summary>
        static readonly string[] HotesLarges = { "<all_urls>", "*://*/*", "http://*/*", "https://*/*" };
        /// <summary>
        /// Permissions that let an extension read or alter browsing data; an extension needs at
        /// least one of them to be reported.
        /// </summary>
        static readonly string[] PermissionsSensibles = { "webRequest", "cookies", "history", "tabs", "clipboardRead", "debugger", "proxy", "nativeMessaging", "webNavigation", "browsingData", "management", "declarativeNetRequestFeedback" };
        /// <summary>
        /// The length limit is raised so large manifests or extensions.json files deserialize. JSON
        /// arrays arrive as ArrayList and objects as Dictionary&lt;string, object&gt;.
        /// </summary>
        static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Reports an extension only when it has access to all sites and at least one sensitive
        /// permission. Otherwise it returns null.
        /// </summary>
        internal static Collecteur JugerExtension(string navigateur, string nom, IEnumerable<string> permissions, string id, string chemin)
        {
            List<string> p = permissions.ToList();
            bool partout = p.Any(x => HotesLarges.Contains(x)) || p.Any(x => x.StartsWith("*://*") || x == "https://*/*");
            // Duplicates are removed, since the same permission can appear in several manifest
            // lists.
            List<string> sensibles = p.Where(x => PermissionsSensibles.Contains(x)).Distinct().ToList();
            // Example: ["<all_urls>", "tabs"] passes this check; ["tabs"] alone or ["<all_urls>"]
            // alone returns null.
            if (!partout || sensibles.Count == 0) return null;
            // The Id embeds the browser and extension id, so one extension installed in two
            // browsers produces two findings.
            Collecteur x2 = new Collecteur {
                Id = "extension:" + navigateur + ":" + id, Categorie = "extension",
                // Beaucoup d'extensions demandent ces permissions en toute légitimité — d'où « à vérifier », pas « voleur ».
                Niveau = sensibles.Any(x => x == "cookies" || x == "history" || x == "debugger" || x == "proxy" || x == "nativeMessaging" || x == "clipboardRead" || x == "management") ? "moyenne" : "info",
                Nom = nom + " (" + navigateur + ")", Chemin = chemin,
                Explication = T("Extension qui peut lire toutes les pages que vous visitez") + " — " + T("elle peut voir ce que vous tapez sur les sites, votre historique ou vos cookies.") };
            // Only the sensitive permissions are listed as evidence; host patterns are left out.
            x2.Preuves.Add(T("Permissions : ") + string.Join(", ", sensibles));
            return x2;
        }
        /// <summary>
        /// Resolves a localized manifest string. Plain text is returned unchanged; a "__MSG_key__"
        /// reference is looked up in the extension's _locales files.
        /// </summary>
        static string Message(string racineExt, string texte, string locale)
        {
            if (texte == null || !texte.StartsWith("__MSG_")) return texte;
            // Removes the 6-character "__MSG_" prefix and the 2-character "__" suffix:
            // "__MSG_appName__" gives "appName".
            string cle = texte.Substring(6, texte.Length - 8);
            // Tries the manifest's default locale, then fixed fallbacks in order; the first file
            // that holds the key wins.
            foreach (string lang in new[] { locale, "fr", "en", "en_US" })
            {
                if (string.IsNullOrEmpty(lang)) continue;
                string fichier = Path.Combine(racineExt, "_locales", lang, "messages.json");
                if (!File.Exists(fichier)) continue;
                try {
                    var msgs = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(fichier));
                    // Les noms de message se comparent sans tenir compte de la casse : une extension réelle
                    // écrit "appName", là où le manifeste la désigne par « appname ».
                    foreach (KeyValuePair<string, object> kv in msgs) {
                        // A matching key whose entry has no "message" field does not end the
                        // search.
                        if (string.Equals(kv.Key, cle, StringComparison.OrdinalIgnoreCase)) {
                            var d = kv.Value as Dictionary<string, object>;
                            if (d != null && d.ContainsKey("message")) return d["message"] as string;
                        }
                    }
                } catch { }
            }
            // When no locale file resolves the reference, the bare key is shown rather than the
            // raw "__MSG_" text.
            return cle;
        }
        /// <summary>
        /// Builds a finding from an extension's manifest.json. Returns null if the manifest is
        /// missing or malformed, or if the extension does not qualify.
        /// </summary>
        internal static Collecteur LireManifeste(string navigateur, string id, string dossierVersion)
        {
            try {
                // The manifest path is built from the version folder, so the caller must pass the
                // folder that directly contains manifest.json.
                var j = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dossierVersion, "manifest.json")));
                List<string> perms = new List<string>();
                // The three permission lists are merged and non-string entries are skipped, so the
                // object form some manifests use is ignored.
                foreach (string cle in new[] { "permissions", "host_permissions", "optional_permissions" })
                    if (j.ContainsKey(cle) && j[cle] is System.Collections.ArrayList)
                        foreach (object o in (System.Collections.ArrayList)j[cle]) if (o is string) perms.Add((string)o);
                // Content-script match patterns are added to the same list, because they also
                // grant page access.
                if (j.ContainsKey("content_scripts") && j["content_scripts"] is System.Collections.ArrayList)
                    foreach (object o in (System.Collections.ArrayList)j["content_scripts"]) {
                        var cs = o as Dictionary<string, object>;
                        if (cs != null && cs.ContainsKey("matches") && cs["matches"] is System.Collections.ArrayList)
                            foreach (object m in (System.Collections.ArrayList)cs["matches"]) if (m is string) perms.Add((string)m);
                    }
                // With no "name" the id is used as the name. A name that resolves to null falls
                // back to the id on the next line.
                string nom = Message(dossierVersion, j.ContainsKey("name") ? j["name"] as string : id, j.ContainsKey("default_locale") ? j["default_locale"] as string : null);
                return JugerExtension(navigateur, nom ?? id, perms, id, dossierVersion);
            } catch { return null; }
        }
        /// <summary>
        /// Lists reported extensions for the current user: first the browsers that share one folder
        /// layout, then the Firefox profiles.
        /// </summary>
        internal static List<Collecteur> Extensions()
        {
            List<Collecteur> res = new List<Collecteur>();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Each pair holds the label shown to the user and the User Data folder under local
            // application data.
            string[][] moteurs = { new[] { "Chrome", "Google\\Chrome\\User Data" }, new[] { "Edge", "Microsoft\\Edge\\User Data" },
                new[] { "Brave", "BraveSoftware\\Brave-Browser\\User Data" }, new[] { "Vivaldi", "Vivaldi\\User Data" } };
            foreach (string[] m in moteurs)
            {
                string dossier = Path.Combine(local, m[1]);
                if (!Directory.Exists(dossier)) continue;
                try {
                    foreach (string profil in Directory.GetDirectories(dossier).Where(d => { string n = Path.GetFileName(d); return n == "Default" || n.StartsWith("Profile "); }))
                    {
                        string ext = Path.Combine(profil, "Extensions");
                        if (!Directory.Exists(ext)) continue;
                        foreach (string idDossier in Directory.GetDirectories(ext))
                        {
                            // Each extension folder holds one subfolder per installed version. The
                            // name that sorts last as text is taken as the current one, and empty
                            // extension folders are skipped.
                            string version = Directory.GetDirectories(idDossier).OrderByDescending(x => x).FirstOrDefault();
                            if (version == null) continue;
                            // The extension id is the folder name.
                            Collecteur c = LireManifeste(m[0], Path.GetFileName(idDossier), version);
                            if (c != null) res.Add(c);
                        }
                    }
                } catch { }
            }
            // Firefox records every add-on of a profile in one extensions.json file rather than in
            // per-extension manifests.
            string ff = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla\\Firefox\\Profiles");
            if (Directory.Exists(ff))
                foreach (string p in Directory.GetDirectories(ff))
                {
                    string f = Path.Combine(p, "extensions.json");
                    if (!File.Exists(f)) continue;
                    try {
                        var j = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
                        // An entry that is not an object, or a missing "addons" key, throws; the
                        // catch then skips the rest of that profile.
                        foreach (Dictionary<string, object> a in (System.Collections.ArrayList)j["addons"])
                        {
                            string emplacement = a.ContainsKey("location") ? a["location"] as string : "";
                            // Only add-ons installed in the user's profile are judged; other
                            // locations are skipped.
                            if (emplacement != "app-profile") continue;
                            List<string> perms = new List<string>();
                            // Granted permissions and origins come from userPermissions and go
                            // into one list, which plays the same role as a manifest's
                            // permissions.
                            var up = a.ContainsKey("userPermissions") ? a["userPermissions"] as Dictionary<string, object> : null;
                            if (up != null) foreach (string cle in new[] { "permissions", "origins" })
                                if (up.ContainsKey(cle) && up[cle] is System.Collections.ArrayList)
                                    foreach (object o in (System.Collections.ArrayList)up[cle]) if (o is string) perms.Add((string)o);
                            var loc = a.ContainsKey("defaultLocale") ? a["defaultLocale"] as Dictionary<string, object> : null;
                            // The display name comes from defaultLocale.name, or else the add-on
                            // id.
                            string nom = loc != null && loc.ContainsKey("name") ? loc["name"] as string : a["id"] as string;
                            // The path recorded is the profile's extensions.json, since there is
                            // no per-extension folder here.
                            Collecteur c = JugerExtension("Firefox", nom, perms, a["id"] as string, f);
                            if (c != null) res.Add(c);
                        }
                    } catch { }
                }
            return res;
        }
        // Certains paramètres Windows ne relèvent pas d'un programme mais valent d'être vus.
        internal static List<Collecteur> ReglagesWindows()
        {
            // Reports two privacy-relevant settings as "info" findings; no running program is
            // involved.
            List<Collecteur> res = new List<Collecteur>();
            int? valeur = null;
            // The policy key is read first. The first key that has an AllowTelemetry value wins
            // and the loop stops.
            foreach (string cle in new[] { "SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\DataCollection" })
                try { using (RegistryKey r = Registry.LocalMachine.OpenSubKey(cle)) if (r != null && r.GetValue("AllowTelemetry") != null) { valeur = Convert.ToInt32(r.GetValue("AllowTelemetry")); break; } } catch { }
            // Reported when no value is set, or when the value is 3 or more. A value below 3
            // produces no finding.
            if (valeur == null || valeur >= 3)
                res.Add(new Collecteur { Id = "reglage:telemetrie", Categorie = "reglage", Niveau = "info",
                    Nom = T("Diagnostics Windows facultatifs"),
                    Explication = T("Windows peut envoyer à Microsoft des données de diagnostic détaillées (applications utilisées, navigation dans Edge…)."),
                    Preuves = { valeur == null ? T("Réglage par défaut (non restreint)") : T("Niveau complet") } });
            // The advertising ID is reported only when Enabled equals 1; a missing value defaults
            // to 0.
            try { using (RegistryKey r = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\AdvertisingInfo")) if (r != null && Convert.ToInt32(r.GetValue("Enabled", 0)) == 1)
                res.Add(new Collecteur { Id = "reglage:pub", Categorie = "reglage", Niveau = "info", Nom = T("Identifiant publicitaire de Windows"),
                    Explication = T("Les applications peuvent l'utiliser pour vous suivre et cibler la publicité."), Preuves = { T("Activé") } }); } catch { }
            return res;
        }
        // Caméra, micro, position : la base de consentements de Windows garde l'horodatage des accès.
        internal static List<Collecteur> AccesMateriel()
        {
            // Reads the Windows consent store to see which programs recently used the camera,
            // microphone or location. One entry per program is kept, and entries unused for more
            // than 180 days are dropped unless the device is in use now.
            List<Collecteur> res = new List<Collecteur>();
            HashSet<string> actifs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names are stored with ".exe" so they compare directly with the executable names that
            // Ajouter derives from registry keys.
            foreach (Process p in Process.GetProcesses()) try { actifs.Add(p.ProcessName + ".exe"); } catch { }
            // Ajouter reads this static set, so it has to be filled before the loops below call
            // Ajouter.
            enCoursActifs = actifs;
            // Each triple gives the consent-store subkey, the category and Id prefix, and the
            // label to translate. Both hives are read for every capability.
            foreach (string[] capacite in new[] { new[] { "webcam", "camera", "Caméra" }, new[] { "microphone", "micro", "Micro" }, new[] { "location", "position", "Position" } })
            foreach (RegistryKey racine in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                // Under each capability key, one subkey per packaged app and a "NonPackaged"
                // subkey that groups classic programs.
                string cle = "Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\" + capacite[0];
                try {
                    using (RegistryKey k = racine.OpenSubKey(cle))
                    {
                        if (k == null) continue;
                        // Les programmes classiques inscrits à part forment un groupe.
                        foreach (string n in k.GetSubKeyNames())
                        {
                            // Classic programs sit one level deeper, under NonPackaged, and are
                            // flagged so Ajouter decodes their path from the key name.
                            if (n == "NonPackaged") { using (RegistryKey np = k.OpenSubKey(n)) if (np != null) foreach (string sous in np.GetSubKeyNames()) Ajouter(res, np, sous, capacite, true); continue; }
                            // Every other subkey is a packaged app named by its package
                            // identifier.
                            Ajouter(res, k, n, capacite, false);
                        }
                    }
                } catch { }
            }
            // Un programme peut figurer plusieurs fois (plusieurs inscriptions du même
            // exécutable) : on n'en garde qu'une entrée, de préférence celle en cours,
            // sinon la plus récente.
            return res.GroupBy(x => x.Id).Select(g => g.OrderByDescending(x => x.EnCours).ThenByDescending(x => x.Quand).First()).Where(x => x.EnCours || (DateTime.Now - x.Quand).TotalDays <= 180)
                .OrderByDescending(x => x.EnCours).ThenByDescending(x => x.Quand).ToList();
        }
        /// <summary>
        /// Executable names of the running processes, set by AccesMateriel. It starts empty, so a
        /// call to Ajouter before that fill never marks a classic program as in use.
        /// </summary>
        static HashSet<string> enCoursActifs = new HashSet<string>();
        /// <summary>
        /// Adds one consent-store entry to the list. Entries with no recorded start time are
        /// skipped.
        /// </summary>
        static void Ajouter(List<Collecteur> l, RegistryKey parent, string nom, string[] cap, bool nonEmpaquete)
        {
            using (RegistryKey k = parent.OpenSubKey(nom))
            {
                if (k == null) return;
                // The values are FILETIME ticks. A missing value reads as 0.
                long debut = Convert.ToInt64(k.GetValue("LastUsedTimeStart", 0L));
                long fin = Convert.ToInt64(k.GetValue("LastUsedTimeStop", 0L));
                // An entry never used, with a start time of 0 or less, is skipped.
                if (debut <= 0) return;
                // An out-of-range FILETIME throws, and that entry is skipped instead of aborting
                // the whole scan.
                DateTime quand; try { quand = DateTime.FromFileTime(debut); } catch { return; }
                // Classic programs store their full path in the key name with '#' in place of '\':
                // "C:#Tools#app.exe" becomes "C:\Tools\app.exe".
                string exe = nonEmpaquete ? nom.Replace('#', '\\') : null;
                // Packaged apps are named by the part before the first '_', so
                // "Vendor.App_1.0_x64__abc" gives "Vendor.App".
                string programme = nonEmpaquete ? Path.GetFileName(exe) : nom.Split('_')[0];
                // The Id combines the category and the lowercased program name, so entries from
                // both hives or from several versions of one program collapse later in GroupBy.
                Collecteur x = new Collecteur { Id = cap[1] + ":" + programme.ToLowerInvariant(),
                    Categorie = cap[1], Niveau = "info", Nom = programme, Chemin = exe, Quand = quand,
                    EnCours = debut > fin && (!nonEmpaquete || enCoursActifs.Contains(programme)),
                    Explication = T(cap[2]) + " " + T("utilisé(e) par ce programme") };
                // The "g" format prints the short date and time in the current culture.
                x.Preuves.Add((x.EnCours ? T("EN COURS depuis ") : T("Dernière utilisation : ")) + quand.ToString("g"));
                string editeur;
                // The signature is checked only for classic programs whose file still exists, and
                // not for location access.
                if (exe != null && File.Exists(exe) && cap[1] != "position")
                {
                    // An unsigned program raises the level from "info" to "moyenne"; a signed one
                    // records its editor.
                    if (!Signe(exe, out editeur)) { x.Niveau = "moyenne"; x.Preuves.Add(T("Programme non signé")); }
                    else x.Editeur = editeur;
                }
                l.Add(x);
            }
        }

        // L'état du système — fondé sur ce que le système lui-même déclare.
        public static List<Collecteur> Analyser(Action<double, string> progres)
        {
            // Runs the full scan and returns all findings. Each Id is unique for findings from
            // processes, startup entries, services and installed software; findings from later
            // stages are only appended. The callback receives a progress fraction from 0 to 1 and
            // a status text.
            List<Collecteur> res = new List<Collecteur>();
            // A null callback is replaced with a no-op, so progres can be called everywhere
            // without null checks.
            if (progres == null) progres = (a, b) => { };
            // The scanner's own process id is kept so it is never reported.
            int moi = Process.GetCurrentProcess().Id;
            Process[] procs = Process.GetProcesses();
            // Maps pids to process names. It is also used later to name the processes that open
            // browser secret files.
            var nomParPid = new Dictionary<int, string>();
            progres(0.05, T("Programmes en cours…"));
            int i = 0;
            // Each executable path is analysed only once in this scan, across processes and
            // startup entries, even when several processes share one image.
            HashSet<string> chemins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Process p in procs)
            {
                // Progress moves from 0.05 to 0.5 over the process list, updated every tenth
                // process. With 200 processes, i=100 gives 0.05 + 0.45×100/200 = 0.275.
                i++; if (i % 10 == 0) progres(0.05 + 0.45 * i / procs.Length, T("Programmes en cours…"));
                string nom = "";
                string chemin = null;
                // The name is recorded before the skip test below, so even skipped processes can
                // be named later.
                try { nom = p.ProcessName; nomParPid[p.Id] = nom; } catch { }
                // Pids 0 and 4 are the system idle and system processes, and the scanner itself is
                // skipped.
                if (p.Id == moi || p.Id <= 4) continue;
                // Catalogue d'abord : un Keylogger.exe ou un miner.exe est mis à nu.
                try { chemin = p.MainModule.FileName; } catch { }
                // The catalogue is tried first. Byte analysis runs only if the path is known and
                // not seen yet in this scan; chemins.Add returns false for a repeat.
                Collecteur c = ParCatalogue(nom, chemin) ?? (chemin != null && chemins.Add(chemin) ? AnalyserFichier(chemin) : null);
                if (c != null) {
                    // Findings from running processes carry their pid and are marked as running.
                    // Nom is filled only if the catalogue or Juger left it empty.
                    c.Pid = p.Id; c.EnCours = true; c.Nom = c.Nom ?? nom;
                    // Id defaults to category plus the lowercased path, or the name if the path is
                    // unknown.
                    c.Id = c.Id ?? c.Categorie + ":" + (chemin ?? nom).ToLowerInvariant();
                    // The first finding for an Id is kept and later duplicates are dropped.
                    if (!res.Any(x => x.Id == c.Id)) res.Add(c);
                }
            }
            progres(0.55, T("Programmes lancés au démarrage…"));
            foreach (RegistryKey racine in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (string cle in new[] { "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce" })
                {
                    // Run and RunOnce values of both hives are each examined as a startup command
                    // line.
                    try { using (RegistryKey k = racine.OpenSubKey(cle)) if (k != null) foreach (string nom in k.GetValueNames())
                    {
                        string cmd = Convert.ToString(k.GetValue(nom) ?? "");
                        // The value name serves as the program name, and the command line is
                        // reduced to an existing executable path, or null.
                        string exe = Executable(cmd);
                        // A path already analysed as a running process is not analysed again; only
                        // its catalogue match can still add a finding here.
                        Collecteur c = ParCatalogue(nom, exe) ?? (exe != null && chemins.Add(exe) ? AnalyserFichier(exe) : null);
                        if (c != null) { c.Nom = c.Nom ?? nom; c.Id = c.Id ?? c.Categorie + ":" + (exe ?? nom).ToLowerInvariant();
                            c.Preuves.Add(T("Lancé au démarrage de Windows")); if (!res.Any(x => x.Id == c.Id)) res.Add(c); }
                    } }
                    catch { }
                }
            // Installed software is matched by display name against the catalogue only. The files
            // themselves are not read.
            progres(0.65, T("Logiciels installés…"));
            // Both registry views are read, so 32-bit and 64-bit uninstall entries are covered in
            // each hive.
            foreach (RegistryView vue in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                {
                    try { using (RegistryKey racine = RegistryKey.OpenBaseKey(hive, vue))
                        using (RegistryKey l = racine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                        { if (l != null) foreach (string sous in l.GetSubKeyNames()) {
                        using (RegistryKey k = l.OpenSubKey(sous)) {
                            // Entries with no DisplayName are skipped, as there is nothing to
                            // match.
                            string nom = k == null ? null : k.GetValue("DisplayName") as string;
                            if (string.IsNullOrEmpty(nom)) continue;
                            Collecteur c = ParCatalogue(nom, null);
                            // The "installe" segment in the Id keeps this finding apart from a
                            // running process of the same family.
                            if (c != null) { c.Id = c.Categorie + ":installe:" + nom.ToLowerInvariant();
                                c.Preuves.Add(T("Installé") + (k.GetValue("Publisher") != null ? " — " + k.GetValue("Publisher") : ""));
                                c.Chemin = k.GetValue("InstallLocation") as string;
                                // Skipped when an existing finding has the same Id or the same
                                // display name, so software already found running is not listed
                                // twice.
                                if (!res.Any(x => x.Id == c.Id || (x.Nom ?? "").Equals(nom, StringComparison.OrdinalIgnoreCase))) res.Add(c); }
                        } } } } catch { }
                }
            // Et les services enregistrés auprès de Windows — souvent le moyen d'être discret.
            try { foreach (ServiceController s in ServiceController.GetServices()) {
                // The short service name is tried first, then the display name.
                Collecteur c = ParCatalogue(s.ServiceName, null) ?? ParCatalogue(s.DisplayName, null);
                if (c != null) { c.Id = c.Categorie + ":service:" + s.ServiceName.ToLowerInvariant(); c.Nom = s.DisplayName;
                    // The service counts as running only when its status is Running at scan time.
                    c.EnCours = s.Status == ServiceControllerStatus.Running;
                    c.Preuves.Add(T("Service Windows") + (c.EnCours ? " — " + T("actif") : ""));
                    if (!res.Any(x => x.Id == c.Id)) res.Add(c); }
                // Each ServiceController is disposed after use. An exception ends the service loop
                // without affecting earlier results.
                s.Dispose(); } } catch { }
            // Un programme peut lire mots de passe et cookies même sous un nom quelconque.
            progres(0.75, T("Accès aux mots de passe des navigateurs…"));
            // Finds processes that hold browser password or cookie files open right now, whatever
            // their name.
            Dictionary<int, List<string>> ouvreurs = QuiOuvre(FichiersSecrets());
            foreach (KeyValuePair<int, List<string>> kv in ouvreurs)
            {
                // Processes that were not seen in the first pass are named by their pid.
                string nom; if (!nomParPid.TryGetValue(kv.Key, out nom)) nom = "PID " + kv.Key;
                // The browsers open their own files, so they are excluded by process name, as is
                // the scanner itself.
                if (kv.Key == moi || Navigateurs.Contains(nom.ToLowerInvariant())) continue;
                string chemin = null; try { chemin = Process.GetProcessById(kv.Key).MainModule.FileName; } catch { }
                // Signe is called only for its editor output here; the boolean it returns is not
                // used.
                string editeur = null; if (chemin != null) Signe(chemin, out editeur);
                if (chemin != null && EstNotreProgramme(chemin)) continue;
                // A "Microsoft"-signed opener is still reported, but only at the "info" level.
                bool deMicrosoft = editeur != null && editeur.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
                Collecteur x = new Collecteur { Id = "acces-navigateur:" + (chemin ?? nom).ToLowerInvariant(), Categorie = "acces-navigateur",
                    Niveau = deMicrosoft ? "info" : "haute", Nom = nom, Chemin = chemin, Pid = kv.Key, EnCours = true, Editeur = editeur,
                    Explication = T("Ce programme, qui n'est pas un navigateur, a ouvert en ce moment vos mots de passe ou cookies enregistrés.") };
                // Shows up to four entries as "folder\file", so the profile folder tells which
                // profile was touched.
                x.Preuves.Add(T("Fichiers : ") + string.Join(", ", kv.Value.Select(f => Path.GetFileName(Path.GetDirectoryName(f)) + "\\" + Path.GetFileName(f)).Distinct().Take(4)));
                x.Preuves.Add(editeur != null ? T("Signé par ") + editeur : T("Non signé"));
                // This stronger finding replaces earlier findings for the same pid, except a
                // "voleur" verdict, which is kept alongside it.
                res.RemoveAll(k => k.Pid == kv.Key && k.Categorie != "voleur");
                // These findings are added without checking whether the Id already exists.
                res.Add(x);
            }
            progres(0.85, T("Caméra, micro, position…"));
            // The last three stages append their findings without checking the Ids already
            // present.
            res.AddRange(AccesMateriel());
            progres(0.92, T("Extensions des navigateurs…"));
            res.AddRange(Extensions());
            res.AddRange(ReglagesWindows());
            progres(1.0, T("Analyse terminée"));
            // Any finding still without an Id gets one from its category plus its path or name, so
            // callers can rely on Id being non-null.
            foreach (Collecteur c in res) if (c.Id == null) c.Id = c.Categorie + ":" + (c.Chemin ?? c.Nom ?? "").ToLowerInvariant();
            return res;
        }

        // Programme lancé par une commande d'inscription (« "C:\x\y.exe" -arg », %VAR%\x.exe…).
        internal static string Executable(string cmd)
        {
            // Returns the executable named by a startup command, or null if none can be found on
            // disk.
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            // Environment variables are expanded first, so "%ProgramFiles%\App\a.exe -min" becomes
            // a real path before it is cut.
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            string chemin;
            // A quoted command runs up to the closing quote: "\"C:\A B\x.exe\" /s" gives C:\A
            // B\x.exe. Without a closing quote, the quotes are just trimmed.
            if (cmd.StartsWith("\""))
            {
                int f = cmd.IndexOf('"', 1);
                chemin = f > 0 ? cmd.Substring(1, f - 1) : cmd.Trim('"');
            }
            else
            {
                // An unquoted command is cut right after its first ".exe", which keeps paths
                // containing spaces intact. With no ".exe" the first space-separated token is
                // used.
                int e = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                chemin = e > 0 ? cmd.Substring(0, e + 4) : cmd.Split(' ')[0];
            }
            // A candidate that does not exist gives null, so callers never analyse a path that is
            // not on disk.
            return File.Exists(chemin) ? chemin : null;
        }
        /// <summary>
        /// Sort key for levels: "haute" 0, "moyenne" 1, and every other value, including null and
        /// "info", 2.
        /// </summary>
        public static int Rang(string niveau) { return niveau == "haute" ? 0 : (niveau == "moyenne" ? 1 : 2); }
    }
}
