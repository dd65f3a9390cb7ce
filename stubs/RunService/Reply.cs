// Stands in for the game's run service: one HTTP answer, always a JSON object.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RunService
{
    internal readonly struct Reply
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, IncludeFields = true,
        };

        public readonly int Code;
        public readonly string Json;

        private Reply(int code, string json)
        {
            Code = code;
            Json = json;
        }

        public static Reply Ok(object value) => new Reply(200, JsonSerializer.Serialize(value, Options));

        /// <summary>{"error":"..."}: the shape the game reads a refusal's reason from.</summary>
        public static Reply Error(int code, string message) => new Reply(code, JsonSerializer.Serialize(new { error = message }, Options));
    }
}
