/*
 * Tax rate entry with a numeric id, a name and a float value.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JTax
    {
        public int id { get; set; }
        public string name { get; set; }
        public float value { get; set; }
    }
}
