using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace FenleRo {
    // Niveau d'un verdict, du plus sûr au plus grave.
    public enum Niveau { Sain, Suspect, Menace }

    // Résultat de l'analyse d'un fichier, d'un contenu ou d'une ligne de commande.
    public class Verdict {
        public string Chemin, Nom;
        public int Score;
        public Niveau Niveau;
        public List<string> Mitre = new List<string>();
        public List<string> Raisons = new List<string>();
        public string Sha256, Sha1, Md5;
        public bool Signe, SigneWindows, RevocationVerifiee;
        public string Editeur;

        public string Resume { get { return string.Join(" · ", Raisons); } }

        // Une raison déjà relevée n'ajoute rien ; le niveau est décidé à la fin par Moteur.Conclure.
        public void Ajouter(int points, string mitre, string raison) {
            if (Raisons.Contains(raison)) return;
            Score += points;
            if (!string.IsNullOrEmpty(mitre) && !Mitre.Contains(mitre)) Mitre.Add(mitre);
            Raisons.Add(raison);
        }
    }

    // Règle de l'analyse des textes : chaque groupe doit avoir une de ses variantes dans le texte.
    internal class Regle {
        public int Score;
        public string Mitre;
        public HashSet<string> Cibles;
        public string Fr, En;
        public string[][] Groupes;

        public string Description { get { return Textes.Anglais ? En : Fr; } }

        public bool Correspond(string texte) {
            return Groupes.All(g => g.Any(m => texte.Contains(m)));
        }
    }

    // Entrée de démarrage automatique (registre, raccourci, tâche, service, WMI), remplie par Nettoyage.
    public class EntreeDemarrage : Verdict {
        public string Type, Cle, Commande, Emplacement, Cible;
        public RegistryHive Ruche;
        public RegistryView Vue;
        public bool Admin;
    }
}
