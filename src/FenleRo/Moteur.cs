/*
 * Scores files, in-memory buffers and command lines for signs of malware, and records the result
 * as a Verdict with a score, a level, a name, reasons and technique identifiers. For a file,
 * Analyser first checks a cache keyed on path, size and write time, then hashes the content.
 * AnalyserContenu then dispatches on the leading bytes to handlers for executables, ZIP-based
 * files, OLE documents, notebooks, compiled help, RAR, 7z, disk images and text. Each handler adds
 * weighted reasons, and container members become Entree items that EvaluerEntrees analyses
 * recursively and folds back through Replier. Name tricks, startup placement, a discount for
 * signed files and optional platform second opinions follow. Conclure then maps the score onto the
 * 35 and 70 thresholds. The shared state is the lazily built rule list, the signature dictionary
 * under verrouSig and the verdict cache under its own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FenleRo {
    /// <summary>
    /// Stateless apart from the lazily built Regles and Signatures and the verdict cache, so every
    /// entry point can be called without any set-up.
    /// </summary>
    internal static class Moteur {
        /// <summary>
        /// Extensions include the leading dot and compare case-insensitively, so they match
        /// Path.GetExtension and ExtensionSure results directly; ".EXE" and ".exe" are the same
        /// member.
        /// </summary>
        public static readonly HashSet<string> ExtExecutables = new HashSet<string>(
            new[] { ".exe", ".dll", ".scr", ".com", ".pif", ".sys", ".cpl", ".ocx", ".msi", ".msp", ".xll" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Script extensions select the "script" rule target in AnalyserContenu. In Analyser they
        /// also make a file eligible for the startup-folder check and for the antimalware interface
        /// whatever its score.
        /// </summary>
        public static readonly HashSet<string> ExtScripts = new HashSet<string>(
            new[] { ".ps1", ".psm1", ".psd1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".bat", ".cmd",
                    ".sct", ".reg" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Covers both macro-enabled and plain document formats. EvaluerEntrees uses membership
        /// only to decide that an archive member is worth opening; the actual handling depends on
        /// the member's leading bytes.
        /// </summary>
        public static readonly HashSet<string> ExtDocuments = new HashSet<string>(
            new[] { ".docm", ".xlsm", ".pptm", ".dotm", ".xltm", ".xlam", ".doc", ".xls", ".ppt", ".rtf",
                    ".docx", ".xlsx", ".pptx", ".one", ".chm" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Archive and disk-image extensions. In AnalyserZip the outer name's membership here picks
        /// the "archive" genre over "document", which decides whether EvaluerEntrees adds its
        /// top-level summary reason.
        /// </summary>
        public static readonly HashSet<string> ExtArchives = new HashSet<string>(
            new[] { ".zip", ".jar", ".rar", ".7z", ".iso", ".img", ".vhd", ".vhdx", ".msix", ".appx", ".msixbundle", ".appxbundle" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plain text kinds, analysed with the "texte" rules only when the whole buffer is at most
        /// 262144 bytes (256 KiB).
        /// </summary>
        public static readonly HashSet<string> ExtTextes = new HashSet<string>(
            new[] { ".txt", ".html", ".htm", ".svg" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Accepts 1 to 240 characters without control or reserved path characters, followed by a
        /// dot and 1 to 8 letters or digits. Analyser7z uses it to pick plausible file names out of
        /// raw UTF-16 header text, so "rapport.pdf" passes and a random fragment without an
        /// extension does not.
        /// </summary>
        private static readonly Regex NomFichier = new Regex(@"^[^\x00-\x1F<>:""|?*]{1,240}\.[A-Za-z0-9]{1,8}$");
        /// <summary>
        /// Twenty-byte header that Decouper searches for at 512-byte steps to find shortcut files
        /// inside a disk image that has no readable file system.
        /// </summary>
        private static readonly byte[] EnteteLnk = { 0x4C, 0x00, 0x00, 0x00, 0x01, 0x14, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                     0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 };
        /// <summary>
        /// A buffer whose first 16 bytes equal this marker is handed to AnalyserOneNote instead of
        /// the other format handlers.
        /// </summary>
        public static readonly byte[] GuidOneNote = { 0xE4, 0x52, 0x5C, 0x7B, 0x8C, 0xD8, 0xA7, 0x4D,
                                                      0xAE, 0xB1, 0x53, 0x78, 0xD0, 0x29, 0x96, 0xD3 };
        /// <summary>
        /// AnalyserOneNote searches for this 16-byte marker anywhere in the buffer; each hit is
        /// followed by an 8-byte length at offset +16 and the embedded data at offset +36.
        /// </summary>
        public static readonly byte[] GuidFichierOneNote = { 0xE7, 0x16, 0xE3, 0xBD, 0x65, 0x26, 0x11, 0x45,
                                                             0xA4, 0xC4, 0x8D, 0x4D, 0x0B, 0x7A, 0x9E, 0xAC };
        /// <summary>
        /// Files up to 64 MiB are read whole and analysed in memory. Larger files up to 1 GiB are
        /// hashed in a streamed pass and only their first 64 MiB is parsed, through AnalyserGrand.
        /// </summary>
        public const int MaxEnMemoire = 64 * 1024 * 1024;
        /// <summary>
        /// Upper bound on bytes read out of one archive or image member in EvaluerEntrees (32 MiB),
        /// so nested scans stay bounded whatever sizes the container claims.
        /// </summary>
        private const int MaxEntree = 32 * 1024 * 1024;
        /// <summary>
        /// Conclure maps score 35 to 69 to Suspect and 70 or more to Menace. AnalyserZip also
        /// reuses SeuilSuspect as the weight for a remote-template hit, so that one reason alone
        /// reaches Suspect.
        /// </summary>
        public const int SeuilSuspect = 35, SeuilMenace = 70;

        /// <summary>
        /// A decoy extension, optional whitespace, then a dangerous extension at the very end.
        /// "facture.pdf.exe" and "facture.pdf   .exe" both match, while "facture.exe.pdf" does not
        /// because the dangerous part must be last.
        /// </summary>
        private static readonly Regex DoubleExtension = new Regex(
            @"\.(pdf|docx?|xlsx?|pptx?|jpe?g|png|gif|txt|mp3|mp4|avi|mov|zip|rar)\s*\.(exe|scr|com|pif|bat|cmd|js|jse|vbs|vbe|hta|lnk|msi|wsf)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A run of at least 800 Base64 characters with optional padding. Script text is lowercased
        /// before the match, which still works because the class includes lowercase letters.
        /// </summary>
        private static readonly Regex Base64Long = new Regex(@"[A-Za-z0-9+/]{800,}={0,2}", RegexOptions.Compiled);

        /// <summary>
        /// Filled on first access to Regles and kept for the life of the process; there is no
        /// reload path, unlike Signatures.
        /// </summary>
        private static List<Regle> regles;
        public static List<Regle> Regles {
            get {
                if (regles == null) {
                    var l = new List<Regle>();
                    // The rule table is stored as Base64 and its bytes are then XORed with the
                    // repeating key on the next line before being read as UTF-8 text, one rule per
                    // line.
                    byte[] donnees = Convert.FromBase64String("ZHENPU4gWEZcS1tDHQMQThYlJ18oHgBFFQQWVQ8NcV9fWzcqSSROJAYBDAAmG0heXBJTOCdCJQsRSQpJNxsQQlZVVhYGK1okHCcBEwUeVRBCX11TWDJkUWEeGx4TGwEdFkFeEE5KdjRaMgZUT1BJXxAdTl1UV1I1K0AsDxoNVhUOVV5IXFMSFio4DWwLF0lWFQ5VXkgSWlNUdjhRYUMRSQUYEH9BGBJMEmJndB92TghJBQoAHANZHlNfUno0SGESVCoZDRdVF0hRX1ZTdjRYKB1UDA4MEQAHSBJRElo3ZFsuAhEMVhVSNhxJVxBWUzUrSSQKVB0eDBxVFlVXU0dCMyANLgBUHR4MUhMfVBJMElAkK0AjDwcMQF0BAQFEXFcSEHBkRCQWXEkKFVIcFlUSGBJKKmREJBZUTVYVDlUPDVtVShYqOA0oAAIGHQxfEAtdQFVBRT8rQ2ESCEktGhEHGl1GUl5ZNS9we1QXGxMIBhBTUU4QFB5xZFE9TlJBVGNDQFNREmQDB2ZxDT1OBwoEAAIBX05fVBJKdhBILQsXARcbFRAeSFxEElIzZEsoDRwAExtSBRJfEkNRRD80WWESVC8fBRdVF0JFXl5ZNyANIxdUGhUbGwUHDU4QVlkhKkEuDxAaAhsbGxQNTkwSUjkzQy0BFQ0QAB4QU1FOEFxTImpaJAwXBR8MHAFTUU4QW1ggK0YkQwMMFBsXBAZIQUQSSipkXjUPBh1bCxsBAFlAUVxFMCFfYRIISR8eAFUbWUZAEkoqZE40HBhHExEXVV5CEkxOFiEjSDVOHB0CGVIJDw1QWUZFNyBAKABURgIbExsAS1dCEkoqZE8oGgcIEgQbG11ISlUSGSI2TC8dEgwEY0NAU1ESZAMDYHADcV5HSQpJARYBREJEHlU7IA09TjIMGAwGBxYNYl9FUyQXRSQCGEkVCBEdFkgSTBJ+PyBJJABUORkeFwcgRVdcXhYhLUMlAQNJCklfAhpDVl9FRSI9QSROHAASDRcbU1FOEB9BdixEJQoRB1YVDlVeWlteEl4/IEkkAFQVCklfGxxdEh1FFmdOHHFOCEkiWEJASgMCAAMWKmReIhwdGQJFERgXDU4QYlk6LVkoHwEMVg1VEAtIUUVGXzkqDSIBGh0ZHAAbFkgSTBJzLiFONBodBhhJAhofRFFJElQvNEwyHRENVhVSWBZVV1NHQj8rQzEBGAAVEFIXCl1TQ0EWKjgNbAsESRQQAhQAXhJMThZ7IVUkDVQLDxkTBgANTkwSRTMwACQWEQoDHRsaHV1dXFtVL2RYLxwRGgIbGxYHSFY6BgN2OA0VX0FfREdCRUINThBBVSQtXTVCFwQSRQIQU1ESZFdYIiVZKBgRSRIMUhEWXlNTRl8gIV9hAQFJEk4TAxZYVVxXRHYoCiAAAAAAAAAAAA1OEHNCIiFAMRpUHRlJFhwATFBcVxY5Ng0jAh0HEkkGHRYNU15GXyAtXzQdVBVWGhcBXkBCQEBTMCFfJAAXDFZEFhwATFBcV0QzJUE1BxkMGwYcHAdCQFlcUXY4UWEPEA1bBAIFAUhUVUBTOCdIYUMRERUFBwYaQlxAU0I+ZFE9ThUNEkQfBQNfV1ZXRDMqTiROWQwOCh4AAERdXkJEOSdIMh1UFQpJFhwATFBcV1c4MEQyHg0eFxsXVQ9REkNRFiUwQjFOAwAYDRcTFkNWEE5KdjdOYQoRBRMdF1UERFxUV1AzKklLWkFJCkkmREcUAhBOFiUnXygeAEUVBBZZA0geRFdOIiENPU4nHAYZABAAXltfXBYyIV5hDRsZHwwBVRdIEkNTQyAhSiAcEAxWPhsbF0JFQxJKdgBILQsAABkHUhoVDWVZXFI5M15hDBUKHRwCVRBCQllXRXY4DTcdBwgSBBsbU0lXXFdCM2ReKQ8QBgEaUgkPDURDQVcyKUQvQBERE0kWEB9IRlUSRT4lSS4ZB0kKFVIGG0xWX0VVOTRUYQoRBRMdF1UPURJHUFcyKUQvThAMGgwGEFNOU0RTWjkjDT0SVBsTCh0DFl9LVVxXNChIJU4aBlYVDlURQl1EQUI3MFgyHhsFHwoLVRpKXF9AUzcoQScPHQUDGxcGU1FOEEBTJS1XJE4HARcNHQIAWV1CU1EzTh5xTghJIlhGTUUNThBGUy4wSG0eEUUFCgAcA1kSTBJ7MzdeIAkRSRIMUgcSQ1FfXBYqZH8gAAcGG0kcGgdIEkwSTzkxX2EIHQUTGlIdEltXEFBTMyoNJAAXGw8ZBhAXDU5MEkA5Nw0nBxcBHwwABlNCXEQSUyIhDSIGHQ8QGxcGU1FOEERZJWRLKA0cABMbAVUcQ0YQ8Z8ih4RhDRwAEA8AttpeEkxOFjcoQWEXGxwESRQcH0hBEFNEM2RILw0GEAYdFxFTUU4QRll2IEgiHA0ZAkkLGgZfElZbWjM3DT0SVBkZHABVF0hRWFtQMDZIM04CBgVJFBwQRVtVQEV2OFFhChEKBBACARpCXBBZUy9kC2dOFgACCh0cHQ1OTBJCOTYNIxwbHgUMAFUPURIeXVg/K0NLX0RJCkkmREMYCx4CBmNkUWEdFxsfGQZVDw19UlhTImRJJE4YCBgKFxgWQ0YQVlN2J0IsAxUHEgwBVSREXFRdQSVkUWE5HQcSBgUGU05dXV9XOCANLQ8BBxUBFwdTQlBaV1UiZFFhGQcKBAACAV1eWlVeWnY4UWEdHAwaBVwUA11eWVFXIi1CL05ST1ZHAAAdDU5MEkU+IUEtCwwMFRwGEFNRThAcUy4hTmlkRVxWFVIhQh0ABxJKdjdOMwcEHVYVUiYQX1tARhYwK181CxkMGB1SGhFLR0NDQzNkUWEmEQgAAB4MU0JQVkdFNSVZJApUGhUbGwUHDU4QQUIkLUMmQBIbGQQRHRJfUV9WU3Y4UWENHBsBQVIJDw1RWEAedmILYQsCCBpBUgkPDVdIV1UjMEhpTggVVgwKEBBYRlVVWjkmTC1OCBVWHBwQAE5TQFceXHYdYRJUPUdcRkJdHQIBEkp2N04zBwQdWgofEV9dVxBOFhcuQjQaVAgDSRYQHkxAQlNRM2RMNBobBBcdGwQGSBJUVxYBLUMlAQMaVhVSNBdJV1QSQjlkeigAEAYBGlIUBlldQ0ZXJDANPU4XHAQbFxsHW1dCQV85KnEzGxpJUE9SBxZKElFWUnY4UWEdER1bAAYQHl1AX0JTJDBUYRIISRgMBVgaWVddQkQ5NEgzGg1JChVSBxZKRUJbQjNkUT1OBgwRCgAQEllXW1dPMzwncF5UFVY9Q0VGHhwAAgN2OA0yDQYABh1eFh5JEkwSdSQhTDUHGwdWDRdVB0xRWFcWJihMLwcSABMMUglTflFYV1IjKEglTgAIBQJSFgFIU0RbWThkUWEdFwECCAEeAA0dU0BTNzBIYRIISQUKGgESXllDHFMuIQ1uDQYMFx0XVQ9REkJXUT83WSQcWRoVARcRBkFXVEZXJS8NPRJUBxMeXwYQRVdUR1ozIFkgHR8dBAAVEhZfOAIHFipkeXBfQFlWFVIGEF9bQEYaNSlJYRJULRMKHRESSlcQXUN2MEgtCxcBFxsVEB5IXEQSRjc2DSILBh0DHRsZU1ESdFdVOSBELwlUBgRJFhoEQ15fU1J2M0Q1BlQKExsGAAdEXhBOFjUhXzUbAAAaSVRTUwBHQl5VNydFJE4IFVZEFhAQQlZVEkoqZAAlCxcGEgwaEAsNTkwSGyU0QSgafltDSQ5VJxwAAQoYZnQYYRJUGhUbGwUHAVFdVhYqZGg5CxccAgAdG1NJW0NGVzgwSGEeFRtWBAEdB0wSTBJkMylCNQtUDA4MEQAHRF1eEkI+NkI0CRxJGxoaARINThBfRT4wTGFIUkkeHQYFU1FOEERUJSdfKB4ASQoVUh8SW1NDUUQ/NFlLXUFJCkkmREEcCh4CB2ZkUWEdFxsfGQZZEEBWEE4WEzxIIhsAABkHUhEaXkZRXEIzZF0gHFQbEw4BAwEeABBOFgQhQC4aEUkTERcWBllbX1wWIixfLhsTAVYbFxIAW0ADABYqZF8kCQcfBFpAVVULEh9bDD4wWTFOCBVWGhEHHE9YHlZaOk4ecU4ISSJYQERLAwIBAxYqZF4iHB0ZAkURGBcNThB3TjMnWDUHGwdWDRdVEEJWVRJGNzYNMxsaDRoFQUdTURJzXVIzZEg5CxccAgAdG1NZWkJdQzEsDTMbGg0aBUFHU1ESQkdYMihBclxUAxcfEwYQX1tARhYqOA0zGxoNGgVBR11ISlUSXDcyTDINBgAGHVIJDw1ARVxSOigec04BGxpHFhkfAVRZXlMmNkI1ARcGGgETGxdBV0ISXiIwXUtcREkKSSZERR8CEE4WJSdfKB4ARRUEFlUPDXFYU0QxIUAkAABJEk4HG1NdQF9VRDcpQCROEQdWBBcYHERAVRJKdhRfLgkGCBtJHhoSSVdUEl84ZEAkAxsbD0kOVSheS0NGUztqXyQIGAwVHRsaHQNTQ0FTOyZBODNOUxoGExFTUU4QQFMwKEgiGh0GGEcTBgBIX1JeTwt+Fy0BFQ1eY0BFU1ESZAMGZncNPU4HCgQAAgFfTl9UHkYzZFFhIhEKAhwAEFNJV0MSRTMnXyQaB0kSDFIWHENcVUpfOSoNJQtUPh8HFhoEXhJMEmQzJUkoABNJIQAcERxaQRBeWTEtQ2EdEQoEDAYGU1ESQ1ddIzZBMg9UFQpJHgYSXkEQFBB2KUQvBxAcGxlSCQ8NQkJdVTIxQDFOCBVWCh0YAFtRQxxSOigncFtUFVY9Q0BGGBwAAgV2OA0xC1gaFRsbBQcNThBkWTpkSSQdVAQZHQFVF0gSQFNFJSENJQsHSRgIBBwUTEZVR0QlZFFhLAYGARoXB1NdU0NBQTk2SWEaHAwQHVIJU0FdV1tYdiBMNQ9UT1BJHhoQTF4QQUI3MEhhSFJJFRsLBQdYXEBAWSIhTjUKFR0XSQ4JU0hcU0BPJjBIJTEfDA9jQ0BTURJkAwdndw09TgQMWhoRBxpdRhBOFhUlXTUbBgwFSRZSFk5AUVwWMypbLhcRDAVJE1UXREFEU1g1IQ09TicKBAwXGwBFXURBFiUhQzVOBgwbBgYQH1QSTBJVOTRUJxwbBAUKABAWQxJMThY0LVkjAgBJUE9SFANEHERXWjMjXyADWgYEDlIJDw1WWUFVOTZJbw0bBFkIAhxcWldSWlk5L15hEghJBQQGBXkfAhBOFgJ1HXZfVBVWGRdZAE5AWUJCeidAJU4ISTUIHBQfDVZVElU5KUAgABAMVhkTB1NAV0NBVzEhXygLVEEiDB4QFF9TXR4WEi1eIgEGDV9JDlUwQl9dU1gyZE4pDxoHEwVSGgVIQBBfUyU3TCYHGg5WQSYQH0hVQlNbemRpKB0XBgQNW1UPDVNAWxgiIUEkCQYIG0cdBxQCUF9GFio4DSUHBwoZGxZbEEJfH1NGP2taJAwcBhkCAVUPURJUW0U1K18lDwQZWAodGFxMQlkdQTMmRS4BHxp8WEJVDw1mAQYPYWRRYR4RSQpJNhAHSFFEW1k4ZEkkThkIFQEbGxYNRFlAQiMhQS0LVAYDSRYQU0lXUl1RIyFYM04ISSAAAAEGTF4QX1c1LEQvC1QGBEkWEBFYVVdXRHYgSDULFx0fBhxVDw1EUl1OJSFfNwcXDFYVDlUFQEZfXVolIA09ElQaFAAXER9BHFReWnY4UWEZHQcTNhUQB3JHXltOCSJELQsrBxcEF1UPURJfXlovIE8mZEVcVhVSIUIZCgkSSnY3TjMHBB1aCh8RX11XEE4WFzZfJBpUBBcaARwVDVZVEkUzNlsoDREaVgYHVRdIEkBAWTUhXjIbB0kKST8UAF4SQ0ZZJmRCJ04HDAQfGxYWXhJfQBYmNkIiCwcaExpSCVNZU0NZXT8oQWFBEklZAB9VVQsSQ0NadjhRYQwVCh0cAlUPURJGV1M3KQ09ElQHEx1SBgdCQhAUEHY3XC1OCBVWCxMWGFhCEE5KdjJeMmRFXFYVUiFCHQUAHAZmdQ09TgcKBAACAV9OX1QeRjNkUWErEg8XChcYFkNGEFZTJWRHLhsGBxccClUkRFxUXUElZFFhOR0HEgYFBlNBXVcSQT80RC8JVBVWHhcDB1hGWV4WNSgNPRJUHhMfBgAHRF4eV04zZE4tTggVVgoeEBJfH1VEUzgwQS4JfltGSQ5VJxwAAQoWKmRAIA0GBlYVUjgSTkBfEkcjLQ0tDxoKE0kHG1NdQF9VRDcpQCROCEk7CBEHHA1GWFNCdihMNAAXARMaUhRTXUBfVUQ3KQ09TgcBEwUeXVNRThBFRTU2RDEaWhoeDB4ZU1FOEFFEMyVZJAEWAxMKBl1TUU4QR0Q6IEI2ABgGFw0GGhVEXlUSSipkXS4ZERsFARcZHycDBRJKdhAccF1DSQpJHxQQX10QThYbJU4zAVQFFwcREBYNU0VGWTslWSgfAQwbDBwBU0wSXBVZIzJIMxoBGxNJDlU+TFFCXRYkMUNhDwEdGQQTARpOU1xeT3YrQ2EBBAwYABwSU1ESUUdCOStdJABUFQpJEwAHQm1fQlM4ZFE9ThAGFRwfEB1ZbV9CUzhkUT1OAwYEAhAaHEZtX0JTOGRRPU4VHAIGFw0WTjgCAhYqZHlwX0RcVhVSGBJOQF8SSnYJTCIcG0kHHBtVB0heVVFeNzZKJE4BB1YPGxYbRFdCEkp2CUwiHBtJAgETAVNJXUdcWjklSTJOFUkQAB4QU1ESRUBaMitaLwIbCBIdHRMaQVcQTkp2KV45AxhbWBEfGRtZRkASSipkWigAHB0CGVwCGkNaREZGJCFcNAsHHVYVDlUSSV1UUBglMF8kDxljQllSCVN5AwUEBHh0HXBOCEkFCgAcA1keU19SejRIYRJUJxMcBgcSQVtDU0I/K0NhClMoOzo7VVtMXFFeTyUhDSwLGQYfGxdVF0gSZ1tYMitaMkdUFVYoPyY6DVBJQlclNw1pOR0HEgYFBlNAV11dRC9kXiIPGgcfBxVcU1ESUV9FPy1DKBoSCB8FFxFTUU4QU1slLVg1Bxga");
                    byte[] cle = Encoding.UTF8.GetBytes("SELTARIX-Antivirus-2026");
                    // Byte i is XORed with key byte i modulo the key length, so with a key of
                    // length k, byte k reuses key byte 0.
                    for (int i = 0; i < donnees.Length; i++) donnees[i] ^= cle[i % cle.Length];
                    string texte = Encoding.UTF8.GetString(donnees);
                    // Each line holds fields separated by " | ": score, technique identifier,
                    // comma-separated targets, French text, English text, then the match
                    // expression. Lines with fewer than six fields, such as blank ones, are
                    // skipped. A non-numeric score makes int.Parse throw out of the getter; regles
                    // then stays null, so the next access tries again.
                    foreach (var ligne in texte.Split('\n')) {
                        var c = ligne.Split(new[] { " | " }, StringSplitOptions.None);
                        if (c.Length >= 6) {
                            // Fields 5 onward are joined back with " | ", so that separator may
                            // appear inside an expression. The expression splits on " && " into
                            // groups and each group on " || " into alternatives. Alternatives are
                            // lowercased and trimmed only at the start, so trailing spaces stay
                            // part of them, and empty ones are dropped.
                            l.Add(new Regle {
                                Score = int.Parse(c[0].Trim()), Mitre = c[1].Trim(),
                                Cibles = new HashSet<string>(c[2].Split(',').Select(x => x.Trim())),
                                Fr = c[3].Trim(), En = c[4].Trim(),
                                Groupes = string.Join(" | ", c.Skip(5).ToArray())
                                    .Split(new[] { " && " }, StringSplitOptions.None)
                                    .Select(g => g.Split(new[] { " || " }, StringSplitOptions.None)
                                        .Select(m => m.TrimStart().ToLowerInvariant())
                                        .Where(m => m.Length > 0).ToArray()).ToArray()
                            });
                        }
                    }
                    // The list is published only after every line has parsed, so a failure
                    // part-way through never leaves a partial rule set in regles.
                    regles = l;
                }
                return regles;
            }
        }

        /// <summary>
        /// Guards reads and the swap of signatures; RechargerSignatures builds its dictionary
        /// outside the lock and takes it only to publish.
        /// </summary>
        private static readonly object verrouSig = new object();
        /// <summary>
        /// Entries use the same form as the signature files: 64 hex digits, one separator
        /// character, then a name.
        /// </summary>
        private static readonly string[] Integrees = {
            "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f;EICAR-Test-File",
        };
        private static Dictionary<string, string> signatures;
        public static Dictionary<string, string> Signatures {
            get {
                // C# locks are re-entrant, so the RechargerSignatures call made while this lock is
                // held can take verrouSig again without blocking itself.
                lock (verrouSig) {
                    if (signatures == null) RechargerSignatures();
                    return signatures;
                }
            }
        }
        /// <summary>
        /// Rebuilds the whole hash-to-name map and swaps it in, so a reader holding the previous
        /// dictionary always sees a complete set. Cached verdicts are left as they are; ViderCache
        /// is separate.
        /// </summary>
        public static void RechargerSignatures() {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in Integrees)
                AjouterLigne(d, s, "Malware");
            try {
                // Every *.txt file in the signature folder is read; for a repeated hash the line
                // read last wins, because AjouterLigne assigns by index.
                foreach (string fichier in Directory.GetFiles(Chemins.Signatures, "*.txt")) {
                    // A line carrying only a hash gets the name "Malware." plus the file's name
                    // without extension, e.g. "Malware.ransom" for ransom.txt.
                    string defaut = "Malware." + Path.GetFileNameWithoutExtension(fichier);
                    foreach (string ligne in File.ReadLines(fichier))
                        AjouterLigne(d, ligne, defaut);
                }
            } catch { }
            lock (verrouSig) signatures = d;
        }
        /// <summary>
        /// Accepts a line only if, once trimmed, it has at least 64 characters, does not start with
        /// '#', and its first 64 characters are all hex digits. The name starts at index 65, so the
        /// character at index 64 can be any separator. A line of exactly 64 or 65 characters, or
        /// one whose name part is blank, gets the default name. Keys are lowercased to match Hex
        /// output.
        /// </summary>
        private static void AjouterLigne(Dictionary<string, string> d, string l, string defaut) {
            l = l.Trim();
            if (l.Length < 64 || l.StartsWith("#")) return;
            string h = l.Substring(0, 64);
            for (int i = 0; i < 64; i++) if (!Uri.IsHexDigit(h[i])) return;
            string nom = l.Length > 65 ? l.Substring(65).Trim() : defaut;
            d[h.ToLowerInvariant()] = nom.Length > 0 ? nom : defaut;
        }

        // Extension en minuscules, sans être trompé par un point dans un chemin de dossier ou le nom d'un lecteur.
        public static string ExtensionSure(string nom) {
            // Traced examples: "C:\dir.v2\fichier" gives "" because the dot sits in a folder name,
            // ".bashrc" gives "" because the dot is at index 0, "a." gives "", and "Doc.PDF" gives
            // ".pdf".
            if (string.IsNullOrEmpty(nom)) return "";
            int s = nom.LastIndexOfAny(new[] { '/', '\\' });
            string b = s >= 0 ? nom.Substring(s + 1) : nom;
            int p = b.LastIndexOf('.');
            return p > 0 && p != b.Length - 1 ? b.Substring(p).ToLowerInvariant() : "";
        }

        // Indique si un fichier serait examiné : exécutable, script, document, archive ou raccourci.
        public static bool ExtensionARisque(string chemin) {
            // Unlike ExtensionSure this relies on Path.GetExtension, with case handled by the
            // sets' comparers; shortcut files count as well.
            string ext = Path.GetExtension(chemin);
            return ExtExecutables.Contains(ext) || ExtScripts.Contains(ext) || ExtDocuments.Contains(ext) || ExtArchives.Contains(ext)
                || ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keys are "path|length|write ticks", so a rewrite that changes either the size or the
        /// modification time misses the cache. Values are the Verdict instances themselves and are
        /// shared by every caller that hits them.
        /// </summary>
        private static readonly Dictionary<string, Verdict> cache = new Dictionary<string, Verdict>(StringComparer.OrdinalIgnoreCase);
        public static void ViderCache() { lock (cache) cache.Clear(); }
        /// <summary>
        /// Plain case-insensitive prefix test, so an exclusion "C:\Temp" also covers
        /// "C:\Temporary". Empty entries are skipped because StartsWith("") is always true. Paths
        /// under the program's own root are always excluded.
        /// </summary>
        public static bool Exclu(string chemin) {
            foreach (string ex in Reglages.Actuel.Exclusions)
                if (ex.Length > 0 && chemin.StartsWith(ex, StringComparison.OrdinalIgnoreCase)) return true;
            return chemin.StartsWith(Chemins.Racine, StringComparison.OrdinalIgnoreCase);
        }

        // ---- analyse du fichier -------------------------------------------------------------------------------------------
        public static Verdict Analyser(string chemin) { return Analyser(chemin, true); }
        /// <summary>
        /// secondAvis only gates the platform second-opinion step. A file that is missing, or whose
        /// metadata cannot be read, returns an empty verdict that skips Conclure and is not cached.
        /// </summary>
        public static Verdict Analyser(string chemin, bool secondAvis) {
            var v = new Verdict { Chemin = chemin };
            FileInfo fi;
            try { fi = new FileInfo(chemin); if (!fi.Exists) return v; } catch { return v; }
            // The size and ticks come from the FileInfo read just above, so a file modified
            // between this line and the read below is cached under its earlier key.
            string cle = chemin + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks; Verdict hit;
            lock (cache) if (cache.TryGetValue(cle, out hit)) return hit;
            byte[] buf = null;
            try {
                // Three size bands: up to 64 MiB is read and hashed in memory; up to 1 GiB is
                // hashed in a streamed pass; larger files get no hashes but still go through
                // AnalyserGrand, which reads only the head.
                if (fi.Length <= MaxEnMemoire) { buf = LireCompletement(chemin); Empreintes(v, buf); }
                else if (fi.Length <= 1024L * 1024L * 1024L) EmpreintesFichier(v, chemin);
            }
            catch { return v; }   // fichier verrouillé, en cours d'écriture ou inaccessible
            // The size-based path and the name-based checks below both run whichever branch is
            // taken. AnalyserGrand errors are swallowed so that the name checks still apply to
            // very large files.
            if (buf != null) AnalyserContenu(v, Path.GetFileName(chemin), buf, chemin, 0);
            else { try { AnalyserGrand(v, chemin); } catch { } }

            string nom = Path.GetFileName(chemin);
            // U+202E is the Unicode right-to-left override, which makes the end of a name display
            // reversed.
            if (nom.IndexOf('\u202E') >= 0)
                v.Ajouter(60, "T1036.002", Textes.T("Nom inversé pour cacher l'extension"));
            if (DoubleExtension.IsMatch(nom))
                v.Ajouter(45, "T1036.007", Textes.T("Double extension trompeuse"));

            string ext = Path.GetExtension(chemin);
            string demarrage = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Only scripts and executables in the current user's Startup folder get this weight; a
            // document placed there does not.
            if ((ExtScripts.Contains(ext) || ExtExecutables.Contains(ext)) &&
                chemin.StartsWith(demarrage, StringComparison.OrdinalIgnoreCase))
                v.Ajouter(15, "T1547.001", Textes.T("Lancé au démarrage de Windows"));

            // The signing discount is skipped once the verdict is already Menace, so a known-hash
            // or known-pattern hit stays at full strength.
            if (v.Signe && v.Niveau != Niveau.Menace) v.Score = ScoreSigne(v, chemin);

            Reglages reglages = Reglages.Actuel;
            // The antimalware interface is asked only for in-memory buffers of unsigned files not
            // already judged Menace, and only for scripts of any score or for other files that
            // scored at least 10 and are at most 16 MiB (16777216 bytes).
            if (buf != null && reglages.Amsi && v.Niveau != Niveau.Menace && !v.Signe
                && (ExtScripts.Contains(ext) || ((v.Score >= 10) && buf.Length <= 16777216))
                && Systeme.AmsiMalveillant(buf, chemin)) {
                v.Ajouter(100, "", Textes.T("Détecté par le moteur antimalware de Windows (AMSI)"));
                v.Nom = "AMSI";
            }
            // The second opinion runs only for files already at score 20 or more and not yet
            // Menace. A hit adds a reason weighted 100 and replaces the name with the reported
            // threat.
            if (secondAvis && reglages.AvisDefender && v.Niveau != Niveau.Menace && v.Score >= 20) {
                string menace = Systeme.AvisDefender(chemin);
                if (menace != null) { v.Ajouter(100, "", Textes.T("Confirmé par Microsoft Defender") + " : " + menace); v.Nom = menace; }
            }
            Conclure(v);
            // When more than 20000 entries are held the whole cache is dropped before the insert,
            // which keeps memory bounded without tracking age.
            lock (cache) { if (cache.Count > 20000) cache.Clear(); cache[cle] = v; }
            return v;
        }

        public static string TexteRevoque { get { return Textes.T("Certificat de l'éditeur révoqué (souvent un certificat volé)"); } }

        /// <summary>
        /// Windows-signed files keep a third of their score, e.g. 60 becomes 20. Otherwise, once a
        /// score reaches 35 and the revocation state is still unknown, the signature is re-checked.
        /// A revoked certificate removes the signed state, adds 50 and returns the score
        /// undiscounted. A verified signature halves the score (60 to 30); an unverified one keeps
        /// two thirds (60 to 40, 50 to 33 by integer division).
        /// </summary>
        public static int ScoreSigne(Verdict v, string chemin) {
            if (v.SigneWindows) return v.Score / 3;   // programmes de Windows
            if (!v.RevocationVerifiee && v.Score >= SeuilSuspect && chemin != null) {
                int etat = Systeme.EtatSignature(chemin, true);
                if (etat == Systeme.SignatureRevoquee) {
                    v.Signe = false;
                    v.Ajouter(50, "T1553.002", TexteRevoque);
                    return v.Score;
                }
                // Recorded on the verdict so that later calls with the same Verdict do not repeat
                // the revocation check.
                v.RevocationVerifiee = etat == Systeme.SignatureVerifiee;
            }
            return v.RevocationVerifiee ? v.Score / 2 : v.Score * 2 / 3;
        }

        /// <summary>
        /// A verdict already at Menace is left untouched. A signed verdict without a name gets an
        /// unreachable Menace threshold, so score alone can raise it only to Suspect. Example:
        /// signed, score 80, no name gives Suspect and the name "Heur.Suspect." plus its first
        /// technique identifier. A name set earlier by a signature, a second opinion or Replier
        /// restores the normal 70 threshold.
        /// </summary>
        private static void Conclure(Verdict v) {
            if (v.Niveau == Niveau.Menace) return;
            int seuilMenace = v.Signe && string.IsNullOrEmpty(v.Nom) ? int.MaxValue : SeuilMenace;
            v.Niveau = v.Score >= seuilMenace ? Niveau.Menace : (v.Score >= SeuilSuspect ? Niveau.Suspect : Niveau.Sain);
            if (v.Niveau != Niveau.Sain && string.IsNullOrEmpty(v.Nom))
                v.Nom = (v.Niveau == Niveau.Menace ? "Heur.Malveillant" : "Heur.Suspect") +
                        (v.Mitre.Count > 0 ? "." + v.Mitre[0] : "");
        }

        /// <summary>
        /// Buffer analysis without a file: no signing state, no startup, antimalware-interface or
        /// second-opinion steps and no cache. The null path also keeps AnalyserPE from querying
        /// signatures.
        /// </summary>
        public static Verdict AnalyserOctets(string nom, byte[] octets) {
            var v = new Verdict { Chemin = nom };
            Empreintes(v, octets);
            AnalyserContenu(v, nom, octets, null, 0);
            if (DoubleExtension.IsMatch(nom))
                v.Ajouter(45, "T1036.007", Textes.T("Double extension trompeuse"));
            Conclure(v);
            return v;
        }

        /// <summary>
        /// Forces the verdict to name, score 100 and Menace directly rather than through Ajouter. A
        /// repeated reason is not added twice, and every caller returns right after, which ends
        /// further analysis.
        /// </summary>
        private static void Menace(Verdict v, string nom, string raison) {
            v.Nom = nom;
            v.Score = 100;
            v.Niveau = Niveau.Menace;
            if (!v.Raisons.Contains(raison)) v.Raisons.Add(raison);
        }

        /// <summary>
        /// The local SHA-256 dictionary is consulted first, then BaseVirale with all three hashes.
        /// For hits from one particular source, a file on disk that is a system file or carries a
        /// verified signature only gets a 30-point reason, and false is returned so normal analysis
        /// continues.
        /// </summary>
        private static bool SignatureConnue(Verdict v) {
            string nom;
            if (v.Sha256 != null && Signatures.TryGetValue(v.Sha256, out nom)) {
                Menace(v, nom, Textes.T("Signature connue") + " : " + nom);
                return true;
            }
            string source;
            string virus = BaseVirale.ParEmpreinte(v.Md5, v.Sha1, v.Sha256, out source);
            if (virus == null) return false;
            if (source == "VirusShare" && v.Chemin != null && File.Exists(v.Chemin)
                && (Systeme.FichierSysteme(v.Chemin) || Systeme.EtatSignature(v.Chemin, false) == Systeme.SignatureVerifiee)) {
                v.Ajouter(30, "", Textes.T("Empreinte listée par VirusShare, mais fichier signé par un éditeur vérifié"));
                return false;
            }
            Menace(v, virus, Textes.T("Signature connue") + " (" + source + ") : " + virus);
            return true;
        }

        /// <summary>
        /// SHA-256 and MD5 are always computed; SHA-1 is computed only when BaseVirale asks for it.
        /// </summary>
        private static void Empreintes(Verdict v, byte[] b) {
            v.Sha256 = Sha256(b);
            using (MD5 h = MD5.Create()) v.Md5 = Hex(h.ComputeHash(b));
            if (BaseVirale.BesoinSha1)
                using (SHA1 h = SHA1.Create()) v.Sha1 = Hex(h.ComputeHash(b));
        }

        /// <summary>
        /// Streams the file once in 1 MiB chunks into three hashers at the same time.
        /// TransformFinalBlock with a zero length closes each hash, which must happen before Hash
        /// can be read. The sharing flags let other processes keep writing to or deleting the file
        /// during the read.
        /// </summary>
        private static void EmpreintesFichier(Verdict v, string chemin) {
            using (SHA256 h256 = SHA256.Create())
            using (MD5 hMd5 = MD5.Create())
            using (SHA1 hSha1 = SHA1.Create())
            using (var fs = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                byte[] t = new byte[1024 * 1024]; int n;
                while ((n = fs.Read(t, 0, t.Length)) > 0) {
                    h256.TransformBlock(t, 0, n, null, 0);
                    hMd5.TransformBlock(t, 0, n, null, 0);
                    hSha1.TransformBlock(t, 0, n, null, 0);
                }
                h256.TransformFinalBlock(t, 0, 0);
                hMd5.TransformFinalBlock(t, 0, 0);
                hSha1.TransformFinalBlock(t, 0, 0);
                v.Sha256 = Hex(h256.Hash);
                v.Md5 = Hex(hMd5.Hash);
                v.Sha1 = Hex(hSha1.Hash);
            }
        }

        // Reporte sur le verdict parent le résultat d'un élément contenu.
        private static void Replier(Verdict v, Verdict vi, string etiquette) {
            // A child with no score that is not Menace contributes nothing. A Menace child
            // promotes the parent to Menace, gives it its name and counts 100, while any other
            // child counts its own score. The reason is prefixed with the member's label, e.g.
            // "dossier/a.exe : ...", and technique identifiers are merged without duplicates.
            if (vi.Niveau != Niveau.Menace && vi.Score <= 0) return;
            if (vi.Niveau == Niveau.Menace) { v.Niveau = Niveau.Menace; v.Nom = vi.Nom; }
            v.Ajouter(vi.Niveau == Niveau.Menace ? 100 : vi.Score, vi.Mitre.Count > 0 ? vi.Mitre[0] : "", etiquette + " : " + vi.Resume);
            foreach (string m in vi.Mitre) if (!v.Mitre.Contains(m)) v.Mitre.Add(m);
        }

        private static string Rembourre(long taille) {
            // Shifting right by 20 gives whole MiB, so 734003200 bytes shows as 700 Mo.
            return Textes.T("Programme gonflé artificiellement pour échapper aux analyses") + " (" + (taille >> 20) + " Mo)";
        }

        // ---- analyse du contenu -------------------------------------------------------------------------------------------
        private static void AnalyserContenu(Verdict v, string nom, byte[] o, string chemin, int profondeur) {
            // The hash lookup uses the hashes already stored on v, so callers must run Empreintes
            // or EmpreintesFichier first; a nested member read only in part has none. After that
            // the content-pattern database runs, then the leading-byte dispatch, where each format
            // handler ends the analysis.
            if (SignatureConnue(v)) return;
            if (o == null || o.Length < 2) return;
            string virus = BaseVirale.ParContenu(o);
            if (virus != null) { Menace(v, virus, Textes.T("Motif de virus connu (ClamAV)") + " : " + virus); return; }
            string ext = ExtensionSure(nom);

            if (o[0] == 'M' && o[1] == 'Z') { AnalyserPE(v, o, chemin, nom); return; }
            // A ZIP header sends documents based on ZIP as well as plain archives through
            // AnalyserZip; the outer name then decides between the "archive" and "document"
            // genres.
            if (o.Length > 4 && o[0] == 'P' && o[1] == 'K' && o[2] == 3 && o[3] == 4) { AnalyserZip(v, o, nom, profondeur); return; }
            if (o.Length > 8 && o[0] == 0xD0 && o[1] == 0xCF && o[2] == 0x11 && o[3] == 0xE0) { AnalyserOle(v, o); return; }
            if (Commence(o, 0, GuidOneNote)) { AnalyserOneNote(v, o, profondeur); return; }
            if (Commence(o, 0, "ITSF")) { AnalyserChm(v, o); return; }
            // RAR, 7z and disk images need random access, so the buffer is wrapped in a read-only
            // stream for the same container code that AnalyserGrand uses on files.
            using (var ms = new MemoryStream(o, false))
                if (AnalyserConteneur(v, ms, o, nom, profondeur)) return;
            // A header of 'L' and three zero bytes is searched with the command-line rules over
            // its UTF-16 strings followed by its ASCII strings, joined by a newline.
            if (o.Length > 20 && o[0] == 'L' && o[1] == 0 && o[2] == 0 && o[3] == 0)
                AnalyserTexte(v, TexteUtf16(o, 0) + "\n" + TexteAscii(o), "cmd");
            else if (o.Length > 5 && o[0] == '{' && o[1] == '\\' && o[2] == 'r' && o[3] == 't' && o[4] == 'f') {
                string texte = TexteAscii(o);
                // TexteAscii lowercases, so the control word and the three object keywords match
                // whatever case the document uses; the object data alone is not enough.
                if (texte.Contains(@"\objdata") && (texte.Contains("equation.3") || texte.Contains("package") || texte.Contains("ole2link")))
                    v.Ajouter(40, "T1203", Textes.T("Document RTF avec objet incorporé exploitable"));
            }
            else if (ExtScripts.Contains(ext)) {
                // Decoder strips a byte-order mark first, so UTF-16 scripts are matched as text
                // rather than as bytes interleaved with zeros.
                string t = Decoder(o).ToLowerInvariant();
                AnalyserTexte(v, t, "script");
                if (Base64Long.IsMatch(t)) v.Ajouter(15, "T1027", Textes.T("Long bloc de données encodées"));
            }
            else if (ExtTextes.Contains(ext) && o.Length <= 262144)
                AnalyserTexte(v, Decoder(o).ToLowerInvariant(), "texte");
        }
        private static readonly Regex ConcatChaine = new Regex(@"['""]\s*\+\s*['""]", RegexOptions.Compiled);

        /// <summary>
        /// Returns the input unchanged unless it has a backtick, a caret or a plus. Otherwise it
        /// removes every backtick and caret, then every quote-plus-quote join. Example: "'pow' +
        /// 'ershell'" becomes "'powershell'", and "p^o^w`ershell" becomes "powershell".
        /// </summary>
        internal static string Desobfusquer(string t) {
            if (string.IsNullOrEmpty(t)) return t;
            if (t.IndexOf('`') < 0 && t.IndexOf('^') < 0 && t.IndexOf('+') < 0) return t;
            string s = t.Replace("`", "").Replace("^", "");
            s = ConcatChaine.Replace(s, "");
            return s;
        }

        private static void AnalyserTexte(Verdict v, string texte, string cible) {
            string deob = (cible == "script" || cible == "cmd" || cible == "macro") ? Desobfusquer(texte) : null;
            if (deob == texte) deob = null;
            foreach (Regle r in Regles)
                if (r.Cibles.Contains(cible) && (r.Correspond(texte) || (deob != null && r.Correspond(deob))))
                    v.Ajouter(r.Score, r.Mitre, r.Description);
        }

        /// <summary>
        /// Lowercase substrings; they are compared against lowercased text in AnalyserOneNote to
        /// decide that an embedded blob is script-like before any rules run.
        /// </summary>
        private static readonly string[] MarqueursScript = { "<script", "@echo", "powershell", "wscript", "cscript", "cmd /c", "cmd.exe",
            "hta:application", "createobject(", "mshta", "rundll32", "regsvr32", "invoke-", "start-process", "shell.application" };

        /// <summary>
        /// Fields of a 40-byte section header: name at 0, virtual size at 8, virtual address at 12,
        /// raw size at 16, raw file offset at 20 and characteristics at 36.
        /// </summary>
        private class Section { public string Nom; public uint VA, VTaille, Brut, PtrBrut, Carac; }

        // Ligne de commande, si elle paraît suspecte.
        public static Verdict AnalyserCommande(string ligne) {
            // Lowercases the command line, runs only the "cmd" rules and concludes; an empty or
            // null line yields a verdict with no reasons.
            var v = new Verdict { Chemin = ligne };
            if (!string.IsNullOrEmpty(ligne)) AnalyserTexte(v, ligne.ToLowerInvariant(), "cmd");
            Conclure(v);
            return v;
        }

        // ---- exécutables ------------------------------------------------------------------------
        private static void AnalyserPE(Verdict v, byte[] o, string chemin, string nom) {
            // Signing state is read only when a real path exists. A system file counts as signed
            // by Windows. Otherwise a revoked certificate adds 50 without marking the file signed,
            // and any state other than unsigned marks it signed. RevocationVerifiee is set only
            // for a fully verified signature.
            if (chemin != null) {
                if (Systeme.FichierSysteme(chemin)) { v.Signe = v.SigneWindows = true; v.Editeur = "Microsoft Windows"; }
                else {
                    // -1 : on n'a pas pu vérifier
                    int etat = Systeme.EtatSignature(chemin, false);
                    if (etat == Systeme.SignatureRevoquee) {
                        v.Ajouter(50, "T1553.002", TexteRevoque);
                        v.Editeur = Systeme.Editeur(chemin);
                    }
                    else if (etat != Systeme.SansSignature) { v.Signe = true; v.RevocationVerifiee = etat == Systeme.SignatureVerifiee; v.Editeur = Systeme.Editeur(chemin); }
                }
            }
            try {
                // The PE header offset sits at byte 60. The optional-header reads that follow are
                // not bounds-checked one by one; an out-of-range read throws and lands in the
                // catch at the end, which adds a 10-point reason.
                int pe = BitConverter.ToInt32(o, 60);
                if (pe <= 0 || pe + 24 > o.Length || o[pe] != 'P' || o[pe + 1] != 'E') {
                    v.Ajouter(20, "T1027", Textes.T("En-tête d'exécutable corrompu")); return;
                }
                // Header offsets from the PE signature: section count at +6, timestamp at +8,
                // optional-header size at +20, optional header at +24.
                int nsec = BitConverter.ToUInt16(o, pe + 6);
                uint horloge = BitConverter.ToUInt32(o, pe + 8);
                int tailleOpt = BitConverter.ToUInt16(o, pe + 20);
                int opt = pe + 24;
                // Magic 0x20B marks a 64-bit image, whose data directories start 112 bytes into
                // the optional header instead of 96. Each directory entry is 8 bytes: imports are
                // entry 1 (+8), the certificate table entry 4 (+32) and the .NET runtime header
                // entry 14 (+112).
                bool pe64 = BitConverter.ToUInt16(o, opt) == 0x20B;
                int repertoires = opt + (pe64 ? 112 : 96);
                uint rvaImport = BitConverter.ToUInt32(o, repertoires + 8);
                uint cert_rva = BitConverter.ToUInt32(o, repertoires + 32);
                uint rvaClr = BitConverter.ToUInt32(o, repertoires + 112);

                var ss = new List<Section>();
                int debutTables = opt + tailleOpt;
                // Stops at nsec or at the first section header that no longer fits in the buffer,
                // so a truncated head still yields the sections it holds.
                for (int i = 0; i < nsec && debutTables + (i + 1) * 40 <= o.Length; i++) {
                    int p = debutTables + i * 40;
                    ss.Add(new Section {
                        Nom = Encoding.ASCII.GetString(o, p, 8).TrimEnd('\0'),
                        VTaille = BitConverter.ToUInt32(o, p + 8),
                        VA = BitConverter.ToUInt32(o, p + 12),
                        Brut = BitConverter.ToUInt32(o, p + 16),
                        PtrBrut = BitConverter.ToUInt32(o, p + 20),
                        Carac = BitConverter.ToUInt32(o, p + 36)
                    });
                }

                // Each section's raw bytes are checked against the section database; one hit makes
                // the whole file Menace and ends the PE analysis.
                foreach (Section s in ss) {
                    string nomVirus = BaseVirale.ParSection(o, s.PtrBrut, s.Brut);
                    if (nomVirus != null) { Menace(v, nomVirus, Textes.T("Section de programme connue (ClamAV)") + " : " + nomVirus); return; }
                }

                // compresse records packing, so the sparse-import check below is not counted a
                // second time for the same cause.
                bool compresse = false;
                foreach (Section s in ss) {
                    string n = s.Nom.ToLowerInvariant();
                    if (n.StartsWith("upx") || n.Contains("mpress") || n.Contains("aspack") || n.Contains("themida") ||
                        n.Contains("vmp") || n == ".enigma1") {
                        v.Ajouter(15, "T1027.002", Textes.T("Code compressé ou protégé") + " (" + s.Nom + ")"); compresse = true;
                    }
                    // Entropy is measured only on sections larger than 4096 raw bytes that lie
                    // fully inside the buffer. It counts only for executable sections (flag
                    // 0x20000000) above 7.4 bits per byte, out of a maximum of 8.
                    if (s.Brut > 4096 && s.PtrBrut + s.Brut <= (uint)o.Length) {
                        double ent = Entropie(o, (int)s.PtrBrut, (int)s.Brut);
                        if (ent > 7.4 && (s.Carac & 0x20000000u) != 0) {
                            v.Ajouter(15, "T1027.002", Textes.T("Code exécutable chiffré (entropie élevée)")); compresse = true;
                        }
                    }
                    // 0x20000000 marks an executable section and 0x80000000 a writable one; both
                    // set on one section adds its own 15 points.
                    if ((s.Carac & 0x20000000u) != 0 && (s.Carac & 0x80000000u) != 0)
                        v.Ajouter(15, "T1027.002", Textes.T("Section à la fois modifiable et exécutable"));
                }

                // All import names are lowercased, so the lists below are written in lowercase.
                HashSet<string> imports = Imports(o, ss, rvaImport, pe64);
                Func<string, bool> dans = imports.Contains;
                Func<string[], bool> unDe = f => f.Any(imports.Contains);
                // Applies only to native images (no .NET runtime header) with 1 to 5 imports that
                // were not already flagged as packed; an empty import set does not trigger it.
                if (rvaClr == 0 && imports.Count > 0 && imports.Count < 6 && !compresse)
                    v.Ajouter(10, "T1027.002", Textes.T("Très peu de fonctions importées"));
                // Needs at least one name from each of the three groups (allocate, write, start in
                // another process); any two alone add nothing.
                if (unDe(new[] { "virtualallocex", "ntallocatevirtualmemory" }) &&
                    unDe(new[] { "writeprocessmemory", "ntwritevirtualmemory" }) &&
                    unDe(new[] { "createremotethread", "ntcreatethreadex", "queueuserapc", "setthreadcontext", "rtlcreateuserthread" }))
                    v.Ajouter(30, "T1055", Textes.T("Injection de code dans d'autres programmes"));
                if ((dans("setwindowshookexa") || dans("setwindowshookexw")) && unDe(new[] { "getasynckeystate", "getkeyboardstate", "getkeystate" }))
                    v.Ajouter(15, "T1056.001", Textes.T("Capture des touches du clavier"));
                // All three groups are required: encrypt, enumerate files and rename or move.
                if (unDe(new[] { "cryptencrypt", "bcryptencrypt" }) &&
                    unDe(new[] { "findfirstfilew", "findfirstfileexw" }) &&
                    unDe(new[] { "movefileexw", "movefilew", "setfileinformationbyhandle" }))
                    v.Ajouter(10, "T1486", Textes.T("Chiffre et renomme des fichiers"));
                if (dans("isdebuggerpresent") && dans("checkremotedebuggerpresent") && dans("ntqueryinformationprocess"))
                    v.Ajouter(5, "T1622", Textes.T("Détection de débogueur"));
                if (dans("urldownloadtofilea") || dans("urldownloadtofilew"))
                    v.Ajouter(10, "T1105", Textes.T("Télécharge des fichiers"));

                // Compares the header timestamp, in seconds since 1970, with now plus two days.
                // 0xFFFFFFFF and .NET images are excluded.
                if (horloge > (uint)(DateTime.UtcNow.AddDays(2) - new DateTime(1970, 1, 1)).TotalSeconds &&
                    horloge != uint.MaxValue && rvaClr == 0)
                    v.Ajouter(5, "T1070.006", Textes.T("Date de compilation dans le futur"));

                // Texte visible dans le fichier
                int limite = Math.Min(o.Length, 12 * 1024 * 1024);
                var texte = new Verdict();
                AnalyserTexte(texte, TexteAscii(o, limite) + "\n" + TexteUtf16(o, 0, limite), "pe");
                if (texte.Score > 0) {
                    v.Ajouter(Math.Min(60, texte.Score * 3/4), texte.Mitre.Count > 0 ? texte.Mitre[0] : "", texte.Resume);
                    foreach (string m in texte.Mitre) if (!v.Mitre.Contains(m)) v.Mitre.Add(m);
                }

                // Runs after every other PE check, so it sees the full score. The certificate
                // check below then sees this added weight too.
                if (!v.Signe && v.Score >= 20) v.Ajouter(10, "", Textes.T("Aucune signature d'éditeur"));
                // A certificate directory that is present while the file did not count as signed
                // adds 10. Only checked with a real path and a score of at least 10.
                if (cert_rva != 0 && !v.Signe && chemin != null && v.Score >= 10) {
                    v.Ajouter(10, "T1553.002", Textes.T("Signature présente mais invalide"));
                }
            }
            catch { v.Ajouter(10, "T1027", Textes.T("Structure d'exécutable inhabituelle")); }
        }

        /// <summary>
        /// Maps a virtual address to a file offset through the first section whose span covers it,
        /// using the larger of its virtual and raw sizes. Returns 0 when none does, and callers
        /// treat 0 as "not found".
        /// </summary>
        private static uint Decalage(List<Section> ss, uint rva) {
            foreach (Section s in ss)
                if (rva >= s.VA && rva < s.VA + Math.Max(s.VTaille, s.Brut))
                    return rva - s.VA + s.PtrBrut;
            return 0;
        }

        /// <summary>
        /// Walks at most 256 20-byte import descriptors, ending at one whose name field is zero.
        /// Names come from the lookup table, or from the address table when the lookup table is
        /// absent, reading at most 4096 entries of 4 or 8 bytes each. Entries with the top bit set
        /// import by ordinal and are skipped. Otherwise the entry points to a 2-byte hint followed
        /// by a NUL-terminated name, capped at 128 characters.
        /// </summary>
        private static HashSet<string> Imports(byte[] o, List<Section> ss, uint rva, bool pe64) {
            var noms = new HashSet<string>();
            if (rva == 0) return noms;
            uint p = Decalage(ss, rva);
            for (int d = 0; d < 256 && p > 0 && p + 20 <= o.Length; d++, p += 20) {
                uint ilt = BitConverter.ToUInt32(o, (int)p);
                uint nom = BitConverter.ToUInt32(o, (int)p + 12);
                uint iat = BitConverter.ToUInt32(o, (int)p + 16);
                if (nom == 0) break;
                uint t = Decalage(ss, ilt != 0 ? ilt : iat);
                for (int f = 0; f < 4096 && t > 0 && t + 8 <= o.Length; f++) {
                    ulong entree = pe64 ? BitConverter.ToUInt64(o, (int)t) : BitConverter.ToUInt32(o, (int)t);
                    if (entree == 0) break;
                    t += pe64 ? 8u : 4u;
                    bool parOrdinal = pe64 ? (entree & 0x8000000000000000UL) != 0 : (entree & 0x80000000UL) != 0;
                    if (parOrdinal) continue;
                    uint rv = Decalage(ss, (uint)(entree & 0x7FFFFFFFUL));
                    if (rv == 0 || rv + 2 >= o.Length) continue;
                    int fin = (int)rv + 2, j = fin;
                    while (j < o.Length && o[j] != 0 && j - fin < 128) j++;
                    noms.Add(Encoding.ASCII.GetString(o, (int)rv + 2, j - fin).ToLowerInvariant());
                }
            }
            return noms;
        }

        // Sections d'un exécutable : { début brut, taille brute }.
        private static List<long[]> SectionsPE(byte[] e) {
            if (e.Length < 64 || e[0] != 'M' || e[1] != 'Z') return null;
            int pe = BitConverter.ToInt32(e, 60);
            if (pe < 64 || pe + 24 > e.Length || !Commence(e, pe, new byte[] { 0x50, 0x45, 0, 0 })) return null;
            int nsec = BitConverter.ToUInt16(e, pe + 6);
            int tailleOpt = BitConverter.ToUInt16(e, pe + 20);
            if (nsec == 0 || nsec > 96) return null;
            var l = new List<long[]>();
            int debutTables = pe + 24 + tailleOpt;
            for (int i = 0; i < nsec; i++) {
                int p = debutTables + i * 40;
                if (p + 40 > e.Length) return null;
                l.Add(new long[] { BitConverter.ToUInt32(e, p + 20), BitConverter.ToUInt32(e, p + 16) });
            }
            return l;
        }

        /// <summary>
        /// Estimates the on-disk length of a program from its first bytes: the farthest end of any
        /// section's raw data, extended by the certificate table, whose directory entry holds a
        /// file offset rather than a virtual address. Returns 0 when no size is found or the result
        /// reaches 2 GiB.
        /// </summary>
        private static long TaillePE(byte[] e) {
            List<long[]> ss = SectionsPE(e);
            if (ss == null) return 0;
            long fin = 0;
            foreach (long[] s in ss) fin = Math.Max(fin, s[0] + s[1]);
            try {
                int opt = BitConverter.ToInt32(e, 60) + 24;
                bool pe64 = BitConverter.ToUInt16(e, opt) == 0x20B;
                int rep = opt + (pe64 ? 112 : 96);
                if (rep + 40 <= e.Length) {
                    long cert = BitConverter.ToUInt32(e, rep + 32);
                    long tailleCert = BitConverter.ToUInt32(e, rep + 36);
                    if (cert > 0) fin = Math.Max(fin, cert + tailleCert);
                }
            } catch { }
            return fin <= 0 || fin >= 2147483648L ? 0 : fin;
        }

        /// <summary>
        /// Ranges under 2 MiB never count as empty. Otherwise 32 blocks of 64 KiB are sampled,
        /// evenly spaced from the start to 64 KiB before the end; a block with entropy below 1 bit
        /// per byte counts as filler, and at least 30 of the 32 must be. Example: for 0 to 64 MiB
        /// the samples sit at i times (64 MiB - 64 KiB) / 31.
        /// </summary>
        private static bool ZoneVide(Stream s, long debut, long fin) {
            if (fin - debut < 2 * 1024 * 1024) return false;
            int vides = 0;
            for (int i = 0; i < 32; i++) {
                long pos = debut + (fin - debut - 65536) * i / 31;
                byte[] b = LireBloc(s, pos, 65536);
                if (b.Length > 0 && Entropie(b, 0, b.Length) < 1) vides++;
            }
            return vides >= 30;
        }

        /// <summary>
        /// Flags a large program whose bulk is filler. Either the data after the last section is at
        /// least 32 MiB, more than half the file and mostly empty, or a single section meets the
        /// same three conditions on its own span.
        /// </summary>
        private static void Rembourrage(Verdict v, Stream s, byte[] tete) {
            List<long[]> ss = SectionsPE(tete);
            if (ss == null) return;
            long fin = 0;
            foreach (long[] sec in ss) fin = Math.Max(fin, sec[0] + sec[1]);
            long reste = s.Length - fin;
            bool gonfle = reste >= 32L * 1024 * 1024 && reste > s.Length / 2 && ZoneVide(s, fin, s.Length);
            foreach (long[] sec in ss)
                if (!gonfle && sec[1] >= 32L * 1024 * 1024 && sec[1] > s.Length / 2 && ZoneVide(s, sec[0], Math.Min(s.Length, sec[0] + sec[1])))
                    gonfle = true;
            if (gonfle) v.Ajouter(40, "T1027.001", Rembourre(s.Length));
        }

        // Fichier trop grand pour tenir en mémoire : on n'en lit que le début, ou on le parcourt comme conteneur.
        private static void AnalyserGrand(Verdict v, string chemin) {
            if (SignatureConnue(v)) return;
            string nom = Path.GetFileName(chemin);
            string ext = Path.GetExtension(nom).ToLowerInvariant();
            using (var fs = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                byte[] tete = LireBloc(fs, 0, MaxEnMemoire);
                if (tete.Length < 2) return;
                string virus = BaseVirale.ParContenu(tete);
                if (virus != null) { Menace(v, virus, Textes.T("Motif de virus connu (ClamAV)") + " : " + virus); return; }
                // The PE header analysis sees only the head buffer; the padding check gets the
                // stream, so it can sample the whole file.
                if (tete[0] == 'M' && tete[1] == 'Z') { AnalyserPE(v, tete, chemin, nom); Rembourrage(v, fs, tete); return; }
                if (EstZip(tete)) { AnalyserZip(v, fs, nom, 0); return; }
                if (AnalyserConteneur(v, fs, tete, nom, 0)) return;
                if (ExtScripts.Contains(ext)) {
                    // Scripts are rebuilt as their first 16 MiB, a newline and their last 4 MiB.
                    // Files here are over 64 MiB, so the two parts never overlap. The path is
                    // passed as null, so this pass does no signature queries.
                    byte[] debut = LireBloc(fs, 0, 16 * 1024 * 1024);
                    byte[] fin = LireBloc(fs, fs.Length - 4 * 1024 * 1024, 4 * 1024 * 1024);
                    byte[] t = new byte[debut.Length + 1 + fin.Length];
                    Buffer.BlockCopy(debut, 0, t, 0, debut.Length);
                    t[debut.Length] = (byte)'\n';
                    Buffer.BlockCopy(fin, 0, t, debut.Length + 1, fin.Length);
                    AnalyserContenu(v, nom, t, null, 0);
                    return;
                }
                // The head is analysed with the real path, so a PE-like or text file over 64 MiB
                // is still checked through its first 64 MiB.
                AnalyserContenu(v, nom, tete, chemin, 0);
            }
        }

        /// <summary>
        /// Only the first 16 MiB is scanned, as lowercased ASCII. Macros count only when "vba"
        /// appears together with one of the module markers, and only then do the macro rules run.
        /// </summary>
        private static void AnalyserOle(Verdict v, byte[] o) {
            string texte = TexteAscii(o, Math.Min(o.Length, 16 * 1024 * 1024));
            if (texte.Contains("vba") && (texte.Contains("attribut") || texte.Contains("thisdocument") || texte.Contains("thisworkbook"))) {
                v.Ajouter(10, "T1137", Textes.T("Document avec macros"));
                AnalyserTexte(v, texte, "macro");
            }
        }

        /// <summary>
        /// True when the blob starts with one of five image headers; embedded images in a notebook
        /// are skipped without analysis.
        /// </summary>
        private static bool Image(byte[] b) {
            return Commence(b, 0, new byte[] { 0x89, 0x50, 0x4E, 0x47 }) || Commence(b, 0, new byte[] { 0xFF, 0xD8, 0xFF })
                || Commence(b, 0, "GIF8") || Commence(b, 0, "BM") || Commence(b, 0, new byte[] { 0xD7, 0xCD, 0xC6, 0x9A });
        }

        /// <summary>
        /// Finds up to 100 embedded objects. A hit whose length is missing, non-positive or past
        /// the buffer end is skipped by moving 16 bytes on, and the search resumes there. A valid
        /// object is copied up to 32 MiB and the search resumes after its full declared length.
        /// Programs add 40 and, at depth 0 or 1, are analysed as "objet-N.exe" and folded in. Other
        /// non-image blobs add 30 and run both the script and the command rules when they contain
        /// any script marker.
        /// </summary>
        private static void AnalyserOneNote(Verdict v, byte[] o, int profondeur) {
            int pos = 0, objets = 0;
            while ((pos = Chercher(o, GuidFichierOneNote, pos)) >= 0 && objets < 100) {
                long taille = pos + 24 <= o.Length ? BitConverter.ToInt64(o, pos + 16) : -1;
                int debut = pos + 36;
                if (taille <= 0 || debut + taille > o.Length) { pos += 16; continue; }
                objets++;
                byte[] e = new byte[Math.Min(taille, 32L * 1024 * 1024)];
                Buffer.BlockCopy(o, debut, e, 0, e.Length);
                pos = debut + (int)taille;
                if (e.Length < 2 || Image(e)) continue;
                if (e[0] == 'M' && e[1] == 'Z') {
                    v.Ajouter(40, "T1566.001", Textes.T("Programme incorporé dans un bloc-notes OneNote"));
                    if (profondeur < 2) {
                        var vi = new Verdict();
                        Empreintes(vi, e);
                        AnalyserContenu(vi, "objet-" + objets + ".exe", e, null, profondeur + 1);
                        Conclure(vi);
                        Replier(v, vi, "OneNote");
                    }
                }
                else {
                    string t = Decoder(e).ToLowerInvariant();
                    if (MarqueursScript.Any(m => t.Contains(m))) {
                        v.Ajouter(30, "T1566.001", Textes.T("Script incorporé dans un bloc-notes OneNote"));
                        AnalyserTexte(v, t, "script");
                        AnalyserTexte(v, t, "cmd");
                    }
                }
            }
        }

        /// <summary>
        /// Compiled help always adds 10, then only the script rules run over the first 16 MiB as
        /// lowercased ASCII.
        /// </summary>
        private static void AnalyserChm(Verdict v, byte[] o) {
            v.Ajouter(10, "T1218.001", Textes.T("Aide compilée (CHM) : peut lancer des commandes"));
            AnalyserTexte(v, TexteAscii(o, Math.Min(o.Length, 16 * 1024 * 1024)), "script");
        }

        // ---- archives et images disque --------------------------------------------------------------------
        private static void EvaluerEntrees(Verdict v, string genre, List<Entree> entrees, int profondeur) {
            int compte = 0;
            bool programme = false, raccourci = false, chiffre = false;
            foreach (Entree e in entrees) {
                if (++compte > 400) break;
                string chem = (e.Nom ?? "").Replace('\\', '/');
                string nomE = chem.Substring(chem.LastIndexOf('/') + 1);
                string ext = ExtensionSure(nomE);
                bool executable = ExtExecutables.Contains(ext) || ExtScripts.Contains(ext) || ext == ".lnk";
                bool aRisque = executable || ExtArchives.Contains(ext) || ExtDocuments.Contains(ext);
                if (!aRisque) continue;
                if (executable) programme = true;
                if (ext == ".lnk") raccourci = true;
                if (DoubleExtension.IsMatch(nomE))
                    v.Ajouter(45, "T1036.007", Textes.T("Double extension trompeuse") + " : " + nomE);
                // Encrypted members are never read; only encrypted runnable ones raise the
                // password warning below.
                if (e.Chiffre) { if (executable) chiffre = true; continue; }
                // Nothing is read at depth 2 or more: members of the top container are analysed at
                // depth 1, and members of those are only listed. Zero-size entries, including
                // every 7z name, are skipped here.
                if (e.Lire == null || profondeur >= 2 || e.Taille == 0) continue;
                byte[] contenu;
                try { contenu = e.Lire(MaxEntree); } catch { continue; }
                if (contenu == null || contenu.Length == 0) continue;
                var vi = new Verdict();
                // Hashes are taken only when the whole member was read, or when its size is
                // unknown (negative); a truncated read would give a hash that matches nothing.
                if (e.Taille < 0 || contenu.Length >= e.Taille) Empreintes(vi, contenu);
                AnalyserContenu(vi, nomE, contenu, null, profondeur + 1);
                // Bloat inside an archive: an executable of at least 32 MiB whose compressed size
                // times 20 is under its real size. Example: 200 MiB stored in 5 MiB gives 100 <
                // 200, which adds 40.
                if (ExtExecutables.Contains(ext) && e.Taille >= 32L * 1024 * 1024 && e.Compresse > 0 && e.Compresse * 20 < e.Taille)
                    vi.Ajouter(40, "T1027.001", Rembourre(e.Taille));
                Conclure(vi);
                Replier(v, vi, chem);
            }
            // Summary reasons are added only for the outermost container. The "document" genre
            // gets none, and a shortcut inside a disk image weighs 25 instead of 10.
            if (programme && profondeur == 0) {
                if (genre == "archive")
                    v.Ajouter(5, "T1566.001", Textes.T("Archive contenant un programme ou un script"));
                else if (genre == "image")
                    v.Ajouter(raccourci ? 25 : 10, "T1553.005", raccourci
                        ? Textes.T("Raccourci dans une image disque (contourne la protection des fichiers téléchargés)")
                        : Textes.T("Image disque contenant un programme ou un script (contourne la protection des fichiers téléchargés)"));
            }
            if (chiffre)
                v.Ajouter(20, "T1027.013", Textes.T("Programme ou script dans une archive protégée par mot de passe (contenu non analysable)"));
        }

        /// <summary>
        /// Returns an empty array when pos is outside the stream or n is not positive, and clamps n
        /// to what remains. It sets the stream's Position on every call, so callers always pass
        /// absolute offsets and never rely on the current position. A short read at end of stream
        /// shrinks the result.
        /// </summary>
        private static byte[] LireBloc(Stream s, long pos, int n) {
            if (pos < 0 || pos >= s.Length || n <= 0) return new byte[0];
            n = (int)Math.Min(n, s.Length - pos);
            byte[] t = new byte[n]; int lu = 0, r;
            s.Position = pos;
            while (lu < n && (r = s.Read(t, lu, n - lu)) > 0) lu += r;
            if (lu < n) Array.Resize(ref t, lu);
            return t;
        }

        /// <summary>
        /// False when the pattern would run past the end or pos is negative, so callers can test
        /// headers on buffers of any length.
        /// </summary>
        private static bool Commence(byte[] o, int pos, params byte[] m) {
            if (pos < 0 || pos + m.Length > o.Length) return false;
            for (int i = 0; i < m.Length; i++) if (o[pos + i] != m[i]) return false;
            return true;
        }
        private static bool Commence(byte[] o, int pos, string ascii) { return Commence(o, pos, Encoding.ASCII.GetBytes(ascii)); }

        /// <summary>
        /// Naive scan from max(0, depuis); returns the first index where the whole pattern matches,
        /// or -1.
        /// </summary>
        private static int Chercher(byte[] o, byte[] m, int depuis) {
            for (int i = Math.Max(0, depuis); i + m.Length <= o.Length; i++) {
                if (o[i] != m[0]) continue;
                int j = 1;
                while (j < m.Length && o[i + j] == m[j]) j++;
                if (j == m.Length) return i;
            }
            return -1;
        }

        private static bool EstZip(byte[] o) { return Commence(o, 0, new byte[] { 0x50, 0x4B, 3, 4 }); }

        /// <summary>
        /// Returns true when it recognised and handled a container, which stops AnalyserContenu
        /// from trying text rules on it. Disk images are recognised by extension or by one of two
        /// header strings. ISO files are recognised by "CD001" at offset 32769, the second byte of
        /// sector 16.
        /// </summary>
        private static bool AnalyserConteneur(Verdict v, Stream s, byte[] tete, string nom, int profondeur) {
            string ext = ExtensionSure(nom);
            if (Commence(tete, 0, new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07 })) {
                bool entetesChiffres;
                List<Entree> entrees = LireRar(s, out entetesChiffres);
                if (entetesChiffres) v.Ajouter(15, "T1027.013", Textes.T("Archive chiffrée dont même les noms de fichiers sont cachés"));
                EvaluerEntrees(v, "archive", entrees, profondeur);
                return true;
            }
            if (Commence(tete, 0, new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C })) { Analyser7z(v, s, profondeur); return true; }
            bool image = ext == ".iso" || ext == ".img" || ext == ".vhd" || ext == ".vhdx"
                || Commence(tete, 0, "vhdxfile") || Commence(tete, 0, "conectix");
            bool iso = Commence(tete, 32769, "CD001");
            if (iso || image) {
                // Images over 1 GiB are reported as handled without reading any entry.
                if (s.Length > 1024L * 1024L * 1024L) return true;
                // The ISO directory tree is tried first; when it is absent or unreadable the image
                // is carved for raw programs and shortcuts.
                List<Entree> entrees = iso ? LireIso(s) : null;
                if (entrees == null) entrees = Decouper(s);
                EvaluerEntrees(v, "image", entrees, profondeur);
                return true;
            }
            return false;
        }

        // Noms des entrées chiffrées, lus dans le répertoire central de l'archive.
        private static HashSet<string> ZipChiffres(Stream s) {
            var noms = new HashSet<string>(StringComparer.Ordinal);
            try {
                long debut = Math.Max(0, s.Length - 65557);
                byte[] fin = LireBloc(s, debut, (int)(s.Length - debut));
                int eocd = -1;
                for (int i = fin.Length - 22; i >= 0; i--)
                    if (Commence(fin, i, new byte[] { 0x50, 0x4B, 5, 6 })) { eocd = i; break; }
                if (eocd < 0) return noms;
                long taille = BitConverter.ToUInt32(fin, eocd + 12);
                long pos = BitConverter.ToUInt32(fin, eocd + 16);
                if (taille > 16 * 1024 * 1024) return noms;
                byte[] rep = LireBloc(s, pos, (int)taille);
                int p = 0;
                while (p + 46 <= rep.Length && Commence(rep, p, new byte[] { 0x50, 0x4B, 1, 2 })) {
                    int drapeaux = BitConverter.ToUInt16(rep, p + 8);
                    int lNom = BitConverter.ToUInt16(rep, p + 28);
                    int lExtra = BitConverter.ToUInt16(rep, p + 30);
                    int lCommentaire = BitConverter.ToUInt16(rep, p + 32);
                    if (p + 46 + lNom > rep.Length) break;
                    if ((drapeaux & 1) != 0)
                        noms.Add(((drapeaux & 0x800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(437)).GetString(rep, p + 46, lNom));
                    p += 46 + lNom + lExtra + lCommentaire;
                }
            } catch { }
            return noms;
        }

        private static void AnalyserZip(Verdict v, byte[] o, string nom, int profondeur) {
            // The byte-array form wraps the buffer in a read-only stream so in-memory and on-disk
            // ZIP files share one code path.
            using (var ms = new MemoryStream(o, false)) AnalyserZip(v, ms, nom, profondeur);
        }
        private static void AnalyserZip(Verdict v, Stream flux, string nom, int profondeur) {
            try {
                HashSet<string> chiffres = ZipChiffres(flux);
                // ZipChiffres moved the position through LireBloc, so it must be reset before
                // ZipArchive reads. leaveOpen is true because the caller owns the stream.
                flux.Position = 0;
                using (var zip = new ZipArchive(flux, ZipArchiveMode.Read, true)) {
                    var entrees = new List<Entree>();
                    int compte = 0;
                    foreach (ZipArchiveEntry e in zip.Entries) {
                        if (++compte > 400) break;
                        string n = e.FullName.ToLowerInvariant();
                        bool chiffre = chiffres.Contains(e.FullName);
                        try {
                            // A macro project only adds 10 and runs macro rules over its
                            // lowercased ASCII, up to about 16 MiB; the project itself is not
                            // listed as an entry.
                            if (n.EndsWith("vbaproject.bin")) {
                                v.Ajouter(10, "T1137", Textes.T("Document avec macros"));
                                if (!chiffre) AnalyserTexte(v, TexteAscii(LireEntree(e, 16 * 1024 * 1024)), "macro");
                                continue;
                            }
                            // Relationship files under 200000 bytes are checked for an attached
                            // template with external target mode and an http URL. That weight is
                            // SeuilSuspect, so this one reason alone makes the file Suspect.
                            if (n.EndsWith(".rels") && e.Length < 200000 && !chiffre) {
                                string rels = Encoding.UTF8.GetString(LireEntree(e, 200000)).ToLowerInvariant();
                                if (rels.Contains("attachedtemplate") && rels.Contains("targetmode=\"external\"") && rels.Contains("http"))
                                    v.Ajouter(SeuilSuspect, "T1221", Textes.T("Modèle distant chargé à l'ouverture du document"));
                                continue;
                            }
                        } catch { continue; }
                        // The reader closes over the ZipArchiveEntry, so EvaluerEntrees must run
                        // inside this using block, while the archive is still open.
                        entrees.Add(new Entree {
                            Nom = e.FullName, Taille = e.Length, Compresse = e.CompressedLength, Chiffre = chiffre,
                            Lire = max => LireEntree(e, max)
                        });
                    }
                    EvaluerEntrees(v, ExtArchives.Contains(ExtensionSure(nom)) ? "archive" : "document", entrees, profondeur);
                }
            } catch { }
        }

        /// <summary>
        /// Reads a little-endian base-128 integer: 7 bits per byte, continuing while the top bit is
        /// set. Stops at the buffer end or after 64 bits. Example: 0x85 0x01 gives 5 + (1 &lt;&lt;
        /// 7) = 133, and q moves past both bytes.
        /// </summary>
        private static ulong Vint(byte[] b, ref int q) {
            ulong r = 0; int decal = 0;
            while (q < b.Length && decal < 64) {
                byte o = b[q++];
                r |= (ulong)(o & 0x7F) << decal;
                decal += 7;
                if ((o & 0x80) == 0) break;
            }
            return r;
        }

        /// <summary>
        /// Bytes 6 and 7 of the signature set to 1 and 0 select the newer block layout; any other
        /// value is read as the older one. Parse errors return the entries gathered so far.
        /// </summary>
        private static List<Entree> LireRar(Stream s, out bool entetesChiffres) {
            entetesChiffres = false;
            var l = new List<Entree>();
            try {
                byte[] sig = LireBloc(s, 0, 8);
                if (sig.Length >= 8 && sig[6] == 1 && sig[7] == 0) LireRar5(s, l, ref entetesChiffres);
                else LireRar4(s, l, ref entetesChiffres);
            } catch { }
            return l;
        }

        /// <summary>
        /// Each block is a 4-byte checksum, a variable-length header size and the header. Only 3
        /// bytes are read for the size, which covers 21 bits, the same range as the 2 MiB cap.
        /// Header flags bit 0 and bit 1 announce the extra-area and data-area sizes. Type 4 means
        /// the headers themselves are encrypted, and type 5 ends the archive. The loop stops after
        /// 5000 blocks.
        /// </summary>
        private static void LireRar5(Stream s, List<Entree> l, ref bool entetesChiffres) {
            long pos = 8;
            for (int n = 0; n < 5000 && pos + 7 < s.Length; n++) {
                byte[] t = LireBloc(s, pos + 4, 3);
                int q = 0;
                ulong tailleEntete = Vint(t, ref q);
                if (tailleEntete == 0 || tailleEntete > 2 * 1024 * 1024) return;
                long debutEntete = pos + 4 + q;
                byte[] h = LireBloc(s, debutEntete, (int)tailleEntete);
                if (h.Length < (int)tailleEntete) return;
                q = 0;
                ulong type = Vint(h, ref q);
                ulong drapeaux = Vint(h, ref q);
                ulong tailleExtra = (drapeaux & 1) != 0 ? Vint(h, ref q) : 0;
                ulong tailleDonnees = (drapeaux & 2) != 0 ? Vint(h, ref q) : 0;
                if (type == 4) { entetesChiffres = true; return; }
                if (type == 5) return;
                long finEntete = debutEntete + (long)tailleEntete;
                // File header fields, in order: file flags, unpacked size, attributes, optional
                // 4-byte time (flag 2) and checksum (flag 4), compression info, host system, name
                // length and name.
                if (type == 2) {
                    ulong drapFichier = Vint(h, ref q);
                    ulong taille = Vint(h, ref q);
                    Vint(h, ref q);   // attributs
                    if ((drapFichier & 2) != 0) q += 4;
                    if ((drapFichier & 4) != 0) q += 4;
                    ulong compression = Vint(h, ref q);
                    Vint(h, ref q);   // système d'origine
                    int lNom = (int)Vint(h, ref q);
                    if (q + lNom > h.Length) return;
                    string nom = Encoding.UTF8.GetString(h, q, lNom);
                    bool chiffre = false;
                    // The extra area sits at the end of the header and holds records of size then
                    // type; type 1 marks an encrypted file. The walk stops on a zero size or on a
                    // record that does not move forward.
                    int w = (int)tailleEntete - (int)tailleExtra;
                    while (tailleExtra > 0 && w >= 0 && w < h.Length) {
                        int avant = w;
                        ulong tailleEnreg = Vint(h, ref w);
                        int apres = w;
                        ulong typeEnreg = Vint(h, ref w);
                        if (typeEnreg == 1) chiffre = true;
                        if (tailleEnreg == 0) break;
                        w = apres + (int)tailleEnreg;
                        if (w <= avant) break;
                    }
                    // Compression-method bits 7 to 9 equal to zero mean stored data, which is the
                    // only case given a reader, since the bytes can then be returned as they are.
                    bool stocke = ((compression >> 7) & 7) == 0;
                    // File flag bit 0 marks a directory, which is not listed.
                    if ((drapFichier & 1) == 0) {
                        long debut = finEntete;
                        long tailleC = (long)tailleDonnees;
                        l.Add(new Entree {
                            Nom = nom, Taille = (long)taille, Compresse = tailleC, Chiffre = chiffre,
                            Lire = stocke && !chiffre ? (Func<int, byte[]>)(max => LireBloc(s, debut, (int)Math.Min(tailleC, max))) : null
                        });
                    }
                }
                pos = finEntete + (long)tailleDonnees;
            }
        }

        /// <summary>
        /// Each block starts with a 7-byte base header: checksum (2), type at 2, flags at 3 and
        /// header size at 5. Flag 0x8000 adds a 4-byte data size after it. A main header (0x73)
        /// with flag 0x80 means encrypted headers, and 0x7B ends the archive.
        /// </summary>
        private static void LireRar4(Stream s, List<Entree> l, ref bool entetesChiffres) {
            long pos = 7;
            for (int n = 0; n < 5000 && pos + 7 <= s.Length; n++) {
                byte[] t = LireBloc(s, pos, 7);
                if (t.Length < 7) return;
                int type = t[2];
                int drapeaux = BitConverter.ToUInt16(t, 3);
                int tailleEntete = BitConverter.ToUInt16(t, 5);
                if (tailleEntete < 7) return;
                long tailleAjout = 0;
                if ((drapeaux & 0x8000) != 0) {
                    byte[] a = LireBloc(s, pos + 7, 4);
                    if (a.Length < 4) return;
                    tailleAjout = BitConverter.ToUInt32(a, 0);
                }
                if (type == 0x73 && (drapeaux & 0x80) != 0) { entetesChiffres = true; return; }
                if (type == 0x7B) return;
                // File header: packed size at 7, unpacked size at 11, method at 25, name length at
                // 26, name at 32. Flag 0x100 adds high 32-bit halves at 32 and 36 and moves the
                // name to 40. The name stops at the first NUL, so any second encoded name after it
                // is ignored.
                if (type == 0x74) {
                    byte[] h = LireBloc(s, pos, tailleEntete);
                    if (h.Length < 32) return;
                    long tailleC = BitConverter.ToUInt32(h, 7);
                    long taille = BitConverter.ToUInt32(h, 11);
                    int methode = h[25];
                    int lNom = BitConverter.ToUInt16(h, 26);
                    int p = 32;
                    if ((drapeaux & 0x100) != 0 && h.Length >= 40) {
                        tailleC |= (long)BitConverter.ToUInt32(h, 32) << 32;
                        taille |= (long)BitConverter.ToUInt32(h, 36) << 32;
                        p = 40;
                    }
                    if (p + lNom > h.Length) return;
                    int fin = p;
                    while (fin < p + lNom && h[fin] != 0) fin++;
                    string nom = Encoding.UTF8.GetString(h, p, fin - p);
                    // Flag 4 marks encryption and flags & 0xE0 equal to 0xE0 a directory. Method
                    // 0x30 is stored data, the only case read back.
                    bool chiffre = (drapeaux & 4) != 0;
                    bool dossier = (drapeaux & 0xE0) == 0xE0;
                    long debut = pos + tailleEntete;
                    if (!dossier)
                        l.Add(new Entree {
                            Nom = nom, Taille = taille, Compresse = tailleC, Chiffre = chiffre,
                            Lire = methode == 0x30 && !chiffre ? (Func<int, byte[]>)(max => LireBloc(s, debut, (int)Math.Min(tailleC, max))) : null
                        });
                    // For file blocks the data to skip is the full 64-bit packed size rather than
                    // the 32-bit add size read earlier.
                    tailleAjout = tailleC;
                }
                pos += tailleEntete + tailleAjout;
            }
        }

        /// <summary>
        /// The start header gives the next-header offset at 12 and its size at 20, measured from
        /// byte 32, with headers above 4 MiB ignored. A first byte of 0x17 is an encoded header
        /// whose names cannot be read; if the four-byte marker in aes occurs there, that one reason
        /// is added. Only a first byte of 1, a plain header, is searched for names.
        /// </summary>
        private static void Analyser7z(Verdict v, Stream s, int profondeur) {
            try {
                byte[] aes = { 0x06, 0xF1, 0x07, 0x01 };
                byte[] tete = LireBloc(s, 0, 32);
                if (tete.Length < 32) return;
                long decalage = BitConverter.ToInt64(tete, 12);
                long taille = BitConverter.ToInt64(tete, 20);
                if (decalage < 0 || taille <= 0 || taille > 4 * 1024 * 1024) return;
                byte[] entete = LireBloc(s, 32 + decalage, (int)taille);
                if (entete.Length == 0) return;
                if (entete[0] == 0x17) {
                    if (Chercher(entete, aes, 0) >= 0)
                        v.Ajouter(15, "T1027.013", Textes.T("Archive chiffrée dont même les noms de fichiers sont cachés"));
                    return;
                }
                if (entete[0] != 1) return;
                var entrees = new List<Entree>();
                // Names are UTF-16 text at an unknown alignment, so both byte offsets are decoded,
                // with & -2 rounding the length down to an even count. Fragments between NULs are
                // kept when NomFichier accepts them. The entries have no size or reader, so only
                // their names are judged.
                for (int decal = 0; decal < 2; decal++) {
                    string texte = Encoding.Unicode.GetString(entete, decal, (entete.Length - decal) & -2);
                    foreach (string n in texte.Split('\0'))
                        if (NomFichier.IsMatch(n)) entrees.Add(new Entree { Nom = n });
                }
                bool chiffre = Chercher(entete, aes, 0) >= 0;
                foreach (Entree e in entrees) e.Chiffre = chiffre;
                EvaluerEntrees(v, "archive", entrees, profondeur);
            } catch { }
        }

        /// <summary>
        /// Reads volume descriptors from sectors 16 to 63 (2048 bytes each) until one lacks "CD001"
        /// or has type 255. The primary descriptor (type 1) gives the root extent at 158 and size
        /// at 166. A supplementary descriptor carrying a Joliet escape sequence replaces it and
        /// ends the search, so Unicode names are preferred. Returns null when no root is found or
        /// on any error, so the caller falls back to carving.
        /// </summary>
        private static List<Entree> LireIso(Stream s) {
            try {
                long racine = -1, tailleRacine = 0;
                bool joliet = false;
                for (int secteur = 16; secteur < 64; secteur++) {
                    byte[] d = LireBloc(s, secteur * 2048L, 2048);
                    if (d.Length < 2048 || !Commence(d, 1, "CD001") || d[0] == 255) break;
                    bool estJoliet = d[0] == 2 && d[88] == 0x25 && d[89] == 0x2F && (d[90] == 0x40 || d[90] == 0x43 || d[90] == 0x45);
                    if ((d[0] == 1 && racine < 0) || estJoliet) {
                        racine = BitConverter.ToUInt32(d, 158);
                        tailleRacine = BitConverter.ToUInt32(d, 166);
                        joliet = estJoliet;
                        if (estJoliet) break;
                    }
                }
                if (racine < 0) return null;
                var entrees = new List<Entree>();
                var pile = new Stack<Tuple<long, long, string, int>>();
                pile.Push(Tuple.Create(racine, tailleRacine, "", 0));
                var vus = new HashSet<long>();
                // Depth-first walk with a stack of (extent, size, path, depth). It stops once 2000
                // files are listed, skips extents already seen and directories over 16 MiB, and
                // descends at most 8 levels.
                while (pile.Count > 0 && entrees.Count < 2000) {
                    var dossier = pile.Pop();
                    if (!vus.Add(dossier.Item1) || dossier.Item2 <= 0 || dossier.Item2 > 16 * 1024 * 1024) continue;
                    byte[] b = LireBloc(s, dossier.Item1 * 2048L, (int)dossier.Item2);
                    int p = 0;
                    while (p < b.Length) {
                        int lg = b[p];
                        // A zero length byte means the rest of the sector is padding, since
                        // records never cross a 2048-byte boundary, so the scan jumps to the next
                        // sector.
                        if (lg == 0) { p = (p / 2048 + 1) * 2048; continue; }
                        if (lg < 34 || p + lg > b.Length) break;
                        long extent = BitConverter.ToUInt32(b, p + 2);
                        long taille = BitConverter.ToUInt32(b, p + 10);
                        int drapeaux = b[p + 25];
                        int lNom = b[p + 32];
                        // Record fields: extent at +2, size at +10, flags at +25 (bit 1 means
                        // directory), name length at +32, name at +33. One-byte names 0 and 1 are
                        // the self and parent entries and are skipped. Joliet names are big-endian
                        // UTF-16. The ";1" version suffix and trailing dots are removed.
                        if (33 + lNom <= lg && (lNom != 1 || (b[p + 33] != 0 && b[p + 33] != 1))) {
                            string nom = joliet ? Encoding.BigEndianUnicode.GetString(b, p + 33, lNom & -2) : Encoding.ASCII.GetString(b, p + 33, lNom);
                            int pv = nom.IndexOf(';');
                            if (pv >= 0) nom = nom.Substring(0, pv);
                            nom = nom.TrimEnd('.');
                            string chemin = dossier.Item3 + "/" + nom;
                            if ((drapeaux & 2) != 0) {
                                if (dossier.Item4 < 8) pile.Push(Tuple.Create(extent, taille, chemin, dossier.Item4 + 1));
                            }
                            else {
                                long debut = extent * 2048L;
                                entrees.Add(new Entree { Nom = chemin.TrimStart('/'), Taille = taille, Lire = max => LireBloc(s, debut, (int)Math.Min(taille, max)) });
                            }
                        }
                        p += lg;
                    }
                }
                return entrees;
            } catch { return null; }
        }

        // Image disque sans système de fichiers lisible : recherche des programmes et raccourcis à l'état brut.
        private static List<Entree> Decouper(Stream s) {
            var l = new List<Entree>();
            long fin = Math.Min(s.Length, 512L * 1024 * 1024);
            int programmes = 0, raccourcis = 0;
            for (long pos = 0; pos < fin && l.Count < 50; pos += 1024 * 1024) {
                byte[] b = LireBloc(s, pos, 1024 * 1024 + 4096);
                for (int i = 0; i < Math.Min(b.Length, 1024 * 1024) && l.Count < 50; i += 512) {
                    if (b[i] == 'M' && i + 64 <= b.Length && b[i + 1] == 'Z') {
                        int pe = BitConverter.ToInt32(b, i + 60);
                        if (pe >= 64 && pe < 4096 && i + pe + 4 <= b.Length && Commence(b, i + pe, new byte[] { 0x50, 0x45, 0, 0 })) {
                            long debut = pos + i;
                            long taille = TaillePE(LireBloc(s, debut, 8192));
                            if (taille > 0 && debut + taille <= s.Length)
                                l.Add(new Entree { Nom = "programme-" + (++programmes) + ".exe", Taille = taille,
                                    Lire = m => LireBloc(s, debut, (int)Math.Min(taille, m)) });
                        }
                    }
                    else if (b[i] == 0x4C && Commence(b, i, EnteteLnk)) {
                        long debut = pos + i;
                        l.Add(new Entree { Nom = "raccourci-" + (++raccourcis) + ".lnk", Taille = -1,
                            Lire = m => LireBloc(s, debut, Math.Min(16384, m)) });
                    }
                }
            }
            return l;
        }

        /// <summary>
        /// Copies in 64 KiB chunks and stops once more than max bytes are buffered, so the result
        /// may exceed max by up to one chunk. A complete member is at least its declared size,
        /// which is what EvaluerEntrees checks before hashing.
        /// </summary>
        private static byte[] LireEntree(ZipArchiveEntry e, int max) {
            using (Stream s = e.Open())
            using (var ms = new MemoryStream()) {
                byte[] t = new byte[65536]; int n;
                while ((n = s.Read(t, 0, t.Length)) > 0) { ms.Write(t, 0, n); if (ms.Length > max) break; }
                return ms.ToArray();
            }
        }

        // Fichier entier dans un tampon, pour les fonctions qui ont besoin de la totalité des données.
        public static byte[] LireCompletement(string chemin) {
            using (var fs = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                byte[] t = new byte[fs.Length]; int pos = 0, n;
                while (pos < t.Length && (n = fs.Read(t, pos, t.Length - pos)) > 0) pos += n;
                return t;
            }
        }

        public static string Sha256(byte[] b) { using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(b)); }
        public static string Sha256Fichier(string chemin) {
            using (SHA256 h = SHA256.Create())
            using (var fs = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return Hex(h.ComputeHash(fs));
        }
        /// <summary>
        /// Lowercase, two digits per byte, matching the lowercased keys that AjouterLigne stores.
        /// </summary>
        private static string Hex(byte[] b) {
            var s = new StringBuilder(b.Length * 2);
            foreach (byte x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }

        /// <summary>
        /// Shannon entropy in bits per byte, from 0 for a single repeated value to 8 for all 256
        /// values equally often. Two values in equal halves give 1. The range is clipped at the
        /// buffer end and the proportions use the clipped count.
        /// </summary>
        public static double Entropie(byte[] b, int debut, int longueur) {
            if (longueur <= 0) return 0;
            int[] c = new int[256];
            int fin = Math.Min(b.Length, debut + longueur);
            for (int i = debut; i < fin; i++) c[b[i]]++;
            double e = 0, n = fin - debut;
            foreach (int x in c) if (x > 0) { double p = x / n; e -= p * Math.Log(p, 2); }
            return e;
        }

        /// <summary>
        /// A UTF-16LE byte-order mark or a UTF-8 one is stripped before decoding; without either,
        /// the bytes are read as UTF-8.
        /// </summary>
        private static string Decoder(byte[] o) {
            if (o.Length >= 2 && o[0] == 0xFF && o[1] == 0xFE) return Encoding.Unicode.GetString(o, 2, o.Length - 2);
            if (o.Length >= 3 && o[0] == 0xEF && o[1] == 0xBB && o[2] == 0xBF) return Encoding.UTF8.GetString(o, 3, o.Length - 3);
            return Encoding.UTF8.GetString(o);
        }
        private static string TexteAscii(byte[] o) { return TexteAscii(o, o.Length); }
        /// <summary>
        /// Keeps printable ASCII (32 to 126) lowercased and turns every other byte into a newline.
        /// The output has the same length as the input, and rules cannot match across binary bytes.
        /// limite must not exceed the array length.
        /// </summary>
        private static string TexteAscii(byte[] o, int limite) {
            var s = new StringBuilder(limite);
            for (int i = 0; i < limite; i++) { byte b = o[i]; s.Append(b >= 32 && b < 127 ? char.ToLowerInvariant((char)b) : '\n'); }
            return s.ToString();
        }
        private static string TexteUtf16(byte[] o, int debut) { return TexteUtf16(o, debut, o.Length); }
        /// <summary>
        /// Takes 2-byte steps from debut and keeps a pair only when its first byte is printable
        /// ASCII and its second is zero, i.e. little-endian UTF-16 text. Each run of kept
        /// characters is followed by exactly one newline. The capacity limite / 4 is only an
        /// initial size.
        /// </summary>
        private static string TexteUtf16(byte[] o, int debut, int limite) {
            var s = new StringBuilder(limite / 4); bool dansMot = false;
            for (int i = debut; i + 1 < limite; i += 2) {
                if (o[i] >= 32 && o[i] < 127 && o[i + 1] == 0) { s.Append(char.ToLowerInvariant((char)o[i])); dansMot = true; }
                else if (dansMot) { s.Append('\n'); dansMot = false; }
            }
            return s.ToString();
        }
    }
}
