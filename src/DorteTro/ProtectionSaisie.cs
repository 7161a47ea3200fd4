/*
 * Uses low-level keyboard and mouse hooks on a background thread to timestamp physical
 * (non-injected) input, and to swallow injected input while one of this process's windows is in
 * the foreground. Window-message filters (a WPF HwndSource hook and the two Windows Forms
 * subclasses) and a class handler on every WPF button check those timestamps: they reject
 * keyboard, mouse-button and click messages, and clicks, unless physical input occurred recently.
 * Every rejection goes through Signaler, which counts it and raises Bloque. Demarrer must run
 * first, because until then no physical input is ever recorded and every guarded message is
 * rejected while Active is true.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace DorteTro
{
    /// <summary>
    /// Protection de la saisie contre l'automatisation et les redirections de saisie.
    /// Distingue les frappes/clics physiques (injection clavier/souris) d'une injection logicielle.
    /// </summary>
    public static class ProtectionSaisie
    {
        /// <summary>
        /// Monotonic millisecond clock started with the class; every timestamp below is read from
        /// it.
        /// </summary>
        static readonly Stopwatch horloge = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -100000 puts the last input about 100 s in the past, so no "recent" test
        /// passes before real input is seen.
        /// </summary>
        static long dernierClavier = -100000, dernierSouris = -100000, dernierSignal = -100000;
        /// <summary>
        /// Incremented on every rejection, even when Signaler suppresses the event.
        /// </summary>
        public static int Bloquees = 0; // compteur diagnostic
        static int pid = Process.GetCurrentProcess().Id;
        public static bool Active = true;
        public static event Action<string> Bloque;

        static long Maintenant { get { return horloge.ElapsedMilliseconds; } }
        public static bool ClavierPhysiqueRecent(int ms) { return (Maintenant - Interlocked.Read(ref dernierClavier)) < ms; }
        /// <summary>
        /// Written by the hook thread and read on UI threads; while a button is held it keeps the
        /// mouse counted as recent, however long the press lasts.
        /// </summary>
        static volatile bool sourisEnfoncee = false;
        public static bool SourisPhysiqueRecente(int ms) { return sourisEnfoncee || (Maintenant - Interlocked.Read(ref dernierSouris)) < ms; }
        /// <summary>
        /// Clicks get a 1500 ms window, wider than the 1000 ms used for raw messages; setting
        /// Active to false lets everything through.
        /// </summary>
        public static bool ActionPhysiqueRecente() { return !Active || ClavierPhysiqueRecent(1500) || SourisPhysiqueRecente(1500); }

        public static bool MessageAutorise(int msg)
        {
            if (!Active) return true;
            // Keyboard messages from WM_KEYDOWN through the end of the keyboard range.
            if (msg >= 0x0100 && msg <= 0x0109) return ClavierPhysiqueRecent(1000); // clavier
            // Mouse button messages; the vertical (0x020A) and horizontal (0x020E) wheel messages
            // are let through.
            if (msg >= 0x0201 && msg <= 0x020E && msg != 0x020A && msg != 0x020E) return SourisPhysiqueRecente(1000); // souris
            if (msg == 0x00F5) return SourisPhysiqueRecente(1000) || ClavierPhysiqueRecent(1000); // BM_CLICK
            return true;
        }

        public static void Signaler(string type)
        {
            Interlocked.Increment(ref Bloquees);
            long maintenant = Maintenant;
            // Throttles the event: blocks at 0, 1000 and 3500 ms raise Bloque at 0 and 3500 only.
            if ((maintenant - Interlocked.Read(ref dernierSignal)) < 3000) return;
            Interlocked.Exchange(ref dernierSignal, maintenant);
            var h = Bloque;
            // A copy of the delegate avoids a race with unsubscription, and handler exceptions are
            // swallowed so they cannot escape into a hook callback.
            if (h != null) { try { h(type); } catch { } }
        }

        internal static void SimulerPhysique() { Interlocked.Exchange(ref dernierClavier, Maintenant); Interlocked.Exchange(ref dernierSouris, Maintenant); }
        /// <summary>
        /// Restores the startup state, so the next guarded input is rejected until physical input
        /// arrives again.
        /// </summary>
        internal static void OublierPhysique() { Interlocked.Exchange(ref dernierClavier, -100000); Interlocked.Exchange(ref dernierSouris, -100000); sourisEnfoncee = false; }

        // Les crochets ne doivent bloquer que les saisies destinées à SELTARIX Sécurité : la fenêtre
        // au premier plan doit appartenir à notre processus.
        static bool CibleNous()
        {
            // Compares the process owning the foreground window with this process's id, so
            // injected input aimed at other applications passes untouched.
            int p; GetWindowThreadProcessId(GetForegroundWindow(), out p); return p == pid;
        }
        // ---- hooks bas niveau ----
        internal delegate IntPtr ProcCrochet(int code, IntPtr w, IntPtr l);
        /// <summary>
        /// Delegates are kept in static fields so the garbage collector cannot reclaim them while
        /// native code still calls them through the hook.
        /// </summary>
        static readonly ProcCrochet procClavier = ProcClavier, procSouris = ProcSouris;
        [StructLayout(LayoutKind.Sequential)] struct KBDLLHOOKSTRUCT { public uint vk, scan, flags, time; public IntPtr extra; }
        [StructLayout(LayoutKind.Sequential)] struct MSLLHOOKSTRUCT { public int x, y; public uint data, flags, time; public IntPtr extra; }
        [StructLayout(LayoutKind.Sequential)] internal struct MSG { public IntPtr h; public uint m; public IntPtr w, l; public uint t; public int x, y; }
        [DllImport("user32.dll", SetLastError = true)] internal static extern IntPtr SetWindowsHookEx(int id, ProcCrochet p, IntPtr mod, int tid);
        [DllImport("user32.dll")] internal static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")] internal static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] internal static extern int GetMessage(out MSG m, IntPtr h, uint a, uint b);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("kernel32.dll")] internal static extern IntPtr GetModuleHandle(string m);

        static IntPtr ProcClavier(int code, IntPtr w, IntPtr l)
        {
            if (code >= 0)
            {
                // Only read when code is non-negative, as hook procedures must pass negative codes
                // straight on.
                var k = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(KBDLLHOOKSTRUCT));
                bool injecte = (k.flags & 0x10u) != 0; // LLKHF_INJECTED
                // Injected keys that are not aimed at this process's foreground window fall
                // through and are passed on; returning nonzero discards the key.
                if (!injecte) Interlocked.Exchange(ref dernierClavier, Maintenant);
                else if (Active && CibleNous()) { Signaler("clavier"); return new IntPtr(1); }
            }
            return CallNextHookEx(IntPtr.Zero, code, w, l);
        }

        static IntPtr ProcSouris(int code, IntPtr w, IntPtr l)
        {
            if (code >= 0)
            {
                int msg = (int)w;
                // Same button range as MessageAutorise; for a low-level mouse hook, w carries the
                // message id.
                bool clic = msg >= 0x0201 && msg <= 0x020E && msg != 0x020A && msg != 0x020E;
                if (clic)
                {
                    var h = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(MSLLHOOKSTRUCT));
                    // Either injection flag counts, including injection from a lower integrity
                    // level.
                    bool injecte = (h.flags & 3u) != 0; // LLMHF_INJECTED | LLMHF_LOWER_IL_INJECTED
                    // Les clics promus depuis le tactile ou le stylet portent la signature FF5157xx
                    // dans extra : ils restent des gestes physiques même avec le drapeau d'injection.
                    bool tactile = ((long)h.extra & 0xFFFFFF00L) == 0xFF515700L;
                    if (!injecte || tactile)
                    {
                        Interlocked.Exchange(ref dernierSouris, Maintenant);
                        // Down messages set the flag; any other button message, including ups and
                        // double-clicks, clears it.
                        sourisEnfoncee = msg == 0x0201 || msg == 0x0204 || msg == 0x0207 || msg == 0x020B;
                    }
                    else if (Active && CibleNous()) { Signaler("souris"); return new IntPtr(1); }
                }
            }
            return CallNextHookEx(IntPtr.Zero, code, w, l);
        }

        /// <summary>Pose les hooks (clavier + souris) sur le fil courant.</summary>
        public static IntPtr[] InstallerSurFilCourant()
        {
            IntPtr mod = GetModuleHandle(null);
            // 13 and 14 are the low-level keyboard and mouse hook ids; thread id 0 makes them
            // system-wide. A failed install yields IntPtr.Zero.
            return new[] { SetWindowsHookEx(13, procClavier, mod, 0), SetWindowsHookEx(14, procSouris, mod, 0) };
        }
        public static void Desinstaller(IntPtr[] h)
        {
            if (h == null) return;
            // Zero handles from failed installs are skipped.
            foreach (var x in h) if (x != IntPtr.Zero) UnhookWindowsHookEx(x);
        }

        /// <summary>Lance le thread des hooks (avec sa boucle de messages) et le filtre des boutons WPF.</summary>
        public static void Demarrer()
        {
            // Later calls do nothing, so hooks and the class handler are installed once.
            if (demarre) return; demarre = true;
            var t = new Thread(() =>
            {
                var hs = InstallerSurFilCourant();
                // Low-level hooks are only called while the installing thread pumps messages;
                // GetMessage returns 0 on WM_QUIT or -1 on error, which ends the loop and removes
                // the hooks.
                MSG msg; while (GetMessage(out msg, IntPtr.Zero, 0, 0) > 0) { }
                Desinstaller(hs);
            }) { IsBackground = true, Name = "SELTARIX Securite - saisie" };
            t.Start();
            // The class handler applies to every WPF ButtonBase in the application, including ones
            // created later.
            EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(FiltrerClic));
        }
        static bool demarre;

        /// <summary>Champ Windows Forms protégé : il ignore les messages de saisie générés par
        /// automatisation avant qu'ils atteignent le contrôle.</summary>
        public class ChampProtege : System.Windows.Forms.TextBox
        {
            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                // Dropped messages never reach the TextBox.
                if (!ProtectionSaisie.MessageAutorise(m.Msg)) { ProtectionSaisie.Signaler("message"); return; }
                base.WndProc(ref m);
            }
        }

        /// <summary>Bouton Windows Forms protégé, ne cliquant que si un vrai geste a été observé.</summary>
        public class BoutonProtege : System.Windows.Forms.Button
        {
            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                if (!ProtectionSaisie.MessageAutorise(m.Msg)) { ProtectionSaisie.Signaler("message"); return; }
                base.WndProc(ref m);
            }
            protected override void OnClick(EventArgs e)
            {
                // Checking in OnClick also catches clicks that raise no mouse message, such as
                // PerformClick.
                if (!ProtectionSaisie.ActionPhysiqueRecente()) { ProtectionSaisie.Signaler("automatisation"); return; }
                base.OnClick(e);
            }
        }

        internal static void FiltrerClic(object s, RoutedEventArgs e)
        {
            // Marking the event handled stops the Click from reaching the button's own handlers.
            if (ActionPhysiqueRecente()) return;
            e.Handled = true; Signaler("automatisation");
        }

        /// <summary>
        /// A window without a handle yet gets the filter once SourceInitialized fires; one that
        /// already has a handle gets it at once.
        /// </summary>
        public static void ProtegerFenetre(Window w)
        {
            EventHandler attacher = (o, e) =>
            {
                var src = HwndSource.FromHwnd(new WindowInteropHelper(w).Handle);
                if (src != null) src.AddHook(Filtre);
            };
            if (new WindowInteropHelper(w).Handle != IntPtr.Zero) attacher(null, null);
            else w.SourceInitialized += attacher;
        }

        static IntPtr Filtre(IntPtr h, int msg, IntPtr wp, IntPtr lp, ref bool traite)
        {
            if (!MessageAutorise(msg))
            {
                // Setting traite tells WPF the message was handled, so the window never processes
                // it.
                traite = true;
                Signaler("message");
            }
            return IntPtr.Zero;
        }
    }
}
