/*
 * Wraps JavaScriptSerializer with its length limit raised to int.MaxValue, building a fresh
 * serializer for every call.
 */
using System; using System.Web.Script.Serialization; using System.Collections.Generic;
namespace FenleRo
{
 internal static class Json
 {
  private static JavaScriptSerializer S(){ var s=new JavaScriptSerializer(); s.MaxJsonLength=int.MaxValue; return s; }
  public static string Ecrire(object o){ return S().Serialize(o); }
  public static T Lire<T>(string s){ return S().Deserialize<T>(s); }
 }
}
