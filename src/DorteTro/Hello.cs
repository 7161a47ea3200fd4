/*
 * Asks Windows Hello to confirm the current user through raw WinRT interop. It creates an HSTRING
 * class name, fetches the activation factory, and calls a vtable slot to start an asynchronous
 * verification. It then polls the status while pumping UI messages, reads the integer result and
 * maps it to a translated error text. The interface IDs are fixed GUIDs, except the operation's,
 * which IidParametre derives from a parameterised type signature. Whatever path leaves Verifier,
 * the finally block releases every COM pointer and HSTRING that was obtained, so set Pompe before
 * calling Verifier from a thread that owns windows.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DorteTro
{
    /// <summary>Vérification de l'utilisateur par Windows Hello (visage, empreinte, code PIN),
    /// via l'API native Windows.Security.Credentials.UI.UserConsentVerifier.</summary>
    public static class Hello
    {
        /// <summary>Pompe de messages à exécuter pendant l'attente, pour que l'interface
        /// continue de répondre pendant la vérification.</summary>
        public static Action Pompe;

        /// <summary>
        /// Interface requested from RoGetActivationFactory; slot 6 of the returned factory starts
        /// the verification.
        /// </summary>
        static readonly Guid IidInterop = new Guid("39E050C3-4E74-441A-8DC0-B81104DF949C");
        /// <summary>
        /// Passed to QueryInterface on the returned operation to reach the object whose slot 7
        /// reports status.
        /// </summary>
        static readonly Guid IidAsyncInfo = new Guid("00000036-0000-0000-C000-000000000046");
        // IID GÉNÉRIQUE d'AsyncOperation<UserConsentVerificationResult>.
        public static readonly Guid IidOperation = IidParametre(
            "pinterface({9fc2b0bb-e446-44e2-aa61-9cab8f636af2};enum(Windows.Security.Credentials.UI.UserConsentVerificationResult;i4))");

        /// <summary>
        /// The 16 namespace bytes followed by the UTF-8 signature go through SHA-1, and the first
        /// 16 digest bytes become the GUID once the version and variant bits are forced. Any change
        /// to the signature text, even case or spacing, yields a different IID.
        /// </summary>
        public static Guid IidParametre(string signature)
        {
            // IID d'un type paramétré WinRT : UUID v5 de l'espace de noms WinRT
            // {11f47ad5-7b73-42c0-abae-878b1e16adee} appliqué à la signature textuelle
            // (RFC 4122 : SHA-1 du nom encodé, version 5, variante RFC).
            byte[] ns = { 0x11, 0xf4, 0x7a, 0xd5, 0x7b, 0x73, 0x42, 0xc0,
                          0xab, 0xae, 0x87, 0x8b, 0x1e, 0x16, 0xad, 0xee };
            var nom = Encoding.UTF8.GetBytes(signature);
            var chap = new byte[ns.Length + nom.Length];
            Buffer.BlockCopy(ns, 0, chap, 0, 16);
            Buffer.BlockCopy(nom, 0, chap, 16, nom.Length);
            byte[] h;
            using (var sha = System.Security.Cryptography.SHA1.Create()) h = sha.ComputeHash(chap);
            // Keeps the low nibble and sets the high nibble to 5, e.g. 0xA7 becomes 0x57.
            h[6] = (byte)((h[6] & 0x0F) | 0x50);   // version 5
            // Keeps the low six bits and forces the top two to 10, e.g. 0xFF becomes 0xBF.
            h[8] = (byte)((h[8] & 0x3F) | 0x80);   // variante RFC
            // The digest is big-endian, so the first three fields are assembled by shifting rather
            // than handed to the Guid(byte[]) constructor, which reads them little-endian.
            int a = (h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3];
            short b = (short)((h[4] << 8) | h[5]);
            short c = (short)((h[6] << 8) | h[7]);
            return new Guid(a, b, c, h[8], h[9], h[10], h[11], h[12], h[13], h[14], h[15]);
        }

        /// <summary>
        /// COM methods use stdcall, take the interface pointer explicitly as their first argument
        /// and return an HRESULT where 0 means success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int FnDemande(IntPtr self, IntPtr hwnd, IntPtr message, ref Guid riid, out IntPtr op);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int FnEntier(IntPtr self, out int v);

        [DllImport("combase.dll")]
        static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);
        [DllImport("combase.dll", CharSet = CharSet.Unicode)]
        static extern int WindowsCreateString(string s, int len, out IntPtr h);
        [DllImport("combase.dll")]
        static extern int WindowsDeleteString(IntPtr h);

        /// <summary>
        /// Reads the vtable pointer stored at the start of the COM object, then the function
        /// pointer at the given slot, and wraps it as a callable delegate of type T.
        /// </summary>
        static T Methode<T>(IntPtr obj, int index) where T : class
        {
            var vtbl = Marshal.ReadIntPtr(obj);
            return Marshal.GetDelegateForFunctionPointer(
                Marshal.ReadIntPtr(vtbl, index * IntPtr.Size), typeof(T)) as T;
        }

        /// <param name="fenetre">Une fenêtre du processus, pour ancrer l'invite.</param>
        /// <param name="message">Texte affiché sous l'invite « Confirmez que c'est vous ».</param>
        /// <param name="erreur">Message explicite si la vérification n'a pas eu lieu.</param>
        public static bool Verifier(IntPtr fenetre, string message, out string erreur)
        {
            erreur = null;
            // All handles start at zero so the finally block can tell which ones were obtained
            // before a failure.
            IntPtr cls = IntPtr.Zero, msg = IntPtr.Zero, factory = IntPtr.Zero, op = IntPtr.Zero, asyncInfo = IntPtr.Zero;
            try
            {
                const string rc = "Windows.Security.Credentials.UI.UserConsentVerifier";
                // The class name must reach RoGetActivationFactory as an HSTRING, not a managed
                // string.
                WindowsCreateString(rc, rc.Length, out cls);
                var factIid = IidInterop;
                int hr = RoGetActivationFactory(cls, ref factIid, out factory);
                // A nonzero HRESULT here means the class could not be activated on this machine.
                if (hr != 0) { erreur = Textes.T("Windows Hello n'est pas disponible sur ce PC."); return false; }
                // A null message throws here and ends in the catch branch, which reports the
                // exception text.
                WindowsCreateString(message, message.Length, out msg);
                var opIid = IidOperation;
                // Starts the verification anchored on fenetre and returns an operation object for
                // the IID computed by IidParametre.
                hr = Methode<FnDemande>(factory, 6)(factory, fenetre, msg, ref opIid, out op);
                if (hr != 0)
                {
                    erreur = Textes.T("Windows Hello n'est pas disponible sur ce PC.") + " (0x" + hr.ToString("X8") + ")";
                    return false;
                }
                var cinfoIid = IidAsyncInfo;
                Marshal.QueryInterface(op, ref cinfoIid, out asyncInfo);
                // Slot 7 returns the operation status: the loop treats 0 as still running and 1 as
                // completed.
                var statut = Methode<FnEntier>(asyncInfo, 7);
                // L'opération s'exécute dans le processus Windows Hello : il faut servir les
                // messages de l'interface pendant l'attente, sinon la boîte bloque le programme.
                DateTime echeance = DateTime.Now.AddMinutes(3);
                int st;
                // Each turn either runs Pompe or sleeps 30 ms, then sleeps another 15 ms, until
                // the status changes or three minutes pass.
                while (true)
                {
                    statut(asyncInfo, out st);
                    if (st != 0 || DateTime.Now > echeance) break;
                    if (Pompe != null) Pompe(); else Thread.Sleep(30);
                    Thread.Sleep(15);
                }
                // Reached with st 0 on timeout, or with any status other than 1; both report no
                // response.
                if (st != 1) { erreur = Textes.T("Windows Hello n'a pas répondu."); return false; }
                int res;
                // Slot 8 of the operation yields the verification result as an integer.
                Methode<FnEntier>(op, 8)(op, out res);
                // UserConsentVerificationResult : Verified=0, DeviceNotPresent=1,
                // NotConfiguredForUser=2, DisabledByPolicy=3, DeviceBusy=4, RetriesExhausted=5, Canceled=6.
                switch (res)
                {
                    case 0: return true;
                    case 1: erreur = Textes.T("Aucun lecteur biométrique ou Windows Hello n'est présent."); return false;
                    case 2: erreur = Textes.T("Windows Hello n'est pas configuré pour ce compte (Paramètres › Comptes › Options de connexion)."); return false;
                    case 3: erreur = Textes.T("Windows Hello est désactivé par une stratégie."); return false;
                    case 4: erreur = Textes.T("Le lecteur biométrique est occupé."); return false;
                    case 6: erreur = Textes.T("Vérification annulée."); return false;
                    // Any other value, such as 5, returns false without setting erreur.
                    default: return false;
                }
            }
            catch (Exception ex)
            {
                erreur = Textes.T("Windows Hello n'est pas disponible : ") + ex.Message;
                return false;
            }
            finally
            {
                // Released in reverse order of acquisition, and only the ones actually obtained;
                // the two HSTRINGs are freed with WindowsDeleteString rather than Release.
                if (asyncInfo != IntPtr.Zero) Marshal.Release(asyncInfo);
                if (op != IntPtr.Zero) Marshal.Release(op);
                if (factory != IntPtr.Zero) Marshal.Release(factory);
                if (msg != IntPtr.Zero) WindowsDeleteString(msg);
                if (cls != IntPtr.Zero) WindowsDeleteString(cls);
            }
        }
    }
}
