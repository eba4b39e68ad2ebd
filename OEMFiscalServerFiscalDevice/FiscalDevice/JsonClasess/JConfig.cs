/*
 * Lowercase-named copies of the entity records: JInvoiceConfig matches InvoiceConfigEntity and
 * nests a JPos, and JService matches ServiceConfigEntity. They have no Id, IsGlobalConfig or
 * back-reference, so database keys and the link back to the parent stay on the entity side.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess {
    public class JInvoiceConfig {
        public int configId { get; set; }
        public bool electronic { get; set; }
        public JPos pos { get; set; }
        public float iva { get; set; }
        public string header { get; set; }
        public string infoPos { get; set; }
        public string posName { get; set; }
        public string nit { get; set; }
        public string dv { get; set; }
        public string fiscalName { get; set; }
        public string telephone { get; set; }
        public string address { get; set; }
        public string operat { get; set; }
    }
    public class JPos {
        public string resolutionPre { get; set; }
        public string resolutionNumber { get; set; }
        public string dateFrom { get; set; }
        public string dateUntil { get; set; }
        /// <summary>
        /// These are unsigned here but Int64 in PosEntity, so a value above long.MaxValue can't be
        /// stored there unchanged.
        /// </summary>
        public ulong invoiceFrom { get; set; }
        public ulong invoiceUntil { get; set; }
        public ulong currentInvoice { get; set; }
        public string techKey { get; set; }
    }

    /// <summary>
    /// With no access modifier, JService is internal and can be used only within this assembly.
    /// </summary>
    class JService {
        public string endpoint { get; set; }
        public string email { get; set; }
        public string password { get; set; }
        public string authMethod { get; set; }
        public string findMethod { get; set; }
        public string ticketMethod { get; set; }
        public string sessionMethod { get; set; }
        public string transactionMethod { get; set; }
    }
}
