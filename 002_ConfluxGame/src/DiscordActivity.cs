using System.Globalization;
using System.Text;

namespace Conflux.Game
{
    /// <summary>
    /// A Discord Rich Presence activity body and the RPC handshake around it -- pure string,
    /// no pipe, no Discord. The client owns transport while this type owns the JSON that
    /// travels over it.
    /// </summary>
    public static class DiscordActivity
    {
        /// <summary>The presence image name in the application's Rich Presence asset pool.</summary>
        public const string LargeImage = "conflux";

        /// <summary>Hover text on the large image.</summary>
        public const string LargeText = "Conflux";

        /// <summary>The opening frame: protocol version and the Application ID.</summary>
        public static string Handshake(string clientId)
            => "{\"v\":1,\"client_id\":" + Quote(clientId) + "}";

        /// <summary>
        /// The activity payload one player's client sends. <paramref name="startUnixSeconds"/>
        /// anchors the elapsed clock to the real session; a party is only included with an id
        /// and at least two members.
        /// </summary>
        public static string Activity(string details, string state,
            long startUnixSeconds, string partyId, int partySize, int partyMax)
        {
            // Keys are written in a fixed order by hand, with every string passed through Quote.
            var sb = new StringBuilder(256);
            sb.Append("{\"details\":").Append(Quote(details));
            // A null state leaves the key out entirely instead of sending a JSON null.
            if (state != null) sb.Append(",\"state\":").Append(Quote(state));
            // Times are in Unix seconds and written with invariant digits.
            sb.Append(",\"timestamps\":{\"start\":").Append(startUnixSeconds.ToString(CultureInfo.InvariantCulture)).Append('}');
            // Parties of one or parties without an id are left out, so a solo player shows no
            // party.
            if (partySize >= 2 && !string.IsNullOrEmpty(partyId))
                sb.Append(",\"party\":{\"id\":").Append(Quote(partyId))
                  .Append(",\"size\":[").Append(partySize.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(partyMax.ToString(CultureInfo.InvariantCulture)).Append("]}");
            sb.Append(",\"assets\":{\"large_image\":").Append(Quote(LargeImage))
              .Append(",\"large_text\":").Append(Quote(LargeText)).Append("}}");
            return sb.ToString();
        }

        /// <summary>One SET_ACTIVITY command: <paramref name="activityJson"/> null clears it.</summary>
        public static string SetActivity(int pid, string activityJson, string nonce)
            => "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid.ToString(CultureInfo.InvariantCulture)
               + ",\"activity\":" + (activityJson ?? "null")
               + "},\"nonce\":" + Quote(nonce) + "}";

        /// <summary>A JSON string literal, escaped. Invariant formatting everywhere, so a
        /// locale with a comma decimal cannot corrupt a frame.</summary>
        public static string Quote(string s)
        {
            // Null turns into the JSON literal null, not an empty string.
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c)
                            .ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
