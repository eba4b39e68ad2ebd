/*
 * Stores the fiscal device's data through Entity Framework: parameters, document types, replace
 * codes, sessions, transactions and taxes. Each method opens its own FiscalDbContext and disposes
 * it before returning. Reads use AsNoTracking and the IncludeSession/IncludeTransaction
 * eager-loading helpers, then map entities to JSON classes through FiscalDataMapper; writes map
 * the other way. The Sync methods reconcile a table with a received list inside one database
 * transaction, while SaveReplaceCodes and SaveTaxes delete every row and refill. SaveSession
 * refuses a second current session under a different SessName, and archiving means saving the
 * session again with IsCurrent false.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using OEMFiscalServer.FiscalDevice.Data.Entities;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using JTipoDcto = OEMFiscalServer.JsonClasess.JTipoDcto;

namespace OEMFiscalServer.FiscalDevice.Data
{
    public class FiscalStorageService
    {
        /// <summary>
        /// Read methods, the Sync methods and the Delete methods do not call EnsureCreated
        /// themselves, unlike SaveSession, SaveTransaction, SaveReplaceCodes and SaveTaxes, so this
        /// is the entry point that prepares the database for them.
        /// </summary>
        public void Initialize()
        {
            FiscalDatabaseInitializer.EnsureCreated();
        }

        /// <summary>
        /// Returns a value for every key in defaults: stored rows win and are never overwritten,
        /// and only missing names are inserted with their default. Example: defaults {A:true,
        /// B:false} with stored A=false inserts B=false and returns {A:false, B:false}.
        /// </summary>
        public Dictionary<string, bool> GetOrCreateParameters(IDictionary<string, bool> defaults)
        {
            using (var context = new FiscalDbContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                var names = defaults.Keys.ToList();
                // Contains over the key list becomes a SQL IN filter, so only requested names are
                // loaded; ToDictionary throws if two stored rows share a Name.
                var existing = context.Parameters
                                      .Where(item => names.Contains(item.Name))
                                      .ToDictionary(item => item.Name);

                foreach (var pair in defaults)
                {
                    if (!existing.ContainsKey(pair.Key))
                    {
                        var parameter = new Parameter { Name = pair.Key, Vale = pair.Value };
                        context.Parameters.Add(parameter);
                        // Adding the new entity here lets the final projection return stored and
                        // newly created parameters from one dictionary.
                        existing.Add(parameter.Name, parameter);
                    }
                }

                // Runs and commits even when nothing was added, which leaves the table unchanged.
                context.SaveChanges();
                transaction.Commit();

                return existing.ToDictionary(item => item.Key, item => item.Value.Vale);
            }
        }

        public IList<JTipoDcto> GetDctoTypes()
        {
            using (var context = new FiscalDbContext())
            {
                // Rows come back ordered by Id.
                var entities = context.DctoTypes.AsNoTracking().OrderBy(item => item.Id).ToList();
                return entities.Select(FiscalDataMapper.ToJson).ToList();
            }
        }

        public void SyncDctoTypes(IEnumerable<JTipoDcto> documentTypes)
        {
            if (documentTypes == null)
            {
                throw new ArgumentNullException("documentTypes");
            }

            // All input is validated and mapped before the database is touched, so a null element
            // or a repeated id rejects the whole call with no rows changed.
            var received = new Dictionary<int, DctoTypeEntity>();
            foreach (var documentType in documentTypes)
            {
                if (documentType == null || received.ContainsKey(documentType.id))
                {
                    throw new ArgumentException("La lista de tipos de documento contiene elementos nulos o IDs repetidos.", "documentTypes");
                }

                received.Add(documentType.id, FiscalDataMapper.ToEntity(documentType));
            }

            using (var context = new FiscalDbContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                // Loads every stored row as tracked entities, so the property changes made on
                // current below are written by SaveChanges.
                var existing = context.DctoTypes.ToDictionary(item => item.Id);

                foreach (var documentType in received.Values)
                {
                    DctoTypeEntity current;
                    if (existing.TryGetValue(documentType.Id, out current))
                    {
                        // Only Code and Name are copied; Id is the match key and stays as stored.
                        current.Code = documentType.Code;
                        current.Name = documentType.Name;
                    }
                    else
                    {
                        context.DctoTypes.Add(documentType);
                    }
                }

                // Stored rows whose Id was not received are deleted, so an empty list clears the
                // table. Example: stored {1,2,3}, received {2,4} updates 2, adds 4, removes 1 and
                // 3.
                context.DctoTypes.RemoveRange(existing.Values.Where(item => !received.ContainsKey(item.Id)));
                context.SaveChanges();
                transaction.Commit();
            }
        }

        public JReplaceCodeList GetReplaceCodes()
        {
            using (var context = new FiscalDbContext())
            {
                // Ordered by Code, which is also the order GetReplaceCodeDictionary groups from.
                var entities = context.ReplaceCodes
                                      .AsNoTracking()
                                      .OrderBy(item => item.Code)
                                      .ToList();

                var result = new JReplaceCodeList();
                result.codes = entities.Select(FiscalDataMapper.ToJson).ToList();
                return result;
            }
        }

        /// <summary>
        /// Builds a code to replacement lookup, skipping null entries and blank codes; when a code
        /// repeats, the first item of its group supplies the value. Example: [{X,a},{X,b},{" ",c}]
        /// gives {X:a}.
        /// </summary>
        public Dictionary<string, string> GetReplaceCodeDictionary()
        {
            var replaceCodeList = GetReplaceCodes();
            if (replaceCodeList == null || replaceCodeList.codes == null)
            {
                return new Dictionary<string, string>();
            }

            return replaceCodeList.codes
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.code))
                .GroupBy(item => item.code)
                .ToDictionary(item => item.Key, item => item.First().replace);
        }

        /// <summary>
        /// Replaces the whole replace-code table with the given list; a null list or null codes
        /// leaves the table empty. The deletes and inserts go out in the single SaveChanges call.
        /// </summary>
        public void SaveReplaceCodes(JReplaceCodeList replaceCodeList)
        {
            using (var context = new FiscalDbContext())
            {
                FiscalDatabaseInitializer.EnsureCreated();
                context.ReplaceCodes.RemoveRange(context.ReplaceCodes);
                if (replaceCodeList != null && replaceCodeList.codes != null)
                {
                    context.ReplaceCodes.AddRange(replaceCodeList.codes.Select(FiscalDataMapper.ToEntity));
                }
                context.SaveChanges();
            }
        }

        public bool CurrentSessionExists()
        {
            using (var context = new FiscalDbContext())
            {
                // True when any row is flagged current, whatever its opening-sent state.
                return context.FiscalSessions.AsNoTracking().Any(item => item.IsCurrent);
            }
        }

        public JSession GetCurrentSession()
        {
            using (var context = new FiscalDbContext())
            {
                // SingleOrDefault throws if more than one row is flagged current.
                var entity = IncludeSession(context.FiscalSessions)
                    .AsNoTracking()
                    .SingleOrDefault(item => item.IsCurrent);

                return FiscalDataMapper.ToJson(entity);
            }
        }

        public void SaveCurrentSession(JSession session)
        {
            SaveSession(session, true);
        }

        /// <summary>
        /// Finds the current session only while its opening has not yet been marked sent.
        /// </summary>
        internal JSession GetUnsentCurrentSession()
        {
            using (var context = new FiscalDbContext())
            {
                return FiscalDataMapper.ToJson(IncludeSession(context.FiscalSessions)
                    .AsNoTracking()
                    .SingleOrDefault(item => item.IsCurrent && !item.IsOpeningSent));
            }
        }

        /// <summary>
        /// Matches by SessName a session that is either archived or current with its opening
        /// unsent; a current session whose opening was already sent is not returned.
        /// </summary>
        internal JSession GetSessionPendingTransmission(long sessionName)
        {
            using (var context = new FiscalDbContext())
            {
                return FiscalDataMapper.ToJson(IncludeSession(context.FiscalSessions)
                    .AsNoTracking()
                    .SingleOrDefault(item => item.SessName == sessionName
                                          && (!item.IsCurrent || !item.IsOpeningSent)));
            }
        }

        /// <summary>
        /// Flags only the current session carrying this name; if none matches, nothing is saved.
        /// </summary>
        internal void MarkCurrentSessionOpeningSent(long sessionName)
        {
            using (var context = new FiscalDbContext())
            {
                var entity = context.FiscalSessions
                    .SingleOrDefault(item => item.IsCurrent && item.SessName == sessionName);
                if (entity != null)
                {
                    entity.IsOpeningSent = true;
                    context.SaveChanges();
                }
            }
        }

        public void DeleteCurrentSession()
        {
            DeleteCurrentSession(null);
        }

        /// <summary>
        /// A null name deletes whichever session is current; a given name restricts the match, so a
        /// name that is not the current one deletes nothing. Payments and tariffs are removed with
        /// the session, and an empty result still commits.
        /// </summary>
        internal void DeleteCurrentSession(long? sessionName)
        {
            using (var context = new FiscalDbContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                var query = IncludeSession(context.FiscalSessions).Where(item => item.IsCurrent);
                if (sessionName.HasValue)
                {
                    var name = sessionName.Value;
                    query = query.Where(item => item.SessName == name);
                }

                var entity = query.SingleOrDefault();

                if (entity != null)
                {
                    RemoveSession(context, entity);
                }

                context.SaveChanges();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Saves the session with IsCurrent false; if its SessName is the current row, that row
        /// becomes archived in place. Returns the row Id.
        /// </summary>
        public int ArchiveCurrentSession(JSession session)
        {
            return SaveSession(session, false);
        }

        public void DeleteArchivedSession(long sessionName)
        {
            using (var context = new FiscalDbContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                // Only archived rows match, so the current session cannot be removed through this
                // method.
                var entity = IncludeSession(context.FiscalSessions)
                    .SingleOrDefault(item => !item.IsCurrent && item.SessName == sessionName);

                if (entity != null)
                {
                    RemoveSession(context, entity);
                }

                context.SaveChanges();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Upserts a session keyed by SessName. Saving as current fails when another current
        /// session has a different SessName, and an archived session cannot be saved back as
        /// current; saving as archived has neither restriction.
        /// </summary>
        private int SaveSession(JSession session, bool isCurrent)
        {
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // EnsureCreated runs before the context is opened and before the session is mapped
            // into an entity.
            FiscalDatabaseInitializer.EnsureCreated();

            var entity = FiscalDataMapper.ToEntity(session);
            entity.IsCurrent = isCurrent;

            using (var context = new FiscalDbContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                // SingleOrDefault throws if more than one row is flagged current.
                var currentSession = context.FiscalSessions.SingleOrDefault(item => item.IsCurrent);
                if (isCurrent && currentSession != null && currentSession.SessName != session.sessName)
                {
                    throw new InvalidOperationException("Debe cerrar la sesion actual antes de guardar otra sesion.");
                }

                var existing = IncludeSession(context.FiscalSessions)
                    .SingleOrDefault(item => item.SessName == session.sessName);

                if (existing == null)
                {
                    existing = entity;
                    context.FiscalSessions.Add(existing);
                }
                else
                {
                    if (isCurrent && !existing.IsCurrent)
                    {
                        throw new InvalidOperationException("No se puede reabrir una sesion archivada.");
                    }

                    // Carrying over the stored Id and IsOpeningSent keeps SetValues from
                    // overwriting the key or clearing the opening-sent flag.
                    entity.Id = existing.Id;
                    entity.IsOpeningSent = existing.IsOpeningSent;
                    // SetValues copies scalar properties only, so the child collections are
                    // replaced by the steps below.
                    context.Entry(existing).CurrentValues.SetValues(entity);
                    // Old payments and tariffs are deleted explicitly, then the freshly mapped
                    // collections are attached in their place; ToList snapshots them before
                    // removal.
                    context.SessionPayments.RemoveRange(existing.Payments.ToList());
                    context.SessionTariffs.RemoveRange(existing.Tariffs.ToList());
                    existing.Payments = entity.Payments;
                    existing.Tariffs = entity.Tariffs;
                }

                context.SaveChanges();
                transaction.Commit();
                // For a new row, the database-generated Id is filled in by SaveChanges before it
                // is read here.
                return existing.Id;
            }
        }

        /// <summary>
        /// Children are removed before their parent in the same context; the ToList copies keep the
        /// enumerated collections stable while EF changes them.
        /// </summary>
        private static void RemoveSession(FiscalDbContext context, FiscalSessionEntity session)
        {
            context.SessionPayments.RemoveRange(session.Payments.ToList());
            context.SessionTariffs.RemoveRange(session.Tariffs.ToList());
            context.FiscalSessions.Remove(session);
        }

        public IList<JSession> GetArchivedSessions()
        {
            return GetArchivedSessions(Int32.MaxValue);
        }

        /// <summary>
        /// Pages archived sessions by key: SessName strictly greater than afterSessionName,
        /// ascending, at most maxCount. Example: archived 5, 7, 9 with maxCount 2 gives 5, 7;
        /// calling again after 7 gives 9.
        /// </summary>
        internal IList<JSession> GetArchivedSessions(int maxCount, long afterSessionName = Int64.MinValue)
        {
            using (var context = new FiscalDbContext())
            {
                var entities = IncludeSession(context.FiscalSessions)
                    .AsNoTracking()
                    .Where(item => !item.IsCurrent && item.SessName > afterSessionName)
                    .OrderBy(item => item.SessName)
                    .Take(maxCount)
                    .ToList();

                return entities.Select(FiscalDataMapper.ToJson).ToList();
            }
        }

        internal JSession GetArchivedSession(long sessionName)
        {
            using (var context = new FiscalDbContext())
            {
                var entity = IncludeSession(context.FiscalSessions)
                    .AsNoTracking()
                    .SingleOrDefault(item => !item.IsCurrent && item.SessName == sessionName);

                return FiscalDataMapper.ToJson(entity);
            }
        }

        /// <summary>
        /// Every call inserts a new row with no duplicate check; the returned database Id is the
        /// key GetPendingTransaction and DeleteTransaction use.
        /// </summary>
        public int SaveTransaction(JTransactionData transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException("transaction");
            }

            FiscalDatabaseInitializer.EnsureCreated();

            using (var context = new FiscalDbContext())
            {
                var entity = FiscalDataMapper.ToEntity(transaction);
                context.FiscalTransactions.Add(entity);
                context.SaveChanges();
                return entity.Id;
            }
        }

        public IList<JTransactionData> GetTransactions()
        {
            using (var context = new FiscalDbContext())
            {
                var entities = IncludeTransaction(context.FiscalTransactions)
                    .AsNoTracking()
                    .OrderBy(item => item.Id)
                    .ToList();

                return entities.Select(FiscalDataMapper.ToJson).ToList();
            }
        }

        /// <summary>
        /// Same key paging as GetArchivedSessions but by Id; the default afterId of 0 starts from
        /// the first positive Id. Each result keeps its Id so the caller can page on and later
        /// delete it.
        /// </summary>
        internal IList<PendingFiscalTransaction> GetPendingTransactions(int maxCount, int afterId = 0)
        {
            using (var context = new FiscalDbContext())
            {
                var entities = IncludeTransaction(context.FiscalTransactions)
                    .AsNoTracking()
                    .Where(item => item.Id > afterId)
                    .OrderBy(item => item.Id)
                    .Take(maxCount)
                    .ToList();

                return entities.Select(item => new PendingFiscalTransaction
                {
                    Id = item.Id,
                    Transaction = FiscalDataMapper.ToJson(item)
                }).ToList();
            }
        }

        internal JTransactionData GetPendingTransaction(int transactionId)
        {
            using (var context = new FiscalDbContext())
            {
                // Matches by Id only, with no further filter on the row.
                var entity = IncludeTransaction(context.FiscalTransactions)
                    .AsNoTracking()
                    .SingleOrDefault(item => item.Id == transactionId);

                return FiscalDataMapper.ToJson(entity);
            }
        }

        /// <summary>
        /// Deletes a transaction together with its customer, items, discounts, parking items,
        /// payments and currency amounts in one database transaction; an unknown Id returns without
        /// writing anything.
        /// </summary>
        public void DeleteTransaction(int transactionId)
        {
            using (var context = new FiscalDbContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                var entity = IncludeTransaction(context.FiscalTransactions)
                    .SingleOrDefault(item => item.Id == transactionId);

                if (entity == null)
                {
                    return;
                }

                // A discount can be reached both from the transaction and from an item, so
                // Distinct keeps the same entity from being passed to RemoveRange twice.
                context.TransactionDiscounts.RemoveRange(
                    entity.Discounts
                          .Concat(entity.Items.Where(item => item.Discount != null).Select(item => item.Discount))
                          .Distinct()
                          .ToList());
                // Child rows are removed before the items and payments that hold them, all before
                // the transaction row itself.
                context.ParkingItems.RemoveRange(
                    entity.Items.Where(item => item.ParkingItem != null).Select(item => item.ParkingItem).ToList());
                context.CurrencyAmounts.RemoveRange(
                    entity.Payments.Where(item => item.CurrencyAmount != null).Select(item => item.CurrencyAmount).ToList());
                context.TransactionItems.RemoveRange(entity.Items.ToList());
                context.TransactionPayments.RemoveRange(entity.Payments.ToList());
                if (entity.Customer != null)
                {
                    context.Customers.Remove(entity.Customer);
                }
                context.FiscalTransactions.Remove(entity);
                context.SaveChanges();
                transaction.Commit();
            }
        }

        public void SyncTaxes(IEnumerable<JTax> taxes)
        {
            if (taxes == null)
            {
                throw new ArgumentNullException("taxes");
            }

            var received = new Dictionary<int, TaxEntity>();
            foreach (var tax in taxes)
            {
                if (tax == null)
                {
                    throw new ArgumentException("La lista de impuestos contiene elementos nulos.", "taxes");
                }

                // The duplicate check runs on the mapped TaxId, so two inputs that map to the same
                // TaxId count as repeated.
                var entity = FiscalDataMapper.ToEntity(tax);
                if (received.ContainsKey(entity.TaxId))
                {
                    throw new ArgumentException("La lista de impuestos contiene IDs repetidos.", "taxes");
                }

                received.Add(entity.TaxId, entity);
            }

            using (var context = new FiscalDbContext())
            using (var transaction = context.Database.BeginTransaction())
            {
                var existing = context.Taxes.ToDictionary(item => item.TaxId);

                foreach (var tax in received.Values)
                {
                    TaxEntity current;
                    if (existing.TryGetValue(tax.TaxId, out current))
                    {
                        current.Name = tax.Name;
                        current.Value = tax.Value;
                    }
                    else
                    {
                        context.Taxes.Add(tax);
                    }
                }

                // Stored taxes whose TaxId was not received are deleted, so an empty list clears
                // the table.
                context.Taxes.RemoveRange(existing.Values.Where(item => !received.ContainsKey(item.TaxId)));
                context.SaveChanges();
                transaction.Commit();
            }
        }

        public JTax GetTax(int taxId)
        {
            using (var context = new FiscalDbContext())
            {
                // SingleOrDefault throws if two rows share the TaxId.
                var entity = context.Taxes.AsNoTracking().SingleOrDefault(item => item.TaxId == taxId);
                return FiscalDataMapper.ToJson(entity);
            }
        }

        internal JTaxes GetTaxes()
        {
            using (var context = new FiscalDbContext())
            {
                // Taxes are ordered by TaxId.
                var entities = context.Taxes.AsNoTracking().OrderBy(item => item.TaxId).ToList();
                var result = new JTaxes();
                result.taxes = entities.Select(FiscalDataMapper.ToJson).ToList();
                return result;
            }
        }

        /// <summary>
        /// Same delete-and-refill as SaveReplaceCodes; a null argument or null list leaves the tax
        /// table empty.
        /// </summary>
        internal void SaveTaxes(JTaxes taxes)
        {
            using (var context = new FiscalDbContext())
            {
                FiscalDatabaseInitializer.EnsureCreated();
                context.Taxes.RemoveRange(context.Taxes);
                if (taxes != null && taxes.taxes != null)
                {
                    context.Taxes.AddRange(taxes.taxes.Select(FiscalDataMapper.ToEntity));
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Eager loading lets the mapper read payments and tariffs after the context is disposed,
        /// and lets RemoveSession and SaveSession see the children they delete.
        /// </summary>
        private static IQueryable<FiscalSessionEntity> IncludeSession(IQueryable<FiscalSessionEntity> query)
        {
            return query.Include(item => item.Payments).Include(item => item.Tariffs);
        }

        /// <summary>
        /// Loads the customer, items with their discount and parking item, transaction discounts,
        /// and payments with their currency amount, which covers every child DeleteTransaction
        /// removes.
        /// </summary>
        private static IQueryable<FiscalTransactionEntity> IncludeTransaction(IQueryable<FiscalTransactionEntity> query)
        {
            return query.Include(item => item.Customer)
                        .Include(item => item.Items.Select(child => child.Discount))
                        .Include(item => item.Items.Select(child => child.ParkingItem))
                        .Include(item => item.Discounts)
                        .Include(item => item.Payments.Select(child => child.CurrencyAmount));
        }
    }
}
