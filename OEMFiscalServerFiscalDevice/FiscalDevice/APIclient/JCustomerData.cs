/*
 * Customer record returned by both findCustomer and findTicket, built only from 200 replies.
 */
namespace OEMFiscalServer.FiscalDevice.APIclient
{
    public class JCustomerData
    {
        public int id { get; set; }
        public string nombre { get; set; }
        public string email { get; set; }
        public string toShow { get; set; }
    }
}
