/*
 * An amount together with its currency code for a payment. The empty constructor serves
 * deserializers, and the other sets both fields.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JCurrencyAmount
    {
        public JCurrencyAmount() { }
        public JCurrencyAmount(decimal amount, string currency)
        {
            this.amount = amount;
            this.currency = currency;
        }

        public decimal amount { get; set; }
        public string currency { get; set; }
    }
}
