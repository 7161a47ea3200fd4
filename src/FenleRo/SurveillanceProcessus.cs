/*
 * Polls the running processes every 1.5 seconds on a low-priority background thread and reports
 * each one that was not present in the previous round. Each round removes ended pids from the
 * shared Infos dictionary and collects new ones. It then reads their command lines through WMI in
 * batches and their image paths through Systeme. Each new InfoProcessus is stored before the
 * Nouveau event is raised for it. Every access to Infos in this class is made under a lock on the
 * dictionary, which lets Instantane hand callers a separate list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;

namespace FenleRo
{
    internal static class Appli
    {
        public const string Version = "1.2";
        /// <summary>
        /// Full path of the running executable, read again from the current process's main module
        /// on every access.
        /// </summary>
        public static string CheminExe { get { return Process.GetCurrentProcess().MainModule.FileName; } }
    }

    // ------------------------------------------------------ surveillance des processus

    public class InfoProcessus
    {
        public int Pid;
        public string Nom, Chemin, Commande;
        public DateTime Vu;
        /// <summary>
        /// Never null: a null Nom gives an empty string, and the invariant culture keeps the
        /// lowercase form independent of the user's locale.
        /// </summary>
        public string NomBas { get { return (Nom ?? "").ToLowerInvariant(); } }
    }

    public class Alerte
    {
        public string Type, Titre, Detail, Chemin;
        public int Pid;
        public bool Demande;
        public Verdict Verdict;
        public DetectionIA Ia;
        /// <summary>Reponse de l'utilisateur a une question.</summary>
        public Action<string> Reponse;
        public string[] Choix;
    }

    internal static class SurveillanceProcessus
    {
        public static event Action<InfoProcessus> Nouveau;
        /// <summary>
        /// Both fields are volatile so the loop thread sees the values that Demarrer and Arreter
        /// write from other threads.
        /// </summary>
        static volatile Thread fil;
        static volatile bool actif;

        public static void Demarrer()
        {
            // A second call while a thread is recorded does nothing, so only one loop runs at a
            // time.
            if (fil != null) return;
            actif = true;
            fil = new Thread(Boucle);
            fil.IsBackground = true;
            fil.Priority = ThreadPriority.BelowNormal;
            fil.Start();
        }

        /// <summary>
        /// The loop is not joined; it notices the change at its next check, up to 1.5 seconds
        /// later.
        /// </summary>
        public static void Arreter() { actif = false; fil = null; }

        // Copie prise sous verrou : l'UI lit le resultat sans jamais parcourir le
        // dictionnaire que le thread de surveillance modifie en meme temps.
        public static List<InfoProcessus> Instantane()
        {
            lock (Infos)
                return new List<InfoProcessus>(Infos.Values);
        }

        static void Boucle()
        {
            bool premier = true;
            // Exiting when fil no longer names this thread lets an old loop end on its own after
            // Arreter and a new Demarrer have replaced it.
            while (actif && fil == Thread.CurrentThread)
            {
                // An exception in one round is swallowed so polling continues with the next round.
                try { Tour(premier); }
                catch { }
                premier = false;
                Thread.Sleep(1500);
            }
        }

        public static void Tour(bool premier)
        {
            var vus = new Dictionary<int, string>();
            // Builds a pid to name snapshot; a process whose properties can no longer be read is
            // left out, and every Process object is disposed.
            foreach (Process p in Process.GetProcesses())
            {
                try { vus[p.Id] = p.ProcessName; } catch { }
                p.Dispose();
            }

            var nouveaux = new List<int>();
            lock (Infos)
            {
                // Keys are copied first because entries are removed while iterating.
                foreach (int pid in new List<int>(Infos.Keys))
                    if (!vus.ContainsKey(pid)) Infos.Remove(pid);
                foreach (KeyValuePair<int, string> kv in vus)
                    if (!Infos.ContainsKey(kv.Key) && kv.Key > 4 && kv.Key != monPid)
                        nouveaux.Add(kv.Key);
            }
            if (nouveaux.Count == 0) return;

            // Command lines for all new pids are fetched together before any event is raised.
            Dictionary<int, string> cmds = Commandes(nouveaux);
            foreach (int pid in nouveaux)
            {
                var info = new InfoProcessus { Pid = pid, Nom = vus[pid], Vu = DateTime.Now };
                info.Chemin = Systeme.CheminProcessus(pid);
                if (cmds.TryGetValue(pid, out string cmd)) info.Commande = cmd;
                // Stored before the event, so a handler calling Instantane already sees the new
                // entry; the event runs on this thread, outside the lock, and handler exceptions
                // are ignored.
                lock (Infos) { Infos[pid] = info; }
                var ev = Nouveau;
                if (ev != null) try { ev(info); } catch { }
            }
        }

        // Ligne de commande de chaque nouveau processus, par lots de 40 dans une requete WMI.
        static Dictionary<int, string> Commandes(List<int> pids)
        {
            var r = new Dictionary<int, string>();
            // With 95 new pids, i takes the values 0, 40 and 80, giving queries of 40, 40 and 15
            // ProcessId terms joined by OR.
            for (int i = 0; i < pids.Count; i += 40)
            {
                IEnumerable<string> filtres = System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(pids, i), 40)
                    .Select(p => "ProcessId=" + p);
                try
                {
                    using (var recueil = new ManagementObjectSearcher(
                        "SELECT ProcessId, CommandLine FROM Win32_Process WHERE " + string.Join(" OR ", filtres)))
                        foreach (ManagementObject o in recueil.Get())
                        {
                            object v = o["CommandLine"];
                            // Rows with a null command line are skipped; a pid absent from the
                            // result keeps a null Commande.
                            if (v != null) r[Convert.ToInt32(o["ProcessId"])] = v.ToString();
                            o.Dispose();
                        }
                }
                catch { }
            }
            return r;
        }

        public static readonly Dictionary<int, InfoProcessus> Infos = new Dictionary<int, InfoProcessus>();
        static int monPid = Process.GetCurrentProcess().Id;
    }
}
