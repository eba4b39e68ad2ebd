// Host example: does the cash-desk host's part and no more. It creates the plug-in, prints its
// traces, installs it and plays the JSON file named on the command line: a shift, its sales, the
// service dialog when asked, the shift's close and a last synchronization of what is pending.
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using SkiData.FiscalDevices;
using Device = OEMFiscalServer.FiscalDevice.FiscalDevice;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        JObject script = JObject.Parse(File.ReadAllText(args[0]));
        using (var device = new Device())
        {
            device.Trace += (sender, e) => Console.WriteLine("[" + e.Level + "] " + e.Message);
            Show("Install", device.Install(script["Configuration"].ToObject<FiscalDeviceConfiguration>()));
            Show("OpenShift", device.OpenShift(script["Cashier"].ToObject<Cashier>()));
            foreach (JToken sale in script["Sales"])
            {
                var transaction = sale["Transaction"].ToObject<TransactionData>();
                transaction.Timestamp = DateTime.Now;
                device.OpenTransaction(transaction);
                foreach (JToken item in sale["Items"] ?? new JArray())
                    device.AddItem(item["TicketId"] != null ? item.ToObject<ParkingItem>() : item.ToObject<Item>());
                foreach (JToken discount in sale["Discounts"] ?? new JArray())
                    device.AddDiscount(discount.ToObject<Discount>());
                foreach (JToken payment in sale["Payments"] ?? new JArray())
                    device.AddPayment(payment.ToObject<Payment>());
                var result = (TransactionResult)device.CloseTransaction();
                Show("CloseTransaction " + result.TransactionNumber, result);
                foreach (ReceiptElement element in result.ReceiptElements)
                    Console.WriteLine("    " + element.Type + " " + element.BarcodeType + ": " + element.Content);
            }
            if ((bool?)script["ServiceDialog"] == true)
                device.StartServiceDialog(IntPtr.Zero, ServiceLevel.Operator);
            Show("CloseShift", device.CloseShift());
            device.SynchronizePending();
        }
    }

    private static void Show(string call, Result result)
    {
        Console.WriteLine("==> " + call + ": " + (result.Success ? "correcto" : "fallido"));
    }
}
