/*
 * Declares a mutable data holder with public fields and no methods, so all of its values come from
 * whoever creates or fills it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Security.Principal;
using System.Windows.Media.Animation;
using System.Linq.Expressions;
using System.Runtime.Remoting.Lifetime;
using System.ServiceProcess.Design;
using System.Security.AccessControl;
using System.Web.UI;
using Newtonsoft.Json.Linq;
using System.IO.Compression;

namespace FenleRo{
    internal class Entree{
        public string Nom;
        public bool Chiffre;
        /// <summary>
        /// Null until a caller assigns it, so check it before invoking.
        /// </summary>
        public Func<int, byte[]> Lire;
        /// <summary>
        /// Both start at -1 rather than 0, so a value that was never assigned can be told apart
        /// from a real zero.
        /// </summary>
        public long Taille = -1, Compresse = -1;
    }
}
