using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DorteTro
{
    /// <summary>
    /// Saisie des mots de passe sur un bureau sécurisé, comme les demandes d'administrateur de
    /// Windows : les crochets clavier/souris du bureau normal (enregistreurs de frappe) ne voient
    /// rien de ce qui est tapé ou cliqué sur un autre bureau.
    /// </summary>
    public static class SaisieProtegee
    {
        /// <summary>Touches du clavier virtuel : 26 lettres, 10 chiffres et 20 symboles.</summary>
        const string Touches = "abcdefghijklmnopqrstuvwxyz0123456789!@#$%&*()-_=+.,;:?/'";
        const int VK_F24 = 0x87;

        /// <summary>
        /// Le bureau d'entrée est accessible et un bureau peut être créé. Faux, sans exception,
        /// hors d'une session interactive ou quand user32 manque.
        /// </summary>
        public static bool Possible()
        {
            try
            {
                IntPtr entree = OpenInputDesktop(0, false, 0x0100); // DESKTOP_SWITCHDESKTOP
                if (entree == IntPtr.Zero) return false;
                CloseDesktop(entree);
                IntPtr b = CreateDesktop("SELTARIX-" + Guid.NewGuid().ToString("N"), IntPtr.Zero, IntPtr.Zero, 0, ACCES, IntPtr.Zero);
                if (b == IntPtr.Zero) return false;
                CloseDesktop(b);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Disposition du clavier virtuel, mélangée à chaque ouverture (Fisher-Yates sur le hasard
        /// cryptographique sans biais de MotsDePasse) : la position d'un clic ne trahit pas la touche.
        /// </summary>
        public static List<string> Disposition()
        {
            var d = Touches.Select(c => c.ToString()).ToList();
            for (int i = d.Count - 1; i > 0; i--)
            {
                int j = MotsDePasse.Hasard(i + 1);
                string t = d[i]; d[i] = d[j]; d[j] = t;
            }
            return d;
        }

        /// <summary>
        /// Ouvre le dialogue sur un bureau sécurisé et renvoie les valeurs tapées dans l'ordre des
        /// libellés, ou null si l'utilisateur annule.
        /// </summary>
        public static string[] Saisir(string titre, string[] libelles)
        {
            return SurBureauSecurise(() =>
            {
                // The vault's own hooks live on the normal desktop and see nothing here: without
                // hooks on this desktop, every real key and click would count as simulated.
                IntPtr[] crochets = ProtectionSaisie.InstallerSurFilCourant();
                try { return Dialogue(titre, libelles); }
                finally { ProtectionSaisie.Desinstaller(crochets); }
            });
        }

        /// <summary>
        /// Un enregistreur de frappe (crochet WH_KEYBOARD_LL) est posé sur le bureau normal ; des
        /// touches F24 sont injectées d'abord sur ce bureau (témoin), puis sur un bureau sécurisé.
        /// </summary>
        public static string Preuve()
        {
            const int n = 5;
            int vues = 0; uint filEspion = 0; IntPtr crochet = IntPtr.Zero; string detail = null;
            var pret = new ManualResetEvent(false);
            ProtectionSaisie.ProcCrochet espion = (code, w, l) =>
            {
                if (code >= 0 && (int)w == 0x0100 && Marshal.ReadInt32(l) == VK_F24) Interlocked.Increment(ref vues); // WM_KEYDOWN
                return ProtectionSaisie.CallNextHookEx(IntPtr.Zero, code, w, l);
            };
            var fil = new Thread(() =>
            {
                try
                {
                    crochet = ProtectionSaisie.SetWindowsHookEx(13, espion, ProtectionSaisie.GetModuleHandle(null), 0); // WH_KEYBOARD_LL
                    if (crochet == IntPtr.Zero) { detail = new Win32Exception().Message; return; }
                    filEspion = GetCurrentThreadId();
                    pret.Set();
                    // A low-level hook is only called while its thread pumps messages.
                    ProtectionSaisie.MSG m; while (ProtectionSaisie.GetMessage(out m, IntPtr.Zero, 0, 0) > 0) { }
                    ProtectionSaisie.UnhookWindowsHookEx(crochet);
                }
                catch (Exception e) { detail = e.Message; }
                finally { pret.Set(); }
            }) { IsBackground = true };
            try
            {
                fil.Start(); pret.WaitOne();
                if (filEspion == 0) return Textes.T("Saisie protégée impossible : ") + detail;
                Taper(n); Thread.Sleep(300);
                int temoin = Volatile.Read(ref vues);
                int tapees = SurBureauSecurise(() => { int t = Taper(n); Thread.Sleep(300); return t; });
                int secret = Volatile.Read(ref vues) - temoin;
                bool ok = temoin == n && tapees == n && secret == 0;
                return temoin + "/" + n + " " + Textes.T("frappe(s) vue(s) par l'enregistreur sur le bureau normal, ")
                    + secret + "/" + tapees + " " + Textes.T("sur le bureau sécurisé") + " : " + Textes.T(ok ? "protégé" : "NON protégé");
            }
            catch (Exception e) { return e.Message; }
            finally
            {
                if (filEspion != 0) { PostThreadMessage(filEspion, 0x0012, IntPtr.Zero, IntPtr.Zero); fil.Join(); } // WM_QUIT
                GC.KeepAlive(espion);
            }
        }

        /// <summary>
        /// Un programme tape dans un champ protégé (WM_CHAR) et clique un bouton protégé sans
        /// geste réel : tout doit être bloqué ; juste après un geste réel, les mêmes saisies passent.
        /// </summary>
        public static string PreuveSaisieSimulee()
        {
            bool active = ProtectionSaisie.Active;
            int avant = ProtectionSaisie.Bloquees;
            try
            {
                ProtectionSaisie.Active = true;
                ProtectionSaisie.OublierPhysique();
                using (var champ = new ProtectionSaisie.ChampProtege())
                using (var bouton = new ProtectionSaisie.BoutonProtege())
                {
                    int clics = 0;
                    bouton.Click += (s, e) => clics++;
                    foreach (char c in "abc") SendMessage(champ.Handle, 0x0102, (IntPtr)c, IntPtr.Zero); // WM_CHAR
                    bouton.PerformClick();
                    bool bloque = champ.Text == "" && clics == 0;
                    ProtectionSaisie.SimulerPhysique();
                    SendMessage(champ.Handle, 0x0102, (IntPtr)'a', IntPtr.Zero);
                    bouton.PerformClick();
                    bool ok = bloque && champ.Text == "a" && clics == 1;
                    return Textes.T(ok ? "protégé" : "NON protégé") + " : " + (ProtectionSaisie.Bloquees - avant)
                        + Textes.T(" saisie(s) simulée(s) bloquée(s) depuis le démarrage.");
                }
            }
            catch (Exception e) { return e.Message; }
            finally { ProtectionSaisie.OublierPhysique(); ProtectionSaisie.Active = active; }
        }

        // ---- bureau sécurisé ----
        const uint ACCES = 0x10000000; // GENERIC_ALL

        static ErreurCoffre Indisponible()
        {
            // Reads the last Win32 error, so it must come right after the failed call.
            return new ErreurCoffre(Textes.T("Le bureau sécurisé n'est pas disponible sur ce PC (") + new Win32Exception().Message + ")");
        }

        /// <summary>
        /// Crée un bureau, y bascule, lance f sur un fil STA attaché à ce bureau, puis revient
        /// toujours au bureau d'origine et ferme le nouveau.
        /// </summary>
        static T SurBureauSecurise<T>(Func<T> f)
        {
            IntPtr origine = GetThreadDesktop(GetCurrentThreadId());
            IntPtr bureau = CreateDesktop("SELTARIX-" + Guid.NewGuid().ToString("N"), IntPtr.Zero, IntPtr.Zero, 0, ACCES, IntPtr.Zero);
            if (bureau == IntPtr.Zero) throw Indisponible();
            try
            {
                if (!SwitchDesktop(bureau)) throw Indisponible();
                T r = default(T); ExceptionDispatchInfo erreur = null;
                // SetThreadDesktop fails on a thread that already owns windows or hooks, so the
                // work runs on a fresh thread.
                var fil = new Thread(() =>
                {
                    try { if (!SetThreadDesktop(bureau)) throw Indisponible(); r = f(); }
                    catch (Exception e) { erreur = ExceptionDispatchInfo.Capture(e); }
                });
                fil.SetApartmentState(ApartmentState.STA);
                fil.Start(); fil.Join();
                if (erreur != null) erreur.Throw();
                return r;
            }
            finally { SwitchDesktop(origine); CloseDesktop(bureau); }
        }

        static string[] Dialogue(string titre, string[] libelles)
        {
            const int L = 40, H = 36, Colonnes = 14;
            using (var f = new Form())
            {
                f.Text = Textes.T("Saisie protégée contre les logiciels espions");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.TopMost = true;
                f.Font = new Font("Segoe UI", 10f);
                f.AutoSize = true; f.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var pile = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(16) };
                f.Controls.Add(pile);
                pile.Controls.Add(new Label { Text = titre, AutoSize = true, Font = new Font("Segoe UI", 13f, FontStyle.Bold) });
                pile.Controls.Add(new Label { Text = Textes.T("Bureau sécurisé : les logiciels espions qui enregistrent le clavier ne voient rien de cette saisie. Le clavier virtuel déjoue aussi les espions matériels."), AutoSize = true, MaximumSize = new Size(L * Colonnes, 0) });

                var champs = new List<ProtectionSaisie.ChampProtege>();
                ProtectionSaisie.ChampProtege actif = null;
                foreach (string l in libelles)
                {
                    pile.Controls.Add(new Label { Text = l, AutoSize = true, Margin = new Padding(0, 10, 0, 2) });
                    var c = new ProtectionSaisie.ChampProtege { UseSystemPasswordChar = true, Width = L * Colonnes };
                    c.Enter += (s, e) => actif = (ProtectionSaisie.ChampProtege)s;
                    champs.Add(c); pile.Controls.Add(c);
                }
                actif = champs.FirstOrDefault();

                // Clavier virtuel : chaque clic insère le libellé de la touche dans le dernier champ
                // actif, puis lui rend le focus.
                Action<string> inserer = t =>
                {
                    if (actif == null) return;
                    if (t == null && actif.SelectionLength == 0 && actif.SelectionStart > 0) actif.Select(actif.SelectionStart - 1, 1);
                    actif.SelectedText = t ?? "";
                    actif.Focus();
                };
                pile.Controls.Add(new Label { Text = Textes.T("Clavier virtuel (souris)"), AutoSize = true, Margin = new Padding(0, 12, 0, 4) });
                var clavier = new Panel { Size = new Size(L * Colonnes, H * 5) };
                var lettres = new List<Button>();
                Func<string, int, int, int, Button> touche = (t, x, y, largeur) =>
                {
                    var b = new ProtectionSaisie.BoutonProtege { Text = t, Location = new Point(x, y), Size = new Size(largeur, H), TabStop = false };
                    clavier.Controls.Add(b); return b;
                };
                List<string> d = Disposition();
                for (int i = 0; i < d.Count; i++)
                {
                    Button b = touche(d[i], i % Colonnes * L, i / Colonnes * H, L);
                    b.Click += (s, e) => inserer(((Button)s).Text);
                    lettres.Add(b);
                }
                bool maj = false;
                touche("⇧", 0, 4 * H, 2 * L).Click += (s, e) =>
                {
                    maj = !maj;
                    foreach (Button b in lettres) b.Text = maj ? b.Text.ToUpperInvariant() : b.Text.ToLowerInvariant();
                };
                touche(Textes.T("espace"), 2 * L, 4 * H, 10 * L).Click += (s, e) => inserer(" ");
                touche("⌫", 12 * L, 4 * H, 2 * L).Click += (s, e) => inserer(null);
                pile.Controls.Add(clavier);

                var boutons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = L * Colonnes, Margin = new Padding(0, 12, 0, 0) };
                var valider = new ProtectionSaisie.BoutonProtege { Text = Textes.T("Valider"), DialogResult = DialogResult.OK, AutoSize = true };
                var annuler = new ProtectionSaisie.BoutonProtege { Text = Textes.T("Annuler"), DialogResult = DialogResult.Cancel, AutoSize = true };
                boutons.Controls.Add(valider); boutons.Controls.Add(annuler);
                pile.Controls.Add(boutons);
                f.AcceptButton = valider; f.CancelButton = annuler;
                f.Shown += (s, e) => { f.Activate(); if (actif != null) actif.Focus(); };

                if (f.ShowDialog() != DialogResult.OK) return null;
                return champs.Select(c => c.Text).ToArray();
            }
        }

        /// <summary>Injecte n appuis sur F24 (touche sans effet) ; renvoie le nombre de touches acceptées.</summary>
        static int Taper(int n)
        {
            var e = new ENTREE[2 * n];
            for (int i = 0; i < e.Length; i++) { e[i].type = 1; e[i].ki.vk = VK_F24; e[i].ki.flags = i % 2 == 1 ? 2u : 0u; } // INPUT_KEYBOARD, KEYEVENTF_KEYUP
            return (int)SendInput((uint)e.Length, e, Marshal.SizeOf(typeof(ENTREE))) / 2;
        }

        [StructLayout(LayoutKind.Sequential)] struct KEYBDINPUT { public ushort vk, scan; public uint flags, time; public IntPtr extra; }
        /// <summary>INPUT : le remplissage donne la taille de l'union (MOUSEINPUT), 28 octets en 32 bits, 40 en 64 bits.</summary>
        [StructLayout(LayoutKind.Sequential)] struct ENTREE { public int type; public KEYBDINPUT ki; public int r1, r2; }
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern IntPtr CreateDesktop(string nom, IntPtr peripherique, IntPtr mode, int drapeaux, uint acces, IntPtr securite);
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(uint drapeaux, bool heritable, uint acces);
        [DllImport("user32.dll", SetLastError = true)] static extern bool SwitchDesktop(IntPtr bureau);
        [DllImport("user32.dll", SetLastError = true)] static extern bool SetThreadDesktop(IntPtr bureau);
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr GetThreadDesktop(uint fil);
        [DllImport("user32.dll", SetLastError = true)] static extern bool CloseDesktop(IntPtr bureau);
        [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint n, ENTREE[] entrees, int taille);
        [DllImport("user32.dll")] static extern bool PostThreadMessage(uint fil, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    }
}
