using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;

namespace DorteTro
{
    /// <summary>
    /// Actions de protection d'un élément : verrouillage, ouverture, retrait. Rien dans cette classe
    /// ne touche au code du coffre lui-même.
    /// </summary>
    public static class Gestion
    {
        /// <summary>
        /// Les droits qui permettent de creer ou de supprimer un element dans un dossier.
        /// </summary>
        private const FileSystemRights DroitsEcriture = FileSystemRights.WriteData
            | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
            | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes
            | FileSystemRights.Delete;

        /// <summary>
        /// Mot de passe individuel des elements protegaes par un mot de passe propre, indexes par Id.
        /// Gardes dans la session tant que l'element est ouvert, pour pouvoir le refermer sans redemander.
        /// </summary>
        private static readonly Dictionary<string, CleVerrou> clesPropres = new Dictionary<string, CleVerrou>();
        private static readonly object verrou = new object();

        public class OptionsProtection
        {
            /// <summary>
            /// null means the vault master key is used.
            /// </summary>
            public string MotDePassePropre;       // null = mot de passe du coffre
            public bool Masquer;
            public bool LectureSeule;
            public bool MasquerNom;
            public string Indice = "";
        }

        /// <summary>On oublie les mots de passe individuels en memoire (le coffre reste connecte).</summary>
        public static void OublierClesPropres()
        {
            lock (verrou)
            {
                // Key bytes are wiped before the entries are dropped, so removing them leaves no
                // copy behind.
                foreach (var c in clesPropres.Values) { Crypto.Effacer(c.Propre); Crypto.Effacer(c.Secours); }
                clesPropres.Clear();
            }
        }

        /// <summary>Vrai si le mot de passe individuel de cet élément est conserve en memoire.</summary>
        public static bool ClePropreConnue(ElementProtege e)
        {
            // All access to clesPropres goes through verrou.
            lock (verrou) return clesPropres.ContainsKey(e.Id);
        }

        /// <summary>Cherche l'élément protege correspondant a un chemin (dossier ou conteneur).</summary>
        public static ElementProtege Trouver(string chemin)
        {
            // Returns null when no vault data is loaded or the path is null.
            if (CoffreFort.D == null || chemin == null) return null;
            string c = Coffre.Normaliser(chemin);
            return CoffreFort.D.Elements.FirstOrDefault(x =>
                string.Equals(x.Conteneur, c, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Chemin, c, StringComparison.OrdinalIgnoreCase));
        }

        /// Les actions lourdes (protéger / ouvrir / reverrouiller / retirer / importer) sont sérialisées
        /// d'un bout a l'autre : on ne déverrouille jamais un coffre pendant qu'un balayage le verrouille,
        /// et deux chiffrements en parallele ne se disputent pas la meme clé.
        private static readonly object operation = new object();

        /// <summary>Protège un fichier ou un dossier : il ne sera plus accessible comme avant.</summary>
        public static ElementProtege Proteger(string chemin, OptionsProtection o, Progression prog = null)
        {
            // The operation lock is re-entrant for the same thread, so a locked action may call
            // another public action. RetirerSousVerrou calls Ouvrir and ReverrouillerPropre calls
            // Reverrouiller, and neither deadlocks.
            lock (operation) return ProtegerSousVerrou(chemin, o, prog);
        }

        private static ElementProtege ProtegerSousVerrou(string chemin, OptionsProtection o, Progression prog)
        {
            if (!CoffreFort.Connecte) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            chemin = Coffre.Normaliser(chemin);
            // The check runs on the normalized path, against both the container and the clear path
            // of existing elements.
            if (Trouver(chemin) != null) throw new ErreurCoffre(Textes.T("Cet élément est déjà protégé."));

            // The key is erased in the finally block whether locking succeeds or fails.
            CleVerrou cle = o.MotDePassePropre != null ? CoffreFort.ClePropre(o.MotDePassePropre) : CoffreFort.CleMaitre();
            Resultat r;
            try
            {
                VerifierLibre(chemin);
                Apparence.Retirer(chemin);                       // on rend d'abord l'apparence standard a ses fichiers
                r = Coffre.Verrouiller(chemin, cle, new Options
                {
                    Indice = o.Indice, Masquer = o.Masquer, MasquerNom = o.MasquerNom,
                    EffacementSecurise = CoffreFort.D.Securite.EffacementSecurise
                }, prog);
            }
            catch (Exception ex)
            {
                // On any failure, the saved appearance is restored first. Errors other than
                // ErreurCoffre are then turned into a message naming the program holding the path.
                Apparence.AppliquerSauvegardee(chemin);          // l'opération a échoué : on rend l'apparence
                if (ex is ErreurCoffre) throw;
                throw new ErreurCoffre(Bloqueurs.Expliquer(ex, chemin));
            }
            finally { Effacer(cle); }

            var e = new ElementProtege
            {
                Nom = Path.GetFileName(chemin),
                Chemin = chemin,
                Conteneur = r.Chemin,
                EstDossier = r.EstDossier,
                Propre = o.MotDePassePropre != null,
                Masque = o.Masquer,
                LectureSeule = o.LectureSeule,
                Indice = o.Indice ?? "",
                Taille = r.Octets,
                Fichiers = r.Fichiers,
                EnPlace = r.EnPlace,
                DernierVerrouillage = DateTime.Now
            };
            // An in-place lock keeps the element at its own path, so the locked showcase goes back
            // on it.
            if (e.EnPlace) ApresVerrouillageEnPlace(e);
            // Verrou système : on empêche le système de tronquer / remplacer le fichier conteneur.
            Durcissement.Proteger(e);
            // The shared list is changed only under CoffreFort.Verrou.
            lock (CoffreFort.Verrou) CoffreFort.D.Elements.Add(e);
            CoffreFort.Journaliser("Verrouillage", e.Nom,
                r.Fichiers + " " + Textes.T("fichier(s)") + ", " + Coffre.Taille(r.Octets) +
                (r.NonSupprimes.Count > 0 ? " — " + r.NonSupprimes.Count + " " + Textes.T("original(aux) non supprimé(s)") : ""));
            CoffreFort.Enregistrer();
            // The element has already been added and saved. The exception only reports clear-text
            // originals left behind. The caller must not treat it as a failed lock.
            if (r.NonSupprimes.Count > 0) throw new ErreurCoffre(RestesEnClair(e.Nom, r.NonSupprimes));
            return e;
        }

        private static void Effacer(CleVerrou c)
        {
            if (c != null) { Crypto.Effacer(c.Maitre); Crypto.Effacer(c.Propre); Crypto.Effacer(c.Secours); }
        }

        public static void Ouvrir(ElementProtege e, string mdpPropre = null, Progression prog = null)
        {
            lock (operation) OuvrirSousVerrou(e, mdpPropre, prog);
        }

        private static void OuvrirSousVerrou(ElementProtege e, string mdpPropre, Progression prog)
        {
            if (!CoffreFort.Connecte) throw new ErreurCoffre(Textes.T("Connectez-vous d'abord."));
            // Opening an element that is already open does nothing: no journal entry and no save.
            if (e.Deverrouille) return;

            // Coffre sur clé USB : il faut d'abord retrouver la clé (elle peut avoir changé de lettre au rebranchement)
            if (e.Volume != null) Usb.Retrouver(e);

            if (!File.Exists(e.Conteneur))
                throw new ErreurCoffre(Textes.T("Le coffre est introuvable : ") + e.Conteneur);

            BouclierIA.ControlerAvantOuverture();
            // Environnement déjà compromis : on ne dépose pas la copie en clair dessus.
            Durcissement.ExigerEnvironnementSain();

            CleOuverture cle;
            if (e.Propre)
            {
                // An empty own password is rejected as a wrong password before any decryption is
                // attempted.
                if (string.IsNullOrEmpty(mdpPropre)) throw new MotDePasseIncorrect();
                cle = new CleOuverture { MotDePasse = mdpPropre };
            }
            else cle = CoffreFort.CleSession();

            // The system lock is lifted before decrypting. Both catch branches put it back, along
            // with the locked showcase, so a failed attempt leaves the element as it was.
            Durcissement.Liberer(e);          // le lock système doit tomber pour reécrire le chemin en clair
            if (e.EnPlace) Apparence.Retirer(e.Chemin);        // on redonne l'apparence standard avant d'écrire

            Resultat r = null;
            try
            {
                r = Coffre.Deverrouiller(e.Conteneur, cle, e.Chemin, prog);
            }
            catch (MotDePasseIncorrect)
            {
                if (e.EnPlace) ApresVerrouillageEnPlace(e);        // on remet la vitrine verrouillée
                Durcissement.Proteger(e);                          // l'essai a raté : on repose le verrou
                CoffreFort.Journaliser("Ouverture refusée", e.Nom, Textes.T("mot de passe incorrect"), true);
                CoffreFort.Enregistrer();
                throw;
            }
            catch (Exception ex)
            {
                if (e.EnPlace) ApresVerrouillageEnPlace(e);        // on remet la vitrine verrouillée
                Durcissement.Proteger(e);                          // l'essai a raté : on repose le verrou
                if (ex is ErreurCoffre) throw;
                throw new ErreurCoffre(Bloqueurs.Expliquer(ex, e.Conteneur));
            }
            finally { Crypto.Effacer(cle.Maitre); Crypto.Effacer(cle.Secours); }

            // A key is derived from the same password and kept so the element can be relocked
            // without asking again. It is erased on relock, on removal, or by OublierClesPropres.
            if (e.Propre)
                lock (verrou) clesPropres[e.Id] = CoffreFort.ClePropre(mdpPropre);

            e.Chemin = r.Chemin;
            e.Deverrouille = true;
            e.DerniereOuverture = DateTime.Now;
            e.Taille = r.Octets;
            e.Fichiers = r.Fichiers;
            // The container is hidden while its clear copy exists. A failure here is ignored and
            // does not cancel the opening.
            try { File.SetAttributes(e.Conteneur, FileAttributes.Hidden | FileAttributes.System | FileAttributes.NotContentIndexed); } catch { }

            ApresOuverture(e);
            CoffreFort.Journaliser("Ouverture", e.Nom, r.Fichiers + " " + Textes.T("fichier(s)"));
            CoffreFort.Enregistrer();
        }

        /// <summary>Réglages de visibilité de l'élément ouvert (en clair).</summary>
        private static void ApresOuverture(ElementProtege e)
        {
            ReglagesSecurite s = CoffreFort.D.Securite;
            // The locked signature is removed while the element is open in clear.
            // ApresVerrouillageEnPlace puts it back.
            if (e.EnPlace) Apparence.SignatureVerrouille(e.Chemin, false);   // la pancarte s'efface pendant l'accès
            if (e.Masque) Masquage(e.Chemin, true);                    // on masque le protégé en clair
            if (e.EstDossier)
            {
                // Markers are set or removed according to the current setting, so a setting
                // changed since the last opening takes effect.
                if (s.MarqueursIA) BouclierIA.Marquer(e.Chemin);
                else BouclierIA.Demarquer(e.Chemin);
            }
            if (s.NonIndexe) BouclierIA.NePasIndexer(e.Chemin, e.EstDossier);         // pas de trace dans l'index Windows Search
            if (e.LectureSeule) LectureSeule(e.Chemin, e.EstDossier, true);
            // This runs after hiding and read-only are set.
            Apparence.AppliquerSauvegardee(e.Chemin);                  // retrouve son apparence en clair
            if (e.Lecteur != null)                                     // retrouve son lecteur
                try { Lecteurs.Monter(e); } catch (Exception ex) { CoffreFort.Journaliser("Lecteur non affiché", e.Nom, ex.Message, true); }
        }

        public static void Reverrouiller(ElementProtege e, Progression prog = null, string raison = null)
        {
            lock (operation) ReverrouillerSousVerrou(e, prog, raison);
        }

        private static void ReverrouillerSousVerrou(ElementProtege e, Progression prog, string raison)
        {
            if (!e.Deverrouille) return;
            if (!Directory.Exists(e.Chemin) && !File.Exists(e.Chemin))
                throw new ErreurCoffre(Textes.T("L'élément ouvert a été déplacé ou renommé : ") + e.Chemin);

            CleVerrou cle;
            if (e.Propre)
            {
                // Without the stored key, the method stops before anything on disk has changed.
                lock (verrou)
                    if (!clesPropres.TryGetValue(e.Id, out cle))
                        throw new ErreurCoffre(Textes.T("Saisissez le mot de passe de cet élément pour le reverrouiller."));
            }
            else cle = CoffreFort.CleMaitre();

            // This order matters. Unmount, check for open handles, then remove the system lock,
            // read-only, hidden and markers. Each of these would block the encrypting copy or the
            // deletion of the original.
            if (e.Lecteur != null) Lecteurs.Demonter(e);     // on relache le dossier avant de le chiffrer
            VerifierLibre(e.Chemin);

            // On rend le droit d'ecriture avant de chiffrer : sinon la copie de chiffrement et la
            // suppression de l'original se cognent au "lecture seule" tout juste posé.
            Durcissement.Liberer(e);       // on rend la main pour la copie de chiffrement et la suppression
            if (e.LectureSeule) LectureSeule(e.Chemin, e.EstDossier, false);
            if (e.Masque) Masquage(e.Chemin, false);
            if (e.EstDossier) BouclierIA.Demarquer(e.Chemin);          // on retire les marqueurs avant de chiffrer

            Apparence.Retirer(e.Chemin);                     // le dossier reprend son apparence standard avant d'être chiffré
            Resultat r;
            try
            {
                r = Coffre.Verrouiller(e.Chemin, cle, new Options
                {
                    Indice = e.Indice, Masquer = e.Masque, Destination = e.Conteneur,
                    EffacementSecurise = CoffreFort.D.Securite.EffacementSecurise
                }, prog);
            }
            catch (Exception ex)
            {
                // Secondary errors are swallowed so the original exception is the one that reaches
                // the caller. An own-password key is not erased. It stays in clesPropres so the
                // user can try again without retyping.
                try { ApresOuverture(e); } catch { }     // l'opération a échoué : on reprend les réglages de visibilité
                if (!e.Propre) Effacer(cle);
                if (ex is ErreurCoffre) throw;
                throw new ErreurCoffre(Bloqueurs.Expliquer(ex, e.Chemin));
            }
            // Only a successful lock drops the own-password key from memory. A later reopen will
            // ask for the password again.
            if (e.Propre)
                lock (verrou) { CleVerrou c; if (clesPropres.TryGetValue(e.Id, out c)) { Effacer(c); clesPropres.Remove(e.Id); } }
            else Effacer(cle);

            e.Conteneur = r.Chemin;
            e.Deverrouille = false;
            e.Taille = r.Octets;
            e.Fichiers = r.Fichiers;
            e.DernierVerrouillage = DateTime.Now;
            e.EnPlace = r.EnPlace;
            if (e.EnPlace) ApresVerrouillageEnPlace(e);
            Durcissement.Proteger(e);  // réimpose le verrou sur le conteneur rechiffré
            CoffreFort.Journaliser("Verrouillage", e.Nom, (raison ?? Textes.T("manuel")) +
                (r.NonSupprimes.Count > 0 ? " — " + r.NonSupprimes.Count + " " + Textes.T("original(aux) non supprimé(s)") : ""));
            CoffreFort.Enregistrer();
            // As with the first lock, the element is already locked and saved here. The exception
            // only lists the originals that could not be deleted.
            if (r.NonSupprimes.Count > 0) throw new ErreurCoffre(RestesEnClair(e.Nom, r.NonSupprimes));
        }

        /// <summary>
        /// Après un verrouillage sur place : l'élément retrouve sa vitrine verrouillée (pancarte, signature).
        /// Masqué s'il l'est. Best-effort pour le marquage et le masquage.
        /// </summary>
        private static void ApresVerrouillageEnPlace(ElementProtege e)
        {
            // Marking and hiding are best effort. A failure of the signature still propagates.
            try { Apparence.MarquerVerrouille(e.Chemin); } catch { }           // pancarte verrouillée
            if (e.Masque) { try { Masquage(e.Chemin, true); } catch { } }      // masquage par-dessus la vitrine
            Apparence.SignatureVerrouille(e.Chemin, true);                     // le coffre prouve qu'il est fermé
        }

        /// <summary>
        /// Avant de chiffrer : si un programme a encore l'élément ouvert, le coffre refuse - sinon on
        /// chiffrerait un fichier en cours d'ecriture, donc souvent incomplet.
        /// L'explorateur est exclu.
        /// </summary>
        private static void VerifierLibre(string chemin)
        {
            // Any program whose name contains "Explor" is ignored. Every other holder blocks the
            // operation before anything is changed.
            var bloqueurs = Bloqueurs.Programmes(chemin)
                .Where(x => x.IndexOf("Explor", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            if (bloqueurs.Count > 0)
                throw new ErreurCoffre("« " + Path.GetFileName(chemin) + " » " + Textes.T("est encore ouvert dans : ") + string.Join(", ", bloqueurs) + ".\n\n"
                    + Textes.T("Enregistrez votre travail et fermez ce programme, puis réessayez. Rien n'a été modifié."));
        }

        /// <summary>Explication humaine des fichiers que Windows n'a pas laissé supprimer.</summary>
        private static string RestesEnClair(string nom, List<string> restes)
        {
            // Only paths that still exist are queried for blocking programs. The message gives the
            // full count but lists at most 5 paths.
            var programmes = Bloqueurs.Programmes(restes.Where(File.Exists).ToList());
            return "« " + nom + " » " + Textes.T("est bien verrouillé, mais ") + restes.Count + Textes.T(" original(aux) n'ont pas pu être supprimés") +
                (programmes.Count > 0 ? Textes.T(" car ouverts dans : ") + string.Join(", ", programmes) : "") + ".\n\n" +
                Textes.T("Fermez ce programme puis supprimez ces copies en clair :") + "\n" + string.Join("\n", restes.Take(5));
        }

        /// <summary>Reverrouille un élément à mot de passe propre dont la clé n'est plus en mémoire.</summary>
        public static void ReverrouillerPropre(ElementProtege e, string mdp, Progression prog = null)
        {
            // The password is checked against the container before it is stored, so a wrong one
            // never replaces a key in memory.
            if (!Coffre.TesterCle(e.Conteneur, new CleOuverture { MotDePasse = mdp })) throw new MotDePasseIncorrect();
            lock (verrou) clesPropres[e.Id] = CoffreFort.ClePropre(mdp);
            Reverrouiller(e, prog);
        }

        /// <summary>En arrêt de session : tout remettre sous clé.
        /// Toutes les erreurs sont ecrites dans le journal.</summary>
        public static List<string> ReverrouillerTout(string raison)
        {
            var erreurs = new List<string>();
            if (CoffreFort.D == null) return erreurs;
            // The loop works on a snapshot because each relock saves and changes elements. One
            // failure is recorded and the loop moves on to the next element. No progress is shown
            // (prog is null).
            foreach (var e in CoffreFort.D.Elements.Where(x => x.Deverrouille).ToList())
            {
                try { Reverrouiller(e, null, raison); }
                catch (Exception ex)
                {
                    erreurs.Add(e.Nom + " : " + ex.Message);
                    CoffreFort.Journaliser("Reverrouillage impossible", e.Nom, ex.Message, true);
                }
            }
            CoffreFort.Enregistrer();
            return erreurs;
        }

        /// <summary>Retire la protection : les fichiers reviennent en clair et le coffre est supprimé.</summary>
        public static void RetirerProtection(ElementProtege e, string mdpPropre, Progression prog = null)
        {
            lock (operation) RetirerSousVerrou(e, mdpPropre, prog);
        }

        private static void RetirerSousVerrou(ElementProtege e, string mdpPropre, Progression prog)
        {
            // Ouvrir takes the operation lock again on this thread. This works because Monitor
            // locks are re-entrant. A closed element is first decrypted with its own password,
            // then it goes through the same path as an open one.
            if (!e.Deverrouille) Ouvrir(e, mdpPropre, prog);
            if (e.LectureSeule) LectureSeule(e.Chemin, e.EstDossier, false);
            if (e.Masque) Masquage(e.Chemin, false);
            if (e.EstDossier) BouclierIA.Demarquer(e.Chemin);
            if (e.Propre)
                lock (verrou) { CleVerrou c; if (clesPropres.TryGetValue(e.Id, out c)) { Effacer(c); clesPropres.Remove(e.Id); } }
            Durcissement.Liberer(e);  // lock au conteneur a supprimer
            // Deleting the container is best effort. The element is removed from the list even if
            // the file remains.
            try { if (File.Exists(e.Conteneur)) { File.SetAttributes(e.Conteneur, FileAttributes.Normal); File.Delete(e.Conteneur); } } catch { }
            lock (CoffreFort.Verrou) CoffreFort.D.Elements.Remove(e);
            CoffreFort.Journaliser("Protection retirée", e.Nom, e.Chemin);
            CoffreFort.Enregistrer();
        }

        public static ElementProtege Importer(string conteneur, string mdp, string cleRecup, Progression prog)
        {
            lock (operation) return ImporterSousVerrou(conteneur, mdp, cleRecup, prog);
        }

        private static ElementProtege ImporterSousVerrou(string conteneur, string mdp, string cleRecup, Progression prog)
        {
            conteneur = Coffre.Normaliser(conteneur);
            var deja = Trouver(conteneur);
            // A container already in the list is returned as is, without decrypting it again.
            if (deja != null) return deja;

            InfosCoffre infos = Coffre.LireInfos(conteneur);
            CleOuverture cle = CoffreFort.CleSession();
            cle.MotDePasse = mdp; cle.CleRecuperation = cleRecup;
            BouclierIA.ControlerAvantOuverture();
            // Environnement déjà compromis : on ne dépose pas la copie en clair dessus.
            Durcissement.ExigerEnvironnementSain();
            // No destination is given, so the clear path comes from the result r.
            Resultat r = Coffre.Deverrouiller(conteneur, cle, null, prog);
            Crypto.Effacer(cle.Maitre);
            Crypto.Effacer(cle.Secours);

            var e = new ElementProtege
            {
                Nom = Path.GetFileName(r.Chemin),
                Chemin = r.Chemin,
                Conteneur = conteneur,
                EstDossier = r.EstDossier || r.EnPlace,
                EnPlace = r.EnPlace,
                Propre = infos.Propre,
                Masque = infos.Masque,
                Indice = infos.Indice,
                Deverrouille = true,
                DerniereOuverture = DateTime.Now,
                Taille = r.Octets,
                Fichiers = r.Fichiers
            };
            // When there is no password to store, the element is recorded as using the vault key
            // instead of its own.
            if (e.Propre)
                if (string.IsNullOrEmpty(mdp)) e.Propre = false;
                else lock (verrou) clesPropres[e.Id] = CoffreFort.ClePropre(mdp);
            // As in Ouvrir, the open container is hidden, and any failure is ignored.
            try { File.SetAttributes(conteneur, FileAttributes.Hidden | FileAttributes.System | FileAttributes.NotContentIndexed); } catch { }
            lock (CoffreFort.Verrou) CoffreFort.D.Elements.Add(e);
            ApresOuverture(e);
            CoffreFort.Journaliser("Ouverture", e.Nom, Textes.T("coffre ajouté à la liste"));
            CoffreFort.Enregistrer();
            return e;
        }

        /// <summary>Masque ou ré-affiche un fichier/dossier (attribut Caché).</summary>
        public static void Masquage(string chemin, bool masquer)
        {
            if (!File.Exists(chemin) && !Directory.Exists(chemin)) return;
            FileAttributes a = File.GetAttributes(chemin);
            // Unhiding clears Hidden and System but leaves NotContentIndexed set.
            if (masquer) a |= FileAttributes.Hidden | FileAttributes.System | FileAttributes.NotContentIndexed;
            else a &= ~(FileAttributes.Hidden | FileAttributes.System);
            File.SetAttributes(chemin, a);
            // On prévient l'explorateur pour que l'affichage se rafraîchisse tout de suite.
            Apparence.NotifierExplorateur(Path.GetDirectoryName(chemin));
        }

        public static void ChangerMasquage(ElementProtege e, bool masquer)
        {
            // Élément ouvert ou verrouillé sur place : c'est le chemin de l'élément qu'il faut masquer,
            // sinon le conteneur fermé.
            bool ls = e.Deverrouille && e.LectureSeule;
            if (ls) LectureSeule(e.Chemin, e.EstDossier, false);
            try { Masquage(e.Deverrouille || e.EnPlace ? e.Chemin : e.Conteneur, masquer); }
            finally { if (ls) LectureSeule(e.Chemin, e.EstDossier, true); }
            e.Masque = masquer;
            CoffreFort.Journaliser(masquer ? "Masquage" : "Affichage", e.Nom);
            CoffreFort.Enregistrer();
        }

        /// <summary>Interdit (ou ré-autorise) l'écriture sur l'élément par un refus de l'utilisateur courant.</summary>
        public static void LectureSeule(string chemin, bool dossier, bool activer)
        {
            // Read-only is a Deny rule for the current Windows user only. Other accounts are not
            // affected.
            SecurityIdentifier idu = WindowsIdentity.GetCurrent().User;
            if (dossier)
            {
                var di = new DirectoryInfo(chemin);
                DirectorySecurity ds = di.GetAccessControl();
                // On a folder, the rule is inherited by subfolders and files.
                var r = new FileSystemAccessRule(idu, DroitsEcriture,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Deny);
                // Removal drops every Deny rule of this user on the folder, not just the rights
                // listed here.
                if (activer) ds.AddAccessRule(r); else ds.RemoveAccessRuleAll(new FileSystemAccessRule(idu, DroitsEcriture, AccessControlType.Deny));
                di.SetAccessControl(ds);
            }
            else
            {
                var fi = new FileInfo(chemin);
                FileSecurity fs = fi.GetAccessControl();
                var r = new FileSystemAccessRule(idu, DroitsEcriture, AccessControlType.Deny);
                // On a file, removal drops every Deny rule of this user on that file.
                if (activer) fs.AddAccessRule(r); else fs.RemoveAccessRuleAll(r);
                fi.SetAccessControl(fs);
            }
        }

        public static void ChangerLectureSeule(ElementProtege e, bool activer)
        {
            // The ACL is changed only while the element is open and the setting actually changes.
            // Otherwise only the flag is stored, and ApresOuverture applies it on the next
            // opening.
            if (e.Deverrouille && e.LectureSeule != activer) LectureSeule(e.Chemin, e.EstDossier, activer);
            e.LectureSeule = activer;
            CoffreFort.Journaliser(activer ? "Lecture seule activée" : "Lecture seule désactivée", e.Nom);
            CoffreFort.Enregistrer();
        }
    }
}
