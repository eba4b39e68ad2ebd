/*
 * Parking details for an item: entry area and device, entry and paid-until times as strings, and
 * ticket and tariff. They match ParkingItems, where each row is keyed by its item's id.
 */
namespace OEMFiscalServer.FiscalDevice.JsonClasess
{
    public class JParkingItem
    {
        public string entryAreaId { get; set; }
        public string entryAreaName { get; set; }
        public string entryDeviceId { get; set; }
        public string entryDeviceName { get; set; }
        public string entryTime { get; set; }
        public string paidUntil { get; set; }
        public string ticketId { get; set; }
        public int ticketType { get; set; }
        public string tariffId { get; set; }
        public string tariffName { get; set; }
    }
}
