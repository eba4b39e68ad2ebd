/*
 * Hands sessions and transactions to the delegates given at construction and keeps in
 * FiscalStorageService whatever those delegates do not confirm. A false result, a null response or
 * a thrown exception from a delegate becomes a warning trace and leaves the item stored. Nothing
 * is thrown back to the caller. SynchronizePending replays the stored items in three stages: the
 * current session if its opening was not sent, then the archived sessions, then the pending
 * transactions. It reads the last two from storage in pages of PageSize rows, moving a cursor past
 * the last key it has seen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using OEMFiscalServer.FiscalDevice.APIclient;
using OEMFiscalServer.FiscalDevice.JsonClasess;

namespace OEMFiscalServer.FiscalDevice.Data
{
    /// <summary>
    /// Sends sessions and transactions through the API callbacks and keeps in SQLite whatever the
    /// API did not confirm. SynchronizePending, called by the host or by the timer, retries it:
    /// every pending session goes before the transactions, and a transaction whose session is
    /// still pending waits. All calls share one lock, so the timer and the host never overlap.
    /// </summary>
    public class FiscalTransmissionService : IDisposable
    {
        /// <summary>
        /// Rows fetched per page. The loops stop only at an empty page, so 120 pending rows are
        /// read as pages of 50, 50 and 20, and a final empty page ends the loop.
        /// </summary>
        private const int PageSize = 50;

        private readonly FiscalStorageService storage;
        private readonly Func<JSession, bool> sendSession;
        private readonly Func<JTransactionData, TransactionResponseDao> sendTransaction;
        private readonly Action<TraceLevel, string> trace;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Set by StartPeriodicSynchronization and cleared by Dispose. OnTimer reads it under the
        /// lock to decide whether it may still run.
        /// </summary>
        private Timer timer;

        public FiscalTransmissionService(
            FiscalStorageService storage,
            Func<JSession, bool> sendSession,
            Func<JTransactionData, TransactionResponseDao> sendTransaction,
            Action<TraceLevel, string> trace)
        {
            this.storage = storage;
            this.sendSession = sendSession;
            this.sendTransaction = sendTransaction;
            this.trace = trace;
        }

        /// <summary>
        /// The session is saved as current before it is sent, so it survives an API that is down.
        /// </summary>
        public bool NotifySessionOpened(JSession session)
        {
            lock (syncRoot)
            {
                storage.SaveCurrentSession(session);
                if (!TrySendSession(session))
                {
                    return false;
                }
                // This is reached only after the API confirmed the session. Otherwise the row
                // stays unsent, and GetUnsentCurrentSession returns it to SynchronizePending.
                storage.MarkCurrentSessionOpeningSent(session.sessName);
                return true;
            }
        }

        /// <summary>
        /// The session is archived first; the archived row is deleted once the API confirms it.
        /// </summary>
        public void CloseSession(JSession session)
        {
            lock (syncRoot)
            {
                storage.ArchiveCurrentSession(session);
                if (TrySendSession(session))
                {
                    storage.DeleteArchivedSession(session.sessName);
                }
            }
        }

        /// <summary>
        /// Returns the API's answer, or null when the transaction was stored to be sent later.
        /// </summary>
        public TransactionResponseDao SendTransaction(JTransactionData transaction)
        {
            lock (syncRoot)
            {
                TransactionResponseDao response = null;
                // A transaction is not sent while its session still waits for transmission, so the
                // API never receives it before its session. In that case it is stored without a
                // send attempt.
                if (storage.GetSessionPendingTransmission(transaction.sessName) == null)
                {
                    response = TrySendTransaction(transaction);
                }
                // Null stands both for a send that was skipped and for one that failed, so in
                // either case the transaction is saved for a later retry.
                if (response == null)
                {
                    storage.SaveTransaction(transaction);
                }
                return response;
            }
        }

        public void SynchronizePending()
        {
            lock (syncRoot)
            {
                JSession current = storage.GetUnsentCurrentSession();
                if (current != null && TrySendSession(current))
                {
                    storage.MarkCurrentSessionOpeningSent(current.sessName);
                }

                // The cursor starts below every sessName, so the first page begins at the lowest
                // one. Each later page continues after the last sessName seen. Sessions that fail
                // and stay archived are therefore not fetched again in the same pass, which would
                // otherwise loop forever.
                long afterSession = long.MinValue;
                IList<JSession> sessions;
                while ((sessions = storage.GetArchivedSessions(PageSize, afterSession)).Count > 0)
                {
                    foreach (JSession session in sessions)
                    {
                        afterSession = session.sessName;
                        if (TrySendSession(session))
                        {
                            storage.DeleteArchivedSession(session.sessName);
                        }
                    }
                }

                // This uses the same keyset paging by row Id, starting from 0. The cursor advances
                // even past rows that failed, so each row is tried at most once per pass.
                int afterId = 0;
                IList<PendingFiscalTransaction> transactions;
                while ((transactions = storage.GetPendingTransactions(PageSize, afterId)).Count > 0)
                {
                    foreach (PendingFiscalTransaction pending in transactions)
                    {
                        afterId = pending.Id;
                        // A transaction whose session is still pending, for example one that
                        // failed in the stage above, stays stored for a later pass.
                        if (storage.GetSessionPendingTransmission(pending.Transaction.sessName) == null
                            && TrySendTransaction(pending.Transaction) != null)
                        {
                            storage.DeleteTransaction(pending.Id);
                        }
                    }
                }
            }
        }

        public void StartPeriodicSynchronization(TimeSpan interval)
        {
            lock (syncRoot)
            {
                // Disposing the previous timer before replacing it keeps two timers from ticking
                // at once.
                timer?.Dispose();
                // The first tick comes after one interval and then every interval after that. Each
                // tick runs on a thread-pool thread.
                timer = new Timer(OnTimer, null, interval, interval);
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void OnTimer(object state)
        {
            lock (syncRoot)
            {
                // A tick that was already queued when Dispose ran finds no timer and does nothing.
                if (timer == null)
                {
                    return;
                }
                // Errors are traced rather than rethrown, because an exception escaping a
                // thread-pool timer callback would end the process.
                try
                {
                    // SynchronizePending takes syncRoot again. Monitor locks are reentrant, so
                    // this nested lock does not deadlock.
                    SynchronizePending();
                }
                catch (Exception e)
                {
                    trace(TraceLevel.Error, "No fue posible sincronizar los pendientes: " + e);
                }
            }
        }

        private bool TrySendSession(JSession session)
        {
            try
            {
                // A false result and a thrown exception both end as false, each with a warning
                // that names the session.
                if (sendSession(session))
                {
                    return true;
                }
                trace(TraceLevel.Warning, "El API no confirmo la sesion " + session.sessName + "; queda pendiente.");
            }
            catch (Exception e)
            {
                trace(TraceLevel.Warning, "No fue posible enviar la sesion " + session.sessName + "; queda pendiente: " + e);
            }
            return false;
        }

        private TransactionResponseDao TrySendTransaction(JTransactionData transaction)
        {
            try
            {
                // A null response from the delegate counts as unconfirmed, the same as an
                // exception.
                TransactionResponseDao response = sendTransaction(transaction);
                if (response == null)
                {
                    trace(TraceLevel.Warning, "El API no confirmo la transaccion " + transaction.referenceId + "; queda pendiente.");
                }
                return response;
            }
            catch (Exception e)
            {
                trace(TraceLevel.Warning, "No fue posible enviar la transaccion " + transaction.referenceId + "; queda pendiente: " + e);
                return null;
            }
        }
    }
}
