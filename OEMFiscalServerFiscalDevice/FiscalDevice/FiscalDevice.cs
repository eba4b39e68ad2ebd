/*
 * Acts as a fiscal device driver for the SkiData host. The host calls OpenTransaction, then
 * AddItem, AddDiscount and AddPayment, which fill in-memory lists, and finally CloseTransaction.
 * CloseTransaction packs those lists into a JTransactionData, adds the sale to the locally stored
 * session totals, and hands it to a transmission service backed by an API whose host name comes
 * from the machine name. Install must run first: it prepares local SQLite storage, the
 * capabilities, the API client and the transmission service, which synchronizes pending data every
 * 15 seconds, and then tries to refresh catalogs from the API. Shift methods open and close
 * sessions through the same storage and transmission services.
 */
using SkiData.FiscalDevices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using RestSharp;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using System.Threading.Tasks;
using System.Windows.Forms;
using OEMFiscalServer;
using System.Data.SQLite;
using OEMFiscalServer.FiscalDevice.APIclient;
using OEMFiscalServer.FiscalDevice.Data;
using OEMFiscalServer.JsonClasess;
using TraceEventArgs = SkiData.FiscalDevices.TraceEventArgs;


namespace OEMFiscalServer.FiscalDevice
{
    /// <summary>
    /// Holds the state of one transaction at a time. The three lists stay null until
    /// OpenTransaction, so Add calls made before it do nothing but still return success.
    /// </summary>
    public class FiscalDevice : IFiscalDevice, IShift, ICash
    {
        private static string fiscalPath = "C:\\Users\\Public\\Documents\\Skidata\\FDI";
        /// <summary>
        /// Replaced on every Install and shared by all instances; CloseTransaction uses it for the
        /// customer lookup by ticket.
        /// </summary>
        public static APIclient.ApiClient userClient;
        /// <summary>
        /// Reset by OpenTransaction and set by AddItem when an item has type 1; only then does
        /// CloseTransaction look up the customer.
        /// </summary>
        private bool hasSaleItem = false;
        /// <summary>
        /// Reset by OpenTransaction and set by AddItem when an item has type 4.
        /// </summary>
        private bool isCreditEntry = false;
        private bool disposed;
        /// <summary>
        /// Interval handed to StartPeriodicSynchronization in Install.
        /// </summary>
        private static readonly TimeSpan PendingSynchronizationInterval = TimeSpan.FromSeconds(15);
        private FiscalDeviceCapabilities fiscalDeviceCapabilities;
        /// <summary>
        /// Null until the first OpenTransaction, which replaces the three lists with new ones
        /// instead of clearing them.
        /// </summary>
        private IList<JDiscount> invoiceDiscounts;
        private IList<JItem> invoiceItems;
        private IList<JPayment> invoicePayments;
        /// <summary>
        /// Ticket id of the most recent parking item in the transaction; it is the lookup key for
        /// findTicket in CloseTransaction.
        /// </summary>
        private string currentTicket;
        public static bool fileSaved = false;
        public static string nroDcto = null;
        public static string cliName = null;
        public static JToken jToken = null;
        /// <summary>
        /// Set from the transmission response in CloseTransaction, or null when there is no
        /// response; cleared again by OpenTransaction.
        /// </summary>
        public static InvoiceDao invoiceDao = null;

        /// <summary>
        /// Stored by OpenTransaction and read without a null check in CloseTransaction, so
        /// OpenTransaction must come first.
        /// </summary>
        private TransactionData lastTransactionData;
        private readonly FiscalStorageService storageService;
        private FiscalTransmissionService transmissionService;

        /// <summary>
        /// Set only when the API parameter sync in Install gets as far as the URL check; until then
        /// it is null, which string concatenation treats as empty.
        /// </summary>
        String baseUrl;
        private String deviceId;
        /// <summary>
        /// Used as the currency of payments that carry no foreign currency amount.
        /// </summary>
        private String defaultCurrency;

        public static String getFiscalPath()
        {
            return fiscalPath;
        }

        public FiscalDevice()
        {
            // ServicePointManager is process-wide, so this TLS 1.2 setting applies to every
            // connection that uses it in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Created once and readonly, so it survives reinstallation; it is only initialized
            // inside Install.
            storageService = new FiscalStorageService();
        }

        public string Name
        {
            get
            {
                return "Skidata.FDI.Chile";
            }
        }

        public string ShortName
        {
            get
            {
                return "FDI.Chile";
            }
        }

        public FiscalDeviceCapabilities Capabilities
        {
            get
            {
                // Null until Install gets past the local storage step.
                return fiscalDeviceCapabilities;
            }
        }

        public StateInfo DeviceState
        {
            get
            {
                // Reports the device as ready with success on every read, without checking any
                // state.
                return new StateInfo(true, SkiDataErrorCode.Success, "DeviceState");
            }
        }

        public event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;
        public event EventHandler<ErrorClearedEventArgs> ErrorCleared;
        public event EventHandler<IrregularityDetectedEventArgs> IrregularityDetected;
        public event EventHandler<EventArgs> DeviceStateChanged;
        public event EventHandler<JournalizeEventArgs> Journalize;
        public event EventHandler<TraceEventArgs> Trace;

        private void OnDeviceStateChanged(EventArgs args)
        {
            if (DeviceStateChanged != null) DeviceStateChanged(this, args);
        }

        private void OnErrorOccurred(ErrorOccurredEventArgs args)
        {
            if (ErrorOccurred != null) ErrorOccurred(this, args);
        }

        private void OnErrorCleared(ErrorClearedEventArgs args)
        {
            if (ErrorCleared != null) ErrorCleared(this, args);
        }

        private void OnIrregularityDetected(IrregularityDetectedEventArgs args)
        {
            if (IrregularityDetected != null) IrregularityDetected(this, args);
        }

        private void OnJournalize(JournalizeEventArgs args)
        {
            if (Journalize != null) Journalize(this, args);
        }

        /// <summary>
        /// The message is prefixed here and again in WriteTrace, so the final text reads
        /// "Torveno.FiscalDevice.&lt;format&gt;". Formatting uses the invariant culture, and
        /// literal braces in format must be doubled.
        /// </summary>
        private void OnTrace(TraceLevel level, string format, params object[] args)
        {
            if (Trace != null)
            {
                string message = "Torveno." + format;
                Trace(this, new TraceEventArgs(string.Format(CultureInfo.InvariantCulture, message, args), level));
            }
        }

        private void WriteTrace(TraceLevel level, string format, params object[] args)
        {
            string message = "FiscalDevice." + format;
            OnTrace(level, message, args);
        }


        public Result AddDiscount(Discount discount)
        {
            if (invoiceDiscounts != null && discount != Discount.None)
            {
                // Transaction-level discounts are only collected here; they are sent as the
                // discounts list of the transaction.
                JDiscount invoiceDiscount = new JDiscount(discount.Amount, discount.Description);
                invoiceDiscounts.Add(invoiceDiscount);
            }
            WriteTrace(TraceLevel.Info, "Discount added");
            return new Result(true);
        }

        public Result AddItem(Item item)
        {
            if (invoiceItems != null)
            {
                JItem invoiceItem = new JItem();
                invoiceItem.description = item.Description;
                invoiceItem.id = item.Id;
                // The host item type is stored as an int; type 1 marks a sale and type 4 a credit
                // entry for CloseTransaction.
                invoiceItem.itemType = (int)item.ItemType;
                if (invoiceItem.itemType == 1)
                    hasSaleItem = true;
                else if (invoiceItem.itemType == 4)
                    isCreditEntry = true;
                invoiceItem.name = item.Name;
                invoiceItem.quantity = item.Quantity;
                invoiceItem.quantityUnit = item.QuantityUnit;
                // Int32.Parse throws FormatException for a tax id that is not numeric, and the
                // exception reaches the caller.
                invoiceItem.taxId = Int32.Parse(item.TaxId);
                invoiceItem.totalPrice = item.TotalPrice;
                invoiceItem.unitPrice = item.UnitPrice;

                decimal discountAmount = 0;
                JDiscount discount = null;
                Discount itemDiscount = item.Discount;
                // Discount.None is a sentinel for no discount; then discountAmount stays 0 and the
                // item discount stays null.
                if (itemDiscount != null && itemDiscount != Discount.None)
                {
                    discount = new JDiscount(itemDiscount.Amount, itemDiscount.Description);
                    discountAmount = itemDiscount.Amount;
                }
                invoiceItem.discount = discount;

                // Looks the tax up in the SQLite catalog synced by Install; if it is not found,
                // taxName, taxValue and taxBase keep their defaults.
                JTax tax = storageService.GetTax(invoiceItem.taxId);
                if (tax != null)
                {
                    invoiceItem.taxName = tax.name;
                    invoiceItem.taxValue = tax.value;

                    // Tax base per unit is the discounted unit price with the tax taken out, e.g.
                    // unitPrice 1190, discount 119 and taxValue 19 give 1071 / 1.19 = 900.
                    var itemPrice = invoiceItem.unitPrice - discountAmount;
                    invoiceItem.taxBase = itemPrice / (decimal)(1 + (invoiceItem.taxValue / 100.0));
                }

                JParkingItem invoiceParkingItem = null;
                if (item is ParkingItem parkitem)
                {

                    invoiceParkingItem = new JParkingItem();
                    invoiceParkingItem.entryAreaId = parkitem.EntryAreaId;
                    invoiceParkingItem.entryAreaName = parkitem.EntryAreaName;
                    invoiceParkingItem.entryDeviceId = parkitem.EntryDeviceId;
                    invoiceParkingItem.entryDeviceName = parkitem.EntryDeviceName;
                    // Timestamps use the same millisecond text format as the rest of the file.
                    invoiceParkingItem.entryTime = parkitem.EntryTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    invoiceParkingItem.paidUntil = parkitem.PaidUntil.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    invoiceParkingItem.tariffId = parkitem.TariffId;
                    invoiceParkingItem.tariffName = parkitem.TariffName;
                    invoiceParkingItem.ticketId = parkitem.TicketId;
                    invoiceParkingItem.ticketType = (int)parkitem.TicketType;
                    // A later parking item overwrites this, so the last one in the transaction
                    // supplies the ticket for the lookup.
                    currentTicket = parkitem.TicketId;
                }
                invoiceItem.parkingItem = invoiceParkingItem;

                invoiceItems.Add(invoiceItem);
            }
            WriteTrace(TraceLevel.Info, "Item added");
            return new Result(true);
        }

        public Result AddPayment(Payment payment)
        {
            if (invoicePayments != null)
            {
                JCurrencyAmount currencyAmount = null;
                ForeignCurrencyAmount foreignCurrencyAmount = payment.ForeignCurrencyAmount;
                // ForeignCurrencyAmount.None is a sentinel, treated like null: the payment amount
                // is then recorded in the configured default currency.
                if (foreignCurrencyAmount != null && ForeignCurrencyAmount.None != foreignCurrencyAmount)
                    currencyAmount = new JCurrencyAmount(foreignCurrencyAmount.Amount, foreignCurrencyAmount.Currency);
                else
                    currencyAmount = new JCurrencyAmount(payment.Amount, defaultCurrency);
                JPayment invoicePayment = new JPayment();
                invoicePayment.amount = payment.Amount;
                invoicePayment.change = payment.Change;
                invoicePayment.currencyAmount = currencyAmount;
                invoicePayment.description = payment.Description;
                // The host name "Contado" is sent as "Efectivo" with payment type 10.
                if (payment.Name == "Contado")
                {
                    invoicePayment.name = "Efectivo";
                    invoicePayment.paymentType = 10;
                }
                else if (payment.Name.Replace(",", "") == "Método de pago manual")
                {
                    TipoTarjetaForm tipoTarjeta = new TipoTarjetaForm();
                    DialogResult result = tipoTarjeta.ShowDialog();
                    if (result == DialogResult.Yes)
                    {
                        invoicePayment.name = "Tarjeta Débito";
                        invoicePayment.paymentType = 49;
                    }
                    else
                    {
                        invoicePayment.name = "Tarjeta Crédito";
                        invoicePayment.paymentType = 48;
                    }
                }
                else
                {
                    // Any other payment keeps its host name and the host payment type as an int.
                    invoicePayment.name = payment.Name;
                    invoicePayment.paymentType = (int)payment.PaymentType;
                }
                invoicePayments.Add(invoicePayment);
            }
            WriteTrace(TraceLevel.Info, "Payment added");
            return new Result(true);
        }

        public Result CloseTransaction()
        {
            WriteTrace(TraceLevel.Info, "CloseTransaction");
            if (transmissionService == null)
            {
                WriteTrace(TraceLevel.Error, "No fue posible cerrar la transaccion: el servicio de transmision no esta inicializado. Verifique que Install haya finalizado correctamente y revise sus errores de inicializacion.");
                // Reports failure with no receipt elements when Install has not produced a
                // transmission service.
                return new TransactionResult(false, null, null, new ReceiptElement[0]);
            }
            JTransactionData data = new JTransactionData();
            data.devId = deviceId;
            data.invoiceNumber = lastTransactionData.InvoiceNumber;
            // The reference is uppercased and padded to an even length, e.g. "abc" becomes "0ABC";
            // the result is also the last segment of the receipt URL.
            data.referenceId = lastTransactionData.ReferenceId.ToUpper();
            if (data.referenceId.Length % 2 != 0)
                data.referenceId = "0" + data.referenceId;
            data.timestamp = lastTransactionData.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff");
            data.isDuplicate = lastTransactionData.IsDuplicate;
            Contact customer = lastTransactionData.Customer;
            JCustomer jcustomer = null;
            if (customer != null)
            {
                jcustomer = new JCustomer(customer.Name, customer.AddressLine1, customer.AddressLine2, customer.City, customer.ZipCode, customer.Country, customer.TaxRegistrationNumber);
            }
            data.customer = jcustomer;
            // data refers to the same list instances; OpenTransaction creates new lists later, so
            // the lists already handed over are not cleared.
            data.items = invoiceItems;
            data.discounts = invoiceDiscounts;
            data.payments = invoicePayments;

            if (hasSaleItem)
            {
                // Waits synchronously on the async lookup; a failure surfaces as an
                // AggregateException. currentTicket is null when no parking item was added.
                JCustomerData jCustomerData = Task.Run(async () => await userClient.findTicket(currentTicket)).Result;
                int customerId = 0;
                if (jCustomerData != null)
                    customerId = jCustomerData.id;
                // Id 0, or no record, means an unknown customer: the cashier is asked about an
                // electronic document and, on Yes, the identification form opens with jcustomer,
                // which may be null.
                if (customerId == 0)
                {
                    ElectronicAskForm electronicAsk = new ElectronicAskForm();
                    DialogResult result = electronicAsk.ShowDialog();
                    if (result == DialogResult.Yes)
                    {
                        IdentificationForm identification = new IdentificationForm(jcustomer);
                        identification.ShowDialog();
                    }
                }
                else if (jcustomer != null)
                {
                    // A known customer id is only attached when the host supplied a customer.
                    jcustomer.externalId = customerId.ToString();
                }
            }

            // Must run before SendTransaction: it fills sessName and cashierName on data and adds
            // the payments and items to the stored session totals.
            updateSession(data);

            TransactionResponseDao response = transmissionService.SendTransaction(data);

            // The null-conditional leaves invoiceDao null when no response object is returned.
            invoiceDao = response?.invoiceDao;

            DateTime date = DateTime.Now;
            string printable = "This is the electronic\r\nreceipt...";

            // The QR code and the printed text both carry baseUrl followed by the padded
            // reference.
            string url = this.baseUrl + "/" + data.referenceId;
            List<ReceiptElement> elements = new List<ReceiptElement>();
            elements.Add(new ReceiptElement(ElementType.Barcode, ReceiptPosition.Customer, BarcodeType.Qr, url));
            elements.Add(new ReceiptElement(ElementType.Text, ReceiptPosition.Customer, BarcodeType.None, url));

            // The transaction id is local time as yyMMddHHmmssfff, 15 digits.
            return new TransactionResult(true, date.ToString("yyMMddHHmmssfff"), printable, elements.ToArray());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern; the finalizer path (disposing false) leaves the transmission
        /// service alone and only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                WriteTrace(TraceLevel.Info, "Dispose");
                if (disposing)
                {
                    transmissionService?.Dispose();
                    transmissionService = null;
                }
            }
            disposed = true;
        }

        ~FiscalDevice()
        {
            Dispose(false);
        }

        public Result EndOfDay()
        {
            return new Result(true);
        }

        public Result Install(FiscalDeviceConfiguration configuration)
        {
            // Se libera el servicio anterior antes de cargar la nueva configuracion.
            transmissionService?.Dispose();
            transmissionService = null;

            deviceId = configuration.DeviceId;
            defaultCurrency = configuration.Currency;

            string name = Environment.MachineName;
            string[] parts = name.Split('-');
            string serverName = parts[0] + "-01";
            string urlServer = "http://" + serverName + ":9090";

            WriteTrace(TraceLevel.Info, "url {0}", urlServer);

            // Replaces the static client for every instance, including any earlier one.
            userClient = new APIclient.ApiClient(urlServer);

            WriteTrace(TraceLevel.Info, "Install - {0}", configuration.ToExtendedString());

            // Se inicializa primero SQLite local. De esta forma, aunque la API no
            // responda, el dispositivo seguira teniendo la configuracion minima y el
            // almacenamiento de transacciones pendientes disponible.
            try
            {
                storageService.Initialize();

                // Se conservan los valores por defecto utilizados cuando aun no existe
                // configuracion local: tipo de dispositivo Printer y opciones fiscales habilitadas.
                // Si el valor ya existe en SQLite, GetOrCreateParameters prevalece y no se modifica.
                bool fiscalPrinterDefaults = configuration.DeviceType == DeviceType.Printer;
                Dictionary<string, bool> fiscalOptions = storageService.GetOrCreateParameters(new Dictionary<string, bool>
                {
                    { "receiptPrintingAfterTicketReturn", fiscalPrinterDefaults },
                    { "receiptPrintingOptional", fiscalPrinterDefaults },
                    { "useReceiptPrintingOptional", fiscalPrinterDefaults }
                });

                // The first three capabilities are fixed; the last three come from the options
                // stored in SQLite.
                fiscalDeviceCapabilities = new FiscalDeviceCapabilities(
                    false,
                    false,
                    true,
                    fiscalOptions["receiptPrintingAfterTicketReturn"],
                    fiscalOptions["receiptPrintingOptional"],
                    fiscalOptions["useReceiptPrintingOptional"]);

                // The message is passed as an argument to "{0}" so that braces inside it cannot
                // break string.Format.
                transmissionService = new FiscalTransmissionService(
                    storageService,
                    userClient.sendSession,
                    userClient.sendTransactionSynchronously,
                    (level, message) => WriteTrace(level, "{0}", message));

                // Starts background retries of pending data every 15 seconds.
                transmissionService.StartPeriodicSynchronization(PendingSynchronizationInterval);
            }
            catch (Exception e)
            {
                // Any partly built service is disposed so that the other methods see null and
                // refuse to work instead of using it.
                transmissionService?.Dispose();
                transmissionService = null;
                WriteTrace(
                    TraceLevel.Error,
                    "No fue posible inicializar el almacenamiento local y el servicio de transmision: {0}",
                    e);
                return new Result(false);
            }

            // La URL del POS y los catalogos pueden obtenerse o actualizarse despues
            // desde la API. Si la API esta caida no se cancela la instalacion.
            try
            {
                // Synchronous call; any exception here is caught below and only logged as a
                // warning.
                JParameter jParameter = userClient.findParameters();
                if (jParameter == null || jParameter.tiposDcto == null)
                {
                    throw new InvalidOperationException("El API no devolvio una lista valida de tipos de documento.");
                }
                // The URL is checked and stored before the taxes check, so baseUrl can be updated
                // even when the catalogs are then skipped.
                if (jParameter.url == null)
                {
                    throw new InvalidOperationException("El API no devolvio la URL.");
                }
                baseUrl = jParameter.url;
                if (jParameter.taxes == null)
                {
                    throw new InvalidOperationException("El API no devolvio una lista valida de impuestos.");
                }
                // Both catalogs are written only after all three checks pass.
                storageService.SyncDctoTypes(jParameter.tiposDcto);
                storageService.SyncTaxes(jParameter.taxes);
            }
            catch (Exception e)
            {
                WriteTrace(
                    TraceLevel.Warning,
                    "No fue posible sincronizar los parametros con el API. Se continuara con la configuracion almacenada en SQLite: {0}",
                    e);
            }

            // Install succeeds even when the API sync failed, as long as local storage and the
            // transmission service are ready.
            return new Result(true);
        }

        public void Notify(int notificationId)
        {
        }

        public Result OpenTransaction(TransactionData transactionData)
        {
            // Resets all per-transaction state, including static fields shared by every instance.
            nroDcto = null;
            cliName = null;
            currentTicket = null;
            invoiceDao = null;
            hasSaleItem = false;
            isCreditEntry = false;
            invoiceDiscounts = new List<JDiscount>();
            invoiceItems = new List<JItem>();
            invoicePayments = new List<JPayment>();
            lastTransactionData = transactionData;
            WriteTrace(TraceLevel.Info, "OpenTransaction");
            return new Result(true);
        }

        public void SetDisplayLanguage(CultureInfo cultureInfo)
        {
        }

        public void StartServiceDialog(IntPtr windowHandle, ServiceLevel serviceLevel)
        {
            // Reads PRINTER_CONFIG.json from the fiscal path; a missing file or bad JSON throws to
            // the caller.
            string json = File.ReadAllText(Path.Combine(FiscalDevice.getFiscalPath(), "PRINTER_CONFIG.json"));
            JPrinter configPrinter = JsonConvert.DeserializeObject<JPrinter>(json);
            if (configPrinter.exterProc != null)
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = configPrinter.exterProc;
                    if (configPrinter.exterProcArg != null)
                        process.StartInfo.Arguments = configPrinter.exterProcArg;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.CreateNoWindow = true;

                    process.Start();

                    // Standard output is read to the end before WaitForExit, so a child that fills
                    // the pipe buffer cannot block while waiting for the read.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }
        }

        public Result VoidTransaction()
        {
            // Only traces; the collected lists remain until the next OpenTransaction replaces
            // them.
            WriteTrace(TraceLevel.Info, "Void Transaction");

            return new Result(true);
        }

        public void updateSession(JTransactionData data)
        {
            const string isoFormat = "yyyy-MM-dd HH:mm:ss.fff";
            DateTime now = DateTime.Now;
            JSession session = storageService.GetCurrentSession();
            // With no stored session, an anonymous one is opened with cashier id "-1" and the name
            // "No Session".
            if (session == null)
            {
                session = CreateSession(now, null, deviceId);
                transmissionService.NotifySessionOpened(session);
                storageService.SaveCurrentSession(session);
            }
            // ParseExact throws if the stored dateFrom is not in the exact millisecond format
            // written by CreateSession.
            DateTime dateFrom = DateTime.ParseExact(session.dateFrom, isoFormat, CultureInfo.InvariantCulture);

            TimeSpan diff = now - dateFrom;
            // A session older than 48 hours is closed and replaced by one with the same cashier
            // and shift but empty totals, e.g. one opened 50 hours ago is closed now.
            if (diff > TimeSpan.FromHours(48))
            {
                session.dateUntil = now.ToString(isoFormat, CultureInfo.InvariantCulture);
                transmissionService.CloseSession(session);

                JSession newSession = CreateSession(now, null, deviceId);
                newSession.cashierId = session.cashierId;
                newSession.cashierName = session.cashierName;
                newSession.shiftId = session.shiftId;
                transmissionService.NotifySessionOpened(newSession);
                storageService.SaveCurrentSession(newSession);
                session = newSession;
            }

            data.sessName = session.sessName;
            data.cashierName = session.cashierName;

            IList<JSessionPayment> listPayments = session.payments;
            // Payments are summed per payment type, e.g. cash payments of 500 and 300 become id 10
            // with amount 800 and quantity 2. Writing the element back keeps the update even if
            // the element type is a value type.
            foreach (var payment in data.payments)
            {
                bool found = false;
                for (int i = 0; i < listPayments.Count; i++)
                {
                    var sessionPayment = listPayments[i];
                    if (sessionPayment.id == payment.paymentType)
                    {
                        sessionPayment.amount += payment.amount;
                        sessionPayment.quantity++;
                        listPayments[i] = sessionPayment;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    JSessionPayment newPayment = new JSessionPayment();
                    newPayment.name = payment.name;
                    newPayment.amount = payment.amount;
                    newPayment.quantity = 1;
                    newPayment.id = payment.paymentType;
                    listPayments.Add(newPayment);
                }
            }

            IList<JSessionTariff> listTariffs = session.tariffs;
            // Tariffs are summed per item id using the total price; the quantity is cast to uint.
            foreach (var item in data.items)
            {
                bool found = false;
                for (int i = 0; i < listTariffs.Count; i++)
                {
                    var sessionTariff = listTariffs[i];
                    if (sessionTariff.id == item.id)
                    {
                        sessionTariff.amount += item.totalPrice;
                        sessionTariff.quantity += (uint)item.quantity;
                        listTariffs[i] = sessionTariff;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    JSessionTariff newTariff = new JSessionTariff();
                    newTariff.name = item.name;
                    newTariff.amount = item.totalPrice;
                    newTariff.quantity = (uint)item.quantity;
                    newTariff.id = item.id;
                    listTariffs.Add(newTariff);
                }
            }
            session.payments = listPayments;
            session.tariffs = listTariffs;
            // The updated totals are saved before the caller sends the transaction.
            storageService.SaveCurrentSession(session);
        }

        public Result OpenShift(Cashier cashier)
        {
            if (cashier == null)
            {
                WriteTrace(TraceLevel.Error, "No fue posible abrir el turno: no se recibio un cajero.");
                return new Result(false);
            }

            if (transmissionService == null)
            {
                WriteTrace(TraceLevel.Error, "No fue posible abrir el turno: el servicio de transmision no esta inicializado. Verifique que Install haya finalizado correctamente y revise sus errores de inicializacion.");
                return new Result(false);
            }

            const string isoFormat = "yyyy-MM-dd HH:mm:ss.fff";
            DateTime now = DateTime.Now;
            JSession session = storageService.GetCurrentSession();
            if (session != null)
            {
                DateTime dateFrom = DateTime.ParseExact(session.dateFrom, isoFormat, CultureInfo.InvariantCulture);
                // The same cashier keeps the session for up to 12 hours, e.g. opened at 08:00 and
                // reopened at 19:30 (11.5 h) it is kept, but at 20:30 (12.5 h) it is closed and
                // replaced. A different cashier always closes it.
                if (session.cashierId == cashier.Id)
                {
                    double totalHours = (now - dateFrom).TotalSeconds / 3600.0;
                    if (totalHours <= 12) return new Result(true);
                }
                session.dateUntil = now.ToString(isoFormat, CultureInfo.InvariantCulture);
                transmissionService.CloseSession(session);
            }
            session = CreateSession(now, cashier, deviceId);
            transmissionService.NotifySessionOpened(session);
            storageService.SaveCurrentSession(session);
            return new Result(true);
        }

        public Result CloseShift()
        {
            const string isoFormat = "yyyy-MM-dd HH:mm:ss.fff";
            JSession session = storageService.GetCurrentSession();
            // With no stored session, nothing is closed and success is returned.
            if (session != null)
            {
                if (transmissionService == null)
                {
                    WriteTrace(TraceLevel.Error, "No fue posible cerrar el turno: el servicio de transmision no esta inicializado. Verifique que Install haya finalizado correctamente y revise sus errores de inicializacion.");
                    return new Result(false);
                }
                DateTime date = DateTime.Now;
                session.dateUntil = date.ToString(isoFormat, CultureInfo.InvariantCulture);
                transmissionService.CloseSession(session);
            }
            return new Result(true);
        }

        /// <summary>
        /// A null cashier gives the placeholder ids "-1" and "No Session". sessName counts
        /// 100-nanosecond ticks since a fixed reference date, so it grows over time.
        /// </summary>
        private static JSession CreateSession(DateTime now, Cashier cashier, string devId)
        {
            const string isoFormat = "yyyy-MM-dd HH:mm:ss.fff";
            return new JSession
            {
                cashierId = cashier == null ? "-1" : cashier.Id,
                cashierName = cashier == null ? "No Session" : cashier.Name,
                shiftId = cashier == null ? "-1" : cashier.ShiftId,
                dateFrom = now.ToString(isoFormat, CultureInfo.InvariantCulture),
                sessName = now.Ticks - new DateTime(2001, 1, 1).Ticks,
                payments = new List<JSessionPayment>(),
                tariffs = new List<JSessionTariff>(),
                devId = devId
            };
        }

        /// <summary>
        /// Does nothing until Install has created the transmission service.
        /// </summary>
        public void SynchronizePending()
        {
            transmissionService?.SynchronizePending();
        }

        /// <summary>
        /// Cash movements are accepted without recording anything.
        /// </summary>
        public Result CashIn(Cash cash)
        {
            return new Result(true);
        }

        public Result CashOut(Cash cash)
        {
            return new Result(true);
        }
    }
}
