// Small replacement for the Geotab.Checkmate library (object model Tachograph.CompanyCards): the
// company card record the fleet server keeps and the card status names.
namespace Geotab.Checkmate.ObjectModel.Tachograph.CompanyCards
{
    public enum TachographCompanyCardStatus
    {
        Available, InUse
    }

    public class TachographCompanyCard
    {
        public string? CardNumber { get; set; }
        public string? CompanyName { get; set; }
        public string? CardAuthority { get; set; }
        public string? Address { get; set; }
        public DateTime? Validity { get; set; }
        public DateTime? Expiry { get; set; }
    }
}
