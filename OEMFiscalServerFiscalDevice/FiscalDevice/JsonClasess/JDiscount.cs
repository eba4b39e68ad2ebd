/*
 * A fixed discount amount with text. It is used on a whole transaction or on one item.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JDiscount
    {
        public JDiscount() { }

        public JDiscount(decimal amount, string description)
        {
            this.amount = amount;
            this.description = description;
        }

        public decimal amount { get; set; }
        public string description { get; set; }
    }
}
