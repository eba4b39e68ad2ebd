using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using OEMFiscalServer.FiscalDevice.Data;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using SkiData.FiscalDevices;
using Device = OEMFiscalServer.FiscalDevice.FiscalDevice;

/// <summary>
/// What the tests share: Check, a fresh SQLite file per test, the plug-in installed as the host
/// does it, the API stand-in started and stopped as a process, and dialogs answered from a timer
/// the way a cashier would.
/// </summary>
internal static partial class Tests
{
    private static readonly List<Device> devices = new List<Device>();
    private static readonly List<string> traces = new List<string>();
    private static readonly Queue<KeyValuePair<string, Action<Form>>> answers = new Queue<KeyValuePair<string, Action<Form>>>();
    private static int failures;

    private static void Check(bool ok, string message)
    {
        if (!ok) throw new Exception(message);
        Console.WriteLine("PASS: " + message);
    }

    private static void Run(string name, Action test)
    {
        Environment.SetEnvironmentVariable("SKIDATA_FISCAL_DB_CONNECTION", "Data Source=" + Path.GetFullPath(Guid.NewGuid().ToString("N") + ".db") + ";Version=3;Foreign Keys=True;");
        traces.Clear();
        try
        {
            test();
        }
        catch (Exception e)
        {
            failures++;
            Console.WriteLine("FAIL: " + name + ": " + e);
        }
        finally
        {
            devices.ForEach(device => device.Dispose());
            devices.Clear();
            ApiStop();
        }
    }

    private static FiscalStorageService Storage()
    {
        var storage = new FiscalStorageService();
        storage.Initialize();
        return storage;
    }

    private static Device Installed(DeviceType type = DeviceType.Printer)
    {
        var device = new Device();
        devices.Add(device);
        device.Trace += (sender, e) => { lock (traces) traces.Add(e.Level + " " + e.Message); };
        if (!device.Install(new FiscalDeviceConfiguration { DeviceId = "CAJA-01", Currency = "CLP", DeviceType = type }).Success)
            throw new Exception("Install no respondio correcto");
        return device;
    }

    private static Cashier Cashier(string id)
    {
        return new Cashier { Id = id, Name = "Cajero " + id, ShiftId = "1" };
    }

    private static ParkingItem Parking(ItemType type, string ticket, string taxId = "1")
    {
        return new ParkingItem
        {
            Id = "TAR-1", Name = "Estacionamiento", Description = "Hora", ItemType = type, Quantity = 1, QuantityUnit = "h",
            TaxId = taxId, UnitPrice = 1190m, TotalPrice = 1190m, TicketId = ticket, EntryAreaId = "A1",
            EntryTime = new DateTime(2026, 12, 14, 8, 0, 0), PaidUntil = new DateTime(2026, 12, 14, 9, 30, 0), TariffId = "T1", TariffName = "Normal"
        };
    }

    private static Payment Pay(decimal amount, string name = "Contado", ForeignCurrencyAmount foreign = null)
    {
        return new Payment(amount, PaymentType.Cash, name, "Pago", foreign ?? ForeignCurrencyAmount.None, 0m);
    }

    /// <summary>
    /// One sale through the host's calls; the customer is the sale's Contact.
    /// </summary>
    private static TransactionResult Sale(Device device, string reference, Item item, params Payment[] payments)
    {
        return Sale(device, new TransactionData { ReferenceId = reference, InvoiceNumber = "1", Timestamp = DateTime.Now, Customer = new Contact { Name = "Cliente" } }, item, payments);
    }

    private static TransactionResult Sale(Device device, TransactionData transaction, Item item, params Payment[] payments)
    {
        device.OpenTransaction(transaction);
        if (item != null) device.AddItem(item);
        foreach (Payment payment in payments) device.AddPayment(payment);
        return (TransactionResult)device.CloseTransaction();
    }

    /// <summary>
    /// Stores as current a session of the cashier opened the given hours ago (sessName 1).
    /// </summary>
    private static void StoreOldSession(string cashierId, double hoursAgo)
    {
        Storage().SaveCurrentSession(new JSession
        {
            cashierId = cashierId, cashierName = "Cajero " + cashierId, shiftId = "1", sessName = 1,
            dateFrom = DateTime.Now.AddHours(-hoursAgo).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
            payments = new List<JSessionPayment>(), tariffs = new List<JSessionTariff>()
        });
    }

    /// <summary>
    /// Queues the answers to the dialogs that the next host call opens, and returns the queue: it is
    /// empty when every dialog came and was answered.
    /// </summary>
    private static Queue<KeyValuePair<string, Action<Form>>> Answer(params KeyValuePair<string, Action<Form>>[] steps)
    {
        answers.Clear();
        foreach (var step in steps) answers.Enqueue(step);
        return answers;
    }

    /// <summary>
    /// Ticks inside the dialogs' modal loop: the shown dialog gets the next queued answer, and a
    /// dialog that no answer expects is closed, as a cashier would cancel it.
    /// </summary>
    private static void AnswerDialogs(object sender, EventArgs e)
    {
        Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Visible);
        if (form == null) return;
        if (answers.Count > 0 && answers.Peek().Key == form.GetType().Name)
            answers.Dequeue().Value(form);
        else
            form.Close();
    }

    private static KeyValuePair<string, Action<Form>> On(string form, Action<Form> action)
    {
        return new KeyValuePair<string, Action<Form>>(form, action);
    }

    private static T Find<T>(Form form, string name) where T : Control
    {
        return (T)form.Controls.Find(name, true).Single();
    }

    private static void Press(Form form, string button)
    {
        Find<Button>(form, button).PerformClick();
    }

    private static Process api;
    private static readonly List<string> apiLines = new List<string>();

    /// <summary>
    /// Starts the stand-in on its api-data.json, or on that data with the changes given.
    /// </summary>
    private static void ApiStart(Action<JObject> change = null)
    {
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/InvoicingApi/bin/Debug/net48/");
        string data = Path.Combine(folder, "api-data.json");
        if (change != null)
        {
            JObject json = JObject.Parse(File.ReadAllText(data));
            change(json);
            data = Path.GetFullPath(Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(data, json.ToString());
        }
        lock (apiLines) apiLines.Clear();
        var ready = new ManualResetEventSlim();
        api = Process.Start(new ProcessStartInfo("mono", "\"" + folder + "InvoicingApi.exe\" \"" + data + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        api.OutputDataReceived += (sender, e) =>
        {
            if (e.Data == null) return;
            lock (apiLines) apiLines.Add(e.Data);
            if (e.Data.Contains("escuchando")) ready.Set();
        };
        api.BeginOutputReadLine();
        if (!ready.Wait(30000)) throw new Exception("El stand-in del API no arranco");
    }

    private static void ApiStop()
    {
        if (api == null) return;
        if (!api.HasExited) api.Kill();
        api.WaitForExit();
        api = null;
    }

    /// <summary>
    /// The lines the stand-in printed that start so, once it had time to print the last request.
    /// </summary>
    private static List<string> Lines(string start)
    {
        Thread.Sleep(300);
        lock (apiLines) return apiLines.Where(line => line.StartsWith(start)).ToList();
    }

    /// <summary>
    /// The bodies the stand-in printed for a route, such as "POST /transaction/save", in order.
    /// </summary>
    private static List<JObject> Received(string route)
    {
        return Lines(route + " ").Select(line => JObject.Parse(line.Substring(route.Length + 1))).ToList();
    }

    private static int Requests(string start)
    {
        return Lines(start).Count;
    }

    [STAThread]
    private static int Main()
    {
        Directory.CreateDirectory("obj/FiscalDeviceTests");
        Directory.SetCurrentDirectory("obj/FiscalDeviceTests");
        var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += AnswerDialogs;
        timer.Start();
        RunAll();
        return failures == 0 ? 0 : 1;
    }
}
