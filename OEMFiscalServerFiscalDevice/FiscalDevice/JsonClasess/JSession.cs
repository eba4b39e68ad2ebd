/*
 * Session summary posted by ApiClient.sendSession: cashier and shift, period bounds as strings,
 * totals per tariff and per payment, session number and device id.
 */
using System.Collections.Generic;

namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JSession
    {
        public string cashierName { get; set; }
        public string cashierId { get; set; }
        public string shiftId { get; set; }
        public IList<JSessionTariff> tariffs { get; set; }
        public IList<JSessionPayment> payments { get; set; }
        public string dateUntil { get; set; }
        public string dateFrom { get; set; }
        /// <summary>
        /// A long fits SQLite's 64-bit INTEGER SessName, which is unique per session in the store.
        /// </summary>
        public long sessName { get; set; }
        public string devId { get; set; }
    }
}
