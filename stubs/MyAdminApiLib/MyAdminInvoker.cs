// Small replacement for the MyAdminApiLib library: JSON-RPC calls to the partner admin server. The
// MYADMIN_URL environment variable, when set, replaces the address the caller gives (the README and
// the tests point it at the stand-in in stubs/fleetserver).
using Geotab.Checkmate.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MyAdminApiLib.Geotab.MyAdmin.MyAdminApi
{
    public class MyAdminInvoker
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string _url;

        public MyAdminInvoker(string url)
        {
            var overridden = Environment.GetEnvironmentVariable("MYADMIN_URL");
            _url = string.IsNullOrEmpty(overridden) ? url : overridden;
        }

        /// <summary>
        /// POSTs {"method", "params"}; an {"error"} answer is thrown as WebServerInvokerJsonException.
        /// </summary>
        public async Task<T> InvokeAsync<T>(string method, Dictionary<string, object> args)
        {
            var body = new JObject { ["method"] = method, ["params"] = JObject.FromObject(args) }.ToString(Formatting.None);
            using var response = await Http.PostAsync(_url, new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
            if (answer["error"] is JObject error)
                throw new WebServerInvokerJsonException((string?)error["message"] ?? method + " failed", error);
            return answer["result"]!.ToObject<T>()!;
        }
    }
}
