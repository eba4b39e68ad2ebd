namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    /// <summary>
    /// Invoice customer. externalId is not set by the constructor, so it stays null unless it is
    /// assigned afterwards.
    /// </summary>
    public class JCustomer
    {
        public JCustomer() { }

        /// <summary>
        /// The misspelled parameter names only affect callers that use named arguments. The JSON
        /// keys come from the property names.
        /// </summary>
        public JCustomer(string name, string addressLine1, string addresLine2, string city, string zipCode, string country, string taxRegistrationNumbre)
        {
            this.name = name;
            this.addressLine1 = addressLine1;
            this.addressLine2 = addresLine2;
            this.city = city;
            this.zipCode = zipCode;
            this.country = country;
            this.taxRegistrationNumber = taxRegistrationNumbre;
        }

        public string name { get; set; }
        public string addressLine1 { get; set; }
        public string addressLine2 { get; set; }
        public string city { get; set; }
        public string zipCode { get; set; }
        public string country { get; set; }
        public string taxRegistrationNumber { get; set; }
        public string externalId { get; set; }
    }
}
