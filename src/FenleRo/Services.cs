/*
 * Holds data types for recognising AI services and recording detections of them. ServiceIA turns
 * comma-separated constructor strings into trimmed, lowercase arrays and parses ports as integers.
 * DetectionIA is a mutable record of one detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace FenleRo
{
    public class ServiceIA
    {
        public string Id, Nom, Categorie;
        public string[] Domaines, Processus, Commandes;
        public int[] Ports;
        public ServiceIA(string id, string nom, string cat, string domaines, string processus, string ports, string commandes)
        {
            Id = id; Nom = nom; Categorie = cat;
            Domaines = Liste(domaines); Processus = Liste(processus); Commandes = Liste(commandes);
            // int.Parse throws on any non-numeric port entry, so a bad ports string makes the
            // constructor fail.
            Ports = Liste(ports).Select(int.Parse).ToArray();
        }
        /// <summary>
        /// Null or empty input gives an empty array, and " A, ,b" gives ["a","b"].
        /// </summary>
        static string[] Liste(string s) { return string.IsNullOrEmpty(s) ? new string[0] : s.Split(',').Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).ToArray(); }
    }
    public class DetectionIA
    {
        public string Cle, ServiceId, Service, Categorie, Processus, Chemin, Action;
        public int Pid, Confiance;
        public DateTime Premiere, Derniere;
        public bool Traitee, Navigateur;
        public List<string> Signaux = new List<string>();
    }
}
