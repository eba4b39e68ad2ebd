/*
 * Transaction posted by ApiClient.sendTransaction: header fields, customer, items, discounts and
 * payments, tied to a session by sessName and to a cashier and device.
 */
using System.Collections.Generic;

namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JTransactionData
    {
        public string referenceId { get; set; }
        public bool isDuplicate { get; set; }
        public string timestamp { get; set; }
        public string invoiceNumber { get; set; }
        public JCustomer customer { get; set; }
        public IList<JItem> items { get; set; }
        public IList<JDiscount> discounts { get; set; }
        public IList<JPayment> payments { get; set; }
        public long sessName { get; set; }
        public string cashierName { get; set; }
        public string devId { get; set; }
    }
}
