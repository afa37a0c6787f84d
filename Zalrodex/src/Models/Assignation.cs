/*
 * Pairs a set of reader names with a set of database names.
 */
namespace Zalrodex.Models
{
    public struct Assignation
    {
        public string[] ReadersName { get; set; }
        public string[] Databases { get; set; }
    }
}
