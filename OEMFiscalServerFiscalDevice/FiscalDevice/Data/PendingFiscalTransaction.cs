using OEMFiscalServer.FiscalDevice.JsonClasess;

namespace OEMFiscalServer.FiscalDevice.Data
{
    /// <summary>
    /// A stored transaction with the row Id that DeleteTransaction takes once it is sent.
    /// </summary>
    internal class PendingFiscalTransaction
    {
        public int Id { get; set; }
        public JTransactionData Transaction { get; set; }
    }
}
