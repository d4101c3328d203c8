using System.Web.Script.Serialization;

namespace TelvaLor.Ui.Services
{
    /// <summary>Lenient JSON reader: blank or malformed input yields null instead of throwing.</summary>
    public static class Json
    {
        /// <summary>
        /// One shared serializer serves every call.
        /// </summary>
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer();

        public static T Parse<T>(string s) where T : class
        {
            // Null, empty and whitespace input return null without calling the serializer.
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Any deserialization failure is swallowed and returns null, so callers must treat
            // null as missing or malformed.
            try { return Ser.Deserialize<T>(s); }
            catch { return null; }
        }
    }
}
