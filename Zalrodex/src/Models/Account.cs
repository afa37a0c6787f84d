/*
 * Holds one account's credentials, partner flag and a concurrent string-keyed map of its
 * databases.
 */
using System.Collections.Concurrent;

namespace Zalrodex.Models
{
    public struct Account
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public ConcurrentDictionary<string, Database> Databases { get; set; }
        public bool IsPartner { get; set; }
    }

}
