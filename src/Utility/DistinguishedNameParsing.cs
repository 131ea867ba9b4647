/*
 * Splits an LDAP-style distinguished name into ordered key/value pairs by scanning for unescaped
 * '=' and ',' characters. Values and keys are raw substrings, so escape backslashes and spaces
 * after commas are kept as they appear.
 */
using System.Collections.Generic;

using System.Linq;

namespace Shared.Utility
{
    public static class DistinguishedNameParsing
    {
        /// <summary>
        /// Key comparison is exact and case-sensitive, so "cn=" entries are not returned.
        /// </summary>
        public static List<string> GetCns(string dn) => ParseDistinguishedName(dn).Where(pair => pair.Key == "CN").Select(pair => pair.Value).ToList();

        /// <summary>
        /// Example: "CN=a,OU=b" yields ("CN","a") then ("OU","b"); "CN=a, OU=b" yields a second key
        /// of " OU" with the leading space.
        /// </summary>
        public static List<KeyValuePair<string, string>> ParseDistinguishedName(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return new List<KeyValuePair<string, string>>();
            }

            int i = 0;
            string key = "";

            int startPos = 0;

            List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();

            while (i < input.Length)
            {
                // Get next character, skip escaped chars
                char ch = input[i++];
                if (ch == '\\')
                {
                    // Skips the character after a backslash so an escaped '=' or ',' does not
                    // split the string.
                    i++;
                    continue;
                }

                int len;
                if (ch == '=')
                {
                    len = i - startPos - 1;
                    key = input.Substring(startPos, len);
                    startPos = i;
                    continue;
                }
                if (ch == ',')
                {
                    len = i - startPos - 1;
                    string value = input.Substring(startPos, len);
                    keyValuePairs.Add(new KeyValuePair<string, string>(key, value));
                    startPos = i;
                }
            }
            // The last value has no trailing comma, so it is added here; input with no '='
            // produces one pair with an empty key.
            string val = input.Substring(startPos);
            keyValuePairs.Add(new KeyValuePair<string, string>(key, val));
            return keyValuePairs;
        }

    }
}
