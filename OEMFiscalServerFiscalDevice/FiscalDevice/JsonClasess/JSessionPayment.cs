/*
 * Session total for one payment type. Its id is numeric, unlike the string id of JSessionTariff,
 * and its count is unsigned.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JSessionPayment
    {
        public int id { get; set; }
        public string name { get; set; }
        public decimal amount { get; set; }
        public uint quantity { get; set; }
    }
}
