/*
 * Entity classes for a stored transaction and everything under it: the customer, items, discounts
 * and payments, plus the parking data of an item and the foreign-currency amount of a payment.
 * Each child points back through a parent-key column named after the parent class and through a
 * navigation property. Items, discounts and payments are collections. Customer, ParkingItem and
 * CurrencyAmount are single references. The discount table serves both the transaction and its
 * items, so its two parent keys are nullable.
 */
using System.Collections.Generic;

namespace OEMFiscalServer.FiscalDevice.Data.Entities {
    /// <summary>
    /// Stored form of a JTransactionData waiting to be sent. SessName ties it to its session.
    /// </summary>
    public class FiscalTransactionEntity {
        public int Id { get; set; }
        public string ReferenceId { get; set; }
        public string DevId { get; set; }
        public bool IsDuplicate { get; set; }
        /// <summary>
        /// Text here, while the host's TransactionData.Timestamp is a DateTime.
        /// </summary>
        public string Timestamp { get; set; }
        public string InvoiceNumber { get; set; }
        /// <summary>
        /// Matches FiscalSessionEntity.SessName, not that entity's Id.
        /// </summary>
        public long SessName { get; set; }
        public string CashierName { get; set; }

        public CustomerEntity Customer { get; set; }
        public ICollection<TransactionItemEntity> Items { get; set; }
        public ICollection<TransactionDiscountEntity> Discounts { get; set; }
        public ICollection<TransactionPaymentEntity> Payments { get; set; }
    }

    /// <summary>
    /// Id is the transaction's Id (shared key).
    /// </summary>
    public class CustomerEntity {
        public int Id { get; set; }
        public int FiscalTransactionEntityId { get; set; }
        public string Name { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string Country { get; set; }
        public string TaxRegistrationNumber { get; set; }
        public string ExternalId { get; set; }

        public FiscalTransactionEntity Transaction { get; set; }
    }

    public class TransactionItemEntity {
        public int Id { get; set; }
        public int FiscalTransactionEntityId { get; set; }
        public string ItemId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Decimal, so fractional quantities such as 1.5 hours are kept exactly.
        /// </summary>
        public decimal Quantity { get; set; }
        public string QuantityUnit { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TotalPrice { get; set; }
        /// <summary>
        /// An int here, while the host's Item.TaxId is a string. Only ids that read as whole
        /// numbers fit this column.
        /// </summary>
        public int TaxId { get; set; }
        public string TaxName { get; set; }
        /// <summary>
        /// A float like TaxEntity.Value, unlike the decimal money fields beside it, so it is not an
        /// exact decimal value.
        /// </summary>
        public float TaxValue { get; set; }
        public decimal TaxBase { get; set; }
        /// <summary>
        /// Holds the host ItemType as its number: 0 other, 1 sale, 4 credit entry.
        /// </summary>
        public int ItemType { get; set; }

        public FiscalTransactionEntity Transaction { get; set; }
        /// <summary>
        /// An item's own discount, which is separate from the transaction-level discounts in
        /// FiscalTransactionEntity.Discounts.
        /// </summary>
        public TransactionDiscountEntity Discount { get; set; }
        public ParkingItemEntity ParkingItem { get; set; }
    }

    /// <summary>
    /// A discount belongs either to the transaction or to one item.
    /// </summary>
    public class TransactionDiscountEntity {
        public int Id { get; set; }
        /// <summary>
        /// Both keys are nullable so that a row can leave empty the side it does not belong to.
        /// </summary>
        public int? FiscalTransactionEntityId { get; set; }
        public int? TransactionItemEntityId { get; set; }
        public decimal Amount { get; set; }
        public string Description { get; set; }

        public FiscalTransactionEntity Transaction { get; set; }
        public TransactionItemEntity Item { get; set; }
    }

    /// <summary>
    /// Id is the item's Id (shared key).
    /// </summary>
    public class ParkingItemEntity {
        public int Id { get; set; }
        public int TransactionItemEntityId { get; set; }
        public string EntryAreaId { get; set; }
        public string EntryAreaName { get; set; }
        public string EntryDeviceId { get; set; }
        public string EntryDeviceName { get; set; }
        /// <summary>
        /// Entry and paid-until times are text, while the host's ParkingItem has them as DateTime.
        /// </summary>
        public string EntryTime { get; set; }
        public string PaidUntil { get; set; }
        public string TicketId { get; set; }
        public int TicketType { get; set; }
        public string TariffId { get; set; }
        public string TariffName { get; set; }

        public TransactionItemEntity Item { get; set; }
    }

    public class TransactionPaymentEntity {
        public int Id { get; set; }
        public int FiscalTransactionEntityId { get; set; }
        public decimal Amount { get; set; }
        public decimal Change { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The host PaymentType stored as its number.
        /// </summary>
        public int PaymentType { get; set; }

        public FiscalTransactionEntity Transaction { get; set; }
        /// <summary>
        /// Mirrors the host's ForeignCurrencyAmount. The host's None value has amount 0 and a null
        /// currency.
        /// </summary>
        public CurrencyAmountEntity CurrencyAmount { get; set; }
    }

    /// <summary>
    /// Id is the payment's Id (shared key).
    /// </summary>
    public class CurrencyAmountEntity {
        public int Id { get; set; }
        public int TransactionPaymentEntityId { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }

        public TransactionPaymentEntity Payment { get; set; }
    }
}
