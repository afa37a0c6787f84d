/*
 * Top-level status reply that combines service version details, the logs folder, a ConfigResponse,
 * per-reader entries, error strings, and flags for whether the readers service is up and Lisle is
 * connected.
 */
using System.Collections.Generic;

namespace Zalrodex.Models
{
    public struct StatusResponse
    {
        public string ServiceVersion { get; set; }
        /// <summary>
        /// x86, for example
        /// </summary>
        public string ServiceVersionVariation { get; set; }
        public string LogsFolder { get; set; }
        public ConfigResponse Config { get; set; }
        public List<ReaderResponse> Readers { get; set; }
        public List<string> Errors { get; set; }
        public bool IsReadersServiceUp { get; set; }
        public bool IsLisleConnected { get; set; }
    }
}
