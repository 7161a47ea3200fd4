using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DorteTro
{
    /// <summary>Photo d'intrus enregistrée (chiffrée) sous le dossier de données.</summary>
    public class Photo
    {
        public DateTime Quand;
        public string Moyen;
        public string Fichier;
    }

    /// <summary>
    /// Photo de l'intrus : après 3 mauvais mots de passe puis tous les 5, une image de la webcam
    /// (Media Foundation) est chiffrée pour cet utilisateur (DPAPI) ; les 50 plus récentes restent.
    /// Sans Media Foundation ni webcam, il n'y a simplement pas de photo.
    /// </summary>
    public static class Webcam
    {
        const int Maximum = 50;
        const string Extension = ".intrus";
        static readonly object verrou = new object();
        static long dernier;

        static string Dossier { get { return Path.Combine(CoffreFort.Dossier, "intrus"); } }

        public static bool DoitPhotographier(int echecs)
        {
            return echecs >= 3 && (echecs - 3) % 5 == 0;
        }

        /// <summary>Après chaque échec de connexion : photo en arrière-plan si l'option est active. Ne lève ni ne bloque.</summary>
        public static void ApresEchec(int echecs, string moyen)
        {
            try
            {
                if (!CoffreFort.Publics.PhotoIntrus || !DoitPhotographier(echecs)) return;
                new Thread(() => { try { Enregistrer(Capturer(), moyen); } catch { } }) { IsBackground = true }.Start();
            }
            catch { }
        }

        /// <summary>JPEG d'une image B,G,R,A ; un pas négatif signifie des lignes de bas en haut.</summary>
        public static byte[] Jpeg(byte[] bgra32, int largeur, int hauteur, int stride)
        {
            int pas = Math.Abs(stride);
            using (var b = new Bitmap(largeur, hauteur, PixelFormat.Format32bppRgb))
            {
                BitmapData d = b.LockBits(new Rectangle(0, 0, largeur, hauteur), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                try
                {
                    for (int y = 0; y < hauteur; y++)
                        Marshal.Copy(bgra32, (stride < 0 ? hauteur - 1 - y : y) * pas, d.Scan0 + y * d.Stride, largeur * 4);
                }
                finally { b.UnlockBits(d); }
                ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var p = new EncoderParameters(1))
                using (var m = new MemoryStream())
                {
                    p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                    b.Save(m, codec, p);
                    return m.ToArray();
                }
            }
        }

        /// <summary>Chiffre et range la photo ; le nom (heure en ticks, moyen) garde l'ordre même dans la même seconde.</summary>
        public static string Enregistrer(byte[] jpeg, string moyen)
        {
            lock (verrou)
            {
                Directory.CreateDirectory(Dossier);
                long t = Math.Max(DateTime.Now.Ticks, dernier + 1);
                string nom = "-" + BitConverter.ToString(Encoding.UTF8.GetBytes(moyen ?? "")).Replace("-", "") + Extension;
                string f;
                while (File.Exists(f = Path.Combine(Dossier, t.ToString("D19") + nom))) t++;
                dernier = t;
                File.WriteAllBytes(f, Crypto.Proteger(jpeg));
                foreach (Photo ancienne in Liste().Skip(Maximum)) Supprimer(ancienne);
                return f;
            }
        }

        /// <summary>Les photos, la plus récente d'abord.</summary>
        public static List<Photo> Liste()
        {
            var l = new List<Photo>();
            try
            {
                if (!Directory.Exists(Dossier)) return l;
                foreach (string f in Directory.GetFiles(Dossier, "*" + Extension))
                    try
                    {
                        string[] p = Path.GetFileNameWithoutExtension(f).Split('-');
                        long t;
                        if (p.Length != 2 || p[1].Length % 2 != 0 || !long.TryParse(p[0], out t) || t <= 0 || t > DateTime.MaxValue.Ticks) continue;
                        byte[] m = new byte[p[1].Length / 2];
                        for (int i = 0; i < m.Length; i++) m[i] = Convert.ToByte(p[1].Substring(2 * i, 2), 16);
                        l.Add(new Photo { Quand = new DateTime(t, DateTimeKind.Local), Moyen = Encoding.UTF8.GetString(m), Fichier = f });
                    }
                    catch { }
            }
            catch { }
            return l.OrderByDescending(x => x.Quand).ToList();
        }

        /// <summary>Le JPEG d'origine, ou null si la photo est illisible.</summary>
        public static byte[] Lire(Photo p)
        {
            try { return Crypto.Deproteger(File.ReadAllBytes(p.Fichier)); }
            catch { return null; }
        }

        public static void Supprimer(Photo p)
        {
            File.Delete(p.Fichier);
        }

        /// <summary>Noms des webcams, sans en allumer aucune. Jamais null, ne lève jamais.</summary>
        public static List<string> Cameras()
        {
            var noms = new List<string>();
            try
            {
                Demarrer();
                foreach (IMFActivate a in Peripheriques())
                    try
                    {
                        Guid cle = NomConvivial; IntPtr s; int n;
                        if (((IMFAttributes)a).GetAllocatedString(ref cle, out s, out n) >= 0)
                        {
                            noms.Add(Marshal.PtrToStringUni(s, n));
                            Marshal.FreeCoTaskMem(s);
                        }
                    }
                    finally { Marshal.ReleaseComObject(a); }
            }
            catch { }
            return noms;
        }

        /// <summary>
        /// Prend une photo avec la première webcam et renvoie son JPEG (aussi pour « Essayer la
        /// webcam »). En cas d'échec : ErreurCoffre avec la raison.
        /// </summary>
        public static byte[] Capturer()
        {
            byte[] jpeg = null;
            Exception erreur = null;
            var t = new Thread(() => { try { jpeg = CapturerMf(); } catch (Exception e) { erreur = e; } }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.MTA);
            t.Start();
            if (!t.Join(20000)) throw new ErreurCoffre(Textes.T("La webcam n'a pas répondu."));
            if (erreur is ErreurCoffre) throw new ErreurCoffre(erreur.Message);
            if (erreur != null) throw new ErreurCoffre(Textes.T("Impossible de lire la webcam."));
            return jpeg;
        }

        static byte[] CapturerMf()
        {
            try { Demarrer(); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is COMException || e is BadImageFormatException)
            { throw new ErreurCoffre(Textes.T("Media Foundation est indisponible sur ce PC.")); }
            IMFActivate[] cams = Peripheriques();
            if (cams.Length == 0) throw new ErreurCoffre(Textes.T("Aucune webcam n'a été trouvée."));
            IMFSourceReader lecteur = null;
            try
            {
                object source;
                Guid iid = IID_IMFMediaSource;
                try { cams[0].ActivateObject(ref iid, out source); }
                catch (COMException) { throw new ErreurCoffre(Textes.T("La webcam est occupée ou son accès est refusé (Paramètres › Confidentialité › Caméra).")); }
                IMFAttributes reglages;
                Verifier(MFCreateAttributes(out reglages, 1));
                Guid k = TraitementVideo;
                Verifier(reglages.SetUINT32(ref k, 1));     // conversion YUY2, NV12, MJPG… vers RGB32
                Verifier(MFCreateSourceReaderFromMediaSource(source, reglages, out lecteur));
                Marshal.ReleaseComObject(reglages);

                IMFMediaType voulu;
                Verifier(MFCreateMediaType(out voulu));
                Guid v = TypeVideo; k = TypePrincipal; Verifier(((IMFAttributes)voulu).SetGUID(ref k, ref v));
                v = FormatRgb32; k = SousType; Verifier(((IMFAttributes)voulu).SetGUID(ref k, ref v));
                int hr = lecteur.SetCurrentMediaType(PremierFluxVideo, IntPtr.Zero, voulu);
                Marshal.ReleaseComObject(voulu);
                if (hr < 0) throw new ErreurCoffre(Textes.T("Format d'image de la webcam non pris en charge."));

                IMFMediaType actuel;
                Verifier(lecteur.GetCurrentMediaType(PremierFluxVideo, out actuel));
                var attributs = (IMFAttributes)actuel;
                long taille; int stride;
                k = TailleImage;
                if (attributs.GetUINT64(ref k, out taille) < 0) throw new ErreurCoffre(Textes.T("Taille d'image inconnue."));
                int largeur = (int)(taille >> 32), hauteur = (int)(taille & 0xFFFFFFFF);
                k = PasParDefaut;
                if (attributs.GetUINT32(ref k, out stride) < 0) stride = largeur * 4;
                Marshal.ReleaseComObject(actuel);

                // Les premières images servent au réglage de l'exposition : on garde la quinzième.
                byte[] pixels = null;
                for (int i = 0, images = 0; i < 100 && images < 15; i++)
                {
                    int flux, drapeaux; long temps; IMFSample echantillon;
                    hr = lecteur.ReadSample(PremierFluxVideo, 0, out flux, out drapeaux, out temps, out echantillon);
                    if (hr < 0) throw new ErreurCoffre(Textes.T("La webcam est occupée ou son accès est refusé (Paramètres › Confidentialité › Caméra)."));
                    if ((drapeaux & 3) != 0) break;     // MF_SOURCE_READERF_ERROR, MF_SOURCE_READERF_ENDOFSTREAM
                    if (echantillon == null) continue;
                    try { pixels = Copier(echantillon); images++; }
                    finally { Marshal.ReleaseComObject(echantillon); }
                }
                if (pixels == null) throw new ErreurCoffre(Textes.T("La webcam n'a envoyé aucune image."));
                if (pixels.Length < Math.Abs(stride) * hauteur || Math.Abs(stride) < largeur * 4) throw new ErreurCoffre(Textes.T("Format d'image de la webcam non pris en charge."));
                return Jpeg(pixels, largeur, hauteur, stride);
            }
            finally
            {
                if (lecteur != null) Marshal.ReleaseComObject(lecteur);
                try { cams[0].ShutdownObject(); } catch { }
                foreach (IMFActivate c in cams) Marshal.ReleaseComObject(c);
            }
        }

        static byte[] Copier(IMFSample echantillon)
        {
            IMFMediaBuffer tampon;
            Verifier(echantillon.ConvertToContiguousBuffer(out tampon));
            try
            {
                IntPtr p; int max, longueur;
                Verifier(tampon.Lock(out p, out max, out longueur));
                try
                {
                    var r = new byte[longueur];
                    Marshal.Copy(p, r, 0, longueur);
                    return r;
                }
                finally { tampon.Unlock(); }
            }
            finally { Marshal.ReleaseComObject(tampon); }
        }

        static bool demarre;

        static void Demarrer()
        {
            lock (verrou)
            {
                if (demarre) return;
                Verifier(MFStartup(0x00020070, 0));    // MF_VERSION, MFSTARTUP_FULL
                demarre = true;
            }
        }

        static IMFActivate[] Peripheriques()
        {
            IMFAttributes a;
            Verifier(MFCreateAttributes(out a, 1));
            try
            {
                Guid k = TypeSource, v = SourceVideo;
                Verifier(a.SetGUID(ref k, ref v));
                IntPtr tableau; int n;
                Verifier(MFEnumDeviceSources(a, out tableau, out n));
                var r = new IMFActivate[n];
                for (int i = 0; i < n; i++)
                {
                    IntPtr p = Marshal.ReadIntPtr(tableau, i * IntPtr.Size);
                    r[i] = (IMFActivate)Marshal.GetObjectForIUnknown(p);
                    Marshal.Release(p);
                }
                if (tableau != IntPtr.Zero) Marshal.FreeCoTaskMem(tableau);
                return r;
            }
            finally { Marshal.ReleaseComObject(a); }
        }

        static void Verifier(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }

        // ---------- Media Foundation ----------

        const int PremierFluxVideo = unchecked((int)0xFFFFFFFC);   // MF_SOURCE_READER_FIRST_VIDEO_STREAM
        static readonly Guid TypeSource = new Guid("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");       // MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE
        static readonly Guid SourceVideo = new Guid("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");      // …_SOURCE_TYPE_VIDCAP_GUID
        static readonly Guid NomConvivial = new Guid("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");     // MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME
        static readonly Guid TraitementVideo = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");  // MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING
        static readonly Guid TypePrincipal = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");    // MF_MT_MAJOR_TYPE
        static readonly Guid SousType = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");         // MF_MT_SUBTYPE
        static readonly Guid TailleImage = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");      // MF_MT_FRAME_SIZE
        static readonly Guid PasParDefaut = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");     // MF_MT_DEFAULT_STRIDE
        static readonly Guid TypeVideo = new Guid("73646976-0000-0010-8000-00aa00389b71");        // MFMediaType_Video
        static readonly Guid FormatRgb32 = new Guid("00000016-0000-0010-8000-00aa00389b71");      // MFVideoFormat_RGB32
        static readonly Guid IID_IMFMediaSource = new Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66");

        [DllImport("mfplat.dll")] static extern int MFStartup(int version, int options);
        [DllImport("mfplat.dll")] static extern int MFCreateAttributes(out IMFAttributes attributs, int taille);
        [DllImport("mfplat.dll")] static extern int MFCreateMediaType(out IMFMediaType type);
        [DllImport("mf.dll")] static extern int MFEnumDeviceSources(IMFAttributes attributs, out IntPtr activations, out int nombre);
        [DllImport("mfreadwrite.dll")]
        static extern int MFCreateSourceReaderFromMediaSource([MarshalAs(UnmanagedType.IUnknown)] object source, IMFAttributes attributs, out IMFSourceReader lecteur);

        // Les interfaces suivent l'ordre exact des vtables ; les méthodes « _n » ne font que réserver leur place.
        [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IMFAttributes
        {
            void _1(); void _2(); void _3(); void _4();
            [PreserveSig] int GetUINT32(ref Guid cle, out int valeur);
            [PreserveSig] int GetUINT64(ref Guid cle, out long valeur);
            void _7(); void _8(); void _9(); void _10();
            [PreserveSig] int GetAllocatedString(ref Guid cle, out IntPtr valeur, out int longueur);
            void _12(); void _13(); void _14(); void _15(); void _16(); void _17(); void _18();
            [PreserveSig] int SetUINT32(ref Guid cle, int valeur);
            void _20(); void _21();
            [PreserveSig] int SetGUID(ref Guid cle, ref Guid valeur);
            void _23(); void _24(); void _25(); void _26(); void _27(); void _28(); void _29(); void _30();
        }

        [ComImport, Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IMFActivate
        {
            void _1(); void _2(); void _3(); void _4(); void _5(); void _6(); void _7(); void _8(); void _9(); void _10();
            void _11(); void _12(); void _13(); void _14(); void _15(); void _16(); void _17(); void _18(); void _19(); void _20();
            void _21(); void _22(); void _23(); void _24(); void _25(); void _26(); void _27(); void _28(); void _29(); void _30();
            void ActivateObject(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object objet);
            void ShutdownObject();
        }

        [ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IMFMediaType { }   // lu et écrit à travers IMFAttributes

        [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IMFSample
        {
            void _1(); void _2(); void _3(); void _4(); void _5(); void _6(); void _7(); void _8(); void _9(); void _10();
            void _11(); void _12(); void _13(); void _14(); void _15(); void _16(); void _17(); void _18(); void _19(); void _20();
            void _21(); void _22(); void _23(); void _24(); void _25(); void _26(); void _27(); void _28(); void _29(); void _30();
            void _31(); void _32(); void _33(); void _34(); void _35(); void _36(); void _37(); void _38();
            [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer tampon);
        }

        [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IMFMediaBuffer
        {
            [PreserveSig] int Lock(out IntPtr donnees, out int max, out int longueur);
            [PreserveSig] int Unlock();
        }

        [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IMFSourceReader
        {
            void _1(); void _2(); void _3();
            [PreserveSig] int GetCurrentMediaType(int flux, out IMFMediaType type);
            [PreserveSig] int SetCurrentMediaType(int flux, IntPtr reserve, IMFMediaType type);
            void _6();
            [PreserveSig] int ReadSample(int flux, int options, out int fluxReel, out int drapeaux, out long temps, out IMFSample echantillon);
        }
    }
}
