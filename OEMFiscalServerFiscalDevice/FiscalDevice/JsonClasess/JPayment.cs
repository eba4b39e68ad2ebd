/*
 * One payment on a transaction: amount, change, an optional currency amount, name, description and
 * an int paymentType.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JPayment
    {
        public decimal amount { get; set; }
        public decimal change { get; set; }
        public JCurrencyAmount currencyAmount { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int paymentType { get; set; }
    }
}
