/*
 * Account input shape: credentials, Id, partner flag and database names as plain strings.
 */
namespace Zalrodex.Models
{
    public struct AccountForm
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string[] Databases { get; set; }
        public string Id { get; set; }
        public bool IsPartner { get; set; }
    }
}
