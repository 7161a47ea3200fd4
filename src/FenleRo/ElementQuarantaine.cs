using System;

namespace FenleRo
{
    // Ce qu'on met de côté sans le supprimer tout de suite.
    public class ElementQuarantaine
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string CheminOrigine { get; set; }
        public string Nom { get; set; }
        public string Menace { get; set; }
        public string Raison { get; set; }
        public string Date { get; set; }
        public string Sha256 { get; set; }
        public long Taille { get; set; }
        public string Restauration { get; set; }
    }
}
