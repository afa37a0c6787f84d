// Small replacement for the Geotab.Checkmate library (its API class): authenticates against the fleet
// server the MyServer setting names and makes JSON-RPC calls to it over HTTP(S). Not the published library.
using Geotab.Checkmate.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Geotab.Checkmate
{
    /// <summary>
    /// One user's session on one database. Calls are POSTed as {"method", "params"} to the server's
    /// /apiv1 path; the answer is {"result"} or {"error": {"name", "message"}}, the latter thrown as
    /// WebServerInvokerJsonException. Transport failures come out as HttpRequestException.
    /// </summary>
    public class API
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

        private readonly string _userName;
        private readonly string _password;
        private readonly string _database;
        private readonly string _url;

        public string? SessionId { get; set; }

        /// <summary>
        /// server is a bare host (then https://host) or a full address such as http://127.0.0.1:PORT.
        /// </summary>
        public API(string userName, string password, string? sessionId, string database, string server)
        {
            _userName = userName;
            _password = password;
            _database = database;
            SessionId = sessionId;
            _url = (server.Contains("://") ? server.TrimEnd('/') : "https://" + server) + "/apiv1";
        }

        public async Task AuthenticateAsync(CancellationToken ct = default)
        {
            var result = await Invoke(_url, "Authenticate", new JObject
            {
                ["database"] = _database, ["userName"] = _userName, ["password"] = _password
            }, ct);
            SessionId = (string?)result["sessionId"];
        }

        /// <summary>
        /// Calls method with the session's credentials added to parameters.
        /// </summary>
        public async Task<T?> CallAsync<T>(string method, object? parameters = null, CancellationToken ct = default)
        {
            var p = parameters == null ? new JObject() : JObject.FromObject(parameters);
            p["credentials"] = new JObject { ["database"] = _database, ["userName"] = _userName, ["sessionId"] = SessionId };
            var result = await Invoke(_url, method, p, ct);
            return result.Type == JTokenType.Null ? default : result.ToObject<T>();
        }

        /// <summary>
        /// One JSON-RPC call to url; MyAdminInvoker makes its calls through it too.
        /// </summary>
        internal static async Task<JToken> Invoke(string url, string method, JObject parameters, CancellationToken ct = default)
        {
            var body = new JObject { ["method"] = method, ["params"] = parameters }.ToString(Formatting.None);
            using var response = await Http.PostAsync(url, new StringContent(body, System.Text.Encoding.UTF8, "application/json"), ct);
            response.EnsureSuccessStatusCode();
            var answer = JObject.Parse(await response.Content.ReadAsStringAsync(ct));
            if (answer["error"] is JObject error)
                throw new WebServerInvokerJsonException((string?)error["message"] ?? method + " failed", error);
            return answer["result"] ?? JValue.CreateNull();
        }
    }
}
