namespace Zalrodex.Models
{
    /// <summary>
    /// A struct, so changing a copy taken from a collection leaves the stored value unchanged.
    /// </summary>
    public struct CompanyCard
    {
        public string icc { get; set; }
        /// <summary>
        /// Minimized form of a reader's ATR. Eg. 3F778131806543311B930186 instead of 3B778131806543311B93018689
        /// </summary>
        public string atr { get; set; }
        public string cardNumber { get; set; }
        public string companyName { get; set; }
        public string address { get; set; }
        public string cardAuthority { get; set; }
        public string validity { get; set; }
        public string expiry { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Either 'MyGeotab' or 'Reader'
        /// </summary>
        public string source { get; set; }
    }
}
