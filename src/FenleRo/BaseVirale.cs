/*
 * Keeps a malware signature store built from VirusShare MD5 lists and ClamAV databases, and
 * answers lookups by whole-file hash, by the hash of one section combined with its size, and by
 * ClamAV body patterns. All loaded state sits in static fields guarded by one lock. Charger opens
 * the index files and text lists once; Recharger and the import routines drop them so the next
 * call reloads from disk. A hash lookup uses only the hash's first 64 bits. Body patterns are
 * indexed by a four-byte anchor and screened with a bit filter before a backtracking match.
 * ImporterClamAV streams the tar inside .cvd/.cld archives, and the two update routines fetch new
 * data and then rewrite the index files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FenleRo
{
    /// <summary>
    /// Base de signatures de malwares : empreintes MD5 issues de VirusShare et bases ClamAV
    /// (empreintes de fichiers, empreintes de sections, motifs de corps, exceptions).
    ///
    /// Les empreintes sont rangées dans des index triés, recherchés en dichotomie.
    /// </summary>
    static class BaseVirale
    {
        /// <summary>
        /// Format item pads the list number to five digits, so list 7 becomes VirusShare_00007.md5.
        /// </summary>
        public const string UrlVirusShare = "https://virusshare.com/hashfiles/VirusShare_{0:00000}.md5";

        /// <summary>
        /// Single lock guarding every static field below; loading, lookups that read the lists, and
        /// rewriting index files all take it.
        /// </summary>
        static readonly object verrou = new object();
        /// <summary>
        /// Set as soon as a load starts, so a load that partly fails is not retried until Recharger
        /// or an import clears it.
        /// </summary>
        static bool charge;
        /// <summary>
        /// Each index may be null; every lookup checks for null and treats that source as absent.
        /// </summary>
        static IndexEmpreintes vsMd5, cMd5, cSha1, cSha256, cSecMd5, cSecSha256;
        /// <summary>
        /// Hashes from .fp/.sfp lists; case-insensitive so upper- and lower-case hex both match.
        /// </summary>
        static HashSet<string> autorises = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Signature names to suppress; compared exactly, case included.
        /// </summary>
        static HashSet<string> ignores = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Body signatures. PreparerCorps replaces this list as a whole, together with ancres and
        /// filtre, and never edits it in place.
        /// </summary>
        static List<SigCorps> corps = new List<SigCorps>();
        /// <summary>
        /// Maps a four-byte anchor to the positions in corps of the signatures that use it.
        /// </summary>
        static Dictionary<uint, int[]> ancres = new Dictionary<uint, int[]>();
        /// <summary>
        /// Bit filter of 262144 × 64 = 16,777,216 bits, one for each value Bit can return; a clear
        /// bit proves no signature has that anchor.
        /// </summary>
        static ulong[] filtre = new ulong[262144];

        public static string Dossier
        {
            // Creates the folder on every access, so callers can write into the returned path
            // straight away.
            get { string d = Path.Combine(Chemins.Signatures, "base"); Directory.CreateDirectory(d); return d; }
        }

        public static string DossierClamAV
        {
            get { string d = Path.Combine(Chemins.Signatures, "clamav"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary>
        /// Triggers the lazy load first, so reading a count never sees an unloaded store.
        /// </summary>
        public static long NombreVirusShare { get { Charger(); return vsMd5 == null ? 0 : vsMd5.Nombre; } }
        public static long NombreClamAV
        {
            get
            {
                Charger();
                // Body patterns count one each, added to the entry counts of all five ClamAV
                // indexes.
                return corps.Count + (cMd5 == null ? 0 : cMd5.Nombre) + (cSha1 == null ? 0 : cSha1.Nombre)
                    + (cSha256 == null ? 0 : cSha256.Nombre) + (cSecMd5 == null ? 0 : cSecMd5.Nombre) + (cSecSha256 == null ? 0 : cSecSha256.Nombre);
            }
        }
        /// <summary>
        /// Calls Charger through both counts, which costs nothing once the store is loaded.
        /// </summary>
        public static bool Vide { get { return NombreVirusShare == 0 && NombreClamAV == 0; } }

        /// <summary>
        /// Closes every open index and clears the loaded flag under the lock, then loads again; the
        /// text lists and body patterns are replaced by that reload.
        /// </summary>
        public static void Recharger()
        {
            lock (verrou)
            {
                if (vsMd5 != null) vsMd5.Dispose();
                if (cMd5 != null) cMd5.Dispose();
                if (cSha1 != null) cSha1.Dispose();
                if (cSha256 != null) cSha256.Dispose();
                if (cSecMd5 != null) cSecMd5.Dispose();
                if (cSecSha256 != null) cSecSha256.Dispose();
                vsMd5 = cMd5 = cSha1 = cSha256 = cSecMd5 = cSecSha256 = null;
                charge = false;
            }
            Charger();
        }

        /// <summary>
        /// Loads everything once. Each text list is read into a fresh set and swapped in only at
        /// the end, so a read error leaves an empty or partial set rather than a half-edited shared
        /// one. Errors while reading the text lists are swallowed; opening the indexes is not
        /// wrapped.
        /// </summary>
        static void Charger()
        {
            lock (verrou)
            {
                if (charge) return;
                charge = true;
                string d = Dossier;
                vsMd5 = IndexEmpreintes.Ouvrir(Path.Combine(d, "virusshare-md5.idx"));
                cMd5 = IndexEmpreintes.Ouvrir(Path.Combine(d, "clamav-md5.idx"));
                cSha1 = IndexEmpreintes.Ouvrir(Path.Combine(d, "clamav-sha1.idx"));
                cSha256 = IndexEmpreintes.Ouvrir(Path.Combine(d, "clamav-sha256.idx"));
                cSecMd5 = IndexEmpreintes.Ouvrir(Path.Combine(d, "clamav-sections-md5.idx"));
                cSecSha256 = IndexEmpreintes.Ouvrir(Path.Combine(d, "clamav-sections-sha256.idx"));

                var aut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var ign = new HashSet<string>(StringComparer.Ordinal);
                try
                {
                    string chAut = Path.Combine(d, "clamav-autorises.txt");
                    // Blank lines are skipped and each kept line is trimmed before it is added.
                    if (File.Exists(chAut)) foreach (string ligne in File.ReadLines(chAut)) if (ligne.Length > 0) aut.Add(ligne.Trim());
                }
                catch { }
                try
                {
                    string chIgn = Path.Combine(d, "clamav-ignores.txt");
                    if (File.Exists(chIgn)) foreach (string ligne in File.ReadLines(chIgn)) if (ligne.Length > 0) ign.Add(ligne.Trim());
                }
                catch { }
                autorises = aut;
                ignores = ign;

                // Lines that LireNdb rejects are dropped one by one; an I/O error keeps whatever
                // lines were parsed before it.
                var lu = new List<SigCorps>();
                try
                {
                    string chNdb = Path.Combine(d, "clamav-corps.ndb");
                    if (File.Exists(chNdb)) foreach (string ligne in File.ReadLines(chNdb))
                    {
                        SigCorps sig = LireNdb(ligne);
                        if (sig != null) lu.Add(sig);
                    }
                }
                catch { }
                // Runs inside the lock, so lookups never see corps, ancres and filtre from
                // different loads.
                PreparerCorps(lu);
            }
        }

        /// <summary>
        /// Packs the first eight bytes of a hash big-endian into the lookup key. For example, bytes
        /// 01 23 45 67 89 AB CD EF give 0x0123456789ABCDEF.
        /// </summary>
        public static ulong Cle(byte[] h)
        {
            ulong c = 0;
            for (int i = 0; i < 8; i++) c = (c << 8) | h[i];
            return c;
        }
        /// <summary>
        /// String form of the same key: the first 16 hex digits, so "0123456789abcdef…" gives the
        /// same key as the byte form of that hash.
        /// </summary>
        public static ulong Cle(string hex) { return ulong.Parse(hex.Substring(0, 16), NumberStyles.HexNumber); }

        /// <summary>
        /// Mixes the section size into the key, so the same hash with a different size lands on a
        /// different key. A size of 0 leaves the key unchanged.
        /// </summary>
        static ulong CleSection(ulong cle, long taille)
        {
            return cle ^ ((ulong)taille * 0x9E3779B97F4A7C15UL);
        }

        /// <summary>
        /// True only for a string of exactly lg characters that are all hex digits, in either case.
        /// </summary>
        static bool Hex(string s, int lg)
        {
            if (s.Length != lg) return false;
            foreach (char c in s) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        // ---------- VirusShare + ClamAV : correspondance par empreinte ----------

        public static string ParEmpreinte(string md5, string sha1, string sha256, out string source)
        {
            // Source is null on every path that finds nothing.
            source = null;
            Charger();
            lock (verrou)
            {
                // Un hash autorisé est sûr : jamais l'empreinte d'un malware reconnu.
                if ((md5 != null && autorises.Contains(md5)) || (sha256 != null && autorises.Contains(sha256)))
                    return null;

                // Checked in a fixed order: ClamAV SHA-256, then MD5, then SHA-1, then VirusShare
                // MD5; the first hit wins. The ignore list applies only to ClamAV names.
                string n;
                if (cSha256 != null && sha256 != null && (n = cSha256.Chercher(Cle(sha256))) != null && !ignores.Contains(n)) { source = "ClamAV"; return n; }
                if (cMd5 != null && md5 != null && (n = cMd5.Chercher(Cle(md5))) != null && !ignores.Contains(n)) { source = "ClamAV"; return n; }
                if (cSha1 != null && sha1 != null && (n = cSha1.Chercher(Cle(sha1))) != null && !ignores.Contains(n)) { source = "ClamAV"; return n; }
                if (vsMd5 != null && md5 != null && (n = vsMd5.Chercher(Cle(md5))) != null) { source = "VirusShare"; return n; }
            }
            return null;
        }

        /// <summary>
        /// The caller can skip computing SHA-1 when no ClamAV SHA-1 index is loaded.
        /// </summary>
        public static bool BesoinSha1 { get { Charger(); return cSha1 != null; } }

        // Empreinte d'UNE section du fichier (signatures ClamAV *.mdb/*.msb), combinée à sa taille.
        public static string ParSection(byte[] o, long debut, long taille)
        {
            // Bounds are checked before hashing. A zero or negative size, a negative start, or a
            // range past the array end gives null.
            Charger();
            if (cSecMd5 == null && cSecSha256 == null) return null;
            if (taille <= 0 || debut < 0 || debut + taille > o.Length) return null;
            lock (verrou)
            {
                if (cSecMd5 != null) using (MD5 m = MD5.Create())
                {
                    // The range is cast to int for ComputeHash; the bounds check above keeps it
                    // inside the array.
                    string n = cSecMd5.Chercher(CleSection(Cle(m.ComputeHash(o, (int)debut, (int)taille)), taille));
                    if (n != null && !ignores.Contains(n)) return n;
                }
                // Tried only when the MD5 index is absent or gave no usable name.
                if (cSecSha256 != null) using (SHA256 s = SHA256.Create())
                {
                    string n = cSecSha256.Chercher(CleSection(Cle(s.ComputeHash(o, (int)debut, (int)taille)), taille));
                    if (n != null && !ignores.Contains(n)) return n;
                }
            }
            return null;
        }

        // Ligne ClamAV : NOM:TypeCible:Decalage:Hex[:MinMoteur[:MaxMoteur]]
        public static SigCorps LireNdb(string ligne)
        {
            // Any exception while parsing, such as int.Parse on a bad range, makes the line count
            // as unusable and return null.
            try
            {
                // A line with more than six fields still parses; only fields 0 to 4 are read.
                string[] parties = ligne.Split(new[] { ':' });
                if (parties.Length < 4) return null;
                string nom = parties[0];
                // Logiciels potentiellement indésirables : exclus.
                if (nom.StartsWith("PUA.", StringComparison.Ordinal)) return null;

                int cible;
                if (!int.TryParse(parties[1], out cible)) return null;
                // 0 : n'importe quel fichier. 1 : PE (EXE/DLL). 2 : OLE2 (documents anciens).
                // 6 : ELF. 9 : Mach-O (Mac). 10 : PDF. 12 : Java.
                if (cible != 0 && cible != 1 && cible != 2 && cible != 6 && cible != 9 && cible != 10 && cible != 12) return null;

                // Version minimale de ClamAV requise : une signature trop récente pour le moteur
                // est ignorée en silence.
                if (parties.Length >= 5)
                {
                    int moteurMin;
                    // A minimum-engine field that is not a number is ignored, not rejected.
                    if (int.TryParse(parties[4], out moteurMin) && moteurMin > 220) return null;
                }

                // Fields not set here keep their defaults, so a "*" offset leaves Marge and
                // Decalage at 0.
                var sig = new SigCorps { Nom = nom, Cible = cible };

                string dec = parties[2];
                if (dec == "*")
                {
                    sig.TypeDecalage = "*";
                }
                else
                {
                    // Offset forms: "EP+n", "EP-n", "EOF-n" or a plain number, each with an
                    // optional ",m" tolerance. Example: "EP+10,4" gives ep, 10, tolerance 4;
                    // "EOF-20" gives eof, 20.
                    string decPrincipal = dec;
                    long marge = 0;
                    int virgule = dec.IndexOf(',');
                    if (virgule >= 0)
                    {
                        decPrincipal = dec.Substring(0, virgule);
                        if (!long.TryParse(dec.Substring(virgule + 1), out marge)) return null;
                    }
                    sig.Marge = marge;

                    long val;
                    if (decPrincipal.StartsWith("EP+") && long.TryParse(decPrincipal.Substring(3), out val))
                    { sig.TypeDecalage = "ep"; sig.Decalage = val; }
                    else if (decPrincipal.StartsWith("EP-") && long.TryParse(decPrincipal.Substring(3), out val))
                    { sig.TypeDecalage = "ep"; sig.Decalage = -val; }
                    else if (decPrincipal.StartsWith("EOF-") && long.TryParse(decPrincipal.Substring(4), out val))
                    { sig.TypeDecalage = "eof"; sig.Decalage = val; }
                    else if (long.TryParse(decPrincipal, out val))
                    { sig.TypeDecalage = "abs"; sig.Decalage = val; }
                    else return null;
                }

                // Corps : suite d'octets et de jokers.  HH=octet  ??=joker  {A-B}=joker de A à B  *=joker quelconque
                string motif = parties[3].ToLowerInvariant();
                // Bytes of the chunk being built; -1 stands for a one-byte wildcard, and 0–255 for
                // a literal byte.
                var morceaux = new List<short>();
                int i = 0;
                while (i < motif.Length)
                {
                    // Any character other than '*' or '{' starts a two-character pair; anything
                    // else that is not a hex pair, such as '(' or '|', makes the line fail the hex
                    // check below.
                    char c = motif[i];
                    if (c == '*' || c == '{')
                    {
                        int min, max;
                        if (c == '*') { min = 0; max = int.MaxValue; i++; }
                        else
                        {
                            // "{n}" means exactly n bytes, "{a-b}" from a to b, "{-b}" from 0 to
                            // b, and "{a-}" a or more.
                            int fin = motif.IndexOf('}', i);
                            if (fin < 0) return null;
                            string portee = motif.Substring(i + 1, fin - i - 1);
                            i = fin + 1;
                            int trait = portee.IndexOf('-');
                            if (trait < 0) { if (!int.TryParse(portee, out min)) return null; max = min; }
                            else
                            {
                                string a = portee.Substring(0, trait), b = portee.Substring(trait + 1);
                                min = a.Length == 0 ? 0 : int.Parse(a);
                                max = b.Length == 0 ? int.MaxValue : int.Parse(b);
                            }
                        }
                        // A gap must follow at least one byte, so a pattern that starts with a
                        // gap, or has two gaps in a row, is rejected. Example: "aabb{2-4}cc??dd"
                        // becomes chunks [aa bb] and [cc -1 dd] with one gap [2,4].
                        if (morceaux.Count == 0) return null;
                        sig.Morceaux.Add(morceaux.ToArray());
                        sig.Ecarts.Add(new[] { min, max });
                        morceaux = new List<short>();
                    }
                    else
                    {
                        // An odd trailing character has no partner and rejects the line.
                        if (i + 1 >= motif.Length) return null;
                        string deux = motif.Substring(i, 2);
                        i += 2;
                        if (deux == "??") morceaux.Add(-1);
                        else
                        {
                            if (!Uri.IsHexDigit(deux[0]) || !Uri.IsHexDigit(deux[1])) return null;
                            morceaux.Add(Convert.ToByte(deux, 16));
                        }
                    }
                }
                // A pattern ending in a gap is rejected, so Ecarts always holds one entry fewer
                // than Morceaux.
                if (morceaux.Count == 0) return null;
                sig.Morceaux.Add(morceaux.ToArray());

                // On indexe sur la plus longue suite d'octets sans joker
                int iAncre = -1, meilleurAncre = 3, posAncre = 0;
                // Finds the longest run of literal bytes across all chunks. Starting the best
                // length at 3 means only runs of at least four bytes qualify, and on a tie the
                // earliest run is kept. In the example above no run reaches four bytes, so that
                // line is rejected.
                for (int m = 0; m < sig.Morceaux.Count; m++)
                {
                    int longueur = 0;
                    short[] bloc = sig.Morceaux[m];
                    for (int k = 0; k < bloc.Length; k++)
                    {
                        longueur = bloc[k] < 0 ? 0 : longueur + 1;
                        // posAncre is where the run starts inside its chunk: a run of 5 ending at
                        // k = 7 starts at 3.
                        if (longueur > meilleurAncre) { iAncre = m; meilleurAncre = longueur; posAncre = k - longueur + 1; }
                    }
                }
                if (iAncre < 0) return null;
                sig.AncreMorceau = iAncre;
                sig.AncrePos = posAncre;
                return sig;
            }
            catch { return null; }
        }

        /// <summary>
        /// Takes the anchor's first four bytes big-endian, which is the same layout as the rolling
        /// window in ParContenu, so both produce equal keys for equal bytes.
        /// </summary>
        static uint Ancre(SigCorps s)
        {
            short[] b = s.Morceaux[s.AncreMorceau];
            int p = s.AncrePos;
            return (uint)((byte)b[p] << 24 | (byte)b[p + 1] << 16 | (byte)b[p + 2] << 8 | (byte)b[p + 3]);
        }
        /// <summary>
        /// Hashes a four-byte key to a 24-bit bit number (0 to 16,777,215), which fits the bit
        /// count of filtre.
        /// </summary>
        static int Bit(uint k)
        {
            return (int)((k * 0x9E3779B1u) >> 8);
        }

        /// <summary>
        /// Builds the anchor map and bit filter in local variables and then assigns all three
        /// fields, so the new set replaces the old one whole.
        /// </summary>
        static void PreparerCorps(List<SigCorps> l)
        {
            var arbre = new Dictionary<uint, List<int>>();
            ulong[] f = new ulong[262144];
            for (int i = 0; i < l.Count; i++)
            {
                uint a = Ancre(l[i]);
                List<int> v;
                if (!arbre.TryGetValue(a, out v)) v = arbre[a] = new List<int>();
                v.Add(i);
                int bit = Bit(a);
                // Word bit >> 6, bit bit & 63: bit 130 sets bit 2 of word 2.
                f[bit >> 6] |= 1UL << (bit & 63);
            }
            corps = l;
            ancres = arbre.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
            filtre = f;
        }

        /// <summary>
        /// Compares chunk m with the bytes at pos and skips wildcard entries; a chunk that would
        /// run past either end of the array never matches.
        /// </summary>
        static bool Morceau(byte[] o, int pos, short[] m)
        {
            if (pos < 0 || pos + m.Length > o.Length) return false;
            for (int i = 0; i < m.Length; i++)
                if (m[i] >= 0 && o[pos + i] != m[i]) return false;
            return true;
        }

        /// <summary>
        /// Depth-first forward search. After chunk k ends at fin, the next chunk may start anywhere
        /// from fin + min to fin + max and must fit in the array. Each tried position costs one
        /// unit of budget, and running out counts as no match. Example: fin 10, gap {2-4}, next
        /// chunk of 3 bytes, array of 20 bytes tries positions 12, 13 and 14.
        /// </summary>
        static bool Suite(byte[] o, SigCorps s, int k, int fin, ref int budget)
        {
            if (k + 1 >= s.Morceaux.Count) return true;
            int[] e = s.Ecarts[k];
            short[] m = s.Morceaux[k + 1];
            // Computed in long so an unbounded gap (int.MaxValue) added to fin cannot overflow.
            long limite = Math.Min((long)fin + e[1], o.Length - m.Length);
            for (long pos = fin + e[0]; pos <= limite; pos++)
            {
                if (--budget < 0) return false;
                if (Morceau(o, (int)pos, m) && Suite(o, s, k + 1, (int)pos + m.Length, ref budget)) return true;
            }
            return false;
        }

        /// <summary>
        /// Mirror of Suite going backward from chunk k, which starts at debut. It returns the start
        /// of chunk 0 or -1. Chunk k-1 must end between min and max bytes before debut. Example:
        /// debut 20, gap {1-3}, a 2-byte chunk tries positions 17, 16 and 15, nearest first.
        /// </summary>
        static long Precedent(byte[] o, SigCorps s, int k, int debut, ref int budget)
        {
            if (k == 0) return debut;
            int[] e = s.Ecarts[k - 1];
            short[] m = s.Morceaux[k - 1];
            // With an unbounded gap the search runs down to offset 0; otherwise the lowest
            // position is clamped at 0.
            long bas = Math.Max(0, e[1] == int.MaxValue ? 0 : (long)debut - e[1] - m.Length);
            for (long pos = debut - e[0] - m.Length; pos >= bas; pos--)
            {
                if (--budget < 0) return -1;
                if (Morceau(o, (int)pos, m))
                {
                    long r = Precedent(o, s, k - 1, (int)pos, ref budget);
                    if (r >= 0) return r;
                }
            }
            return -1;
        }

        // Le fichier est-il du type visé par la signature (PE, OLE2, ELF, Mach-O, PDF, Java) ?
        static bool CibleOk(int cible, byte[] o)
        {
            switch (cible)
            {
                case 0: return true;
                case 1: return o.Length > 2 && o[0] == 0x4D && o[1] == 0x5A;
                case 2: return o.Length > 4 && o[0] == 0xD0 && o[1] == 0xCF && o[2] == 0x11 && o[3] == 0xE0;
                case 6: return o.Length > 4 && o[0] == 0x7F && o[1] == 0x45 && o[2] == 0x4C && o[3] == 0x46;
                case 9: return o.Length > 4
                    && ((o[0] == 0xCF && o[1] == 0xFA && o[2] == 0xED && o[3] == 0xFE) || (o[0] == 0xCE && o[1] == 0xFA && o[2] == 0xED && o[3] == 0xFE)
                     || (o[0] == 0xCA && o[1] == 0xFE && o[2] == 0xBA && o[3] == 0xBE));
                case 10: return o.Length > 4 && o[0] == 0x25 && o[1] == 0x50 && o[2] == 0x44 && o[3] == 0x46;
                case 12: return o.Length > 4 && o[0] == 0xCA && o[1] == 0xFE && o[2] == 0xBA && o[3] == 0xBE;
                default: return false;
            }
        }

        /// <summary>
        /// Converts the entry-point address of a PE file to a file offset, or -1 when the headers
        /// are missing or cannot be read. It reads the header offset at 0x3C, the section count and
        /// optional-header size, and the entry address in the optional header. It then walks the
        /// 40-byte section table for a section whose range holds that address.
        /// </summary>
        static long PointEntree(byte[] o)
        {
            try
            {
                if (o.Length < 64 || o[0] != 0x4D || o[1] != 0x5A) return -1;
                int pe = BitConverter.ToInt32(o, 0x3C);
                if (pe < 0 || pe + 24 > o.Length || o[pe] != 0x50 || o[pe + 1] != 0x45) return -1;
                int sections = BitConverter.ToUInt16(o, pe + 6);
                int optionnel = BitConverter.ToUInt16(o, pe + 20);
                uint ep = BitConverter.ToUInt32(o, pe + 24 + 16);
                int premiere = pe + 24 + optionnel;
                for (int i = 0; i < sections; i++)
                {
                    int p = premiere + i * 40;
                    if (p + 40 > o.Length) break;
                    uint vTaille = BitConverter.ToUInt32(o, p + 8), vAdr = BitConverter.ToUInt32(o, p + 12);
                    uint bTaille = BitConverter.ToUInt32(o, p + 16), bAdr = BitConverter.ToUInt32(o, p + 20);
                    // A section's span is the larger of its virtual and raw sizes. The offset is
                    // the entry's distance into the section plus the section's raw data start.
                    if (ep >= vAdr && ep < vAdr + (vTaille > bTaille ? vTaille : bTaille))
                        return ep - vAdr + bAdr;
                }
                // When no section holds the entry address, the address itself is returned as the
                // offset.
                return ep;
            }
            catch { return -1; }
        }

        /// <summary>Motifs de corps ClamAV : le nom du virus, ou null.</summary>
        public static string ParContenu(byte[] o)
        {
            // The three references are copied under the lock and the scan runs without it; since
            // PreparerCorps swaps whole objects, the copies stay consistent with each other.
            List<SigCorps> lu; Dictionary<uint, int[]> parAncre; ulong[] bits;
            Charger();
            lock (verrou) { lu = corps; parAncre = ancres; bits = filtre; }
            if (lu.Count == 0 || o == null || o.Length < 4) return null;

            // -2 means the entry point is not computed yet; it is worked out at most once per call
            // and only when an EP signature needs it.
            long posEp = -2;
            uint f = 0;
            for (int i = 0; i < o.Length; i++)
            {
                // Rolling window: from i = 3 on, f holds bytes i-3 to i big-endian, which is the
                // same layout as Ancre.
                f = (f << 8) | o[i];
                if (i < 3) continue;
                int bit = Bit(f);
                if ((bits[bit >> 6] & (1UL << (bit & 63))) == 0) continue;
                int[] cand;
                if (!parAncre.TryGetValue(f, out cand)) continue;
                int debutAncre = i - 3;
                foreach (int ci in cand)
                {
                    SigCorps s = lu[ci];
                    if (!CibleOk(s.Cible, o)) continue;
                    // The candidate's first chunk starts AncrePos bytes before the anchor. Morceau
                    // rejects a negative start.
                    int posAncre = debutAncre - s.AncrePos;
                    if (!Morceau(o, posAncre, s.Morceaux[s.AncreMorceau])) continue;
                    // The budget is shared by the forward and backward searches of one candidate.
                    int budget = 200000;
                    if (!Suite(o, s, s.AncreMorceau, posAncre + s.Morceaux[s.AncreMorceau].Length, ref budget)) continue;
                    long debut = Precedent(o, s, s.AncreMorceau, posAncre, ref budget);
                    if (debut < 0) continue;

                    // The match start (the start of chunk 0) must lie from attendu to attendu +
                    // Marge. For example, abs 100 with tolerance 8 accepts starts 100 to 108; eof
                    // 20 in a 500-byte file expects 480.
                    if (s.TypeDecalage != "*")
                    {
                        long attendu;
                        if (s.TypeDecalage == "abs") attendu = s.Decalage;
                        else if (s.TypeDecalage == "eof") attendu = o.Length - s.Decalage;
                        else
                        {
                            if (posEp == -2) posEp = PointEntree(o);
                            // An EP signature on a file with no readable entry point is skipped;
                            // the other candidates are still tried.
                            if (posEp < 0) continue;
                            attendu = posEp + s.Decalage;
                        }
                        if (debut < attendu || debut > attendu + s.Marge) continue;
                    }
                    lock (verrou) { if (ignores.Contains(s.Nom)) continue; }
                    // The first signature that matches, in file order, wins.
                    return s.Nom;
                }
            }
            return null;
        }

        // ---------- Import depuis ClamAV ----------

        class Collecte
        {
            public ulong[] Cles = new ulong[65536];
            public int[] Num = new int[65536];
            public int N;
            public void Ajouter(ulong c, int num) { if (N == Cles.Length) { Array.Resize(ref Cles, N * 2); Array.Resize(ref Num, N * 2); } Cles[N] = c; Num[N] = num; N++; }
        }

        /// <summary>
        /// Importe des bases ClamAV (.cvd/.cld) : empreintes, sections, motifs de corps,
        /// empreintes autorisées et signatures ignorées.
        /// </summary>
        public static string ImporterClamAV(IEnumerable<string> fichiers)
        {
            // Gives each distinct signature name a number in the order it is first seen; the noms
            // list is then shared by every index written below.
            var noms = new List<string>();
            var numeros = new Dictionary<string, int>(StringComparer.Ordinal);
            Func<string, int> Num = s => { int n; if (!numeros.TryGetValue(s, out n)) { n = noms.Count; noms.Add(s); numeros[s] = n; } return n; };

            var md5 = new Collecte(); var sha1 = new Collecte(); var sha256 = new Collecte(); var sMd5 = new Collecte(); var sSha256 = new Collecte();
            var aut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ign = new HashSet<string>(StringComparer.Ordinal);
            var ndb = new List<string>();
            int lus = 0, ndbTotal = 0;

            foreach (string chemin in fichiers)
            {
                int lusAvant = lus;
                try
                {
                    // Each path is opened independently. A file shorter than 512 bytes, or one
                    // whose header text lacks the database marker, is skipped without counting.
                    using (FileStream entree = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        byte[] tete = new byte[512];
                        if (entree.Read(tete, 0, 512) < 512) continue;
                        if (!Encoding.ASCII.GetString(tete, 0, 11).StartsWith("ClamAV-VDB")) continue;

                        // Looks at the first two bytes after the 512-byte header for the gzip
                        // marker, then rewinds so the tar, compressed or not, is read from offset
                        // 512.
                        int m1 = entree.ReadByte(), m2 = entree.ReadByte();
                        entree.Position = 512;
                        Stream source = (m1 == 0x1F && m2 == 0x8B) ? (Stream)new GZipStream(entree, CompressionMode.Decompress) : entree;
                        // Counted before the tar is read, so the catch below can tell a failure
                        // inside a recognised database (which aborts the whole import with null)
                        // from one before it (which only skips that file).
                        lus++;

                        // Every entry must be consumed through its action, with null to discard
                        // it, before the loop moves on, because Tar reads entries one after
                        // another from the same stream.
                        foreach (KeyValuePair<string, Action<Action<string>>> f in Tar(source))
                        {
                            string ext = Path.GetExtension(f.Key).ToLowerInvariant();
                            if (ext != ".hdb" && ext != ".hsb" && ext != ".mdb" && ext != ".msb" && ext != ".ndb"
                                && ext != ".fp" && ext != ".sfp" && ext != ".ign2" && ext != ".ign")
                            { f.Value(null); continue; }

                            f.Value(delegate (string ligne)
                            {
                                // Comment lines and blank lines are skipped for every list type.
                                if (ligne.Length == 0 || ligne[0] == '#') return;
                                string[] v = ligne.Split(new[] { ':' });
                                switch (ext)
                                {
                                    case ".hdb":
                                    case ".hsb":
                                        // Empreinte (MD5, SHA-1 ou SHA-256):Taille:Nom
                                        if (v.Length < 3 || v[2].StartsWith("PUA.")) return;
                                        // The hash type is chosen by hex length: 32 for MD5, 40
                                        // for SHA-1, 64 for SHA-256. A hash of any other length is
                                        // dropped.
                                        if (Hex(v[0], 32)) md5.Ajouter(Cle(v[0]), Num(v[2]));
                                        else if (Hex(v[0], 40)) sha1.Ajouter(Cle(v[0]), Num(v[2]));
                                        else if (Hex(v[0], 64)) sha256.Ajouter(Cle(v[0]), Num(v[2]));
                                        break;

                                    case ".mdb":
                                    case ".msb":
                                        // Empreinte d'UNE section : TailleSection:Empreinte (MD5 ou SHA-256):Nom
                                        long taille;
                                        // Here the size comes first and the hash second, the
                                        // reverse of the whole-file lists, and the size is folded
                                        // into the key with CleSection.
                                        if (v.Length < 3 || v[2].StartsWith("PUA.") || !long.TryParse(v[0], out taille)) return;
                                        if (Hex(v[1], 32)) sMd5.Ajouter(CleSection(Cle(v[1]), taille), Num(v[2]));
                                        else if (Hex(v[1], 64)) sSha256.Ajouter(CleSection(Cle(v[1]), taille), Num(v[2]));
                                        break;

                                    case ".ndb":
                                        ndbTotal++;
                                        // Only lines LireNdb accepts are kept, and they are kept
                                        // as raw text; ndbTotal counts every line, so the result
                                        // shows kept out of total.
                                        if (LireNdb(ligne) != null) ndb.Add(ligne);
                                        break;

                                    case ".fp":
                                    case ".sfp":
                                        if (v.Length < 1 || (!Hex(v[0], 32) && !Hex(v[0], 64))) return;
                                        aut.Add(v[0]);                       // .fp MD5, .sfp SHA-256
                                        break;

                                    case ".ign2":
                                        ign.Add(v[0].Trim());                // nom seul
                                        break;

                                    default:                                 // .ign : nom du 3e champ
                                        if (v.Length >= 3) ign.Add(v[2].Trim());
                                        break;
                                }
                            });
                        }
                    }
                }
                catch { if (lus > lusAvant) return null; }
            }
            if (lus == 0) return null;

            string d = Dossier;
            lock (verrou)
            {
                // Open indexes are closed before their files are overwritten; VirusShare is left
                // open because its file is not touched.
                if (cMd5 != null) cMd5.Dispose();
                if (cSha1 != null) cSha1.Dispose();
                if (cSha256 != null) cSha256.Dispose();
                if (cSecMd5 != null) cSecMd5.Dispose();
                if (cSecSha256 != null) cSecSha256.Dispose();
                cSecSha256 = cSecMd5 = cSha256 = cSha1 = cMd5 = null;
                charge = false;

                // Writes one index through a ".tmp" file that Ecrire is expected to produce, then
                // moves it into place. An empty collection deletes any old index instead, so stale
                // entries do not survive an import.
                Action<string, Collecte> ecrire = delegate (string nom, Collecte c)
                {
                    string chemin = Path.Combine(d, nom);                    // écriture atomique
                    if (c.N == 0) { try { File.Delete(chemin); } catch { } return; }
                    IndexEmpreintes.Ecrire(chemin, c.Cles, c.Num, c.N, noms);
                    if (File.Exists(chemin)) File.Delete(chemin);
                    File.Move(chemin + ".tmp", chemin);
                };
                ecrire("clamav-md5.idx", md5); ecrire("clamav-sha1.idx", sha1); ecrire("clamav-sha256.idx", sha256);
                ecrire("clamav-sections-md5.idx", sMd5); ecrire("clamav-sections-sha256.idx", sSha256);
                // The three text lists are rewritten in full, even when empty.
                File.WriteAllLines(Path.Combine(d, "clamav-corps.ndb"), ndb);
                File.WriteAllLines(Path.Combine(d, "clamav-autorises.txt"), aut);
                File.WriteAllLines(Path.Combine(d, "clamav-ignores.txt"), ign);
            }
            // Reopens everything from the new files outside the lock; Recharger takes the lock
            // itself.
            Recharger();
            return (md5.N + sha1.N + sha256.N).ToString("N0") + " " + Textes.T("empreintes") + ", "
                 + (sMd5.N + sSha256.N).ToString("N0") + " " + Textes.T("sections") + ", "
                 + ndb.Count.ToString("N0") + "/" + ndbTotal.ToString("N0") + " " + Textes.T("motifs");
        }

        // Lecteur de tar, entree par entree, en flux (pas de fichier temporaire)
        static IEnumerable<KeyValuePair<string, Action<Action<string>>>> Tar(Stream s)
        {
            // Reads 512-byte headers until the stream ends or an all-zero block marks the end of
            // the archive. The name is the first 100 bytes, and the size is an octal field at
            // offset 124. Data is padded to a multiple of 512, so 700 bytes occupy 1024.
            byte[] bloc = new byte[512];
            while (Lire(s, bloc, 512) && Array.TrueForAll(bloc, x => x == 0) == false)
            {
                string nom = Encoding.ASCII.GetString(bloc, 0, 100).TrimEnd('\0', ' ');
                string octal = Encoding.ASCII.GetString(bloc, 124, 12).Trim('\0', ' ');
                long taille = octal.Length == 0 ? 0 : Convert.ToInt64(octal, 8);
                long suite = ((taille + 511) / 512) * 512;
                bool lu = false;

                // The consumer's action reads the entry's lines through a reader limited to the
                // entry size. It then drains any unread data and skips the padding, leaving the
                // stream at the next header.
                yield return new KeyValuePair<string, Action<Action<string>>>(nom, action => {
                    lu = true;
                    using (var lim = new LimiteFlux(s, taille))
                    {
                        if (action != null)
                            using (var rd = new StreamReader(lim, Encoding.UTF8, false, 65536, true))
                            {
                                string ligne;
                                while ((ligne = rd.ReadLine()) != null) action(ligne.TrimEnd('\r'));
                            }
                        lim.Vider();
                    }
                    Sauter(s, suite - taille);
                });

                // Runs when the consumer asks for the next entry; if it never invoked the action,
                // the whole padded entry is skipped here.
                if (!lu) Sauter(s, suite);
            }
        }

        /// <summary>
        /// Read-only view of the next n bytes of another stream; it reports end of data once n
        /// bytes are consumed, and Vider discards whatever is left.
        /// </summary>
        class LimiteFlux : Stream
        {
            readonly Stream s; long reste;
            public LimiteFlux(Stream s, long n) { this.s = s; reste = n; }
            public void Vider() { Sauter(s, reste); reste = 0; }
            public override int Read(byte[] b, int o, int n)
            {
                if (reste <= 0) return 0;
                int l = s.Read(b, o, (int)Math.Min(n, reste));
                reste -= Math.Max(l, 0);
                return l;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long a, SeekOrigin b) { throw new NotSupportedException(); }
            public override void SetLength(long a) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int n) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Loops because one Read may return fewer bytes than asked; it is false when the stream
        /// ends early.
        /// </summary>
        static bool Lire(Stream s, byte[] b, int n)
        {
            int total = 0, l;
            while (total < n && (l = s.Read(b, total, n - total)) > 0) total += l;
            return total == n;
        }

        /// <summary>
        /// Skips by reading and discarding, since the decompressed stream cannot seek; it stops
        /// quietly at end of stream.
        /// </summary>
        static void Sauter(Stream s, long n)
        {
            byte[] tampon = new byte[65536];
            while (n > 0) { int l = s.Read(tampon, 0, (int)Math.Min(tampon.Length, n)); if (l <= 0) return; n -= l; }
        }

        // ---------- Mise à jour : ClamAV via freshclam ----------

        /// <summary>Le freshclam de ClamAV installé, ou null.</summary>
        public static string Freshclam()
        {
            // Looks for the executable in a ClamAV folder under both Program Files folders; an
            // empty folder path is skipped.
            foreach (string dossier in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                               Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                if (string.IsNullOrEmpty(dossier)) continue;
                string f = Path.Combine(dossier, "ClamAV", "freshclam.exe");
                if (File.Exists(f)) return f;
            }
            return null;
        }

        /// <summary>Demande à freshclam les bases courantes, puis les importe.</summary>
        public static string MettreAJourClamAV()
        {
            string dossier = DossierClamAV;
            string freshclam = Freshclam();
            string sortie = "";

            if (freshclam != null)
            {
                string conf = Path.Combine(dossier, "freshclam.conf");
                // The config and --datadir both point at the private folder, so downloads land
                // where the .cvd/.cld search below looks.
                File.WriteAllText(conf,
                    "DatabaseDirectory " + dossier + "\r\n" +
                    "DatabaseMirror database.clamav.net\r\n" +
                    "Bytecode no\r\n",
                    new UTF8Encoding(false));

                var info = new ProcessStartInfo(freshclam, "--config-file=\"" + conf + "\" --datadir=\"" + dossier + "\" --stdout");
                info.UseShellExecute = false; info.CreateNoWindow = true;
                info.RedirectStandardOutput = true; info.RedirectStandardError = true;
                using (Process p = Process.Start(info))
                {
                    // Standard error is read in the background while standard output is read here,
                    // so neither pipe can fill and block the process. The wait is capped at
                    // 1,800,000 ms, which is 30 minutes, after which the process is killed.
                    var errTask = p.StandardError.ReadToEndAsync();
                    sortie = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(1800000)) { try { p.Kill(); } catch { } }
                    sortie += errTask.Result;
                }
            }

            // CVD/CLD téléchargés
            var fichiers = new List<string>();
            fichiers.AddRange(Directory.GetFiles(dossier, "*.cvd"));
            fichiers.AddRange(Directory.GetFiles(dossier, "*.cld"));

            // Repli : les bases installées avec ClamAV
            if (fichiers.Count == 0 && freshclam != null)
            {
                string installe = Path.Combine(Path.GetDirectoryName(freshclam), "database");
                if (Directory.Exists(installe))
                {
                    fichiers.AddRange(Directory.GetFiles(installe, "*.cvd"));
                    fichiers.AddRange(Directory.GetFiles(installe, "*.cld"));
                }
            }

            if (fichiers.Count == 0)
                return (freshclam == null ? Textes.T("ClamAV non installé") : Textes.T("échec") + " (" + DerniereLigne(sortie) + ")");

            return ImporterClamAV(fichiers) ?? Textes.T("échec");
        }

        /// <summary>
        /// Returns the last non-blank line of the output, trimmed, or "?" when there is none.
        /// </summary>
        static string DerniereLigne(string s)
        {
            string[] l = (s ?? "").Split('\n');
            var utiles = l.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            return utiles.Count == 0 ? "?" : utiles[utiles.Count - 1];
        }

        // ---------- Mise à jour : VirusShare, hashs MD5 des malwares ----------

        /// <summary>Hashs "plats" : on ajoute les derniers fichiers et on reconstruit l'index.</summary>
        public static string MettreAJourVirusShare(int nombreFichiers, Func<int, string> telecharger = null, int dernier = -1)
        {
            string dossier = Dossier;
            string fichier = Path.Combine(dossier, "virusshare-md5.bin");    // source plate, reconstruisible
            string deja = Path.Combine(dossier, "virusshare-fichiers.txt");
            // List numbers already imported; a line that is not a number becomes -1, which never
            // equals a real list number.
            var fait = File.Exists(deja) ? new HashSet<int>(File.ReadAllLines(deja).Select(x => { int n; return int.TryParse(x, out n) ? n : -1; })) : new HashSet<int>();

            // A supplied downloader replaces the network, and the caller must then also pass
            // dernier, since only the built-in path can look it up.
            if (telecharger == null)
            {
                var wc = new WebClient();
                wc.Headers[HttpRequestHeader.UserAgent] = "FenleRo/1.2";
                telecharger = i => { wc.Headers[HttpRequestHeader.UserAgent] = "FenleRo/1.2"; return wc.DownloadString(string.Format(UrlVirusShare, i)); };
                if (dernier < 0)
                {
                    string page = wc.DownloadString("https://virusshare.com/hashes");
                    // Takes the highest five-digit list number seen on the page.
                    foreach (Match m in Regex.Matches(page, @"VirusShare_(\d{5})\.md5")) dernier = Math.Max(dernier, int.Parse(m.Groups[1].Value));
                }
            }
            if (dernier < 0) return Textes.T("échec");

            int ajoutees = 0, tranches = 0;
            using (BinaryWriter sortie = new BinaryWriter(new FileStream(fichier, FileMode.Append)))
            {
                // Walks back from the newest list. With dernier 480 and nombreFichiers 3 it tries
                // 480, 479 and 478, never going below 0, and skips lists already done.
                for (int i = dernier; i > dernier - nombreFichiers && i >= 0; i--)
                {
                    if (fait.Contains(i)) continue;
                    string texte = telecharger(i);
                    foreach (string ligne in texte.Split('\n'))
                    {
                        string hash = ligne.Trim();
                        if (!Hex(hash, 32)) continue;
                        // Appends only the 8-byte key of each valid 32-hex line; other lines are
                        // skipped.
                        sortie.Write(Cle(hash));
                        ajoutees++;
                    }
                    fait.Add(i); tranches++;
                    // The done list is rewritten after each list, so a later run resumes after the
                    // last completed one.
                    File.WriteAllLines(deja, fait.Select(x => x.ToString()));
                }
            }

            // L'index n'est (re)construit que si quelque chose a changé (ou s'il manque).
            if (tranches > 0 || !File.Exists(Path.Combine(dossier, "virusshare-md5.idx"))) ReconstruireVirusShare();
            return NombreVirusShare.ToString("N0") + " " + Textes.T("empreintes") + " (+" + ajoutees.ToString("N0") + ")";
        }

        /// <summary>Reconstruit l'index VirusShare à partir de la source plate.</summary>
        static void ReconstruireVirusShare()
        {
            string dossier = Dossier;
            string plat = Path.Combine(dossier, "virusshare-md5.bin");
            string idx = Path.Combine(dossier, "virusshare-md5.idx");
            if (!File.Exists(plat)) return;

            // On charge en mémoire toutes les clés (8 octets chacune).
            byte[] brut = File.ReadAllBytes(plat);
            ulong[] hashs = new ulong[brut.Length / 8];
            Buffer.BlockCopy(brut, 0, hashs, 0, hashs.Length * 8);
            brut = null;

            lock (verrou)
            {
                if (vsMd5 != null) { vsMd5.Dispose(); vsMd5 = null; }       // libère le fichier avant de l'écraser
                charge = false;
                // Every VirusShare entry points to name 0, the single name given here, so no
                // per-entry name numbers are passed.
                IndexEmpreintes.Ecrire(idx, hashs, null, hashs.Length, new[] { "Malware.VirusShare" });
                if (File.Exists(idx)) File.Delete(idx);
                File.Move(idx + ".tmp", idx);
            }
            // Reopens all indexes, now including the rebuilt VirusShare one.
            Recharger();
        }
    }
}
