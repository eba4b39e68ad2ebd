/*
 * Converts fiscal data in both directions between the J* JSON classes and the entity classes. Each
 * ToEntity or ToTransactionDiscountEntity has a matching ToJson that copies fields one to one.
 * Parent converters call child converters for nested data: a session maps its payments and
 * tariffs; a transaction maps its customer, items, discounts and payments; an item maps its
 * discount and parking item; a payment maps its currency amount. A null argument gives null at
 * every level, and every collection goes through ToList. Session quantities go back through
 * ToUint, so null lists, null list entries and out-of-range quantities can come back different
 * from what went in.
 */
using OEMFiscalServer.FiscalDevice.Data.Entities;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using OEMFiscalServer.JsonClasess;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OEMFiscalServer.FiscalDevice.Data
{
    /// <summary>
    /// Holds no fields and no state: each method reads only its argument and returns newly built
    /// objects.
    /// </summary>
    internal static class FiscalDataMapper
    {
        /// <summary>
        /// Tax id, name and value are copied with no checks; the null-in, null-out guard below is
        /// the pattern every converter here follows.
        /// </summary>
        public static TaxEntity ToEntity(JTax source)
        {
            if (source == null)
            {
                return null;
            }

            return new TaxEntity
            {
                TaxId = source.id,
                Name = source.name,
                Value = source.value
            };
        }

        /// <summary>
        /// Reverse of the tax conversion, so a JTax and its entity carry the same three values.
        /// </summary>
        public static JTax ToJson(TaxEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JTax
            {
                id = source.TaxId,
                name = source.Name,
                value = source.Value
            };
        }

        /// <summary>
        /// Code and its replacement are copied as a pair; nothing here checks for empty or
        /// duplicate codes.
        /// </summary>
        public static ReplaceCodeEntity ToEntity(JReplaceCode source)
        {
            if (source == null)
            {
                return null;
            }

            return new ReplaceCodeEntity
            {
                Code = source.code,
                Replace = source.replace
            };
        }

        public static JReplaceCode ToJson(ReplaceCodeEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JReplaceCode
            {
                code = source.Code,
                replace = source.Replace
            };
        }

        /// <summary>
        /// Builds a session entity, including its payment and tariff rows.
        /// </summary>
        public static FiscalSessionEntity ToEntity(JSession source)
        {
            if (source == null)
            {
                return null;
            }

            // The explicit type arguments on ToList make the method group ToEntity bind to the
            // JSessionPayment and JSessionTariff overloads. Missing payments or tariffs become
            // empty lists, never null.
            return new FiscalSessionEntity
            {
                CashierName = source.cashierName,
                CashierId = source.cashierId,
                ShiftId = source.shiftId,
                DateUntil = source.dateUntil,
                DateFrom = source.dateFrom,
                SessName = source.sessName,
                Payments = ToList<JSessionPayment, SessionPaymentEntity>(source.payments, ToEntity),
                Tariffs = ToList<JSessionTariff, SessionTariffEntity>(source.tariffs, ToEntity),
                DevId = source.devId
            };
        }

        /// <summary>
        /// Reverse of the session conversion; null Payments or Tariffs on the entity turn into
        /// empty lists on the JSON object.
        /// </summary>
        public static JSession ToJson(FiscalSessionEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JSession
            {
                cashierName = source.CashierName,
                cashierId = source.CashierId,
                shiftId = source.ShiftId,
                dateUntil = source.DateUntil,
                dateFrom = source.DateFrom,
                sessName = source.SessName,
                payments = ToList<SessionPaymentEntity, JSessionPayment>(source.Payments, ToJson),
                tariffs = ToList<SessionTariffEntity, JSessionTariff>(source.Tariffs, ToJson),
                devId = source.DevId,
            };
        }

        /// <summary>
        /// Quantity is copied unchanged in this direction; only the entity-to-JSON path clamps it.
        /// </summary>
        public static SessionPaymentEntity ToEntity(JSessionPayment source)
        {
            if (source == null)
            {
                return null;
            }

            return new SessionPaymentEntity
            {
                PaymentId = source.id,
                Name = source.name,
                Amount = source.amount,
                Quantity = source.quantity
            };
        }

        public static JSessionPayment ToJson(SessionPaymentEntity source)
        {
            if (source == null)
            {
                return null;
            }

            // Quantity is narrowed through ToUint. For example, a stored -3 becomes 0 and
            // 5,000,000,000 becomes 4,294,967,295, so such values do not survive a round trip.
            return new JSessionPayment
            {
                id = source.PaymentId,
                name = source.Name,
                amount = source.Amount,
                quantity = ToUint(source.Quantity),
            };
        }

        /// <summary>
        /// Same shape as the session payment conversion, keyed by TariffId instead of PaymentId.
        /// </summary>
        public static SessionTariffEntity ToEntity(JSessionTariff source)
        {
            if (source == null)
            {
                return null;
            }

            return new SessionTariffEntity
            {
                TariffId = source.id,
                Name = source.name,
                Amount = source.amount,
                Quantity = source.quantity
            };
        }

        public static JSessionTariff ToJson(SessionTariffEntity source)
        {
            if (source == null)
            {
                return null;
            }

            // Tariff quantity is clamped through ToUint the same way as payment quantity.
            return new JSessionTariff
            {
                id = source.TariffId,
                name = source.Name,
                amount = source.Amount,
                quantity = ToUint(source.Quantity),
            };
        }

        /// <summary>
        /// A null customer stays null, while null item, discount or payment lists become empty
        /// lists.
        /// </summary>
        public static FiscalTransactionEntity ToEntity(JTransactionData source)
        {
            if (source == null)
            {
                return null;
            }

            // Discounts use ToTransactionDiscountEntity, the only JSON-to-entity converter here
            // not named ToEntity. It is passed explicitly for both the list and an item's single
            // discount.
            return new FiscalTransactionEntity
            {
                ReferenceId = source.referenceId,
                IsDuplicate = source.isDuplicate,
                Timestamp = source.timestamp,
                InvoiceNumber = source.invoiceNumber,
                SessName = source.sessName,
                CashierName = source.cashierName,
                Customer = ToEntity(source.customer),
                Items = ToList<JItem, TransactionItemEntity>(source.items, ToEntity),
                Discounts = ToList<JDiscount, TransactionDiscountEntity>(source.discounts, ToTransactionDiscountEntity),
                Payments = ToList<JPayment, TransactionPaymentEntity>(source.payments, ToEntity),
                DevId = source.devId
            };
        }

        /// <summary>
        /// Reverse of the transaction conversion. Every nested object is rebuilt through its own
        /// ToJson overload, so the result shares no objects with the entity.
        /// </summary>
        public static JTransactionData ToJson(FiscalTransactionEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JTransactionData
            {
                referenceId = source.ReferenceId,
                isDuplicate = source.IsDuplicate,
                timestamp = source.Timestamp,
                invoiceNumber = source.InvoiceNumber,
                sessName = source.SessName,
                cashierName = source.CashierName,
                customer = ToJson(source.Customer),
                items = ToList<TransactionItemEntity, JItem>(source.Items, ToJson),
                discounts = ToList<TransactionDiscountEntity, JDiscount>(source.Discounts, ToJson),
                payments = ToList<TransactionPaymentEntity, JPayment>(source.Payments, ToJson),
                devId = source.DevId,
            };
        }

        /// <summary>
        /// Customer fields, including the tax registration number and external id, are copied as
        /// given, with no validation or trimming.
        /// </summary>
        public static CustomerEntity ToEntity(JCustomer source)
        {
            if (source == null)
            {
                return null;
            }

            return new CustomerEntity
            {
                Name = source.name,
                AddressLine1 = source.addressLine1,
                AddressLine2 = source.addressLine2,
                City = source.city,
                ZipCode = source.zipCode,
                Country = source.country,
                TaxRegistrationNumber = source.taxRegistrationNumber,
                ExternalId = source.externalId,
            };
        }

        public static JCustomer ToJson(CustomerEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JCustomer
            {
                name = source.Name,
                addressLine1 = source.AddressLine1,
                addressLine2 = source.AddressLine2,
                city = source.City,
                zipCode = source.ZipCode,
                country = source.Country,
                taxRegistrationNumber = source.TaxRegistrationNumber,
                externalId = source.ExternalId
            };
        }

        /// <summary>
        /// Converts one transaction line, with its scalar fields and two optional nested parts.
        /// </summary>
        public static TransactionItemEntity ToEntity(JItem source)
        {
            if (source == null)
            {
                return null;
            }

            return new TransactionItemEntity
            {
                ItemId = source.id,
                Name = source.name,
                Description = source.description,
                Quantity = source.quantity,
                QuantityUnit = source.quantityUnit,
                UnitPrice = source.unitPrice,
                TotalPrice = source.totalPrice,
                TaxId = source.taxId,
                TaxName = source.taxName,
                TaxValue = source.taxValue,
                TaxBase = source.taxBase,
                ItemType = source.itemType,
                Discount = ToTransactionDiscountEntity(source.discount),
                ParkingItem = ToEntity(source.parkingItem)
            };
        }

        /// <summary>
        /// Reverse of the item conversion. The discount and parking item go back through their own
        /// ToJson overloads and stay null when absent.
        /// </summary>
        public static JItem ToJson(TransactionItemEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JItem
            {
                id = source.ItemId,
                name = source.Name,
                description = source.Description,
                quantity = source.Quantity,
                quantityUnit = source.QuantityUnit,
                unitPrice = source.UnitPrice,
                totalPrice = source.TotalPrice,
                taxId = source.TaxId,
                taxName = source.TaxName,
                taxValue = source.TaxValue,
                taxBase = source.TaxBase,
                itemType = source.ItemType,
                discount = ToJson(source.Discount),
                parkingItem = ToJson(source.ParkingItem)
            };
        }

        /// <summary>
        /// Shared by the transaction discount list and the single discount on an item, so both
        /// paths store discounts the same way.
        /// </summary>
        public static TransactionDiscountEntity ToTransactionDiscountEntity(JDiscount source)
        {
            if (source == null)
            {
                return null;
            }

            return new TransactionDiscountEntity
            {
                Amount = source.amount,
                Description = source.description
            };
        }

        /// <summary>
        /// Picked by overload resolution from TransactionDiscountEntity both for item discounts and
        /// inside ToList for transaction discounts.
        /// </summary>
        public static JDiscount ToJson(TransactionDiscountEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JDiscount
            {
                amount = source.Amount,
                description = source.Description
            };
        }

        /// <summary>
        /// Parking details such as entry area, device, ticket and tariff are copied as given;
        /// EntryTime and PaidUntil are not compared with each other.
        /// </summary>
        public static ParkingItemEntity ToEntity(JParkingItem source)
        {
            if (source == null)
            {
                return null;
            }

            return new ParkingItemEntity
            {
                EntryAreaId = source.entryAreaId,
                EntryAreaName = source.entryAreaName,
                EntryDeviceId = source.entryDeviceId,
                EntryDeviceName = source.entryDeviceName,
                EntryTime = source.entryTime,
                PaidUntil = source.paidUntil,
                TicketId = source.ticketId,
                TicketType = source.ticketType,
                TariffId = source.tariffId,
                TariffName = source.tariffName
            };
        }

        public static JParkingItem ToJson(ParkingItemEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JParkingItem
            {
                entryAreaId = source.EntryAreaId,
                entryAreaName = source.EntryAreaName,
                entryDeviceId = source.EntryDeviceId,
                entryDeviceName = source.EntryDeviceName,
                entryTime = source.EntryTime,
                paidUntil = source.PaidUntil,
                ticketId = source.TicketId,
                ticketType = source.TicketType,
                tariffId = source.TariffId,
                tariffName = source.TariffName
            };
        }

        /// <summary>
        /// A payment's nested currency amount is converted separately and stays null when the JSON
        /// has none.
        /// </summary>
        public static TransactionPaymentEntity ToEntity(JPayment source)
        {
            if (source == null)
            {
                return null;
            }

            return new TransactionPaymentEntity
            {
                Amount = source.amount,
                Change = source.change,
                Name = source.name,
                Description = source.description,
                PaymentType = source.paymentType,
                CurrencyAmount = ToEntity(source.currencyAmount),
            };
        }

        /// <summary>
        /// Reverse of the payment conversion, including the nested currency amount.
        /// </summary>
        public static JPayment ToJson(TransactionPaymentEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JPayment
            {
                amount = source.Amount,
                change = source.Change,
                name = source.Name,
                description = source.Description,
                paymentType = source.PaymentType,
                currencyAmount = ToJson(source.CurrencyAmount),
            };
        }

        /// <summary>
        /// Amount and currency code are copied unchanged; no currency conversion happens here.
        /// </summary>
        public static CurrencyAmountEntity ToEntity(JCurrencyAmount source)
        {
            if (source == null)
            {
                return null;
            }

            return new CurrencyAmountEntity
            {
                Amount = source.amount,
                Currency = source.currency
            };
        }

        public static JCurrencyAmount ToJson(CurrencyAmountEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JCurrencyAmount
            {
                amount = source.Amount,
                currency = source.Currency
            };
        }

        /// <summary>
        /// Maps id, code and name of a JTipoDcto one to one onto a DctoTypeEntity.
        /// </summary>
        public static DctoTypeEntity ToEntity(JTipoDcto source)
        {
            if (source == null)
            {
                return null;
            }

            return new DctoTypeEntity
            {
                Id = source.id,
                Code = source.code,
                Name = source.name
            };
        }

        public static JTipoDcto ToJson(DctoTypeEntity source)
        {
            if (source == null)
            {
                return null;
            }

            return new JTipoDcto
            {
                id = source.Id,
                code = source.Code,
                name = source.Name
            };
        }

        /// <summary>
        /// Projects a sequence through one of the converters above into a new list. The element
        /// types come from the explicit type arguments at each call.
        /// </summary>
        private static List<TTarget> ToList<TSource, TTarget>(IEnumerable<TSource> source, Func<TSource, TTarget> map)
        {
            if (source == null)
            {
                // A null sequence gives a fresh empty list, so converted objects never hold a null
                // collection. It also means an entity that went in with null comes out with an
                // empty list.
                return new List<TTarget>();
            }

            // Each converter returns null only for a null element, so the filter drops null
            // entries: [a, null, b] yields two results. ToList runs the mapping at once rather
            // than deferring it.
            return source.Select(map).Where(item => item != null).ToList();
        }

        /// <summary>
        /// Narrows a long quantity to uint by clamping instead of casting, which would wrap
        /// out-of-range values.
        /// </summary>
        private static uint ToUint(long value)
        {
            // Negative values become 0.
            if (value < 0)
            {
                return 0;
            }

            // Values above uint.MaxValue stick at 4,294,967,295; values in range pass through
            // unchanged, for example 7 stays 7.
            return value > uint.MaxValue ? uint.MaxValue : (uint)value;
        }
    }
}
