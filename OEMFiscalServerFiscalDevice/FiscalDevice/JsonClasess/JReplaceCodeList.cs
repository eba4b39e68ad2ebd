/*
 * Wrapper that carries the replacement pairs in one JSON object under codes.
 */
using System.Collections.Generic;

namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JReplaceCodeList
    {
        public List<JReplaceCode> codes { get; set; }
    }
}
