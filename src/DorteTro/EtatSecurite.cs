using System;
using System.Collections.Generic;
using DorteTro;

namespace DorteTro
{
    public class EtatSecurite
    {
        /// <summary>
        /// Consecutive counts, so they reset on success rather than accumulating.
        /// </summary>
        public int Echecs;          // echecs consecutifs
        public int EchecsPin;        // echecs consecutifs du PIN
        /// <summary>
        /// Storing the last accepted step lets a code from the same or an earlier step be refused.
        /// </summary>
        public long DernierPasTotp;  // dernier pas TOTP deja utilise
        /// <summary>
        /// MinValue means no lockout is active.
        /// </summary>
        public DateTime BloqueJusqua = DateTime.MinValue;
        public List<EntreeJournal> EnAttente = new List<EntreeJournal>();
    }
}
