/*
 * Exercises the rules the jobs depend on: catalog syncs that reject bad input without writing, the
 * single current session and its archive, session expiry on a new shift, unknown tax ids, and
 * parameter sets missing a field. Storage rules are called directly on the storage object. Expiry
 * and parameter rules go through an installed device and the requests the API received. Throws
 * turns an expected exception into a boolean so each rule fits in one Check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OEMFiscalServer.FiscalDevice.Data;
using OEMFiscalServer.FiscalDevice.JsonClasess;
using OEMFiscalServer.JsonClasess;
using SkiData.FiscalDevices;
using Device = OEMFiscalServer.FiscalDevice.FiscalDevice;

/// <summary>
/// The rules, branches and error paths the jobs rest on.
/// </summary>
internal static partial class Tests
{
    /// <summary>
    /// Returns true only when the action throws T or a subclass. No exception returns false, and
    /// any other exception propagates out of the test.
    /// </summary>
    private static bool Throws<T>(Action action) where T : Exception
    {
        try { action(); } catch (T) { return true; }
        return false;
    }

    private static void CatalogSyncRulesTest()
    {
        var storage = Storage();
        Func<int, string, JTipoDcto> type = (id, code) => new JTipoDcto { id = id, code = code, name = code };
        storage.SyncDctoTypes(new[] { type(1, "RUT"), type(2, "PAS") });
        // A null entry and a repeated id 3 each throw. Ids 1 and 2 still being present shows
        // neither call wrote anything.
        Check(Throws<ArgumentException>(() => storage.SyncDctoTypes(new[] { type(3, "X"), null }))
            && Throws<ArgumentException>(() => storage.SyncDctoTypes(new[] { type(3, "X"), type(3, "Y") }))
            && storage.GetDctoTypes().Select(item => item.id).SequenceEqual(new[] { 1, 2 }), "Tipos de documento: nulos o IDs repetidos se rechazan sin escribir");
        // Syncing only id 2, renamed DNI, updates that row and deletes id 1.
        storage.SyncDctoTypes(new[] { type(2, "DNI") });
        Check(storage.GetDctoTypes().Single().code == "DNI", "Tipos de documento: se actualizan y se borran los que faltan");

        // Each tax gets name "T" plus its id and value equal to its id, so tax(2) is named "T2".
        Func<int, JTax> tax = id => new JTax { id = id, name = "T" + id, value = id };
        storage.SyncTaxes(new[] { tax(1), tax(2) });
        Check(Throws<ArgumentException>(() => storage.SyncTaxes(new[] { tax(3), null }))
            && Throws<ArgumentException>(() => storage.SyncTaxes(new[] { tax(3), tax(3) }))
            && storage.GetTax(3) == null && storage.GetTax(1) != null, "Impuestos: nulos o IDs repetidos se rechazan sin escribir");
        storage.SyncTaxes(new[] { tax(2) });
        Check(storage.GetTax(1) == null && storage.GetTax(2).name == "T2", "Impuestos: se borran los que faltan");
    }

    private static void SessionRulesTest()
    {
        var storage = Storage();
        Func<long, JSession> session = name => new JSession { sessName = name, dateFrom = "2026-12-14 08:00:00.000", payments = new List<JSessionPayment>(), tariffs = new List<JSessionTariff>() };
        storage.SaveCurrentSession(session(11));
        Check(Throws<InvalidOperationException>(() => storage.SaveCurrentSession(session(12))), "No se guarda una segunda sesion actual");
        // Archiving 11 clears the current session. Saving 11 again still throws, so an archived
        // name cannot be reopened.
        storage.ArchiveCurrentSession(session(11));
        Check(Throws<InvalidOperationException>(() => storage.SaveCurrentSession(session(11))) && storage.GetCurrentSession() == null, "Una sesion archivada no se reabre");
        storage.SaveCurrentSession(session(12));
        Check(storage.GetCurrentSession().sessName == 12 && storage.GetArchivedSessions().Single().sessName == 11, "Tras archivar se abre otra sesion actual");

        ApiStart();
        Device device = Installed();
        storage.DeleteCurrentSession();
        // Stores an old session of cashier A aged 13 hours. The check expects the first session
        // posted to be its closing, with sessName 1.
        StoreOldSession("A", 13);
        device.OpenShift(Cashier("A"));
        Check(Storage().GetCurrentSession().sessName != 1 && (long)Received("POST /transaction/session/save")[0]["sessName"] == 1, "Mismo cajero despues de 12 h cierra la sesion y abre otra");
    }

    private static void UnknownTaxTest()
    {
        Device device = Installed();
        // The third argument sets tax id 99, which is absent from the synced taxes.
        Sale(device, "t1", Parking(ItemType.Other, "T-1", "99"), Pay(1190m));
        JItem item = Storage().GetTransactions().Single().items.Single();
        // The unknown id is kept, but the name stays null and the base stays 0.
        Check(item.taxId == 99 && item.taxName == null && item.taxBase == 0m, "Impuesto desconocido deja nombre y base sin llenar");
    }

    private static void IncompleteParametersTest()
    {
        // The callback edits the parameters the API returns, here removing url.
        ApiStart(data => data.Remove("url"));
        Device device = Installed();
        // Without a url the QR content is "/" plus the upper-cased reference: "p1" becomes "/P1",
        // whose even length needs no padding.
        Check(traces.Any(line => line.Contains("El API no devolvio la URL.")) && Storage().GetDctoTypes().Count == 0
            && Sale(device, "p1", null, Pay(1m)).ReceiptElements[0].Content == "/P1", "Parametros sin url: no se sincroniza y el QR queda sin url");
        ApiStop();

        ApiStart(data => data.Remove("taxes"));
        traces.Clear();
        device = Installed();
        // When taxes are missing the url is still used, but document types are not synced either.
        Check(traces.Any(line => line.Contains("El API no devolvio una lista valida de impuestos.")) && Storage().GetDctoTypes().Count == 0
            && Sale(device, "p2", null, Pay(1m)).ReceiptElements[0].Content == Url + "/P2", "Parametros sin impuestos: se usa la url pero no se sincroniza");
    }
}
