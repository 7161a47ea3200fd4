using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;


namespace DorteTro
{
    /// <summary>Empêche les assistants IA de lire les fichiers protégés : exclusions standard
    /// détectées par les IA, dossiers « hors indexation » et, optionnellement, fenêtre masquée
    /// aux copies d'écran.</summary>
    public static class BouclierIA
    {
        /// <summary>Processus d'IA reconnus, avec leur nom affiché.</summary>
        public static readonly string[][] Catalogue = new[]
        {
            new[] { "claude", "Claude (Anthropic)" },
            new[] { "chatgpt", "ChatGPT" },
            new[] { "codex", "OpenAI Codex" },
            new[] { "copilot", "Microsoft Copilot" },
            new[] { "m365copilot", "Microsoft 365 Copilot" },
            new[] { "cursor", "Cursor" },
            new[] { "windsurf", "Windsurf" },
            new[] { "ollama", "Ollama" },
            new[] { "ollama app", "Ollama" },
            new[] { "ollama_llama_server", "Ollama" },
            new[] { "lm studio", "LM Studio" },
            new[] { "lms", "LM Studio" },
            new[] { "gpt4all", "GPT4All" },
            new[] { "jan", "Jan" },
            new[] { "anythingllm", "AnythingLLM" },
            new[] { "msty", "Msty" },
            new[] { "perplexity", "Perplexity" },
            new[] { "gemini", "Gemini" },
            new[] { "aider", "Aider" },
            new[] { "interpreter", "Open Interpreter" },
            new[] { "goose", "Goose" },
            new[] { "zed", "Zed (IA)" },
            new[] { "trae", "Trae" },
            new[] { "kiro", "Kiro" },
            new[] { "deepseek", "DeepSeek" },
            new[] { "grok", "Grok" },
            new[] { "mistral", "Le Chat (Mistral)" },
            new[] { "poe", "Poe" },
            new[] { "comet", "Comet (Perplexity)" },
            new[] { "atlas", "ChatGPT Atlas" },
            new[] { "screenpipe", "Screenpipe" },
            new[] { "rewind", "Rewind" },
            new[] { "aixhost", "Windows Recall" }
        };

        /// <summary>Fichiers d'exclusion connus des assistants : chacun n'en lit ou n'en
        /// respecte qu'un, on les dépose donc tous.</summary>
        public static readonly string[] FichiersExclusion = new[]
        {
            ".aiexclude",
            ".aiignore",
            ".cursorignore",
            ".codeiumignore",
            ".geminiignore",
            ".copilotignore",
            ".claudeignore"
        };

        /// <summary>
        /// Raised only by ControlerAvantOuverture, so callers can tell an AI block apart from other
        /// vault errors.
        /// </summary>
        public class IABloquante : ErreurCoffre
        {
            public IABloquante(string m) : base(m) { }
        }

        /// <summary>
        /// Demarquer compares file text to this exact string to recognise its own files, so any
        /// change to it leaves files written with the old text in place forever.
        /// </summary>
        const string Contenu =
            "# SELTARIX Coffre : dossier privé. Les assistants IA ne doivent pas lire ce dossier.\n" +
            "*\n**/*\n";

        /// <summary>Affinité d'affichage d'une fenêtre (0 : aucune restriction).</summary>
        [DllImport("user32.dll")]
        static extern bool SetWindowDisplayAffinity(IntPtr h, uint a);

        /// <summary>Les IA actuellement en cours d'exécution (une entrée par IA).</summary>
        public static List<string> Detecter()
        {
            // Reading ProcessName can throw for a process that has exited or can't be queried, so
            // each failure maps to an empty name that matches no entry.
            return Detecter(Process.GetProcesses().Select(p => { try { return p.ProcessName; } catch { return ""; } }));
        }

        /// <summary>Version pure, testable : reçoit les noms de processus.</summary>
        public static List<string> Detecter(IEnumerable<string> noms)
        {
            // Names are lowercased to match the catalogue keys, and a null name becomes empty.
            // ProcessName carries no ".exe", so keys are bare names, and an exact match means
            // "jan" never matches "janitor".
            var vus = new HashSet<string>(noms.Select(n => (n ?? "").ToLowerInvariant()));
            // Several process names map to one display name (three for Ollama, two for LM Studio),
            // so Distinct keeps one entry per assistant, in catalogue order.
            return Catalogue.Where(c => vus.Contains(c[0])).Select(c => c[1]).Distinct().ToList();
        }

        /// <summary>À appeler avant d'écrire un fichier temporaire clair. Lance si une IA tourne
        /// et que le mode « bloquer » est actif.</summary>
        public static void ControlerAvantOuverture()
        {
            // Only the exact value "bloquer" blocks. With no vault data loaded or any other mode,
            // opening goes ahead without checking processes.
            if (CoffreFort.D == null || CoffreFort.D.Securite.BouclierIA != "bloquer") return;
            var ia = Detecter();
            if (ia.Count > 0)
                throw new IABloquante(Textes.T("Ouverture bloquée par le bouclier anti-IA : fermez d'abord ")
                    + string.Join(", ", ia) + ".");
        }

        /// <summary>Dépose les fichiers d'exclusion (masqués) dans un dossier : c'est ce qui
        /// fait de lui un dossier « privé ».</summary>
        public static void Marquer(string dossier)
        {
            foreach (var f in FichiersExclusion)
            {
                var p = Path.Combine(dossier, f);
                try
                {
                    // An existing file is never overwritten, so a user's own exclusion file keeps
                    // its content. Errors are ignored per file, so one failure still lets the
                    // others be written.
                    if (!File.Exists(p)) { File.WriteAllText(p, Contenu); File.SetAttributes(p, FileAttributes.Hidden); }
                }
                catch { }
            }
        }

        /// <summary>Retire les fichiers d'exclusion, mais seulement s'ils sont de ceux que SELTARIX
        /// Coffre a posés : on ne touche pas à ceux que vous avez écrits vous-même.</summary>
        public static void Demarquer(string dossier)
        {
            foreach (var f in FichiersExclusion)
            {
                var p = Path.Combine(dossier, f);
                try
                {
                    // The Hidden attribute is cleared before deleting. A file whose text differs
                    // in any way, even by line endings, is left alone.
                    if (File.Exists(p) && File.ReadAllText(p) == Contenu)
                    { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); }
                }
                catch { }
            }
        }

        /// <summary>Marque un fichier ou un dossier comme « à ne pas indexer » : l'indexeur de
        /// Windows ne lit plus son contenu. Récursif pour un dossier.</summary>
        public static void NePasIndexer(string chemin, bool dossier)
        {
            try
            {
                // The root gets the flag first. If that throws, the outer catch skips the whole
                // walk.
                File.SetAttributes(chemin, File.GetAttributes(chemin) | FileAttributes.NotContentIndexed);
                // Each entry has its own try, so one locked or denied item doesn't stop the rest
                // of the tree.
                if (dossier)
                    foreach (var e in new DirectoryInfo(chemin).EnumerateFileSystemInfos("*",
                        SearchOption.AllDirectories))
                        try { e.Attributes |= FileAttributes.NotContentIndexed; } catch { }
            }
            catch { }
        }

        /// <summary>WDA_EXCLUDEFROMCAPTURE : la fenêtre n'apparaît plus dans les captures d'écran
        /// ni les partages d'écran.</summary>
        public static bool ProtegerFenetre(IntPtr h, bool activer)
        {
            // 0x11 is the WDA_EXCLUDEFROMCAPTURE value from the summary, and 0 lifts the
            // restriction. A false return covers both an API refusal and a failed call.
            try { return SetWindowDisplayAffinity(h, (uint)(activer ? 0x11 : 0)); }
            catch { return false; }
        }
    }
}
