/*
 * Two linked records hold invoice settings. InvoiceConfigEntity carries the tax rate, header text
 * and issuer identity, and its Pos property points to a PosEntity holding the numbering
 * resolution, which points back through InvoiceConfig.
 */
using System;

namespace OEMFiscalServer.FiscalDevice.Data.Entities {
    public class InvoiceConfigEntity {
        public int Id { get; set; }
        public bool IsGlobalConfig { get; set; }
        public int ConfigId { get; set; }
        public bool Electronic { get; set; }
        public float Iva { get; set; }
        public string Header { get; set; }
        public string InfoPos { get; set; }
        public string PosName { get; set; }
        public string Nit { get; set; }
        public string Dv { get; set; }
        public string FiscalName { get; set; }
        public string Telephone { get; set; }
        public string Address { get; set; }
        public string Operat { get; set; }

        public PosEntity Pos { get; set; }
    }

    public class PosEntity {
        public int Id { get; set; }
        /// <summary>
        /// Named after the owning InvoiceConfigEntity type, pairing with the InvoiceConfig
        /// reference below.
        /// </summary>
        public int InvoiceConfigEntityId { get; set; }
        public string ResolutionPre { get; set; }
        public string ResolutionNumber { get; set; }
        public string DateFrom { get; set; }
        public string DateUntil { get; set; }
        /// <summary>
        /// Signed 64-bit here, while JPos carries these three as ulong, so copying between them
        /// needs a conversion.
        /// </summary>
        public Int64 InvoiceFrom { get; set; }
        public Int64 InvoiceUntil { get; set; }
        public Int64 CurrentInvoice { get; set; }
        public string TechKey { get; set; }

        public InvoiceConfigEntity InvoiceConfig { get; set; }
    }
}
