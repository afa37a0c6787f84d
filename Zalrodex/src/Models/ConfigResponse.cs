/*
 * Configuration snapshot for a status reply: accounts keyed by string, download settings, a
 * DtcoId, a server string and a UI logging flag; StatusResponse carries it as Config.
 */
using System.Collections.Generic;

namespace Zalrodex.Models
{
    public struct ConfigResponse
    {
        public Dictionary<string, Account> Accounts { get; set; }
        public string DownloadDir { get; set; }
        public bool AutoAssign { get; set; }
        public bool DownloadFolderNoDrvVehSplit { get; set; }
        public int DownloadSize { get; set; }
        public string DtcoId { get; set; }
        public string MyServer { get; set; }
        public bool UseUILogger { get; set; }
    }
}
