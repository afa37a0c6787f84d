// Small replacement for the MyAdminApiLib library: JSON-RPC calls to the partner admin server. The
// MYADMIN_URL environment variable, when set, replaces the address the caller gives (the README and
// the tests point it at the stand-in in stubs/fleetserver).
using Geotab.Checkmate;
using Newtonsoft.Json.Linq;

namespace MyAdminApiLib.Geotab.MyAdmin.MyAdminApi
{
    public class MyAdminInvoker
    {
        private readonly string _url;

        public MyAdminInvoker(string url)
        {
            var overridden = Environment.GetEnvironmentVariable("MYADMIN_URL");
            _url = string.IsNullOrEmpty(overridden) ? url : overridden;
        }

        /// <summary>
        /// POSTs {"method", "params"} as the fleet server's API does; an {"error"} answer is thrown as
        /// WebServerInvokerJsonException.
        /// </summary>
        public async Task<T> InvokeAsync<T>(string method, Dictionary<string, object> args)
        {
            return (await API.Invoke(_url, method, JObject.FromObject(args))).ToObject<T>()!;
        }
    }
}
