/*
 * Drives each plug-in job end to end. A test installs the device, usually starts the HTTP API it
 * reports to, and runs shift, sale and payment calls. It then checks the JSON bodies the API
 * received, the trace lines and what storage kept. Dialogs the device opens are answered by
 * handlers queued with Answer and On before the sale that raises them. The checks expect the
 * returned collection's Count to be zero afterwards, meaning each queued answer was used.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using SkiData.FiscalDevices;
using Device = OEMFiscalServer.FiscalDevice.FiscalDevice;

/// <summary>
/// One test a job of the plug-in, through FiscalDevice, its storage and the API stand-in.
/// </summary>
internal static partial class Tests
{
    private const string Url = "https://boletas.example.cl/ver";

    /// <summary>
    /// Runs the job tests first and then the rule tests from the other part of this partial class,
    /// each under the label passed to Run.
    /// </summary>
    private static void RunAll()
    {
        Run("Install", InstallTest);
        Run("Venta", SaleTest);
        Run("Pago manual", ManualCardTest);
        Run("Cliente", CustomerTest);
        Run("Turnos", ShiftTest);
        Run("Reintento", RetryTest);
        Run("Dialogo de servicio", ServiceDialogTest);
        Run("Almacenamiento", StorageTest);
        Run("Sincronizacion de catalogos", CatalogSyncRulesTest);
        Run("Reglas de sesiones", SessionRulesTest);
        Run("Impuesto desconocido", UnknownTaxTest);
        Run("Parametros incompletos", IncompleteParametersTest);
    }

    private static void InstallTest()
    {
        ApiStart();
        // With the printer type, the checks expect all three receipt-printing options to be on
        // without any saved settings.
        Device device = Installed(DeviceType.Printer);
        var storage = Storage();
        // The install sync is expected to store document types in the order RUT, PAS and tax id 1
        // as IVA at 19.
        Check(storage.GetDctoTypes().Select(item => item.code).SequenceEqual(new[] { "RUT", "PAS" }) && storage.GetTax(1).name == "IVA" && storage.GetTax(1).value == 19f, "Install con API responde correcto y guarda tipos de documento e impuestos");
        Check(device.Capabilities.ReceiptPrintingAfterTicketReturn && device.Capabilities.ReceiptPrintingOptional && device.Capabilities.UseReceiptPrintingOptional, "Impresora: opciones de recibo activas por defecto");
        // Installing again as Other still reports ReceiptPrintingOptional, so options saved by the
        // first install win over the type's defaults.
        Device other = Installed(DeviceType.Other);
        Check(other.Capabilities.ReceiptPrintingOptional, "Opciones ya guardadas prevalecen sobre el tipo de dispositivo");

        ApiStop();
        // Traces are cleared so the warning check sees only lines written by the offline install.
        traces.Clear();
        Device offline = Installed();
        Check(traces.Any(line => line.StartsWith("Warning") && line.Contains("No fue posible sincronizar los parametros")), "Sin API Install responde correcto y advierte");
        // A successful OpenShift shows that an install whose parameter sync failed still starts
        // transmission.
        Check(offline.OpenShift(Cashier("1")).Success, "Sin API el servicio de transmision queda iniciado");
    }

    private static void SaleTest()
    {
        ApiStart();
        Device device = Installed();
        device.OpenShift(Cashier("1"));
        // ReferenceId "abc" is lower case and has odd length, which the QR check below depends on.
        device.OpenTransaction(new TransactionData { ReferenceId = "abc", InvoiceNumber = "7", Timestamp = DateTime.Now });
        device.AddItem(Parking(ItemType.Other, "T-5"));
        device.AddDiscount(new Discount(100m, "Convenio"));
        device.AddPayment(Pay(1000m));
        // The second payment uses method "Contado" and carries a foreign amount of 0.5 USD.
        device.AddPayment(Pay(500m, "Contado", new ForeignCurrencyAmount(0.5m, "USD")));
        var result = (TransactionResult)device.CloseTransaction();

        Check(result.Success && result.TransactionNumber.Length == 15 && result.TransactionNumber.All(char.IsDigit), "Venta cerrada con numero de 15 digitos");
        var qr = result.ReceiptElements[0];
        // "abc" is upper-cased to "ABC", and because its length 3 is odd a leading "0" gives
        // "0ABC". The text element below the QR repeats the same content.
        Check(qr.Type == ElementType.Barcode && qr.BarcodeType == BarcodeType.Qr && qr.Content == Url + "/0ABC" && result.ReceiptElements[1].Type == ElementType.Text && result.ReceiptElements[1].Content == qr.Content, "QR y texto con url/referenceId en mayusculas y largo par");

        // Single fails unless the sale was posted exactly once.
        var sent = Received("POST /transaction/save").Single();
        var item = sent["items"][0];
        // A taxBase of 1000 is the 1190 tariff divided by 1.19 for the 19 % IVA synced at install.
        // The entry time is sent with milliseconds.
        Check((string)item["taxName"] == "IVA" && (decimal)item["taxBase"] == 1000m && (string)item["parkingItem"]["ticketId"] == "T-5" && (string)item["parkingItem"]["entryTime"] == "2026-12-14 08:00:00.000", "API recibe item con impuesto, base y estacionamiento");
        Check((decimal)sent["discounts"][0]["amount"] == 100m, "API recibe el descuento");
        var payments = sent["payments"];
        // The first payment is expected as Efectivo, type 10, in CLP. The "Contado" payment also
        // maps to Efectivo but keeps its USD amount.
        Check((string)payments[0]["name"] == "Efectivo" && (int)payments[0]["paymentType"] == 10 && (string)payments[0]["currencyAmount"]["currency"] == "CLP"
            && (string)payments[1]["currencyAmount"]["currency"] == "USD" && (decimal)payments[1]["currencyAmount"]["amount"] == 0.5m, "Contado pasa a Efectivo/10 y se conserva la divisa");

        JSession session = Storage().GetCurrentSession();
        // After mapping, both payments share one method, so the session keeps a single entry: 1000
        // + 500 = 1500 with quantity 2. Nothing stays pending because the post succeeded.
        Check((long)sent["sessName"] == session.sessName && session.payments.Single().amount == 1500m && session.payments.Single().quantity == 2
            && session.tariffs.Single().amount == 1190m && Storage().GetTransactions().Count == 0, "Acumulados de sesion actualizados y nada pendiente");
    }

    private static void ManualCardTest()
    {
        Device device = Installed();
        // The handler must be queued before the sale, because the manual card method opens
        // TipoTarjetaForm while that sale is processed.
        var debit = Answer(On("TipoTarjetaForm", form => Press(form, "btnDebito")));
        Sale(device, "d1", null, Pay(1000m, "Método de pago manual"));
        var credit = Answer(On("TipoTarjetaForm", form => Press(form, "btnCredito")));
        Sale(device, "c1", null, Pay(1000m, "Método de pago manual"));

        // Both sales are read back from stored transactions, debit first.
        var stored = Storage().GetTransactions();
        Check(debit.Count == 0 && stored[0].payments[0].name == "Tarjeta Débito" && stored[0].payments[0].paymentType == 49, "Tarjeta manual respondida debito: Tarjeta Débito/49");
        Check(credit.Count == 0 && stored[1].payments[0].name == "Tarjeta Crédito" && stored[1].payments[0].paymentType == 48, "Tarjeta manual respondida credito: Tarjeta Crédito/48");
    }

    private static void CustomerTest()
    {
        ApiStart();
        Device device = Installed();
        Sale(device, "k1", Parking(ItemType.Sale, "T-1001"), Pay(1190m));
        // Ticket T-1001 resolves to customer externalId "7" without any dialog.
        Check((string)Received("POST /transaction/save")[0]["customer"]["externalId"] == "7", "Ticket conocido asigna externalId del cliente");

        string message = null;
        // The handlers run in order. First the electronic document is accepted. Then accept is
        // pressed with an empty number, which is refused. Finally the refusal message is read, a
        // number is typed and accept is pressed.
        var answers = Answer(
            On("ElectronicAskForm", form => Press(form, "btnSi")),
            On("IdentificationForm", form => Press(form, "btnAceptar")),
            On("IdentificationForm", form =>
            {
                message = Find<Label>(form, "lblMensaje").Text;
                Find<TextBox>(form, "txtNroDcto").Text = "12345678-5";
                Press(form, "btnAceptar");
            }));
        Sale(device, "u1", Parking(ItemType.Sale, "T-9999"), Pay(1190m));
        // Exactly one /client/find request shows the empty number was refused before any lookup.
        Check(answers.Count == 0 && !string.IsNullOrEmpty(message) && Requests("GET /client/find") == 1, "Numero vacio se rechaza con mensaje y sin consulta");
        // nroDcto and cliName are static fields of the device class holding the last identified
        // customer.
        Check(Device.nroDcto == "12345678-5" && Device.cliName == "Maria Soto" && (string)Received("POST /transaction/save")[1]["customer"]["externalId"] == "9", "Identificacion encontrada asigna nroDcto, cliName y externalId");

        // Answering No skips identification, so the lookup count must stay at 1.
        answers = Answer(On("ElectronicAskForm", form => Press(form, "btnNo")));
        Sale(device, "n1", Parking(ItemType.Sale, "T-9999"), Pay(1190m));
        Check(answers.Count == 0 && Received("POST /transaction/save")[2]["customer"]["externalId"].Type == Newtonsoft.Json.Linq.JTokenType.Null && Requests("GET /client/find") == 1, "Sin documento electronico no se identifica al cliente");

        var noCustomer = new TransactionData { ReferenceId = "s1", InvoiceNumber = "1", Timestamp = DateTime.Now };
        // Passing TransactionData with no customer to the Sale overload sends customer as null
        // even for the known ticket T-1001.
        Check(Sale(device, noCustomer, Parking(ItemType.Sale, "T-1001"), Pay(1190m)).Success && Received("POST /transaction/save")[3]["customer"].Type == Newtonsoft.Json.Linq.JTokenType.Null, "Ticket conocido sin cliente cierra y se envia sin cliente");
    }

    private static void ShiftTest()
    {
        ApiStart();
        Device device = Installed();
        device.OpenShift(Cashier("A"));
        // The first session name is kept to show that reopening for the same cashier reuses it.
        long first = Storage().GetCurrentSession().sessName;
        device.OpenShift(Cashier("A"));
        Check(Storage().GetCurrentSession().sessName == first && Received("POST /transaction/session/save").Count == 1, "Mismo cajero reutiliza su sesion y la envia una vez");

        device.OpenShift(Cashier("B"));
        var sessions = Received("POST /transaction/session/save");
        // Switching to cashier B posts two more sessions. Index 1 is A's session closed with
        // dateUntil, and index 2 is B's new one, for 3 in total.
        Check(sessions.Count == 3 && (long)sessions[1]["sessName"] == first && (string)sessions[1]["dateUntil"] != null && (string)sessions[2]["cashierId"] == "B" && Storage().GetCurrentSession().cashierId == "B", "Otro cajero cierra la sesion anterior y abre la suya");

        device.CloseShift();
        sessions = Received("POST /transaction/session/save");
        // CloseShift posts B's session with dateUntil and leaves no current session. Once sent,
        // nothing stays archived.
        Check(sessions.Count == 4 && (string)sessions[3]["cashierId"] == "B" && (string)sessions[3]["dateUntil"] != null && Storage().GetCurrentSession() == null && Storage().GetArchivedSessions().Count == 0, "CloseShift cierra y envia la sesion");

        // The later check expects this stored session of cashier C to have sessName 1. Its 49
        // hours exceed the 48-hour limit named in the check.
        StoreOldSession("C", 49);
        Sale(device, "r1", null, Pay(100m));
        sessions = Received("POST /transaction/session/save");
        JSession current = Storage().GetCurrentSession();
        // The sale first posts the closing of session 1 at index 4. It then opens a new session
        // for C, whose name the sale carries.
        Check((long)sessions[4]["sessName"] == 1 && (string)sessions[4]["dateUntil"] != null && current.sessName != 1 && current.cashierId == "C"
            && (long)Received("POST /transaction/save").Single()["sessName"] == current.sessName, "Venta sobre sesion de mas de 48 h la cierra y abre otra del mismo cajero");
    }

    private static void RetryTest()
    {
        Device device = Installed();
        device.OpenShift(Cashier("A"));
        Sale(device, "o1", null, Pay(100m));
        // The check expects both the session and the sale to stay stored because no API answered.
        Check(Storage().GetTransactions().Count == 1 && Storage().GetCurrentSession() != null, "Sin API la sesion y la venta quedan en SQLite");

        ApiStart();
        // The session is posted before the sale, and the pending list empties once both are sent.
        device.SynchronizePending();
        Check(Requests("POST /transaction/session/save") == 1 && Requests("POST /transaction/save") == 1 && Storage().GetTransactions().Count == 0, "SynchronizePending envia la sesion y luego la venta");

        ApiStop();
        Sale(device, "o2", null, Pay(100m));
        ApiStart();
        // Polls up to 100 times at 300 ms, about 30 seconds, until the retry timer empties the
        // pending list. SynchronizePending is not called here.
        for (int i = 0; i < 100 && Storage().GetTransactions().Count > 0; i++) System.Threading.Thread.Sleep(300);
        // Reference "o2" is sent upper-cased as "O2". Single shows that only the new sale was
        // posted.
        Check(Storage().GetTransactions().Count == 0 && (string)Received("POST /transaction/save").Single()["referenceId"] == "O2", "El temporizador reintenta lo pendiente");
    }

    private static void ServiceDialogTest()
    {
        // An absolute path lets the launched program create the marker regardless of its own
        // working directory.
        string marker = Path.GetFullPath("servicio.txt");
        Directory.CreateDirectory("C:/Users/Public/Documents/Skidata/FDI");
        // The config names an external program and its argument, and touch creates the marker
        // file.
        File.WriteAllText("C:/Users/Public/Documents/Skidata/FDI/PRINTER_CONFIG.json", "{\"exterProc\": \"/usr/bin/touch\", \"exterProcArg\": \"" + marker + "\"}");
        // A fresh, uninstalled device with a zero window handle is enough to launch the configured
        // program.
        new Device().StartServiceDialog(IntPtr.Zero, ServiceLevel.Operator);
        Check(File.Exists(marker), "StartServiceDialog ejecuta el programa de PRINTER_CONFIG.json");
    }

    private static void StorageTest()
    {
        var storage = Storage();
        storage.SaveReplaceCodes(new JReplaceCodeList { codes = new[] { new JReplaceCode { code = "b", replace = "B" }, new JReplaceCode { code = "a", replace = "A" } }.ToList() });
        // Codes saved as b, a are read back ordered a, b.
        Check(storage.GetReplaceCodes().codes.Select(item => item.code).SequenceEqual(new[] { "a", "b" }) && storage.GetReplaceCodeDictionary()["b"] == "B", "Codigos de reemplazo se guardan y se leen como lista y diccionario");
        storage.SaveReplaceCodes(new JReplaceCodeList { codes = new[] { new JReplaceCode { code = "c", replace = "C" } }.ToList() });
        // A second save leaves only "c", so saving replaces the whole set instead of merging.
        Check(storage.GetReplaceCodeDictionary().Keys.SequenceEqual(new[] { "c" }), "Guardar codigos reemplaza los anteriores");

        storage.SyncDctoTypes(new[] { new OEMFiscalServer.JsonClasess.JTipoDcto { id = 1, code = "RUT", name = "RUT" } });
        storage.SyncTaxes(new[] { new JTax { id = 3, name = "IVA", value = 19f } });
        Check(storage.GetDctoTypes().Single().code == "RUT" && storage.GetTax(3).value == 19f, "Tipos de documento e impuestos sincronizados");
    }
}
