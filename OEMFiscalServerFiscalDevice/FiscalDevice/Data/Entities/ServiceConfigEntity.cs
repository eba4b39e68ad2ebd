/*
 * Connection settings for a remote service: an endpoint, login credentials, and the method names
 * used for auth, lookup, tickets, sessions and transactions.
 */
namespace OEMFiscalServer.FiscalDevice.Data.Entities {
    public class ServiceConfigEntity {
        public int Id { get; set; }
        public string Endpoint { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string AuthMethod { get; set; }
        public string FindMethod { get; set; }
        public string TicketMethod { get; set; }
        public string SessionMethod { get; set; }
        public string TransactionMethod { get; set; }
    }
}
