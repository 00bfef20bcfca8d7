// Stand-in for Microsoft.JScript.GlobalObject, which Mono on Debian does not ship: the two
// URI functions with the ECMAScript behaviour, handed on to System.Uri's escaping.
using System;
using System.Text;

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        /// <summary>
        /// UTF-8, every character but A-Z a-z 0-9 - _ . ! ~ * ' ( ) percent-encoded. Uri.EscapeDataString
        /// also keeps the unreserved set of RFC 3986, so only ! * ' ( ) are turned back.
        /// </summary>
        public static string encodeURIComponent(string uriComponent)
        {
            StringBuilder sb = new StringBuilder(Uri.EscapeDataString(uriComponent));
            foreach (char c in "!*'()")
            {
                sb.Replace("%" + ((int)c).ToString("X2"), c.ToString());
            }
            return sb.ToString();
        }

        public static string decodeURIComponent(string encodedURI)
        {
            return Uri.UnescapeDataString(encodedURI);
        }
    }
}
