/*
 * Shapes the API parameter response: document types, taxes and the receipt base URL, which Install
 * validates and then stores locally in SQLite.
 */
using OEMFiscalServer.FiscalDevice.JsonClasess;
using System.Collections.Generic;

namespace OEMFiscalServer.JsonClasess
{
    public class JParameter
    {
        public List<JTipoDcto> tiposDcto { get; set; }
        public List<JTax> taxes { get; set; }
        public string url { get; set; }
    }

    public class JTipoDcto
    {
        public int id { get; set; }
        public string code { get; set; }
        public string name { get; set; }
    }

   
}
