namespace Zalrodex.Http
{
    /// <summary>
    /// Plain HTTP GET for the update path.
    /// </summary>
    public class RestClient
    {
        private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(100) };

        /// <summary>
        /// query, when not empty, is appended to url after a '?'.
        /// </summary>
        public Task<HttpResponseMessage> Get(string url, string query)
        {
            return Client.GetAsync(string.IsNullOrEmpty(query) ? url : url + "?" + query);
        }
    }
}
