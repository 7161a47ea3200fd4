/*
 * Carries four public text fields with no behaviour; Niveau starts as "info" unless set.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using Microsoft.Win32;

namespace FenleRo
{
    public class PointReseau
    {
        public string Titre;
        public string Detail;
        public string Conseil;
        public string Niveau = "info";
    }
}
