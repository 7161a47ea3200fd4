/*
 * Exception types that all derive from ErreurCoffre, so a single catch handles them all, plus a
 * delegate for progress callbacks.
 */
using System;
using DorteTro;

namespace DorteTro
{
    // =====================================================================
    //  Exceptions
    // =====================================================================
    public class ErreurCoffre : Exception
    {
        public ErreurCoffre(string m) : base(m) { }
    }
    public class TentativeBloquee : ErreurCoffre
    {
        public TimeSpan Restant;
        public TentativeBloquee(TimeSpan t)
            : base(Textes.T("Trop de tentatives échouées. Réessayez dans ") + Math.Max(1, (int)Math.Ceiling(t.TotalSeconds)) + " s.")
        {
            Restant = t;
        }
    }
    public class MotDePasseIncorrect : ErreurCoffre
    {
        public MotDePasseIncorrect() : base(Textes.T("Mot de passe incorrect.")) { }
    }

    /* Avancement d'une opération : fraction de 0 à 1 et ligne d'état. */
    public delegate void Progression(double fraction, string texte);
}
