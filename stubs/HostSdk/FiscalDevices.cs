// STAND-IN: the parking cash-desk host's SDK, which can't be had here. It holds only the types and
// members that the plug-in (FiscalDevice.cs) and its validation programs use, as plain data
// holders, so that the plug-in builds and runs without the host program.
using System;
using System.Diagnostics;
using System.Globalization;

namespace SkiData.FiscalDevices
{
    public interface IFiscalDevice : IDisposable
    {
        string Name { get; }
        string ShortName { get; }
        FiscalDeviceCapabilities Capabilities { get; }
        StateInfo DeviceState { get; }
        event EventHandler<ErrorOccurredEventArgs> ErrorOccurred;
        event EventHandler<ErrorClearedEventArgs> ErrorCleared;
        event EventHandler<IrregularityDetectedEventArgs> IrregularityDetected;
        event EventHandler<EventArgs> DeviceStateChanged;
        event EventHandler<JournalizeEventArgs> Journalize;
        event EventHandler<TraceEventArgs> Trace;
        Result Install(FiscalDeviceConfiguration configuration);
        Result OpenTransaction(TransactionData transactionData);
        Result AddItem(Item item);
        Result AddDiscount(Discount discount);
        Result AddPayment(Payment payment);
        Result CloseTransaction();
        Result VoidTransaction();
        Result EndOfDay();
        void Notify(int notificationId);
        void SetDisplayLanguage(CultureInfo cultureInfo);
        void StartServiceDialog(IntPtr windowHandle, ServiceLevel serviceLevel);
    }

    public interface IShift
    {
        Result OpenShift(Cashier cashier);
        Result CloseShift();
    }

    public interface ICash
    {
        Result CashIn(Cash cash);
        Result CashOut(Cash cash);
    }

    public class Result
    {
        public Result(bool success)
        {
            Success = success;
        }

        public bool Success { get; private set; }
    }

    public class TransactionResult : Result
    {
        public TransactionResult(bool success, string transactionNumber, string printable, ReceiptElement[] receiptElements)
            : base(success)
        {
            TransactionNumber = transactionNumber;
            ReceiptElements = receiptElements;
        }

        public string TransactionNumber { get; private set; }
        public ReceiptElement[] ReceiptElements { get; private set; }
    }

    public enum ElementType { Text, Barcode }

    public enum ReceiptPosition { Customer }

    public enum BarcodeType { None, Qr }

    public class ReceiptElement
    {
        public ReceiptElement(ElementType type, ReceiptPosition position, BarcodeType barcodeType, string content)
        {
            Type = type;
            BarcodeType = barcodeType;
            Content = content;
        }

        public ElementType Type { get; private set; }
        public BarcodeType BarcodeType { get; private set; }
        public string Content { get; private set; }
    }

    public class TransactionData
    {
        public string InvoiceNumber { get; set; }
        public string ReferenceId { get; set; }
        public DateTime Timestamp { get; set; }
        public bool IsDuplicate { get; set; }
        public Contact Customer { get; set; }
    }

    public class Contact
    {
        public string Name { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string TaxRegistrationNumber { get; set; }
    }

    /// <summary>
    /// The plug-in reads the numbers: 1 is a sale item (its ticket is looked up), 4 a credit entry.
    /// </summary>
    public enum ItemType { Other = 0, Sale = 1, CreditEntry = 4 }

    public enum TicketType { Standard }

    public class Item
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ItemType ItemType { get; set; }
        public decimal Quantity { get; set; }
        public string QuantityUnit { get; set; }
        public string TaxId { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public Discount Discount { get; set; }
    }

    public class ParkingItem : Item
    {
        public string EntryAreaId { get; set; }
        public string EntryAreaName { get; set; }
        public string EntryDeviceId { get; set; }
        public string EntryDeviceName { get; set; }
        public DateTime EntryTime { get; set; }
        public DateTime PaidUntil { get; set; }
        public string TariffId { get; set; }
        public string TariffName { get; set; }
        public string TicketId { get; set; }
        public TicketType TicketType { get; set; }
    }

    public class Discount
    {
        public static readonly Discount None = new Discount(0m, null);

        public Discount(decimal amount, string description)
        {
            Amount = amount;
            Description = description;
        }

        public decimal Amount { get; private set; }
        public string Description { get; private set; }
    }

    public enum PaymentType { Cash }

    public class ForeignCurrencyAmount
    {
        public static readonly ForeignCurrencyAmount None = new ForeignCurrencyAmount(0m, null);

        public ForeignCurrencyAmount(decimal amount, string currency)
        {
            Amount = amount;
            Currency = currency;
        }

        public decimal Amount { get; private set; }
        public string Currency { get; private set; }
    }

    public class Payment
    {
        public Payment(decimal amount, PaymentType paymentType, string name, string description, ForeignCurrencyAmount foreignCurrencyAmount, decimal change)
        {
            Amount = amount;
            PaymentType = paymentType;
            Name = name;
            Description = description;
            ForeignCurrencyAmount = foreignCurrencyAmount;
            Change = change;
        }

        public decimal Amount { get; private set; }
        public PaymentType PaymentType { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public ForeignCurrencyAmount ForeignCurrencyAmount { get; private set; }
        public decimal Change { get; private set; }
    }

    public enum DeviceType { Printer, Other }

    public class FiscalDeviceConfiguration
    {
        public string DeviceId { get; set; }
        public string Currency { get; set; }
        public DeviceType DeviceType { get; set; }

        public string ToExtendedString()
        {
            return string.Format(CultureInfo.InvariantCulture, "DeviceId={0}, Currency={1}, DeviceType={2}", DeviceId, Currency, DeviceType);
        }
    }

    /// <summary>
    /// The plug-in passes six flags; only the three receipt options it reads from storage are kept.
    /// </summary>
    public class FiscalDeviceCapabilities
    {
        public FiscalDeviceCapabilities(bool first, bool second, bool third, bool receiptPrintingAfterTicketReturn, bool receiptPrintingOptional, bool useReceiptPrintingOptional)
        {
            ReceiptPrintingAfterTicketReturn = receiptPrintingAfterTicketReturn;
            ReceiptPrintingOptional = receiptPrintingOptional;
            UseReceiptPrintingOptional = useReceiptPrintingOptional;
        }

        public bool ReceiptPrintingAfterTicketReturn { get; private set; }
        public bool ReceiptPrintingOptional { get; private set; }
        public bool UseReceiptPrintingOptional { get; private set; }
    }

    public enum SkiDataErrorCode { Success }

    public class StateInfo
    {
        public StateInfo(bool isReady, SkiDataErrorCode errorCode, string description)
        {
        }
    }

    public enum ServiceLevel { Operator }

    public class Cashier
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ShiftId { get; set; }
    }

    public class Cash
    {
    }

    public class ErrorOccurredEventArgs : EventArgs
    {
    }

    public class ErrorClearedEventArgs : EventArgs
    {
    }

    public class IrregularityDetectedEventArgs : EventArgs
    {
    }

    public class JournalizeEventArgs : EventArgs
    {
    }

    public class TraceEventArgs : EventArgs
    {
        public TraceEventArgs(string message, TraceLevel level)
        {
            Message = message;
            Level = level;
        }

        public string Message { get; private set; }
        public TraceLevel Level { get; private set; }
    }
}
