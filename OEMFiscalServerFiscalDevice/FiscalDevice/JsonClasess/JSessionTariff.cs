/*
 * Session total for one tariff: a string tariff id, a name, an amount and an unsigned count.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JSessionTariff
    {
        public string id { get; set; }
        public string name { get; set; }
        public decimal amount { get; set; }
        public uint quantity { get; set; }
    }
}
