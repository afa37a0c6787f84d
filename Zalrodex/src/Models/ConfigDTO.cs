/*
 * Settings bag holding a salt, a download folder and server string, logging and feature switches,
 * integer interval and size values, and an auto-assign flag. All members are plain
 * auto-properties, so unset value types stay false or zero and unset strings stay null.
 */
using System.Collections.Concurrent;

namespace Zalrodex.Models
{
    public class ConfigDTO
    {
        public string Salt { get; set; }
        public string DownloadDir { get; set; }
        public string MyServer { get; set; }
        public bool UseLogger { get; set; }
        public bool WebServiceLogger { get; set; }
        public bool DownloadFolderNoDrvVehSplit { get; set; }
        public bool LisleEnabled { get; set; }
        public int IntervalCheckCredentials { get; set; }
        public int IntervalUpload { get; set; }
        public int IntervalDownload { get; set; }
        public int IntervalFastDBConnection { get; set; }
        public int IntervalCardUpdate { get; set; }
        public int IntervalCardInUse { get; set; }
        public int IntervalCardIdle { get; set; }
        public int CardWaitChangeToAvailable { get; set; }
        public int DownloadSize { get; set; }
        public bool AutoAssign { get; set; }
    }
}
