/*
 * Data types for the vault. ParamsKdf holds Argon2id costs and turns a password into a 32-byte
 * key. Emplacement is a key slot: it seals a value under a key with Crypto.Envelopper, binds it to
 * its type and IdCle through the AAD, and writes and reads itself in binary form with bounds
 * checks. The remaining classes carry keys, vault information, user options and operation results
 * between callers.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Management;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime;
using System.ServiceProcess;
using Microsoft.Win32;

namespace DorteTro
{
    public class ParamsKdf
    {
        // Valeurs par défaut : 256 Mio, 3 passes, 4 voies.
        public int MemoireKio = 262144;
        public int Passes = 3;
        public int Voies = 4;
        /// <summary>
        /// Defaut and Rapide are single shared instances with writable fields, so a change to them
        /// is seen by every user.
        /// </summary>
        public static ParamsKdf Defaut = new ParamsKdf();
        /* Paramètres d'essai, bien plus rapides que les paramètres normaux. */
        public static ParamsKdf Rapide = new ParamsKdf { MemoireKio = 1024, Passes = 1, Voies = 1 };
        /// <summary>
        /// A null password counts as empty. Normalizing to NFC makes composed and decomposed
        /// accented input give the same key. The password bytes are wiped even when Argon2id
        /// throws.
        /// </summary>
        public byte[] Deriver(string mdp, byte[] sel)
        {
            byte[] mb = Encoding.UTF8.GetBytes(
                (mdp ?? "").Normalize(NormalizationForm.FormC));
            try { return Argon2id.Deriver(mb, sel, this.MemoireKio, this.Passes, this.Voies, 32); }
            finally { Crypto.Effacer(mb); GC.Collect(); }
        }
    }
    public class Emplacement
    {
        /// <summary>
        /// Slot types 2, 3 and 5 carry Argon2id costs and a salt (AvecKdf). Types 1 and 4 do not,
        /// and Lire skips cost checks for them.
        /// </summary>
        public const byte DekParMaitre = 1, DekParMdpPropre = 2, MaitreParMdp = 3,
                          DekParSecours = 4, SecoursParCleRecup = 5;
        /// <summary>
        /// 524288 KiB is 512 MiB.
        /// </summary>
        public const int MemoireMaxKio = 524288;   /* plafond contre un fichier trafiqué */
        public byte Type;
        public byte[] IdCle = new byte[16];
        public int Mem, Passes, Voies;
        public byte[] Sel = new byte[0];
        public byte[] Env;
        /* AAD liée à l'emplacement : enveloppes et emplacements ne peuvent pas s'échanger */
        public byte[] Aad() { byte[] a = new byte[17]; a[0] = this.Type; Buffer.BlockCopy(this.IdCle, 0, a, 1, 16); return a; }
        public bool AvecKdf { get { return this.Type == DekParMdpPropre || this.Type == MaitreParMdp || this.Type == SecoursParCleRecup; } }
        /* Coûts Argon2id de l'emplacement. */
        public ParamsKdf Kdf { get { return new ParamsKdf { MemoireKio = this.Mem, Passes = this.Passes, Voies = this.Voies }; } }
        /// <summary>
        /// Layout: type (1 byte), IdCle (16), memory, passes and lanes as int32, a 1-byte salt
        /// length with the salt, then a 2-byte envelope length with the envelope. IdCle must be
        /// exactly 16 bytes for Lire to read it back.
        /// </summary>
        public void Ecrire(BinaryWriter w)
        {
            w.Write(this.Type); w.Write(this.IdCle); w.Write(this.Mem); w.Write(this.Passes); w.Write(this.Voies);
            w.Write((byte)this.Sel.Length); w.Write(this.Sel);
            w.Write((ushort)this.Env.Length); w.Write(this.Env);
        }
        public static Emplacement Lire(BinaryReader r)
        {
            Emplacement e = new Emplacement { Type = r.ReadByte(), IdCle = r.ReadBytes(16), Mem = r.ReadInt32(), Passes = r.ReadInt32(), Voies = r.ReadInt32() };
            int ns = r.ReadByte(); e.Sel = r.ReadBytes(ns);
            int ne = r.ReadUInt16(); e.Env = r.ReadBytes(ne);
            // The envelope must be 28 to 200 bytes. Salt and costs are checked only for slot types
            // that use Argon2id, and any failure becomes an ErreurCoffre.
            if (e.Type < DekParMaitre || e.Type > SecoursParCleRecup || e.IdCle.Length != 16 || e.Env.Length < 12 + 16 || e.Env.Length > 200 ||
                (e.AvecKdf && (e.Mem < 8 || e.Mem > MemoireMaxKio || e.Passes < 1 || e.Passes > 10 || e.Voies < 1 || e.Voies > 16 || e.Sel.Length < 16 || e.Sel.Length > 64)))
                throw new ErreurCoffre(Textes.T("Coffre endommagé (en-tête invalide)."));
            return e;
        }
        public static Emplacement Creer(byte type, byte[] idCle, byte[] kek, byte[] valeur, ParamsKdf kdf, byte[] sel)
        {
            // A null idCle becomes 16 zero bytes. A null kdf leaves the three costs at 0.
            Emplacement e = new Emplacement { Type = type, IdCle = idCle ?? new byte[16], Sel = sel ?? new byte[0] };
            if (kdf != null) { e.Mem = kdf.MemoireKio; e.Passes = kdf.Passes; e.Voies = kdf.Voies; }
            e.Env = Crypto.Envelopper(kek, valeur, e.Aad());
            return e;
        }
        public byte[] Ouvrir(byte[] kek) { return Crypto.Developper(kek, this.Env, this.Aad()); }
    }
    public class CleVerrou
    {
        public byte[] Maitre; public byte[] IdCoffreFort; public byte[] Propre; public ParamsKdf KdfPropre; public byte[] SelPropre; public byte[] Secours;
        public List<Emplacement> Copies = new List<Emplacement>();
    }
    public class CleOuverture
    {
        public byte[] Maitre; public byte[] IdCoffreFort; public byte[] Secours; public string MotDePasse; public string CleRecuperation;
    }
    public class InfosCoffre
    {
        public bool EstDossier, Propre, Masque, EnPlace;
        public DateTime Cree;
        public long Taille;
        /* Coffre fort d'origine, connu sans le mot de passe. */
        public byte[] IdCoffreFort;
        public string Indice = "";
        /// <summary>
        /// False when the vault identifier is unknown. Otherwise the two identifiers are compared
        /// with Crypto.Egal.
        /// </summary>
        public bool DeCeCoffreFort(byte[] id) { return this.IdCoffreFort != null && Crypto.Egal(this.IdCoffreFort, id); }
    }
    public class Options
    {
        public bool MasquerNom, EffacementSecurise, Masquer;
        public string Destination;
        public string Indice = "";
        public bool EnPlace = true;
    }
    public class Resultat
    {
        public string Chemin;
        public bool EnPlace;
        public int Fichiers;
        public long Octets;
        public bool EstDossier;
        public List<string> NonSupprimes = new List<string>();
    }
}
