/*
 * End-to-end check that a payment's foreign-currency amount survives each stage a transaction
 * passes through: AddPayment on the fiscal device, storage in a fresh SQLite file, RestSharp JSON
 * serialization and a retried send. A first transmission whose send delegate returns false leaves
 * the transaction stored as pending. A second transmission then replays it through
 * SynchronizePending, and the test expects the stored row to be deleted once the response code is
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SkiDataFiscalDevice = SkiData.FiscalDevices;
using OEMFiscalServer.FiscalDevice;
using OEMFiscalServer.FiscalDevice.APIclient;
using OEMFiscalServer.FiscalDevice.Data;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using RestSharp.Serialization.Json;

class CurrencyValidation
{
    /// <summary>
    /// Throws on the first failed assertion, so Main stops there; only passing checks print.
    /// </summary>
    static void Check(bool ok, string message)
    {
        if (!ok) throw new Exception(message);
        Console.WriteLine("PASS: " + message);
    }

    static void Main()
    {
        // A new GUID file name gives each run an empty database. The variable is set before any
        // storage object is created.
        var dbPath = System.IO.Path.Combine(System.IO.Path.GetFullPath("obj/CurrencyValidation"), Guid.NewGuid().ToString("N") + ".db");
        Environment.SetEnvironmentVariable("SKIDATA_FISCAL_DB_CONNECTION", "Data Source=" + dbPath + ";Version=3;Foreign Keys=True;");

        var device = new FiscalDevice();
        var payments = new List<JPayment>();
        // Swaps in a list the test owns so it can read what AddPayment appends. If the private
        // field name does not match, GetField returns null and SetValue throws.
        typeof(FiscalDevice).GetField("invoicePayments", BindingFlags.NonPublic | BindingFlags.Instance)
            .SetValue(device, payments);

        device.AddPayment(new SkiDataFiscalDevice.Payment(
            40000m,
            SkiDataFiscalDevice.PaymentType.Cash,
            "Contado",
            "USD test",
            new SkiDataFiscalDevice.ForeignCurrencyAmount(10m, "USD"),
            0m));
        device.AddPayment(new SkiDataFiscalDevice.Payment(
            5000m,
            SkiDataFiscalDevice.PaymentType.Cash,
            "Contado",
            "Local test",
            SkiDataFiscalDevice.ForeignCurrencyAmount.None,
            0m));

        Check(payments[0].currencyAmount != null && payments[0].currencyAmount.amount == 10m && payments[0].currencyAmount.currency == "USD", "AddPayment conserva divisa USD");
        // A local payment passed ForeignCurrencyAmount.None is expected to carry its own 5000
        // amount as the currencyAmount.
        Check(payments[1].currencyAmount != null && payments[1].currencyAmount.amount == 5000m, "AddPayment conserva importe de pago local");

        var transaction = new JTransactionData
        {
            referenceId = "currency-validation",
            payments = payments
        };

        var store = new FiscalStorageService();
        store.Initialize();
        using (var transmission = new FiscalTransmissionService(
            store,
            session => false,
            pending => null,
            (level, message) => Console.WriteLine(message)))
        {
            transmission.SendTransaction(transaction);
        }

        // Single throws unless exactly one transaction was stored after the first send.
        var stored = store.GetTransactions().Single();
        Check(stored.payments[0].currencyAmount != null && stored.payments[0].currencyAmount.amount == 10m && stored.payments[0].currencyAmount.currency == "USD", "SQLite guarda y recupera CurrencyAmount de pago extranjero");
        Check(stored.payments[1].currencyAmount != null && stored.payments[1].currencyAmount.amount == 5000m, "SQLite conserva CurrencyAmount de pago local");

        var serializer = new JsonSerializer();
        var json = serializer.Serialize(stored);
        // Parsing the text checks the actual property name and values written, not just a round
        // trip.
        var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(json);
        var serializedCurrency = jsonObject["payments"][0]["currencyAmount"];
        Check(serializedCurrency != null && serializedCurrency.Type != Newtonsoft.Json.Linq.JTokenType.Null && (decimal)serializedCurrency["amount"] == 10m && (string)serializedCurrency["currency"] == "USD", "Serializador RestSharp incluye currencyAmount con Amount=10 y Currency=USD");
        Console.WriteLine("JSON currencyAmount: " + serializedCurrency.ToString(Newtonsoft.Json.Formatting.None));

        using (var transmission = new FiscalTransmissionService(
            store,
            session => true,
            pending =>
            {
                Check(pending.payments[0].currencyAmount.currency == "USD", "Reintento recibe CurrencyAmount desde SQLite");
                return new TransactionResponseDao { code = 0 };
            },
            (level, message) => Console.WriteLine(message)))
        {
            transmission.SynchronizePending();
        }
        // Only the response with code 0 is expected to clear the pending row, leaving zero stored
        // transactions.
        Check(store.GetTransactions().Count == 0, "Envio confirmado elimina transaccion pendiente de SQLite");
        device.Dispose();
    }
}
