/*
 * Reply to a saved transaction. ApiClient builds one only when code is the integer 0, so callers
 * always see 0 here.
 */
namespace OEMFiscalServer.FiscalDevice.APIclient
{
    public class TransactionResponseDao
    {
        public int code { get; set; }
        public string message { get; set; }
        public InvoiceDao invoiceDao { get; set; }
    }
}
