// Small replacement for the Geotab.Checkmate library (Geotab.Checkmate.Web namespace): the exception a
// JSON-RPC error answer turns into, for the fleet server and the partner admin server alike.
using Newtonsoft.Json.Linq;

namespace Geotab.Checkmate.Web
{
    public class WebServerInvokerJsonException : Exception
    {
        /// <summary>
        /// The error object's fields as pairs; the "name" pair's Value is the error's name.
        /// </summary>
        public Dictionary<string, string>? InnerError { get; }

        public WebServerInvokerJsonException(string message, JObject error) : base(message)
        {
            InnerError = error.Properties().ToDictionary(p => p.Name, p => p.Value.ToString());
        }
    }
}
