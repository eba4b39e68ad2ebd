/*
 * Holds a customer's name, address, city, zip code, country, tax number and external id as plain
 * settable strings, filled either one by one after the empty constructor or mostly at once through
 * the seven-argument one.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    /// <summary>
    /// Invoice customer. externalId is not set by the constructor, so it stays null unless it is
    /// assigned afterwards.
    /// </summary>
    public class JCustomer
    {
        /// <summary>
        /// Leaves every property null until it is set.
        /// </summary>
        public JCustomer() { }

        /// <summary>
        /// Copies each argument to the property of the same name without checking or trimming, so a
        /// null argument stays null.
        /// </summary>
        public JCustomer(string name, string addressLine1, string addressLine2, string city, string zipCode, string country, string taxRegistrationNumber)
        {
            this.name = name;
            this.addressLine1 = addressLine1;
            this.addressLine2 = addressLine2;
            this.city = city;
            this.zipCode = zipCode;
            this.country = country;
            this.taxRegistrationNumber = taxRegistrationNumber;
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
