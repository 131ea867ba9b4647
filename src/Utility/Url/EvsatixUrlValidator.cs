/*
 * Accepts an absolute URL only if it is short, has no control characters, user info, or fragment,
 * each decoded path segment is a plain token, and the decoded query contains no quote, backslash,
 * or angle-bracket characters. Any exception during the checks counts as rejection.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Debug;

namespace Shared.Utility.Url
{
    public static class EvsatixUrlValidator
    {
        private const int MaxUrlLength = 2048;
        private const int MaxPayloadLength = 2048;
        public static bool IsSafeUrl(Uri uri) => uri != null && IsSafeUrl(uri.ToString());
        public static bool IsSafeUrl(string url)
        {
            try
            {
                return IsSafeUrlBase(url);
            }
            catch
            {
                Log.Warn("Rejected unsafe evsatix url payload");
                return false;
            }
        }

        /// <summary>
        /// Segment tokens may use letters, digits, and "._~=-", from 1 to 2048 characters.
        /// </summary>
        private static readonly Regex SafeToken =
            new Regex($"^[A-Za-z0-9._~=-]{{1,{MaxPayloadLength}}}$", RegexOptions.Compiled);

        private static bool IsSafeUrlBase(string input)
        {
            if (string.IsNullOrWhiteSpace(input) || input.Length > MaxUrlLength)
                return false;

            if (input.Any(char.IsControl))
                return false;

            if (!Uri.TryCreate(input, UriKind.Absolute, out var uri))
                return false;

            if (!string.IsNullOrEmpty(uri.UserInfo))
                return false;
            if (!string.IsNullOrEmpty(uri.Fragment))
                return false;

            foreach (var s in uri.Segments)
            {
                // decode once (also handles %2F inside segments)
                var seg = Uri.UnescapeDataString(s);
                if (seg == "/")
                    continue;

                // make sure there isn't any paths inside the actual segment
                var slashIndex = seg.IndexOf('/');
                if (slashIndex >= 0)
                {
                    // A single trailing slash, as Uri adds to every non-final segment, is the only
                    // slash allowed.
                    if (slashIndex != seg.Length - 1 || seg.LastIndexOf('/') != slashIndex)
                    {
                        return false;
                    }
                }

                var token = seg.Trim('/');
                if (token.Length > 0 && !SafeToken.IsMatch(token))
                    return false;
            }

            if (string.IsNullOrEmpty(uri.Query))
                return true;

            // The query is decoded once and scanned as a whole, with its leading '?' included.
            var q = Uri.UnescapeDataString(uri.Query);
            return q.IndexOfAny(new[] { '\'', '"', '\\', '<', '>' }) < 0;
        }
    }
}
