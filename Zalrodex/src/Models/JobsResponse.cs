/*
 * Groups two job lists: card jobs carrying an ICC and a data string, and command jobs carrying a
 * type, a completion flag, an optional pair of log-range strings and an untyped reply object.
 * Params is nullable, so check HasValue before reading it.
 */
using System.Collections.Generic;

namespace Zalrodex.Models
{
    public struct JobsResponse
    {
        public List<Job> Jobs { get; set; }
        public List<CmdJob> CmdJobs { get; set; }
    }
    public struct Job
    {
        public string Id { get; set; }
        public string CardIcc { get; set; }
        public string Data { get; set; }
    }

    public struct CmdJob
    {
        public string Id { get; set; }
        public string DtcoRcsId { get; set; }
        public bool Completed { get; set; }
        public string Type { get; set; }
        public CmdParams? Params { get; set; }
        public object ReplyData { get; set; }
    }

    public struct CmdParams
    {
        public string LogsFrom { get; set; }
        public string LogsTo { get; set; }
    }
}
