/*
 * Internal wrapper for the tax list, so only code in this assembly can use it.
 */
using System.Collections.Generic;

namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    class JTaxes
    {
        public IList<JTax> taxes { get; set; }
    }
}
