/*
 * Invoice details that arrive as invoiceDao inside TransactionResponseDao when a transaction save
 * succeeds.
 */
namespace OEMFiscalServer.FiscalDevice.APIclient
{
    public class InvoiceDao
    {
        public string cufe { get; set; }
        public string nroInvoice { get; set; }
    }
}
