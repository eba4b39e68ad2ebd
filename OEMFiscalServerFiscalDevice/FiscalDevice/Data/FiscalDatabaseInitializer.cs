/*
 * Prepares the SQLite fiscal database before use. It first makes sure the file's folder exists,
 * then lets Entity Framework create the FiscalDbContext database if it is absent. Next it runs
 * idempotent raw SQL that creates every table and index, and adds columns that an existing table
 * may lack, all in one transaction. Each of these steps resolves the connection string the same
 * way: environment variable, then configuration entry, then a built-in default.
 */
using System;
using System.Configuration;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;

namespace OEMFiscalServer.FiscalDevice.Data
{
    public static class FiscalDatabaseInitializer
    {
        /// <summary>
        /// Connection string entry read from the application configuration when the environment
        /// variable is blank or unset.
        /// </summary>
        private const string ConnectionStringName = "FiscalDb";
        /// <summary>
        /// Last fallback. It turns on SQLite foreign keys, which the ON DELETE CASCADE clauses
        /// below need, because SQLite enforces them only when they are on.
        /// </summary>
        private const string DefaultConnectionString = "Data Source=C:\\ProgramData\\Skidata\\Parking\\OEM\\FDI\\fiscal.db;Version=3;Foreign Keys=True;";

        /// <summary>
        /// Call order matters: the folder must exist before anything opens the file, because SQLite
        /// creates a missing file but not a missing folder.
        /// </summary>
        public static void EnsureCreated()
        {
            EnsureDatabaseDirectoryExists();
            // The database is created only if absent; this initializer does not alter an existing
            // one.
            Database.SetInitializer(new CreateDatabaseIfNotExists<FiscalDbContext>());
            using (FiscalDbContext context = new FiscalDbContext())
            {
                // With false, the initializer runs only if it has not already run for this context
                // type in the current app domain.
                context.Database.Initialize(false);
            }
            // Every statement that follows is idempotent, so repeated calls to EnsureCreated leave
            // the schema as it was after the first call.
            EnsureConfigurationTablesExist();
        }

        /// <summary>
        /// Creates tables and indexes with IF NOT EXISTS, then adds missing columns, so an existing
        /// database gets only what it lacks.
        /// </summary>
        private static void EnsureConfigurationTablesExist()
        {
            // Rules these statements enforce: the partial unique index lets at most one
            // FiscalSessions row have IsCurrent = 1, and SessName is unique among sessions.
            // Customers, ParkingItems and CurrencyAmounts reuse the parent's Id as their primary
            // key, so a parent has at most one such row. TransactionItemEntityId is unique, so an
            // item has at most one discount; a discount with only FiscalTransactionEntityId set
            // applies to the whole transaction.
            string[] statements =
            {
                @"CREATE TABLE IF NOT EXISTS [Parameters] (
                    [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                    [Name] TEXT NOT NULL,
                    [Vale] INTEGER NOT NULL
                );",
                @"CREATE UNIQUE INDEX IF NOT EXISTS [IX_Parameters_Name] ON [Parameters] ([Name]);",
                @"CREATE TABLE IF NOT EXISTS [DctoTypes] (
                    [Id] INTEGER PRIMARY KEY NOT NULL,
                    [Code] TEXT NULL,
                    [Name] TEXT NULL
                );",
                @"CREATE TABLE IF NOT EXISTS [ReplaceCodes] (
                    [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                    [Code] TEXT NULL,
                    [Replace] TEXT NULL
                );",
                @"CREATE TABLE IF NOT EXISTS [FiscalSessions] (
                    [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                    [IsCurrent] INTEGER NOT NULL,
                    [IsOpeningSent] INTEGER NOT NULL DEFAULT 0,
                    [DevId] TEXT NULL,
                    [CashierName] TEXT NULL,
                    [CashierId] TEXT NULL,
                    [ShiftId] TEXT NULL,
                    [DateUntil] TEXT NULL,
                    [DateFrom] TEXT NULL,
                    [SessName] INTEGER NOT NULL
                );",
                @"CREATE TABLE IF NOT EXISTS [SessionPayments] (
                    [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                    [FiscalSessionEntityId] INTEGER NOT NULL,
                    [PaymentId] INTEGER NOT NULL,
                    [Name] TEXT NULL,
                    [Amount] DECIMAL NOT NULL,
                    [Quantity] INTEGER NOT NULL,
                    FOREIGN KEY ([FiscalSessionEntityId]) REFERENCES [FiscalSessions] ([Id]) ON DELETE CASCADE
                );",
                @"CREATE TABLE IF NOT EXISTS [SessionTariffs] (
                    [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                    [FiscalSessionEntityId] INTEGER NOT NULL,
                    [TariffId] TEXT NULL,
                    [Name] TEXT NULL,
                    [Amount] DECIMAL NOT NULL,
                    [Quantity] INTEGER NOT NULL,
                    FOREIGN KEY ([FiscalSessionEntityId]) REFERENCES [FiscalSessions] ([Id]) ON DELETE CASCADE
                );",
                @"CREATE UNIQUE INDEX IF NOT EXISTS [IX_FiscalSessions_Current] ON [FiscalSessions] ([IsCurrent]) WHERE [IsCurrent] = 1;",
                @"CREATE UNIQUE INDEX IF NOT EXISTS [IX_FiscalSessions_SessName] ON [FiscalSessions] ([SessName]);",
                @"CREATE INDEX IF NOT EXISTS [IX_SessionPayments_Session] ON [SessionPayments] ([FiscalSessionEntityId]);",
                @"CREATE INDEX IF NOT EXISTS [IX_SessionTariffs_Session] ON [SessionTariffs] ([FiscalSessionEntityId]);",
                @"CREATE TABLE IF NOT EXISTS [FiscalTransactions] (
                    [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                    [ReferenceId] TEXT NULL,
                    [DevId] TEXT NULL,
                    [IsDuplicate] INTEGER NOT NULL,
                    [Timestamp] TEXT NULL,
                    [InvoiceNumber] TEXT NULL,
                    [SessName] INTEGER NOT NULL,
                    [CashierName] TEXT NULL
                );",
                @"CREATE TABLE IF NOT EXISTS [Customers] (
                    [Id] INTEGER PRIMARY KEY NOT NULL,
                    [Name] TEXT NULL,
                    [AddressLine1] TEXT NULL,
                    [AddressLine2] TEXT NULL,
                    [City] TEXT NULL,
                    [ZipCode] TEXT NULL,
                    [Country] TEXT NULL,
                    [TaxRegistrationNumber] TEXT NULL,
                    [ExternalId] TEXT NULL,
                    FOREIGN KEY ([Id]) REFERENCES [FiscalTransactions] ([Id]) ON DELETE CASCADE
                );",
                @"CREATE TABLE IF NOT EXISTS [TransactionItems] (
                    [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                    [FiscalTransactionEntityId] INTEGER NOT NULL,
                    [ItemId] TEXT NULL,
                    [Name] TEXT NULL,
                    [Description] TEXT NULL,
                    [Quantity] DECIMAL NOT NULL,
                    [QuantityUnit] TEXT NULL,
                    [UnitPrice] DECIMAL NOT NULL,
                    [TotalPrice] DECIMAL NOT NULL,
                    [TaxId] INTEGER NOT NULL,
                    [TaxName] TEXT NULL,
                    [TaxValue] REAL NOT NULL,
                    [TaxBase] DECIMAL NOT NULL,
                    [ItemType] INTEGER NOT NULL,
                    FOREIGN KEY ([FiscalTransactionEntityId]) REFERENCES [FiscalTransactions] ([Id]) ON DELETE CASCADE
                );",
                @"CREATE TABLE IF NOT EXISTS [TransactionDiscounts] (
                    [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                    [FiscalTransactionEntityId] INTEGER NULL,
                    [TransactionItemEntityId] INTEGER NULL UNIQUE,
                    [Amount] DECIMAL NOT NULL,
                    [Description] TEXT NULL,
                    FOREIGN KEY ([FiscalTransactionEntityId]) REFERENCES [FiscalTransactions] ([Id]) ON DELETE CASCADE,
                    FOREIGN KEY ([TransactionItemEntityId]) REFERENCES [TransactionItems] ([Id]) ON DELETE CASCADE
                );",
                @"CREATE TABLE IF NOT EXISTS [ParkingItems] (
                    [Id] INTEGER PRIMARY KEY NOT NULL,
                    [EntryAreaId] TEXT NULL,
                    [EntryAreaName] TEXT NULL,
                    [EntryDeviceId] TEXT NULL,
                    [EntryDeviceName] TEXT NULL,
                    [EntryTime] TEXT NULL,
                    [PaidUntil] TEXT NULL,
                    [TicketId] TEXT NULL,
                    [TicketType] INTEGER NOT NULL,
                    [TariffId] TEXT NULL,
                    [TariffName] TEXT NULL,
                    FOREIGN KEY ([Id]) REFERENCES [TransactionItems] ([Id]) ON DELETE CASCADE
                );",
                @"CREATE TABLE IF NOT EXISTS [TransactionPayments] (
                    [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
                    [FiscalTransactionEntityId] INTEGER NOT NULL,
                    [Amount] DECIMAL NOT NULL,
                    [Change] DECIMAL NOT NULL,
                    [Name] TEXT NULL,
                    [Description] TEXT NULL,
                    [PaymentType] INTEGER NOT NULL,
                    FOREIGN KEY ([FiscalTransactionEntityId]) REFERENCES [FiscalTransactions] ([Id]) ON DELETE CASCADE
                );",
                @"CREATE TABLE IF NOT EXISTS [CurrencyAmounts] (
                    [Id] INTEGER PRIMARY KEY NOT NULL,
                    [Amount] DECIMAL NOT NULL,
                    [Currency] TEXT NULL,
                    FOREIGN KEY ([Id]) REFERENCES [TransactionPayments] ([Id]) ON DELETE CASCADE
                );",
                @"CREATE INDEX IF NOT EXISTS [IX_FiscalTransactions_Session] ON [FiscalTransactions] ([SessName]);",
                @"CREATE INDEX IF NOT EXISTS [IX_TransactionItems_Transaction] ON [TransactionItems] ([FiscalTransactionEntityId]);",
                @"CREATE INDEX IF NOT EXISTS [IX_TransactionPayments_Transaction] ON [TransactionPayments] ([FiscalTransactionEntityId]);",
                @"CREATE TABLE IF NOT EXISTS [Taxes] (
                    [TaxId] INTEGER PRIMARY KEY NOT NULL,
                    [Name] TEXT NULL,
                    [Value] REAL NOT NULL
                );",
                @"CREATE UNIQUE INDEX IF NOT EXISTS [IX_ReplaceCodes_Code] ON [ReplaceCodes] ([Code]);",
                @"CREATE UNIQUE INDEX IF NOT EXISTS [IX_Taxes_TaxId] ON [Taxes] ([TaxId]);"
            };

            using (SQLiteConnection connection = new SQLiteConnection(GetConnectionString()))
            {
                connection.Open();
                // One transaction makes the schema step all-or-nothing. If any statement throws,
                // disposing the uncommitted transaction rolls it back and the exception reaches
                // the caller.
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    foreach (string statement in statements)
                    {
                        using (SQLiteCommand command = new SQLiteCommand(statement, connection, transaction))
                        {
                            command.ExecuteNonQuery();
                        }
                    }

                    EnsureDeviceIdColumnExists(connection, transaction, "FiscalSessions");
                    EnsureSessionOpeningSentColumnExists(connection, transaction);
                    EnsureDeviceIdColumnExists(connection, transaction, "FiscalTransactions");
                    transaction.Commit();
                }
            }
        }


        /// <summary>
        /// CREATE TABLE IF NOT EXISTS leaves an existing FiscalSessions table untouched, so this
        /// method adds IsOpeningSent when that table lacks it.
        /// </summary>
        private static void EnsureSessionOpeningSentColumnExists(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            bool exists = false;
            using (SQLiteCommand command = new SQLiteCommand("PRAGMA table_info([FiscalSessions]);", connection, transaction))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(Convert.ToString(reader["name"]), "IsOpeningSent", StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
            }

            if (!exists)
            {
                // SQLite needs a non-null default to add a NOT NULL column, so DEFAULT 0 sets
                // existing rows to 0.
                using (SQLiteCommand alterCommand = new SQLiteCommand("ALTER TABLE [FiscalSessions] ADD COLUMN [IsOpeningSent] INTEGER NOT NULL DEFAULT 0;", connection, transaction))
                {
                    alterCommand.ExecuteNonQuery();
                }
            }
        }

        private static void EnsureDeviceIdColumnExists(SQLiteConnection connection, SQLiteTransaction transaction, string tableName)
        {
            bool exists = false;
            using (SQLiteCommand command = new SQLiteCommand("PRAGMA table_info([" + tableName + "]);", connection, transaction))
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (string.Equals(Convert.ToString(reader["name"]), "DevId", StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
            }

            if (!exists)
            {
                // Added as nullable TEXT, so existing rows get NULL and no default is needed.
                using (SQLiteCommand alterCommand = new SQLiteCommand("ALTER TABLE [" + tableName + "] ADD COLUMN [DevId] TEXT NULL;", connection, transaction))
                {
                    alterCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Skips in-memory and empty data sources, which have no folder. For example, a data source
        /// of C:\data\fiscal.db gives C:\data, which is created if missing. A relative path is
        /// resolved against the current directory first.
        /// </summary>
        private static void EnsureDatabaseDirectoryExists()
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder(GetConnectionString());
            string dataSource = builder.DataSource;
            if (string.IsNullOrWhiteSpace(dataSource) || dataSource == ":memory:")
            {
                return;
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(dataSource));
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Order of precedence: a non-blank environment variable, then a non-blank FiscalDb
        /// configuration entry, then the built-in default. A blank value falls through to the next
        /// source. It is internal so other code in this assembly resolves the same string.
        /// </summary>
        internal static string GetConnectionString()
        {
            string environmentConnectionString = Environment.GetEnvironmentVariable("SKIDATA_FISCAL_DB_CONNECTION");
            if (!string.IsNullOrWhiteSpace(environmentConnectionString))
            {
                return environmentConnectionString;
            }

            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings[ConnectionStringName];
            if (setting == null || string.IsNullOrWhiteSpace(setting.ConnectionString))
            {
                return DefaultConnectionString;
            }

            return setting.ConnectionString;
        }
    }
}
