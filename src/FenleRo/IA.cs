using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace FenleRo
{
    /// <summary>
    /// Observation des intelligences artificielles.
    ///
    /// Les services d'IA sont reconnus par leurs processus, leurs lignes de commande,
    /// les bibliothèques d'inférence chargées, les connexions réseau, le cache DNS et
    /// la charge de la carte graphique. Chaque détection reçoit une action selon le
    /// profil choisi ou la règle propre au service : autoriser, signaler, demander ou
    /// empêcher. Le blocage central (table des hôtes, politiques des navigateurs,
    /// pare-feu) s'applique à part.
    /// </summary>
    internal static class IA
    {
        /// <summary>Catalogue des services d'IA reconnus (par éditeur, pas par lieu d'exécution).</summary>
        public static readonly List<ServiceIA> Catalogue = new List<ServiceIA>
        {
            new ServiceIA("chatgpt", "ChatGPT (OpenAI)", "chatbot",
                "chatgpt.com,chat.openai.com,openai.com,api.openai.com,oaiusercontent.com,sora.com",
                "chatgpt", "", ""),
            new ServiceIA("claude", "Claude (Anthropic)", "chatbot",
                "claude.ai,claude.com,anthropic.com,api.anthropic.com",
                "claude", "", "@anthropic-ai/claude-code"),
            new ServiceIA("gemini", "Google Gemini", "chatbot",
                "gemini.google.com,bard.google.com,aistudio.google.com,generativelanguage.googleapis.com,notebooklm.google.com",
                "", "", ""),
            new ServiceIA("copilot", "Microsoft Copilot", "chatbot",
                "copilot.microsoft.com,copilot.cloud.microsoft,sydney.bing.com",
                "copilot,m365copilot", "", ""),
            new ServiceIA("perplexity", "Perplexity", "chatbot",
                "perplexity.ai,www.perplexity.ai", "perplexity", "", ""),
            new ServiceIA("mistral", "Le Chat (Mistral AI)", "chatbot",
                "chat.mistral.ai,mistral.ai,api.mistral.ai", "", "", ""),
            new ServiceIA("deepseek", "DeepSeek", "chatbot",
                "deepseek.com,chat.deepseek.com,api.deepseek.com", "", "", ""),
            new ServiceIA("grok", "Grok (xAI)", "chatbot",
                "grok.com,x.ai,api.x.ai", "", "", ""),
            new ServiceIA("meta", "Meta AI", "chatbot", "meta.ai", "", "", ""),
            new ServiceIA("poe", "Poe", "chatbot", "poe.com", "poe", "", ""),
            new ServiceIA("characterai", "Character.AI", "chatbot",
                "character.ai,beta.character.ai", "", "", ""),
            new ServiceIA("pi", "Pi", "chatbot", "pi.ai", "", "", ""),
            new ServiceIA("qwen", "Qwen", "chatbot", "chat.qwen.ai,qwen.ai", "", "", ""),
            new ServiceIA("kimi", "Kimi", "chatbot", "kimi.com,kimi.moonshot.cn", "", "", ""),
            new ServiceIA("you", "You.com / Phind", "chatbot",
                "you.com,phind.com", "", "", ""),
            new ServiceIA("huggingchat", "Hugging Face", "chatbot", "huggingface.co,hf.co", "", "", ""),
            new ServiceIA("chatbox", "Clients de chat IA (Chatbox, Cherry Studio, Msty)", "chatbot",
                "", "chatbox,cherry studio,msty", "", ""),

            new ServiceIA("midjourney", "Midjourney", "image", "midjourney.com", "", "", ""),
            new ServiceIA("imagesia", "Générateurs d'images (Leonardo, Ideogram, Krea, Playground)", "image",
                "leonardo.ai,ideogram.ai,krea.ai,playground.com,stability.ai,dreamstudio.ai,firefly.adobe.com",
                "", "", ""),
            new ServiceIA("videoia", "Générateurs de vidéo (Runway, Pika, Luma, Kling, HeyGen)", "image",
                "runwayml.com,pika.art,lumalabs.ai,klingai.com,heygen.com,synthesia.io",
                "", "", ""),
            new ServiceIA("audioia", "Voix et musique IA (ElevenLabs, Suno, Udio)", "image",
                "elevenlabs.io,suno.com,suno.ai,udio.com", "", "", ""),

            new ServiceIA("cursor", "Cursor", "code", "cursor.com,cursor.sh,api2.cursor.sh",
                "cursor", "", ""),
            new ServiceIA("windsurf", "Windsurf / Codeium", "code", "windsurf.com,codeium.com",
                "windsurf", "", ""),
            new ServiceIA("githubcopilot", "GitHub Copilot", "code",
                "githubcopilot.com,api.githubcopilot.com,copilot-proxy.githubusercontent.com", "", "", ""),
            new ServiceIA("codegen", "Générateurs d'applications (Replit, Bolt, v0, Lovable)", "code",
                "replit.com,bolt.new,v0.dev,v0.app,lovable.dev", "", "", ""),

            new ServiceIA("ecriture", "Rédaction IA (Jasper, Writesonic, Copy.ai, QuillBot)", "ecriture",
                "jasper.ai,writesonic.com,copy.ai,quillbot.com", "", "", ""),

            new ServiceIA("agents", "Agents autonomes (Manus, Genspark, AutoGPT, Open Interpreter)",
                "agent", "manus.im,genspark.ai,agpt.co", "autogpt,interpreter", "",
                "autogpt,open-interpreter,open_interpreter,interpreter --os,crewai,langgraph"),

            // Modèles locaux : le trafic ne quitte pas la machine, ils se repèrent par
            // leurs processus, leurs ports d'API et leurs lignes de commande.
            new ServiceIA("ollama", "Ollama (modèles locaux)", "local", "ollama.com",
                "ollama,ollama app,ollama_llama_server", "11434", "ollama"),
            new ServiceIA("lmstudio", "LM Studio", "local", "lmstudio.ai", "lm studio,lms", "1234", ""),
            new ServiceIA("gpt4all", "GPT4All", "local", "gpt4all.io", "gpt4all", "4891", ""),
            new ServiceIA("jan", "Jan", "local", "jan.ai", "jan", "1337", ""),
            new ServiceIA("koboldcpp", "KoboldCpp", "local", "", "koboldcpp", "5001", "koboldcpp"),
            new ServiceIA("llamacpp", "llama.cpp / LocalAI / vLLM", "local", "", "llama-server,llama-cli,local-ai,llamafile",
                "8080", "llama-server,llama_cpp,llamafile,vllm,local-ai,text-generation-launcher"),
            new ServiceIA("webui", "Interfaces locales (Open WebUI, text-generation-webui, AnythingLLM)", "local",
                "", "anythingllm,open-webui", "7860,3000",
                "open-webui,text-generation-webui,oobabooga,server.py --model,anythingllm"),
            new ServiceIA("sdlocal", "Images locales (ComfyUI, Stable Diffusion WebUI, Fooocus)", "local", "",
                "comfyui", "8188,7861", "comfyui,stable-diffusion-webui,webui.py,launch.py --xformers,fooocus,invokeai"),

            // L'IA agentique qui prend la main sur le poste (clavier, souris, écran) :
            // reconnue par les bibliothèques d'automatisation citées en ligne de commande.
            new ServiceIA("pilotage", "Agent qui pilote le PC (clavier, souris, écran)", "pilotage", "", "",
                "", "pyautogui,pynput,pywinauto,playwright,selenium,puppeteer,browser-use,browser_use,computer-use,computer_use,agent-s,uiautomation,autoit3"),
        };

        /// <summary>
        /// Linear search by identifier that returns null for an unknown id; ActionReglee copes with
        /// that by falling back to the chatbot category.
        /// </summary>
        public static ServiceIA Service(string id) => Catalogue.FirstOrDefault(s => s.Id == id);

        /// <summary>
        /// Maps a catalogue category code to a label passed through Textes.T. An unknown code is
        /// returned unchanged, so a category missing from this switch shows its raw code.
        /// </summary>
        public static string NomCategorie(string c) => c switch
        {
            "chatbot" => Textes.T("Assistants conversationnels"),
            "image" => Textes.T("Images, vidéo et voix"),
            "code" => Textes.T("Programmation"),
            "ecriture" => Textes.T("Rédaction"),
            "agent" => Textes.T("Agents autonomes"),
            "local" => Textes.T("IA installées sur le PC"),
            "pilotage" => Textes.T("Pilotage du PC"),
            _ => c,
        };

        /// <summary>Action appliquée à un profil, par défaut (l'utilisateur peut changer service par service).</summary>
        public static string ActionProfil(string profil, string categorie)
        {
            // Default action when a service has no rule of its own or its rule is profil. Any
            // other profile name, including an empty one, falls to signaler. Example: profile
            // travail with category image gives empecher, with code gives signaler, and with local
            // gives demander.
            switch (profil)
            {
                // enfant and strict prevent every category alike.
                case "enfant": return "empecher";
                case "travail":
                    // Under travail these three categories go to demander, which in Appliquer
                    // suspends new non-browser processes and asks the user.
                    if (categorie == "agent" || categorie == "pilotage" || categorie == "local") return "demander";
                    return categorie == "image" ? "empecher" : "signaler";
                case "strict": return "empecher";
                default: return "signaler";
            }
        }

        /// <summary>Plage d'application du contrôle (vrai toute la journée si désactivée).</summary>
        public static bool DansHoraire()
        {
            Reglages r = Reglages.Actuel;
            // With the schedule switch off, control applies at every hour.
            if (!r.HoraireIA) return true;
            // The second argument is the default given to Reglages.Heure: 08:00 for the start,
            // 18:00 for the end.
            TimeSpan debut = Reglages.Heure(r.HoraireDebut, new TimeSpan(8, 0, 0));
            TimeSpan fin = Reglages.Heure(r.HoraireFin, new TimeSpan(18, 0, 0));
            TimeSpan maintenant = DateTime.Now.TimeOfDay;
            // A start before the end is a same-day window with the end excluded, so 08:00–18:00
            // contains 12:00 but not 18:00. A start after the end wraps midnight, so 22:00–06:00
            // contains 23:30 and 05:00. Equal start and end take the first branch and match no
            // time at all, so the window is then never open.
            return debut <= fin ? maintenant >= debut && maintenant < fin : maintenant >= debut || maintenant < fin;
        }

        /// <summary>Action retenue pour un service, en tenant compte du profil général.</summary>
        public static string ActionReglee(string serviceId)
        {
            Reglages r = Reglages.Actuel;
            ServiceIA s = Service(serviceId);
            string action;
            // An explicit rule other than profil wins. A missing rule or the value profil defers
            // to ActionProfil. An unknown service id leaves s null, and the chatbot category is
            // used instead.
            if (!(r.ReglesIA.TryGetValue(serviceId, out action) && action != "profil"))
            {
                action = ActionProfil(r.ProfilIA, s != null ? s.Categorie : "chatbot");
            }
            return action;
        }

        /// <summary>Action effective pour un processus : autorisation permanente d'un chemin d'abord.</summary>
        public static string ActionEffective(string serviceId, string chemin)
        {
            Reglages r = Reglages.Actuel;
            // A path listed in ConfianceIA, compared without regard to case, overrides every rule
            // and the schedule. A null path never matches.
            if (chemin != null && r.ConfianceIA.Any(c => c.Equals(chemin, StringComparison.OrdinalIgnoreCase)))
            {
                return "autoriser";
            }
            string action = ActionReglee(serviceId);
            // Plage horaire : hors créneau, on observe sans couper.
            if ((action == "empecher" || action == "demander") && !DansHoraire()) return "signaler";
            return action;
        }

        /// <summary>Signale chaque détection nouvelle (pour le journal et le rafraîchissement).</summary>
        public static event Action<DetectionIA> Detecte;
        /// <summary>Demande de décision à l'utilisateur pour une IA non autorisée.</summary>
        public static event Action<DetectionIA> DemandeDecision;

        /// <summary>Fil d'observation (faible priorité).</summary>
        private static Thread fil;
        /// <summary>
        /// Cleared by Arreter. It is volatile so the loop thread reads the new value instead of a
        /// cached one.
        /// </summary>
        private static volatile bool actif;
        /// <summary>
        /// Held for the whole of each round started by Boucle. This keeps a lingering thread from
        /// an earlier start and a new thread from running rounds at the same time.
        /// </summary>
        private static readonly object verrouTour = new object();

        // ------------------------------------------------------------------
        //  Journal des détections (une par processus et par service).
        // ------------------------------------------------------------------

        /// <summary>Le processus est né après la date donnée.</summary>
        public static bool LanceApres(int pid, DateTime depuis)
        {
            try
            {
                // Returns false when the process has exited or its start time cannot be read, for
                // example without access rights. Appliquer then does not suspend it.
                using (Process p = Process.GetProcessById(pid)) return p.StartTime > depuis;
            }
            catch { return false; }
        }

        public static void Demarrer()
        {
            // A second call while a thread is registered does nothing.
            if (fil != null) return;
            actif = true;
            fil = new Thread(Boucle);
            // As a background thread it does not keep the application alive at exit, and it runs
            // at below-normal priority.
            fil.IsBackground = true;
            fil.Priority = ThreadPriority.BelowNormal;
            fil.Start();
        }

        public static void Arreter()
        {
            actif = false;
            // Stopping only clears the flag. The loop ends after its current round and sleep; after a
            // fast restart, the old thread sees it is no longer the current one and stops.
            fil = null;
        }

        private static void Boucle()
        {
            // Volatile.Read fetches the current registration on every pass instead of a value the
            // thread may have kept.
            while (actif && Volatile.Read(ref fil) == Thread.CurrentThread)
            {
                // Any exception from a round is swallowed so that one failing probe does not end
                // the monitoring. The next round starts after the 3-second pause.
                try { lock (verrouTour) Tour(); } catch { }
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Shared journal keyed by service id, a bar and the process id. Readers and writers lock
        /// the dictionary itself. Entries are added only by Tour's consolidation step and dropped
        /// about two minutes after their process leaves the snapshot.
        /// </summary>
        public static readonly Dictionary<string, DetectionIA> Detections = new Dictionary<string, DetectionIA>();

        /// <summary>Liste des détections, toutes situations.</summary>
        public static List<DetectionIA> Liste()
        {
            // Returns a copy sorted from most recent sighting, so callers can enumerate it without
            // holding the lock.
            lock (Detections) return Detections.Values.OrderByDescending(d => d.Derniere).ToList();
        }

        /// <summary>
        /// Per process id, the highest inference-library weight found among its modules. A value of
        /// 0 means the process was small, unreadable or matched nothing. Each process is enumerated
        /// once, so a cached value below 40 keeps it out of the module probe for as long as its id
        /// stays cached.
        /// </summary>
        private static readonly Dictionary<int, int> modulesVus = new Dictionary<int, int>(); // pid → poids

        /// <summary>Dernière résolution du cache DNS (servie entre deux relevés).</summary>
        private static Dictionary<string, string> ipVersService = new Dictionary<string, string>();

        /// <summary>Marque de la dernière consultation du cache DNS.</summary>
        private static DateTime dnsMaj = DateTime.MinValue;
        /// <summary>Dernière lecture des compteurs de carte graphique (coûteuse, espacée).</summary>
        private static DateTime gpuMaj = DateTime.MinValue;
        /// <summary>Domaines d'IA vus dans le cache DNS (avec l'heure) : même un site déjà chargé est détecté.</summary>
        public static readonly Dictionary<string, DateTime> DomainesVus = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Charge GPU par processus (en %, tous moteurs confondus).</summary>
        private static Dictionary<int, double> gpu = new Dictionary<int, double>();

        /// <summary>
        /// This process's own id. It is excluded from every probe and never stopped by Empecher.
        /// </summary>
        private static readonly int monPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Time these static fields were initialized. Appliquer suspends only processes started
        /// after it.
        /// </summary>
        private static readonly DateTime lancement = DateTime.Now;
        /// <summary>
        /// Name of the heaviest matching module for each process, used in the signal text on later
        /// rounds.
        /// </summary>
        private static readonly Dictionary<int, string> nomsModules = new Dictionary<int, string>();
        /// <summary>
        /// Group key mapped to the time of its last reported journal line, so each group gets at
        /// most one such line every 10 minutes.
        /// </summary>
        private static readonly Dictionary<string, DateTime> groupesSignales = new Dictionary<string, DateTime>();

        /// <summary>Un tour d'observation : processus, bibliothèques, ports, DNS, carte graphique.</summary>
        public static void Tour()
        {
            // Settings are read once, so a change made during a round takes effect on the next
            // round.
            Reglages r = Reglages.Actuel;
            // Instantané des processus (relevé forcé s'il est vide).
            List<InfoProcessus> procs = SurveillanceProcessus.Instantane();
            // An empty snapshot triggers a forced collection (passed true), and the snapshot is
            // then read again.
            if (procs.Count == 0) { SurveillanceProcessus.Tour(true); procs = SurveillanceProcessus.Instantane(); }

            // Un seul objet DetectionIA par processus et par service reçoit tous les
            // signaux du tour : un même processus peut relever de plusieurs services.
            Dictionary<int, DetectionIA> signaux = new Dictionary<int, DetectionIA>();
            // Returns the single DetectionIA that gathers this round's clues for a process and
            // service pair, creating it on first use. Navigateur comes from the process name being
            // in the browser set.
            Func<InfoProcessus, ServiceIA, DetectionIA> obtenir = (p, s) =>
            {
                string cleDetection = s.Id + "|" + p.Pid;
                DetectionIA d;
                // The key is pid × 1000 plus the service's position in the catalogue, so one
                // process gets a separate detection for each service it matches. This relies on
                // the catalogue holding fewer than 1000 entries. The string key cleDetection is the one used
                // in Detections.
                if (!signaux.TryGetValue(p.Pid * 1000 + Catalogue.IndexOf(s), out d))
                {
                    d = new DetectionIA
                    {
                        Cle = cleDetection, ServiceId = s.Id, Service = s.Nom, Categorie = s.Categorie,
                        Pid = p.Pid, Processus = p.Nom, Chemin = p.Chemin, Navigateur = Navigateurs.Contains(p.Nom),
                    };
                    signaux[p.Pid * 1000 + Catalogue.IndexOf(s)] = d;
                }
                return d;
            };

            // 1. Processus de la liste et lignes de commande.
            foreach (InfoProcessus p in procs)
            {
                // Skipping this process keeps its own command line and modules from triggering a
                // detection.
                if (p.Pid == monPid) continue;
                // The command line is lowercased once so that the lowercase hints in the catalogue
                // match whatever the case.
                string cmd = (p.Commande ?? "").ToLowerInvariant();
                foreach (ServiceIA s in Catalogue)
                {
                    // These two settings switch off whole categories before any matching is done.
                    if (s.Categorie == "pilotage" && !r.DetectionPilotage) continue;
                    if (s.Categorie == "local" && !r.DetectionLocaleIA) continue;
                    // An exact match of the lowercased process name against the service's name
                    // list gives weight 70.
                    if (s.Processus.Contains(p.NomBas))
                    {
                        DetectionIA d = obtenir(p, s);
                        // Un programme d'IA connu : indice fort.
                        Signal(d, 70, Textes.T("Programme d'IA connu") + " : " + p.Nom);
                    }
                    if (cmd.Length > 0)
                    {
                        // Hints are found by substring search, and break stops at the first one
                        // found. Several hints from one service therefore add a single signal.
                        // Example: the command python server.py --model x matches the webui hint
                        // server.py --model.
                        foreach (string hint in s.Commandes)
                        {
                            if (cmd.Contains(hint))
                            {
                                DetectionIA d = obtenir(p, s);
                                // Outils de pilotage du poste : poids un peu moindre.
                                Signal(d, s.Categorie == "pilotage" ? 55 : 60, Textes.T("Ligne de commande") + " : " + hint);
                                break;
                            }
                        }
                    }
                }
            }

            // 2. Bibliothèques d'inférence chargées dans n'importe quel processus.
            if (r.DetectionLocaleIA)
            {
                foreach (InfoProcessus p in procs)
                {
                    // Protected system processes and browsers are never inspected for modules.
                    if (p.Pid == monPid || Proteges.Contains(p.Nom) || Navigateurs.Contains(p.Nom)) continue;
                    int poids;
                    string module = null;
                    // A cached weight of 40 or more skips enumeration but is still reported below.
                    // A lower cached weight skips the process. No entry means not yet checked,
                    // which is marked with -1.
                    lock (modulesVus)
                    {
                        if (modulesVus.TryGetValue(p.Pid, out poids))
                        {
                            if (poids < 40) continue; // vu, rien d'IA
                        }
                        else
                        {
                            poids = -1;
                        }
                    }
                    if (poids < 0)
                    {
                        poids = 0;
                        try
                        {
                            // Opening the process or reading its modules can throw, for example
                            // for another user's process or one that has exited. The catch leaves
                            // the weight at 0, that value is cached, and the process is not
                            // retried.
                            using (Process h = Process.GetProcessById(p.Pid))
                            {
                                // Moins de 150 Mo en mémoire : pas de modèle chargé, inutile
                                // d'énumérer ses modules.
                                if (h.WorkingSet64 < 150L * 1024 * 1024) { lock (modulesVus) modulesVus[p.Pid] = 0; continue; }
                                foreach (ProcessModule m in h.Modules)
                                {
                                    string bas = m.ModuleName.ToLowerInvariant();
                                    foreach (KeyValuePair<string, int> lib in Bibliotheques)
                                    {
                                        // Keeps the single largest weight among module names
                                        // containing a library key; weights are not summed.
                                        // Example: modules matching ggml (60) and cudnn (15) give
                                        // 60. Only onnxruntime gives 20, which produces no
                                        // detection.
                                        if (bas.Contains(lib.Key) && lib.Value > poids) { poids = lib.Value; module = m.ModuleName; }
                                    }
                                }
                            }
                        }
                        catch { }
                        lock (modulesVus) modulesVus[p.Pid] = poids;
                        if (module != null) { lock (modulesVus) modulesVus[-p.Pid] = 0; }
                        if (module != null) nomsModules[p.Pid] = module;
                    }
                    if (poids >= 40)
                    {
                        // The libraries are attributed to the first service whose process list
                        // holds this name, otherwise to the llamacpp entry.
                        ServiceIA s = Catalogue.FirstOrDefault(x => x.Processus.Contains(p.NomBas)) ?? Service("llamacpp");
                        string nomModule;
                        nomsModules.TryGetValue(p.Pid, out nomModule);
                        DetectionIA d = obtenir(p, s);
                        // On later rounds the weight comes from the cache and the module name from
                        // nomsModules. If no name was stored, ? is shown.
                        Signal(d, poids, Textes.T("Bibliothèque d'inférence chargée") + " : " + (nomModule ?? "?"));
                    }
                }
            }

            // 3. Connexions : serveurs locaux, hôtes d'API.
            List<Systeme.Connexion> tables = Systeme.Connexions();
            // Pid index for the rest of the round. Connections owned by processes missing from the
            // snapshot are ignored.
            Dictionary<int, InfoProcessus> parPid = procs.ToDictionary(p => p.Pid);

            if (r.DetectionLocaleIA)
            {
                foreach (Systeme.Connexion c in tables.Where(x => x.Ecoute))
                {
                    // Each listening socket is compared with every service's port list, so a
                    // shared port such as 8080 matches only the services that list it.
                    foreach (ServiceIA s in Catalogue.Where(x => x.Ports.Contains(c.PortLocal)))
                    {
                        InfoProcessus p;
                        if (!parPid.TryGetValue(c.Pid, out p) || Navigateurs.Contains(p.Nom)) continue;
                        // Weight 30 when the listener carries the service's process name or has
                        // its id in its command line, 25 for any other program on that port. On
                        // its own, neither weight reaches the 40 needed to be recorded.
                        bool chezLui = s.Processus.Contains(p.NomBas) || (p.Commande ?? "").ToLowerInvariant().Contains(s.Id);
                        DetectionIA d = obtenir(p, s);
                        Signal(d, chezLui ? 30 : 25, Textes.T("Serveur d'API local sur le port") + " " + c.PortLocal);
                    }
                }
            }
            if (r.DetectionReseauIA)
            {
                // Refreshes ipVersService at most every 15 seconds. The map holds every address
                // seen for an AI domain since start.
                MettreAJourDns();
                // Connexions HTTPS établies vers des adresses résolues depuis des domaines d'IA.
                foreach (Systeme.Connexion c in tables.Where(x => !x.Ecoute && x.PortDistant == 443))
                {
                    string sid;
                    InfoProcessus p;
                    // Only connections whose remote address was learned from the DNS cache count.
                    // An address never seen in the cache is not recognised.
                    if (!ipVersService.TryGetValue(c.Distant, out sid)) continue;
                    if (!parPid.TryGetValue(c.Pid, out p) || p.Pid == monPid) continue;
                    ServiceIA s = Service(sid);
                    // Un navigateur pèse un peu moins qu'un programme dédié.
                    bool nav = Navigateurs.Contains(p.Nom);
                    DetectionIA d = obtenir(p, s);
                    // A single connection gives 45 or 50, which is enough to be recorded on its
                    // own.
                    Signal(d, nav ? 45 : 50, Textes.T("Connexion vers") + " " + s.Nom);
                }
            }

            // 4. Charge de la carte graphique : renforce les détections du tour.
            if (r.DetectionLocaleIA)
            {
                // La mesure bloque le fil une seconde : une toutes les 20 s suffit.
                if ((DateTime.Now - gpuMaj).TotalSeconds > 20) { gpuMaj = DateTime.Now; MesurerGpu(); }
            }
            // GPU load only strengthens detections already created this round, adding 15 when a
            // process's summed load is over 25 %. The gpu map is reused between measurements, so a
            // reading up to about 20 seconds old may apply. Example: an existing 60 becomes 60 +
            // 15/3 = 65.
            foreach (DetectionIA d in signaux.Values)
            {
                double charge;
                if (gpu.TryGetValue(d.Pid, out charge) && charge > 25)
                {
                    Signal(d, 15, Textes.T("Calcul intensif sur la carte graphique") + " (" + Math.Round(charge) + " %)");
                }
            }

            // Consolidation des signaux du tour dans le journal.
            foreach (DetectionIA s in signaux.Values)
            {
                // Below 40, the round's clues for that pair are dropped: nothing is stored or
                // applied.
                if (s.Confiance < 40) continue;
                DetectionIA d;
                bool premiere;
                lock (Detections)
                {
                    premiere = !Detections.TryGetValue(s.Cle, out d);
                    // On a first sighting this round's object itself is stored and Premiere is
                    // stamped. Later rounds only merge new signal texts and keep the higher
                    // confidence, so confidence never drops while the entry lives.
                    if (premiere) { s.Premiere = DateTime.Now; d = s; Detections[s.Cle] = s; }
                    else
                    {
                        foreach (string sg in s.Signaux) if (!d.Signaux.Contains(sg)) d.Signaux.Add(sg);
                        d.Confiance = Math.Max(d.Confiance, s.Confiance);
                    }
                    d.Derniere = DateTime.Now;
                }
                // Appliquer runs once per entry and outside the lock, because it raises events and
                // may ask the user. Seeing a pair again does not apply its action again.
                if (premiere) Appliquer(d);
            }
            lock (Detections)
            {
                // An entry is dropped once its process is missing from the snapshot and it was
                // last seen more than two minutes ago. A process that is still running keeps its
                // entry even when no clue is found.
                foreach (string cle in Detections.Where(x => !parPid.ContainsKey(x.Value.Pid)
                    && (DateTime.Now - x.Value.Derniere).TotalMinutes > 2).Select(x => x.Key).ToList())
                {
                    Detections.Remove(cle);
                }
            }
            lock (modulesVus)
            {
                // Only positive keys are pruned, for processes gone from the snapshot, so a reused
                // pid does not pick up a stale cached weight after pruning.
                foreach (int k in modulesVus.Keys.Where(k => k > 0 && !parPid.ContainsKey(k)).ToList()) modulesVus.Remove(k);
            }
        }

        private static void Signal(DetectionIA d, int poids, string texte)
        {
            if (!d.Signaux.Contains(texte)) d.Signaux.Add(texte);
            // The first signal sets the confidence. Each later one gives the larger value plus a
            // third of the smaller (integer division), capped at 99. Example: 70 then 60 gives 70
            // + 20 = 90, and a further 45 gives 90 + 15 = 105, capped to 99. Confidence rises even
            // when the signal text was already present.
            d.Confiance = Math.Min(99, d.Confiance == 0 ? poids : Math.Max(d.Confiance, poids) + Math.Min(d.Confiance, poids) / 3);
        }

        // ------------------------------------------------------------------
        //  Action immédiate et décisions groupées (un ChatGPT ouvert → une seule
        //  décision, valable pour tous ses onglets/processus).
        // ------------------------------------------------------------------

        private static readonly Dictionary<string, string> decisionsGroupe = new Dictionary<string, string>(); // service + exe : action
        /// <summary>
        /// Groups whose question is already out, so DemandeDecision fires once per group until
        /// Decider removes the group.
        /// </summary>
        private static readonly HashSet<string> questionsEnCours = new HashSet<string>();
        /// <summary>
        /// Group key mapped to the time of its last prevention journal line and alert, limiting
        /// these to one per minute.
        /// </summary>
        private static readonly Dictionary<string, DateTime> groupesEmpeches = new Dictionary<string, DateTime>();

        /// <summary>
        /// A group is the service id plus the lowercased process name. Every tab or child process
        /// with the same executable name for one service shares one decision, and so do different
        /// programs that have the same file name.
        /// </summary>
        public static string Groupe(DetectionIA d) => d.ServiceId + "|" + (d.Processus ?? "").ToLowerInvariant();

        public static List<DetectionIA> Membres(DetectionIA d)
        {
            string g = Groupe(d);
            // Snapshot, taken under the lock, of all stored detections in the same group.
            lock (Detections) return Detections.Values.Where(x => Groupe(x) == g).ToList();
        }

        public static void Appliquer(DetectionIA d)
        {
            // The action is recomputed from the current settings, overwriting any earlier value on
            // the detection.
            d.Action = ActionEffective(d.ServiceId, d.Chemin);
            string g = Groupe(d);
            string sig = string.Join(" · ", d.Signaux.ToArray());
            // Listeners are told about every new detection first, including allowed ones.
            if (Detecte != null) Detecte(d);

            if (d.Action == "autoriser") return;

            if (d.Action == "demander")
            {
                string decision;
                lock (decisionsGroupe) decisionsGroupe.TryGetValue(g, out decision);
                // A stored group answer (autoriser or empecher) replaces demander, so a new
                // process from an answered group is handled without a new question. With autoriser
                // it then skips prevention and suspension, but still goes through the reporting
                // step below.
                if (decision != null) d.Action = decision;
            }

            if (d.Action == "empecher")
            {
                // Prevention ends here, with no reported line and no question.
                Empecher(d, sig);
                return;
            }

            // Signalé (ou demandé en attendant la réponse) : une ligne par groupe toutes les 10 minutes.
            DateTime quand;
            bool nouveauG;
            lock (groupesSignales)
            {
                // A group reported less than 10 minutes ago is not written again; otherwise its
                // time is reset. Example: a group reported at minute 0 stays silent for a process
                // at minute 4 and is written again at minute 11.
                nouveauG = !(groupesSignales.TryGetValue(g, out quand) && (DateTime.Now - quand).TotalMinutes < 10);
                if (nouveauG) groupesSignales[g] = DateTime.Now;
            }
            if (nouveauG)
            {
                Journal.Ajouter("ia", "info", Textes.T("Activité d'IA détectée") + " : " + d.Service,
                    d.Processus + " (" + d.Pid + ") · " + Textes.T("confiance") + " " + d.Confiance + " % · " + sig,
                    d.Chemin, Textes.T("Signalé"));
            }

            // Demande : suspendre le processus (jamais un navigateur), puis interroger
            // une seule fois par groupe.
            if (d.Action == "demander" && !d.Navigateur)
            {
                // Seul un processus lancé après le démarrage du module est suspendu.
                if (LanceApres(d.Pid, lancement)) Systeme.Suspendre(d.Pid, false);
                bool nouveauQ;
                // HashSet.Add returns false when the group already has a question pending. Only
                // the first member therefore triggers DemandeDecision, while later members are
                // only suspended.
                lock (questionsEnCours) nouveauQ = questionsEnCours.Add(g);
                if (nouveauQ && DemandeDecision != null) DemandeDecision(d);
            }
        }

        /// <summary>Empêche une détection : arrêt du processus (ou blocage réseau pour un navigateur), journal et alerte.</summary>
        public static void Empecher(DetectionIA d, string sig)
        {
            string fait;
            // The outcome text depends on the process. Browsers are never stopped, and the text
            // reflects whether the network block is applied. Protected names and this process are
            // left alone. Anything else goes to Systeme.Arreter, whose boolean result picks the
            // text.
            if (d.Navigateur)
                fait = Reglages.Actuel.BlocageReseauApplique ? Textes.T("Bloqué par le filtrage réseau")
                    : Textes.T("Navigateur : activez le blocage réseau pour empêcher l'accès");
            else if (Proteges.Contains(d.Processus) || d.Pid == monPid) fait = Textes.T("Processus système : non arrêté");
            else fait = Systeme.Arreter(d.Pid) ? Textes.T("Processus arrêté") : Textes.T("Arrêt impossible (droits insuffisants)");
            // Marked as handled whether or not stopping succeeded.
            d.Traitee = true;
            // Une seule entrée de journal par groupe et par minute.
            DateTime quand; bool recent;
            // The stop attempt above happens on every call. Only the journal line and alert below
            // are limited to one per group per 60 seconds.
            lock (groupesEmpeches) { string g = Groupe(d); recent = groupesEmpeches.TryGetValue(g, out quand) && (DateTime.Now - quand).TotalSeconds < 60; if (!recent) groupesEmpeches[g] = DateTime.Now; }
            if (recent) return;
            Journal.Ajouter("ia", "moyenne", Textes.T("IA empêchée") + " : " + d.Service, d.Processus + " (" + d.Pid + ") · " + sig, d.Chemin, fait);
            // The alert carries the detection itself, so a handler can reach its service, process
            // and signals.
            TempsReel.Lever(new Alerte
            {
                Type = "ia",
                Titre = Textes.T("IA empêchée") + " : " + d.Service,
                Detail = d.Processus + " — " + fait,
                Ia = d,
            });
        }

        /// <summary>Choix de l'utilisateur sur une demande : applique à tout le groupe (onglets, sous-processus).</summary>
        public static void Decider(DetectionIA d, string choix)
        {
            Reglages r = Reglages.Actuel;
            // autoriser-toujours adds the executable path to ConfianceIA, which ActionEffective
            // checks before any rule. Without a path, only the in-memory group decision is kept.
            if (choix == "autoriser-toujours" && d.Chemin != null)
            {
                if (!r.ConfianceIA.Contains(d.Chemin)) r.ConfianceIA.Add(d.Chemin);
                r.Enregistrer();
            }
            if (choix == "bloquer-toujours")
            {
                // bloquer-toujours saves empecher as the rule for this service. That covers every
                // program of the service and also puts its domains into DomainesABloquer.
                r.ReglesIA[d.ServiceId] = "empecher";
                r.Enregistrer();
            }
            string g = Groupe(d);
            // Any choice beginning with autoriser allows. Every other value, including
            // bloquer-toujours, blocks.
            bool autoriser = choix.StartsWith("autoriser");
            // The group decision stays in memory for members Appliquer sees later; it is not saved
            // with the settings.
            lock (decisionsGroupe) decisionsGroupe[g] = autoriser ? "autoriser" : "empecher";
            lock (questionsEnCours) questionsEnCours.Remove(g);
            List<DetectionIA> membres = Membres(d);
            // The answered detection may already be gone from Detections, so it is added to be
            // sure it is handled.
            if (!membres.Contains(d)) membres.Add(d);
            if (autoriser)
            {
                // Each member is passed to Systeme.Suspendre with true, the opposite flag to the
                // call in Appliquer, and marked autoriser. One journal line covers the whole
                // group.
                foreach (DetectionIA m in membres) { Systeme.Suspendre(m.Pid, true); m.Action = "autoriser"; }
                Journal.Ajouter("ia", "info", Textes.T("IA autorisée par l'utilisateur") + " : " + d.Service,
                    d.Processus, d.Chemin, Textes.T("Autorisé"));
            }
            else
            {
                foreach (DetectionIA m in membres)
                {
                    // Each member gets the same Systeme.Suspendre call and then Empecher.
                    // Empecher's one-per-minute limit means the group produces a single journal
                    // line and alert.
                    Systeme.Suspendre(m.Pid, true);
                    m.Action = "empecher";
                    Empecher(m, string.Join(" · ", m.Signaux.ToArray()));
                }
            }
        }

        /// <summary>
        /// Relit le cache DNS au plus toutes les quinze secondes pour relier les
        /// adresses aux services d'IA ; le résultat est servi entre deux relevés.
        /// </summary>
        private static void MettreAJourDns()
        {
            // The command is skipped when the last read was under 15 seconds ago. The stamp is set
            // before the run, so a failed run is not retried sooner.
            if ((DateTime.Now - dnsMaj).TotalSeconds < 15) return;
            dnsMaj = DateTime.Now;
            // The previous map is passed in and copied, so addresses accumulate across reads and
            // none are ever forgotten.
            ipVersService = AnalyserCacheDns(Systeme.Executer("ipconfig.exe", "/displaydns", 10000), ipVersService);
        }

        /// <summary>Analyse le cache DNS brut (sortie de « ipconfig /displaydns »).</summary>
        public static Dictionary<string, string> AnalyserCacheDns(string sortie, Dictionary<string, string> precedent)
        {
            // Copie du résultat précédent, complétée par ce relevé.
            Dictionary<string, string> nouveau = new Dictionary<string, string>(precedent);
            // Holds host names that appeared as values under an AI record, such as alias targets,
            // together with that record's service. A later record for one of these names is then
            // attributed to the same service.
            Dictionary<string, string> resolus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string domaine = null;
            bool enTete = false;
            // The output is read line by line. A dashed line means the next line containing ' : '
            // gives a record's name; every other line containing ' : ' belongs to the current
            // record.
            foreach (string ligne in sortie.Split('\n'))
            {
                string l = ligne.TrimEnd('\r');
                if (l.Trim().StartsWith("---")) { enTete = true; continue; }
                int sep = l.IndexOf(" : ");
                if (sep < 0) continue;
                // The value is the text after the first ' : ', trimmed, lowercased and stripped of
                // a trailing dot.
                string valeur = l.Substring(sep + 3).Trim().ToLowerInvariant().TrimEnd('.');
                if (enTete)
                {
                    enTete = false;
                    ServiceIA sd = ServiceDomaine(valeur);
                    // A record is tracked when its name or a parent domain is in the catalogue, or
                    // when an earlier record listed the name as a value; otherwise domaine becomes
                    // null and the record's lines are ignored. Example: if a catalogue record
                    // lists edge.example.net, the later record for edge.example.net maps its
                    // addresses too. This works only when the target's section comes after the
                    // alias.
                    domaine = sd != null ? sd.Id : (resolus.TryGetValue(valeur, out domaine) ? domaine : null);
                    // DomainesVus records only names matched directly against the catalogue, with
                    // the time of this read.
                    if (sd != null) lock (DomainesVus) DomainesVus[valeur] = DateTime.Now;
                }
                else if (domaine != null)
                {
                    IPAddress ip;
                    // Values that parse as an IP address are mapped to the service. Other values
                    // containing a dot are kept as possible aliases.
                    if (IPAddress.TryParse(valeur, out ip)) nouveau[ip.ToString()] = domaine;
                    else if (valeur.Contains(".")) resolus[valeur] = domaine;
                }
            }
            return nouveau;
        }

        /// <summary>Service d'un hôte : le domaine lui-même ou l'un de ses sous-domaines (ou null).</summary>
        public static ServiceIA ServiceDomaine(string hote)
        {
            // The trailing dot is removed and the name lowercased, so cache values and user input
            // compare alike.
            hote = hote.TrimEnd('.').ToLowerInvariant();
            // The first service in catalogue order with a matching domain wins. A host matches its
            // own entry or any subdomain of it: with entry example.com, a.b.example.com matches,
            // but myexample.com does not, because of the leading dot.
            foreach (ServiceIA s in Catalogue)
                foreach (string d in s.Domaines)
                    if (hote == d || hote.EndsWith("." + d)) return s;
            return null;
        }

        /// <summary>
        /// Reconnaît le service d'après le titre d'une fenêtre visible : la marque doit
        /// y figurer comme mot entier (non collée à d'autres lettres). À défaut, le nom
        /// du processus est cherché dans le catalogue.
        /// </summary>
        public static ServiceIA ServiceFenetre(string titre, string processus)
        {
            // A null or empty title gives null, even when the process name would match.
            if (string.IsNullOrEmpty(titre)) return null;
            string t = titre.ToLowerInvariant();
            // Keys are lowercase brand words and values are catalogue ids; several keys can lead
            // to the same id.
            Dictionary<string, string> marques = new Dictionary<string, string>
            {
                { "chatgpt", "chatgpt" }, { "claude", "claude" }, { "gemini", "gemini" },
                { "copilot", "copilot" }, { "perplexity", "perplexity" }, { "le chat", "mistral" },
                { "mistral", "mistral" }, { "deepseek", "deepseek" }, { "grok", "grok" },
                { "meta ai", "meta" }, { "poe", "poe" }, { "character.ai", "characterai" },
                { "qwen", "qwen" }, { "kimi", "kimi" }, { "huggingchat", "huggingchat" },
                { "lm studio", "lmstudio" }, { "ollama", "ollama" }, { "gpt4all", "gpt4all" },
                { "cursor", "cursor" }, { "windsurf", "windsurf" },
            };
            // A key matches only when each side touches the edge of the text or a character
            // outside a–z, so digits and punctuation count as borders. Example: the key poe
            // matches poe - chat but not poem. Escape keeps the dot in character.ai literal.
            foreach (KeyValuePair<string, string> m in marques)
                if (System.Text.RegularExpressions.Regex.IsMatch(t, "(^|[^a-z])" + System.Text.RegularExpressions.Regex.Escape(m.Key) + "([^a-z]|$)"))
                    return Service(m.Value);
            // Fallback on the lowercased process name against the catalogue's name lists. A null
            // name becomes the empty string.
            return Catalogue.FirstOrDefault(x => x.Processus.Contains((processus ?? "").ToLowerInvariant()));
        }

        /// <summary>
        /// Charge de calcul par processus, mesurée par les compteurs de performance GPU.
        /// Un modèle chargé sur la carte graphique monopolise ses moteurs de calcul.
        /// </summary>
        private static void MesurerGpu()
        {
            // gpu is always replaced, with an empty map if the counters are missing or fail.
            Dictionary<int, double> charges = new Dictionary<int, double>();
            try
            {
                PerformanceCounterCategory cat = new PerformanceCounterCategory("GPU Engine");
                InstanceDataCollection avant = cat.ReadCategory()["Utilization Percentage"];
                // Two readings one second apart give a rate for each engine instance. This blocks
                // the calling thread for that second.
                Thread.Sleep(1000);
                InstanceDataCollection apres = cat.ReadCategory()["Utilization Percentage"];
                foreach (InstanceData d in apres.Values)
                {
                    string nom = d.InstanceName;
                    // Only compute and CUDA engine instances count, so the ordinary graphics work
                    // of programs is ignored.
                    if (nom.IndexOf("engtype_Compute", StringComparison.OrdinalIgnoreCase) < 0
                        && nom.IndexOf("engtype_Cuda", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Match m = Regex.Match(nom, @"pid_(\d+)_");
                    // The pid is read from the instance name. Instances missing from the first
                    // reading, such as engines that appeared in between, are skipped.
                    if (!m.Success || !avant.Contains(nom)) continue;
                    double charge = CounterSample.Calculate(avant[nom].Sample, d.Sample);
                    int pid = int.Parse(m.Groups[1].Value);
                    double cumul;
                    charges.TryGetValue(pid, out cumul);
                    // The loads of all engines of one process are summed, so the value can exceed
                    // 100.
                    charges[pid] = cumul + charge;
                }
            }
            catch { }
            gpu = charges;
        }

        // ------------------------------------------------------------------
        //  Modèles d'IA présents sur les disques.
        // ------------------------------------------------------------------

        /// <summary>Recherche des modèles d'IA locaux sur tous les disques fixes (règle d'hygiène, hors temps réel).</summary>
        public static List<Verdict> ChercherModeles(Func<bool> annule)
        {
            List<Verdict> res = new List<Verdict>();
            // L'espace utilisateur d'abord : c'est là que sont les modèles téléchargés,
            // puis les autres disques fixes.
            string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            List<string> racines = new List<string> { profil };
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // The profile folder is walked first. A fixed, ready drive whose root is a
                    // prefix of the profile path is not added, so on that drive only the profile
                    // is walked.
                    if (d.DriveType == DriveType.Fixed && d.IsReady && !profil.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                        racines.Add(d.Name);
                }
                catch { }
            }
            // An explicit stack of folder and depth gives a depth-first walk without recursion.
            // Roots start at depth 0.
            Stack<KeyValuePair<string, int>> pile = new Stack<KeyValuePair<string, int>>();
            foreach (string r in racines) pile.Push(new KeyValuePair<string, int>(r, 0));
            // Cancellation is checked between folders, and the results found so far are returned.
            while (pile.Count > 0 && !annule())
            {
                KeyValuePair<string, int> dossier = pile.Pop();
                // Any error while listing a folder, such as access denied, skips the rest of that
                // folder and all its subfolders.
                try
                {
                    foreach (string f in Directory.GetFiles(dossier.Key))
                    {
                        // A file counts when its extension is in ExtModeles, or when it ends in
                        // .bin and its folder path contains model in any case.
                        if (!(ExtModeles.Contains(Path.GetExtension(f))
                            || (f.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) && dossier.Key.ToLowerInvariant().Contains("model"))))
                            continue;
                        FileInfo fi = new FileInfo(f);
                        if (fi.Length < 20L * 1024 * 1024) continue; // 20 Mo : seuil des modèles d'inférence utiles
                        Verdict v = new Verdict { Chemin = f, Nom = Textes.T("Modèle d'IA local") };
                        // The size is shown in whole megabytes by integer division: 4,500,000,000
                        // bytes shows as 4291 Mo.
                        v.Raisons.Add(fi.Extension + " · " + (fi.Length / (1024 * 1024)) + " Mo");
                        res.Add(v);
                    }
                    // Folders at depth 7 still have their files checked but are not entered, so
                    // files are found at most seven levels below a root.
                    if (dossier.Value >= 7) continue;
                    foreach (string d in Directory.GetDirectories(dossier.Key))
                    {
                        string n = Path.GetFileName(d);
                        // System folders are skipped by name; only WinSxS is compared without
                        // regard to case.
                        if (n == "Windows" || n == "$Recycle.Bin" || n == "System Volume Information"
                            || n.Equals("WinSxS", StringComparison.OrdinalIgnoreCase)) continue;
                        // Reparse points such as junctions are skipped, so the walk cannot loop or
                        // visit a target twice.
                        if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
                        pile.Push(new KeyValuePair<string, int>(d, dossier.Value + 1));
                    }
                }
                catch { }
            }
            return res;
        }

        /// <summary>
        /// Compared without regard to case, including the leading dot that Path.GetExtension
        /// returns.
        /// </summary>
        public static readonly HashSet<string> ExtModeles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".gguf", ".ggml", ".safetensors", ".onnx", ".ckpt", ".pt", ".pth", ".mlmodel", ".tflite" };

        /// <summary>
        /// Process names, compared without regard to case, that are treated as browsers. They are
        /// never inspected for modules, weigh less for connections, and are never suspended or
        /// stopped.
        /// </summary>
        private static readonly HashSet<string> Navigateurs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "vivaldi", "arc", "iexplore", "msedgewebview2", "browser", "librewolf", "waterfox", "zen" };

        /// <summary>
        /// Names that Empecher refuses to stop and that the module probe skips.
        /// </summary>
        private static readonly HashSet<string> Proteges = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "system", "csrss", "wininit", "winlogon", "services", "lsass", "smss", "svchost", "explorer",
          "dwm", "fontdrvhost", "sihost", "ctfmon", "taskhostw", "runtimebroker", "searchhost",
          "startmenuexperiencehost", "msmpeng" };

        /// <summary>Bibliothèques locales → poids (un symptôme isolé ne suffit pas à conclure).</summary>
        private static readonly KeyValuePair<string, int>[] Bibliotheques =
        {
            new KeyValuePair<string, int>("ggml", 60), new KeyValuePair<string, int>("llama.dll", 60),
            new KeyValuePair<string, int>("llava", 50), new KeyValuePair<string, int>("whisper.dll", 40),
            new KeyValuePair<string, int>("torch_cuda", 45), new KeyValuePair<string, int>("torch_cpu", 40),
            new KeyValuePair<string, int>("c10.dll", 30), new KeyValuePair<string, int>("_pywrap_tensorflow", 40),
            new KeyValuePair<string, int>("tensorflow", 35), new KeyValuePair<string, int>("openvino", 25),
            new KeyValuePair<string, int>("onnxruntime", 20), new KeyValuePair<string, int>("cudnn", 15),
            new KeyValuePair<string, int>("cublaslt", 15), new KeyValuePair<string, int>("mlc_llm", 60),
            new KeyValuePair<string, int>("ctranslate2", 40),
        };

        // ------------------------------------------------------------------
        //  Blocage central IA : table des hôtes, politiques de Chrome, Edge, Brave
        //  et Firefox, Copilot de Windows et d'Edge, et règles de pare-feu sortant
        //  par chemin pour chaque processus d'IA empêché.
        // ------------------------------------------------------------------

        private static readonly string[] Navs = {
            @"SOFTWARE\Policies\Google\Chrome", @"SOFTWARE\Policies\Microsoft\Edge",
            @"SOFTWARE\Policies\BraveSoftware\Brave" };

        /// <summary>
        /// Candidate card numbers: 13 to 19 digits, each optionally followed by a space, dot,
        /// no-break space or hyphen. DonneesSensibles then rechecks the digit count and applies
        /// Luhn.
        /// </summary>
        private static readonly Regex Carte = new Regex(@"\b(?:\d[ .\u00A0-]?){13,19}\b", RegexOptions.Compiled);
        /// <summary>
        /// Candidate IBAN: two letters, two check digits and three to seven groups of four with
        /// optional single spaces, then a short tail. IbanValide confirms it.
        /// </summary>
        private static readonly Regex Iban = new Regex(@"\b[A-Z]{2}\d{2}(?:[ ]?[A-Z0-9]{4}){3,7}(?:[ ]?[A-Z0-9]{1,3})?\b", RegexOptions.Compiled);
        /// <summary>
        /// Private key headers, plus several fixed token prefixes followed by long runs of allowed
        /// characters.
        /// </summary>
        private static readonly Regex Cles = new Regex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----|\bsk-[A-Za-z0-9_\-]{20,}|\bAKIA[0-9A-Z]{16}\b|\bghp_[A-Za-z0-9]{30,}|\bxox[bp]-[A-Za-z0-9-]{20,}", RegexOptions.Compiled);
        /// <summary>
        /// A password keyword, then a colon or equals sign, then at least four non-space
        /// characters, ignoring case.
        /// </summary>
        private static readonly Regex MotDePasse = new Regex(@"(mot de passe|password|passwd|mdp|pwd)\s*[:=]\s*\S{4,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Confidentiality markers as whole words, ignoring case; défense matches with or without
        /// the accent.
        /// </summary>
        private static readonly Regex Confidentiel = new Regex(@"\b(strictement confidentiel|confidentiel|confidential|secret d[ée]fense|diffusion restreinte)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Domaines à bloquer : ceux des services empêchés et les domaines ajoutés par l'utilisateur.</summary>
        public static List<string> DomainesABloquer()
        {
            Reglages r = Reglages.Actuel;
            List<string> domaines = new List<string>();
            foreach (ServiceIA s in Catalogue)
            {
                // Uses ActionReglee, not ActionEffective, so the network block ignores the
                // schedule and ConfianceIA. A service ruled empecher is blocked at all hours.
                if (ActionReglee(s.Id) == "empecher") domaines.AddRange(s.Domaines);
            }
            foreach (string perso in r.DomainesPerso)
            {
                // User domains are trimmed and lowercased, and blank entries are dropped.
                string d = perso.Trim().ToLowerInvariant();
                if (d.Length > 0) domaines.Add(d);
            }
            // Distinct removes duplicates between the catalogue and user lists and keeps
            // first-seen order.
            return domaines.Distinct().ToList();
        }

        /// <summary>Section de la table des hôtes : domaines d'IA (avec « www. » pour un domaine de second niveau) puis protection web.</summary>
        public static string SectionHosts(List<string> domainesIA, List<string> domainesWeb)
        {
            StringBuilder sb = new StringBuilder();
            // Section headers are written only when their list is not empty, so two empty lists
            // produce an empty string.
            if (domainesIA.Count > 0) sb.Append("# Controle de l'IA\r\n");
            foreach (string d in domainesIA)
            {
                sb.Append("0.0.0.0 ").Append(d).Append("\r\n");
                if (!d.StartsWith("www.") && d.Count(c => c == '.') == 1)
                    sb.Append("0.0.0.0 www.").Append(d).Append("\r\n");
            }
            if (domainesWeb.Count > 0) sb.Append("# Protection web (sites malveillants)\r\n");
            foreach (string d in domainesWeb)
                sb.Append("0.0.0.0 ").Append(d).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Opérations d'administration du blocage central ; « appliquer = false » produit celles du retrait.</summary>
        public static List<OperationAdmin> OperationsBlocage(bool appliquer)
        {
            Reglages r = Reglages.Actuel;
            var ops = new List<OperationAdmin>();
            // When removing, both domain lists are empty, so the same steps below write an empty
            // hosts section and delete the values they set.
            List<string> domaines = appliquer ? DomainesABloquer() : new List<string>();
            List<string> domainesWeb = (appliquer && r.ProtectionWeb) ? ProtectionWeb.Domaines() : new List<string>();

            // Une seule section hosts : domaines d'IA et, si activée, protection web.
            ops.Add(new OperationAdmin { Action = "hosts", Valeur = SectionHosts(domaines, domainesWeb) });

            // Chrome, Edge et Brave : politique URLBlocklist (HKLM), vidée puis réécrite.
            foreach (string nav in Navs)
            {
                // The whole URLBlocklist key is deleted first, on both apply and remove, so
                // entries left from an earlier, longer list do not survive.
                ops.Add(new OperationAdmin { Action = "reg-supprimer-cle", Ruche = "LocalMachine", Cle = nav + @"\URLBlocklist" });
                if (appliquer)
                {
                    // Values are named 1, 2, 3 and so on, in list order.
                    for (int k = 0; k < domaines.Count; k++)
                        ops.Add(new OperationAdmin { Action = "reg-ecrire", Ruche = "LocalMachine", Cle = nav + @"\URLBlocklist", Nom = (k + 1).ToString(), Valeur = domaines[k] });
                }
                // DNS sur HTTPS coupé pour que la table des hôtes ne soit pas contournée.
                if (appliquer && r.BloquerDoH && domaines.Count > 0)
                    ops.Add(new OperationAdmin { Action = "reg-ecrire", Ruche = "LocalMachine", Cle = nav, Nom = "DnsOverHttpsMode", Valeur = "off" });
                else
                    ops.Add(new OperationAdmin { Action = "reg-supprimer", Ruche = "LocalMachine", Cle = nav, Nom = "DnsOverHttpsMode" });
            }

            // Copilot de Windows, analyse des données par l'IA de Windows, et Copilot d'Edge.
            if (appliquer && r.CouperCopilot)
            {
                // Values are written as DWORD: 1 for the two Windows policies, 0 for the two
                // browser ones.
                ops.Add(new OperationAdmin { Action = "reg-dword", Ruche = "LocalMachine", Cle = @"SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot", Nom = "TurnOffWindowsCopilot", Valeur = "1" });
                ops.Add(new OperationAdmin { Action = "reg-dword", Ruche = "LocalMachine", Cle = @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", Nom = "DisableAIDataAnalysis", Valeur = "1" });
                ops.Add(new OperationAdmin { Action = "reg-dword", Ruche = "LocalMachine", Cle = @"SOFTWARE\Policies\Microsoft\Edge", Nom = "HubsSidebarEnabled", Valeur = "0" });
                ops.Add(new OperationAdmin { Action = "reg-dword", Ruche = "LocalMachine", Cle = @"SOFTWARE\Policies\Microsoft\Edge", Nom = "Microsoft365CopilotChatIconEnabled", Valeur = "0" });
            }
            else
            {
                // Otherwise each of the four values is deleted; this also happens when applying
                // with CouperCopilot off.
                ops.Add(new OperationAdmin { Action = "reg-supprimer", Ruche = "LocalMachine", Cle = @"SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot", Nom = "TurnOffWindowsCopilot" });
                ops.Add(new OperationAdmin { Action = "reg-supprimer", Ruche = "LocalMachine", Cle = @"SOFTWARE\Policies\Microsoft\Windows\WindowsAI", Nom = "DisableAIDataAnalysis" });
                ops.Add(new OperationAdmin { Action = "reg-supprimer", Ruche = "LocalMachine", Cle = @"SOFTWARE\Policies\Microsoft\Edge", Nom = "HubsSidebarEnabled" });
                ops.Add(new OperationAdmin { Action = "reg-supprimer", Ruche = "LocalMachine", Cle = @"SOFTWARE\Policies\Microsoft\Edge", Nom = "Microsoft365CopilotChatIconEnabled" });
            }

            // Firefox : distribution/policies.json dans chaque dossier d'installation,
            // écrit avec la liste des domaines, ou vidé au retrait.
            foreach (string dossier in DossiersFirefox())
            {
                // The policy file is placed under distribution inside each installation folder
                // found.
                string cible = Path.Combine(dossier, "distribution", "policies.json");
                if (appliquer && domaines.Count > 0)
                {
                    var policies = new Dictionary<string, object>();
                    var filtre = new Dictionary<string, object>
                    {
                        { "Block", domaines.Select(d => "*://*." + d + "/*").Concat(domaines.Select(d => "*://" + d + "/*")).ToArray() }
                    };
                    policies["WebsiteFilter"] = filtre;
                    // With BloquerDoH, DNS over HTTPS is also disabled and locked in the same
                    // file.
                    if (r.BloquerDoH) policies["DNSOverHTTPS"] = new Dictionary<string, object> { { "Enabled", false }, { "Locked", true } };
                    ops.Add(new OperationAdmin { Action = "fichier", Chemin = cible, Valeur = Json.Ecrire(new Dictionary<string, object> { { "policies", policies } }) });
                }
                else if (r.PolitiqueFirefox)
                {
                    // An empty file is written only when PolitiqueFirefox says a policy file was
                    // written earlier; otherwise an existing file is left untouched.
                    ops.Add(new OperationAdmin { Action = "fichier", Chemin = cible, Valeur = "" });
                }
            }

            // Pare-feu : retrait des règles SELTARIX d'abord, réapplication ensuite (via netsh).
            foreach (string nom in r.ReglesParefeu)
                ops.Add(new OperationAdmin { Action = "commande", Exe = "netsh.exe", Arguments = "advfirewall firewall delete rule name=\"" + nom + "\"" });
            // Rule names saved by the previous AppliquerBlocage were queued for deletion just
            // above, on both apply and remove, before any new rule is added.
            if (appliquer)
            {
                // One outbound block rule per distinct executable path among current non-browser
                // detections whose service rule is empecher. Only detections still in the journal
                // are covered.
                foreach (DetectionIA d in Liste().Where(x => !x.Navigateur && x.Chemin != null && ActionReglee(x.ServiceId) == "empecher").GroupBy(x => x.Chemin).Select(g => g.First()))
                {
                    ops.Add(new OperationAdmin
                    {
                        Action = "commande",
                        Exe = "netsh.exe",
                        Arguments = "advfirewall firewall add rule name=\"" + NomRegle(d.Chemin) + "\" dir=out action=block program=\"" + d.Chemin + "\" enable=yes",
                    });
                }
            }
            // Nothing is executed here; AppliquerBlocage runs the list in this order.
            return ops;
        }
        /// <summary>
        /// The rule name is a fixed prefix plus the executable's file name without extension.
        /// AppliquerBlocage saves these names so that the next call can delete them.
        /// </summary>
        private static string NomRegle(string chemin) => "SELTARIX Antivirus IA - " + Path.GetFileNameWithoutExtension(chemin);

        /// <summary>Dossiers d'installation de Firefox (Program Files 64 et 32 bits).</summary>
        public static IEnumerable<string> DossiersFirefox()
        {
            foreach (string racine in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            {
                string rep = Path.Combine(racine, "Mozilla Firefox");
                // Both program folders are checked, and a folder is yielded only when the browser
                // executable is present in it.
                if (File.Exists(Path.Combine(rep, "firefox.exe"))) yield return rep;
            }
        }

        /// <summary>Applique ou retire le blocage central, puis met à jour les réglages persistants.</summary>
        public static bool AppliquerBlocage(bool appliquer)
        {
            Reglages r = Reglages.Actuel;
            List<OperationAdmin> ops = OperationsBlocage(appliquer);
            int code = Admin.ExecuterLot(ops);
            // Exit codes 0 and 1 count as success. Any other code leaves the saved settings
            // unchanged and returns false.
            if (code != 0 && code != 1) return false;
            r.BlocageReseauApplique = appliquer;
            // Set under the same conditions that made OperationsBlocage write a policy file, so a
            // later removal knows it must empty that file.
            r.PolitiqueFirefox = appliquer && DossiersFirefox().Any() && DomainesABloquer().Count > 0;
            // The saved rule names use the same filter as the rules just added, so the next call
            // deletes exactly these.
            r.ReglesParefeu = appliquer
                ? Liste().Where(x => !x.Navigateur && x.Chemin != null && ActionReglee(x.ServiceId) == "empecher")
                        .Select(x => NomRegle(x.Chemin)).Distinct().ToList()
                : new List<string>();
            // Settings are saved only after the batch has succeeded.
            r.Enregistrer();
            Journal.Ajouter("ia", "info",
                appliquer ? Textes.T("Blocage réseau de l'IA appliqué") : Textes.T("Blocage réseau de l'IA retiré"),
                appliquer ? (DomainesABloquer().Count + " " + Textes.T("domaines bloqués")) : "", Admin.CheminHosts, appliquer ? Textes.T("Appliqué") : Textes.T("Retiré"));
            return true;
        }

        /// <summary>
        /// Politique utilisateur (HKCU), applicable sans droits d'administrateur :
        /// Copilot de Windows et analyse des données par l'IA de Windows.
        /// </summary>
        public static void CopilotUtilisateur(bool couper)
        {
            try
            {
                // Creates the user policy keys when missing, then writes DWORD 1 or deletes the
                // value; the false argument keeps a missing value from throwing. Errors such as a
                // denied key are ignored.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Policies\Microsoft\Windows\WindowsCopilot"))
                {
                    if (couper) k.SetValue("TurnOffWindowsCopilot", 1, RegistryValueKind.DWord);
                    else k.DeleteValue("TurnOffWindowsCopilot", false);
                }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Policies\Microsoft\Windows\WindowsAI"))
                {
                    if (couper) k.SetValue("DisableAIDataAnalysis", 1, RegistryValueKind.DWord);
                    else k.DeleteValue("DisableAIDataAnalysis", false);
                }
            }
            catch { }
        }

        /// <summary>Recherche de données sensibles dans un texte sur le point d'être envoyé.</summary>
        public static List<string> DonneesSensibles(string texte)
        {
            var res = new List<string>();
            if (string.IsNullOrEmpty(texte)) return res;
            // Null or empty text gives an empty list, and only the first 200,000 characters are
            // scanned.
            if (texte.Length > 200000) texte = texte.Substring(0, 200000); // limite le temps d'analyse
            foreach (Match m in Carte.Matches(texte))
            {
                string chiffres = new string(m.Value.Where(char.IsDigit).ToArray());
                // Separators are stripped and the digit count checked again. The first Luhn-valid
                // match adds the label once and stops.
                if (chiffres.Length >= 13 && chiffres.Length <= 19 && Luhn(chiffres))
                { res.Add(Textes.T("numéro de carte bancaire")); break; }
            }
            foreach (Match m in Iban.Matches(texte))
            {
                // The first candidate that passes the mod-97 check adds IBAN once.
                if (IbanValide(m.Value)) { res.Add("IBAN"); break; }
            }
            // Each remaining check adds its label once on any match. The list order is card, IBAN,
            // key, password, confidential.
            if (Cles.IsMatch(texte)) res.Add(Textes.T("clé secrète ou clé d'API"));
            if (MotDePasse.IsMatch(texte)) res.Add(Textes.T("mot de passe"));
            if (Confidentiel.IsMatch(texte)) res.Add(Textes.T("document marqué confidentiel"));
            return res;
        }

        public static bool Luhn(string n)
        {
            int somme = 0; bool alterne = false;
            for (int i = n.Length - 1; i >= 0; i--)
            {
                int v = n[i] - '0';
                // Works from the rightmost digit, doubling every second one and subtracting 9 when
                // the result is above 9. Example: 79927398713 sums 3+2+7+7+9+6+7+4+9+9+7 = 70, a
                // multiple of 10, so it is valid. The string must hold digits only.
                if (alterne) { v *= 2; if (v > 9) v -= 9; }
                somme += v; alterne = !alterne;
            }
            return somme % 10 == 0;
        }

        public static bool IbanValide(string iban)
        {
            string s = iban.Replace(" ", "").ToUpperInvariant();
            // Spaces are removed and letters uppercased; lengths outside 15 to 34 are rejected.
            if (s.Length < 15 || s.Length > 34) return false;
            // The country code and check digits move to the end, as the mod-97 rule requires.
            s = s.Substring(4) + s.Substring(0, 4);
            int reste = 0;
            foreach (char c in s)
            {
                string val = char.IsLetter(c) ? (c - 'A' + 10).ToString() : c.ToString();
                // Each letter becomes two digits (A is 10 through Z is 35), and the remainder is
                // updated one digit at a time so the whole number never has to fit in an int.
                // Example: remainder 96 followed by digit 5 gives 965 mod 97 = 92.
                foreach (char d in val) reste = (reste * 10 + (d - '0')) % 97;
            }
            // A valid IBAN leaves remainder 1.
            return reste == 1;
        }

    }
}
