// Stands in for the game's run service: reading a multipart/form-data upload into its named parts.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RunService
{
    internal static class Multipart
    {
        private static readonly Regex PartName = new Regex("name=\"([^\"]*)\"", RegexOptions.IgnoreCase);

        /// <summary>Each part's bytes by its form name; empty when the body is not multipart.</summary>
        public static Dictionary<string, byte[]> Parse(string contentType, byte[] body)
        {
            var parts = new Dictionary<string, byte[]>();
            int at = contentType?.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) ?? -1;
            if (at < 0) return parts;
            string boundary = contentType.Substring(at + "boundary=".Length).Split(';')[0].Trim().Trim('"');

            byte[] first = Encoding.ASCII.GetBytes("--" + boundary);
            byte[] between = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            byte[] blank = Encoding.ASCII.GetBytes("\r\n\r\n");
            int position = Find(body, first, 0);
            if (position < 0) return parts;
            position += first.Length;

            // After each delimiter: "--" ends the body, CRLF starts a part's headers.
            while (position + 2 <= body.Length && !(body[position] == '-' && body[position + 1] == '-'))
            {
                int headersEnd = Find(body, blank, position);
                if (headersEnd < 0) break;
                int contentStart = headersEnd + blank.Length;
                int contentEnd = Find(body, between, contentStart);
                if (contentEnd < 0) break;

                var name = PartName.Match(Encoding.UTF8.GetString(body, position, headersEnd - position));
                if (name.Success) parts[name.Groups[1].Value] = body.AsSpan(contentStart, contentEnd - contentStart).ToArray();
                position = contentEnd + between.Length;
            }
            return parts;
        }

        private static int Find(byte[] body, byte[] pattern, int from)
        {
            int found = body.AsSpan(from).IndexOf(pattern);
            return found < 0 ? -1 : from + found;
        }
    }
}
