using System.Collections.Generic;

namespace FenleRo
{
    // Signature de CONTENU par corps de fichier (motifs d'octets bruts) : une suite
    // ordonnée de morceaux d'octets séparés par des écarts, à un emplacement ciblé.
    class SigCorps
    {
        public string Nom; public int Cible;
        public string TypeDecalage;
        public long Decalage, Marge;
        public List<short[]> Morceaux = new List<short[]>();
        public List<int[]> Ecarts = new List<int[]>();
        // Ancre : morceau et position servant à ne vérifier la signature qu'aux
        // positions possibles.
        public int AncreMorceau, AncrePos;
    }
}
