/*
 * Holds one program's network state: path and name, process ids, distinct remote entries, sorted
 * listening ports, a connection count and a blocked flag.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace FenleRo {
    /// <summary>Un programme et ses connexions réseau actuelles.</summary>
    public class ProgrammeReseau {
        public string Chemin, Nom;
        public List<int> Pids = new List<int>();
        public HashSet<string> Distants = new HashSet<string>();
        public SortedSet<int> Ecoute = new SortedSet<int>();
        public int Connexions;
        public bool Bloque;
        public ProgrammeReseau() { }
    }
}
