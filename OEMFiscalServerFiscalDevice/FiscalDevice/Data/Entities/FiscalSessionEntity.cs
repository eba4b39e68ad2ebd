/*
 * Three entity classes hold a stored session and its per-payment and per-tariff totals. Each child
 * row carries FiscalSessionEntityId, the Id of its session row, plus a Session reference back to
 * it. The session holds both kinds of children as collections.
 */
using System.Collections.Generic;

namespace OEMFiscalServer.FiscalDevice.Data.Entities {
    /// <summary>
    /// Stored form of JSession. IsCurrent marks the open session (at most one); IsOpeningSent
    /// records that the API confirmed its opening.
    /// </summary>
    public class FiscalSessionEntity {
        public int Id { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsOpeningSent { get; set; }
        public string DevId { get; set; }
        public string CashierName { get; set; }
        public string CashierId { get; set; }
        public string ShiftId { get; set; }
        /// <summary>
        /// Both dates are kept as text, so ordering or parsing them depends on the format used by
        /// whoever wrote them.
        /// </summary>
        public string DateUntil { get; set; }
        public string DateFrom { get; set; }
        /// <summary>
        /// Transactions name their session by this number (FiscalTransactionEntity.SessName), not
        /// by the row Id.
        /// </summary>
        public long SessName { get; set; }

        public ICollection<SessionPaymentEntity> Payments { get; set; }
        public ICollection<SessionTariffEntity> Tariffs { get; set; }
    }

    public class SessionPaymentEntity {
        public int Id { get; set; }
        public int FiscalSessionEntityId { get; set; }
        public int PaymentId { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Counts are whole numbers here. Item quantities in FiscalTransactionEntity are decimal.
        /// </summary>
        public long Quantity { get; set; }

        public FiscalSessionEntity Session { get; set; }
    }

    public class SessionTariffEntity {
        public int Id { get; set; }
        public int FiscalSessionEntityId { get; set; }
        public string TariffId { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public long Quantity { get; set; }

        public FiscalSessionEntity Session { get; set; }
    }
}
