/*
 * A console check that runs the fiscal storage and transmission services against a new SQLite file
 * and tests their offline retry behaviour, throwing at the first failed expectation. It first
 * creates a legacy sessions table by hand, then initializes storage twice and expects the existing
 * row to read as not yet confirmed. Stub delegates for opening a session and sending a transaction
 * count their calls, log their order and return a shared availability flag. The scenarios cover a
 * failed opening, transactions held back until their session is confirmed, replay order,
 * confirmation surviving saves and a service restart, and a failed close replayed before its
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using OEMFiscalServer.FiscalDevice.APIclient;
using OEMFiscalServer.FiscalDevice.Data;
using OEMFiscalServer.FiscalDevice.Data.Entities;
using OEMFiscalServer.FiscalDevice.JsonClasess;

internal class SessionRetryValidation
{
    /// <summary>
    /// Throws on a false condition, so nothing after a failed expectation runs; PASS is printed
    /// only when the condition holds.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
        Console.WriteLine("PASS: " + message);
    }

    /// <summary>
    /// Minimal session with the given sessName, placeholder cashier and shift values and empty
    /// payment and tariff lists.
    /// </summary>
    private static JSession Session(long id)
    {
        return new JSession
        {
            sessName = id,
            dateFrom = "2026-10-27 10:00:00.000",
            cashierId = "-1",
            shiftId = "-1",
            cashierName = "NoCashier",
            payments = new List<JSessionPayment>(),
            tariffs = new List<JSessionTariff>()
        };
    }

    private static void Main()
    {
        var root = Path.GetFullPath("obj/SessionRetryValidation");
        Directory.CreateDirectory(root);
        // A GUID file name gives every run an empty database, so rows from earlier runs cannot
        // affect the checks.
        var database = Path.Combine(root, Guid.NewGuid().ToString("N") + ".db");
        var connection = "Data Source=" + database + ";Version=3;Foreign Keys=True;";
        // Set before any FiscalStorageService or FiscalDbContext is constructed below.
        Environment.SetEnvironmentVariable("SKIDATA_FISCAL_DB_CONNECTION", connection);

        // Legacy table deliberately lacks the new pending column.
        using (var sqlite = new SQLiteConnection(connection))
        {
            sqlite.Open();
            using (var command = new SQLiteCommand("CREATE TABLE FiscalSessions (Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, IsCurrent INTEGER NOT NULL, DevId TEXT NULL, CashierName TEXT NULL, CashierId TEXT NULL, ShiftId TEXT NULL, DateUntil TEXT NULL, DateFrom TEXT NULL, SessName INTEGER NOT NULL); INSERT INTO FiscalSessions(IsCurrent, CashierName, SessName) VALUES(1,'Legacy',100);", sqlite))
                command.ExecuteNonQuery();
        }

        var storage = new FiscalStorageService();
        storage.Initialize();
        // The second call checks that initializing an already migrated database neither fails nor
        // alters the legacy row.
        storage.Initialize();
        using (var ef = new FiscalDbContext())
            Check(!ef.FiscalSessions.Single().IsOpeningSent, "Migracion idempotente conserva sesion existente como pendiente");
        // Removes the legacy row so later Single() lookups find only the session under test.
        storage.DeleteCurrentSession();

        bool available = false;
        int openingCalls = 0, transactionCalls = 0;
        var order = new List<string>();
        // Both stubs log to order; open returns the shared available flag, so toggling it
        // simulates the API going down or up, while send always returns code 0.
        Func<JSession, bool> open = s => { openingCalls++; order.Add("session:" + s.sessName); return available; };
        Func<JTransactionData, TransactionResponseDao> send = t => { transactionCalls++; order.Add("transaction:" + t.sessName); return new TransactionResponseDao { code = 0 }; };

        var session = Session(200);
        using (var service = new FiscalTransmissionService(storage, open, send, (l, m) => { }))
        {
            Check(!service.NotifySessionOpened(session), "Apertura fallida queda pendiente");
            Check(storage.GetCurrentSession().sessName == 200, "Apertura se guarda aun sin API");
            using (var ef = new FiscalDbContext())
                Check(!ef.FiscalSessions.Single().IsOpeningSent, "Fallo no marca confirmacion");

            // The session's opening is still unconfirmed here, so the transaction is expected to
            // be stored rather than sent.
            service.SendTransaction(new JTransactionData { sessName = 200, referenceId = "offline" });
            Check(transactionCalls == 0 && storage.GetTransactions().Count == 1, "No envia transaccion antes de confirmar su sesion; guarda en SQLite");
            service.SynchronizePending();
            Check(storage.GetTransactions().Count == 1 && transactionCalls == 0, "Sin API conserva transaccion pendiente");

            available = true;
            order.Clear();
            service.SynchronizePending();
            Check(order.SequenceEqual(new[] { "session:200", "transaction:200" }), "Recuperacion envia primero sesion abierta y luego transaccion");
            using (var ef = new FiscalDbContext())
                Check(ef.FiscalSessions.Single().IsOpeningSent, "Confirmacion queda persistida");

            session.payments.Add(new JSessionPayment { name = "Efectivo", amount = 1m, quantity = 1 });
            storage.SaveCurrentSession(session);
            using (var ef = new FiscalDbContext())
                Check(ef.FiscalSessions.Single().IsOpeningSent, "Actualizar acumulados conserva confirmacion");
            // Snapshot of the opening count; an unchanged count after synchronizing means a
            // confirmed opening was not sent again.
            int calls = openingCalls;
            service.SynchronizePending();
            Check(openingCalls == calls, "No reenvia apertura confirmada en siguiente ciclo");
        }

        // A new service over the same storage shows the confirmation is read back from the
        // database, not kept in the first instance's memory.
        using (var restarted = new FiscalTransmissionService(storage, open, send, (l, m) => { }))
        {
            int calls = openingCalls;
            restarted.SynchronizePending();
            Check(openingCalls == calls, "Confirmacion sobrevive reinicio del servicio");

            available = false;
            session.dateUntil = "2026-10-27 11:00:00.000";
            // With the API unavailable, closing is expected to archive the session for a later
            // retry.
            restarted.CloseSession(session);
            Check(storage.GetArchivedSessions().Count == 1, "Cierre fallido archiva sesion");
            restarted.SendTransaction(new JTransactionData { sessName = 200, referenceId = "closed-offline" });
            int transactionsBefore = transactionCalls;
            restarted.SynchronizePending();
            Check(transactionCalls == transactionsBefore, "Transaccion de sesion archivada espera confirmacion");

            available = true;
            order.Clear();
            restarted.SynchronizePending();
            Check(order.SequenceEqual(new[] { "session:200", "transaction:200" }), "Recuperacion transmite cierre antes de transaccion pendiente");
            // Once both calls succeed, the archived session and the pending transaction are both
            // expected to be cleared.
            Check(storage.GetTransactions().Count == 0 && storage.GetArchivedSessions().Count == 0, "Confirmaciones limpian pendientes");

            var online = Session(300);
            Check(restarted.NotifySessionOpened(online), "Apertura online confirma inmediatamente");
            // Saving after a successful notify must not reset the confirmation, or the next cycle
            // would send the opening again.
            storage.SaveCurrentSession(online);
            calls = openingCalls;
            restarted.SynchronizePending();
            Check(openingCalls == calls, "Guardado posterior a Notify conserva confirmacion");
        }
    }
}
