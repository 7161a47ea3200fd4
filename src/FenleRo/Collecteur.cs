/*
 * Declares a mutable record of public fields for one item: text labels, a process id, a running
 * flag, a timestamp and a list of supporting strings.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows;
using Microsoft.Win32;

namespace FenleRo
{
    public class Collecteur
    {
        public string Id;
        public string Categorie;
        public string Niveau;
        public string Nom;
        public string Chemin;
        public string Explication;
        public string Editeur;
        public int Pid;
        public bool EnCours;
        public DateTime Quand;
        /// <summary>
        /// Starts empty so entries can be added without a null check, while the other fields keep
        /// their defaults (null, 0, false, DateTime.MinValue) until assigned.
        /// </summary>
        public List<string> Preuves = new List<string>();
    }
}
