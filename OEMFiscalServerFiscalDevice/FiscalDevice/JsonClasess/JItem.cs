/*
 * One line of a transaction, with quantity, prices, tax details and an int itemType, plus an
 * optional discount and optional parking details.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public decimal quantity { get; set; }
        public string quantityUnit { get; set; }
        public decimal unitPrice { get; set; }
        public decimal totalPrice { get; set; }
        public int taxId { get; set; }
        public string taxName { get; set; }
        /// <summary>
        /// Kept as float, and stored as REAL in TransactionItems.
        /// </summary>
        public float taxValue { get; set; }
        public decimal taxBase { get; set; }
        public int itemType { get; set; }
        /// <summary>
        /// Null when the item has no discount. The store allows at most one discount per item.
        /// </summary>
        public JDiscount discount { get; set; }
        public JParkingItem parkingItem { get; set; }
    }
}
