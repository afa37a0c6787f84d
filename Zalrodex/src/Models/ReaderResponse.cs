/*
 * Describes one reader for a status reply: its name, serial, type and generation, its status, the
 * inserted card's ICC, holder, nation, number and validity strings, its assigned database names,
 * an integer completion value, last download strings and an in-use flag.
 */
using System;

namespace Zalrodex.Models
{
    public struct ReaderResponse
    {
        public string Name { get; set; }
        public string Serial { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Icc { get; set; }
        public string CardHolder { get; set; }
        public string CardNation { get; set; }
        public string CardNumber { get; set; }
        public string[] AssignedDatabases { get; set; }
        public int Completion { get; set; }
        public string LastDownload { get; set; }
        public string LastDownloadSystem { get; set; }
        public string ExpirationDate { get; set; }
        public string ValidFrom { get; set; }
        public bool InUse { get; set; }
        public string Gen { get; set; }
    }
}
