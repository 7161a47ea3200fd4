/*
 * Plain record of key-file fields: a version set to 1, string slots, a question list that starts
 * as null, and a local-time creation stamp.
 */
using System;
using System.Collections.Generic;
using DorteTro;

namespace DorteTro
{
    public class FichierCles
    {
        public int Version = 1;
        public string IdCoffreFort;
        public string EmplMdp, EmplRecup;
        public string MaitreParSecours;
        public string SecoursParMaitre;
        public string Pin, Hello, Totp;
        public List<string> Questions;
        public string EmplQuestions;
        public DateTime Cree = DateTime.Now;
    }
}
