// Small replacement for the MyAdminApiLib library (its object model): the partner admin server's
// user and account records.
namespace MyAdminApiLib.Geotab.MyAdmin.MyAdminApi.ObjectModel
{
    public class ApiUser
    {
        public string? UserId { get; set; }
        public string? SessionId { get; set; }
        public List<ApiUserRole>? Roles { get; set; }
        public List<ApiAccount>? Accounts { get; set; }
    }

    public class ApiUserRole
    {
        public string? Name { get; set; }
    }

    public class ApiAccount
    {
        public string? AccountId { get; set; }
    }
}
