/*
 * Runs NavTransferService end to end against an in-process Mongo stub and a NAV stub, then checks
 * both what reaches NAV and what the service writes back onto each Mongo order. Orders are
 * inserted straight into the collection, the service is started, and waitUntil polls Mongo until
 * the service has stamped TransferredToNav. Only then does a test read the NavStub's recorded
 * documents, procedure calls and lines. xUnit creates a new class instance per test, so each test
 * gets its own Mongo stub, which Dispose shuts down.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using MongoDB.Driver;
using MongoWebOrders.Data;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Stubs;
using Xunit;

public class TransferTests : IDisposable
{
    private readonly MongoStub _mongo = new MongoStub(0);
    private readonly IMongoCollection<MongoWebOrder> _stored;

    public TransferTests()
    {
        // The test stores orders before the service's first MongoWebOrderCollection registers the line serializer.
        RuntimeHelpers.RunClassConstructor(typeof(MongoWebOrderCollection).TypeHandle);
        // This handle bypasses the service, so tests can seed orders and read back the results the
        // service stored.
        _stored = new MongoClient(mongoUrl).GetDatabase("weborders").GetCollection<MongoWebOrder>("WebOrders");
    }

    public void Dispose() => _mongo.Dispose();

    private string mongoUrl => "mongodb://127.0.0.1:" + _mongo.Port + "/weborders";

    private static string navConnectionString(int port) => "Server=127.0.0.1," + port + ";Database=NAV;User Id=nav;Password=nav";

    /// <summary>
    /// Single throws when the order is missing or duplicated, which fails the test.
    /// </summary>
    private MongoWebOrder stored(MongoWebOrder order) => _stored.Find(o => o.Id == order.Id).Single();

    /// <summary>
    /// An order counts as untouched when no tick has claimed it (Transferring) and none has
    /// finished it (TransferredToNav).
    /// </summary>
    private bool untouched(MongoWebOrder order)
    {
        var now = stored(order);
        return !now.Transferring && now.TransferredToNav == null;
    }

    /// <summary>
    /// Polls every 100 ms and fails the test with "timed out" once 30 seconds pass without the
    /// condition holding.
    /// </summary>
    private static void waitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(100);
        }
    }

    private static MongoWebOrder textOrder(string debtor)
    {
        var order = new MongoWebOrder { DebtorId = debtor };
        order.OrderLines.Add(new MongoWebTextLine { LineId = "1", LineType = LineType.TextLine, Description = "Thanks" });
        return order;
    }

    [Fact]
    public void WaitingOrdersAreWrittenIntoNavAndMarkedTransferred()
    {
        using var nav = new NavStub(0);
        var full = new MongoWebOrder
        {
            DebtorId = "10000", DeliveryName = "Ann", DeliveryAddress = "Storgade 1", Remarks = { "Call", "first" },
            PaymentType = "Card", PaymentDateTime = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), TransactionId = "TX-42",
            PrePaidAmount = 2596.50m, ExternalDocumentNumber = "MW-1001", AgreedDeliveryDateAccuracy = DeliveryAccuracy.Exact
        };
        full.OrderLines.Add(new MongoWebTyreItemLine { LineId = "1", LineType = LineType.ItemLine, ItemId = "TYRE", Quantity = 4, SalesPrice = 599m });
        full.OrderLines.Add(new MongoWebItemFeeLine { LineId = "2", LineType = LineType.ItemFeeLine, ParentLineId = "1", ItemId = "FEE" });
        var plain = textOrder("10001");
        plain.DocumentNumber = "OLD-7";
        _stored.InsertMany(new[] { full, plain });

        using (var service = new NavTransferService(navConnectionString(nav.Port), mongoUrl, TimeSpan.FromSeconds(1), true))
        {
            service.Start();
            // Stop runs inside the using, so no tick is still writing when NAV and Mongo are
            // inspected below.
            waitUntil(() => stored(full).TransferredToNav != null && stored(plain).TransferredToNav != null);
            service.Stop();
        }

        var fullDoc = nav.Documents.Values.Single(d => (string)d.Values["DebtorID"] == "10000");
        var plainDoc = nav.Documents.Values.Single(d => (string)d.Values["DebtorID"] == "10001");
        // The fully populated order drives nine NAV procedures in this order. The text-only order
        // gets just four, because the delivery, transaction, payment and order-number calls are
        // left out when their fields are empty.
        Assert.Equal(new[]
        {
            "Misadex_Web_InsertSaleDoc", "Misadex_Web_SaleDoc_UpdateDelivery", "Misadex_Web_InsertSaleDocLine", "Misadex_Web_InsertSaleDocLine",
            "Misadex_Web_SaleDoc_UpdateTexts", "Misadex_Web_SaleDoc_UpdateTransaction", "Misadex_Web_SaleDoc_SetPayment",
            "Misadex_Web_SaleDoc_SetOrderNoFromMyWheels", "Misadex_Web_SaleDoc_CloseOrder"
        }, fullDoc.Procedures);
        Assert.Equal(new[] { "Misadex_Web_InsertSaleDoc", "Misadex_Web_InsertSaleDocLine", "Misadex_Web_SaleDoc_UpdateTexts", "Misadex_Web_SaleDoc_CloseOrder" },
            plainDoc.Procedures);
        Assert.True(fullDoc.Closed && plainDoc.Closed);
        // The two remarks are expected joined with a space into "Call first", and
        // DeliveryAccuracy.Exact is expected to arrive as 5.
        Assert.Equal(new object[] { "Storgade 1", "Call first", "TX-42", 2596.50m, "MW-1001", 5 },
            new[] { "Address1", "Notes", "TransactionId", "Amount", "OrderNo", "DeliveryDateDesiredAccuracy" }.Select(k => fullDoc.Values[k]));
        Assert.Equal(("TYRE", 4m, 599m), ((string)fullDoc.Lines[0]["ItemID"], (decimal)fullDoc.Lines[0]["Qty"], (decimal)fullDoc.Lines[0]["SalesPrice"]));
        // The fee line must point at the NAV LineID given to the tyre line, not at its Mongo
        // LineId "1".
        Assert.Equal(fullDoc.Lines[0]["LineID"], fullDoc.Lines[1]["ParentLine"]);

        var fullBack = stored(full);
        var plainBack = stored(plain);
        // Each order's Trail is expected to hold one entry per NAV procedure call: nine for the
        // full order and four for the plain one.
        Assert.Equal((false, fullDoc.DocID, 1, 9), (fullBack.Transferring, fullBack.NavOrderNo, fullBack.DocumentType, fullBack.Trail.Count));
        // The plain order's existing DocumentNumber "OLD-7" must survive the write-back.
        Assert.Equal((false, plainDoc.DocID, "OLD-7", 1, 4), (plainBack.Transferring, plainBack.NavOrderNo, plainBack.DocumentNumber, plainBack.DocumentType, plainBack.Trail.Count));
        // NAV line numbers come back in steps of 10000, and the fee line's ParentLineNo resolves
        // to its parent's 10000.
        Assert.Equal(new[] { 10000, 20000 }, fullBack.OrderLines.Select(l => l.LineNo));
        Assert.Equal(10000, fullBack.OrderLines[1].ParentLineNo);
        // The text line must read back as its own subtype, which needs the serializer registration
        // forced in the constructor.
        Assert.IsType<MongoWebTextLine>(plainBack.OrderLines.Single());
    }

    /// <summary>
    /// Counts Fatal events with Interlocked, because the test thread polls Count while the service
    /// logs from its ticks.
    /// </summary>
    private class FatalEvents : ILogEventSink
    {
        public int Count;

        public void Emit(LogEvent logEvent)
        {
            if (logEvent.Level == LogEventLevel.Fatal) Interlocked.Increment(ref Count);
        }
    }

    [Fact]
    public void FailedTickIsLoggedAndALaterTickGoesOn()
    {
        var fatal = new FatalEvents();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(fatal).CreateLogger();
        int port;
        // The stub is disposed right away, so nothing listens on this port and the first tick's
        // NAV connection fails.
        using (var closed = new NavStub(0))
            port = closed.Port;
        var first = textOrder("1");
        _stored.InsertOne(first);

        // Pooling=false makes each tick open a new connection to the port instead of drawing one
        // from a pool.
        using var service = new NavTransferService(navConnectionString(port) + ";Pooling=false", mongoUrl, TimeSpan.FromSeconds(1), true);
        service.Start();
        waitUntil(() => fatal.Count > 0);
        // A stub now listens on the same port, so later ticks can reach NAV.
        using var nav = new NavStub(port);
        var second = textOrder("2");
        _stored.InsertOne(second);
        waitUntil(() => stored(second).TransferredToNav != null);

        // The failed tick leaves the first order claimed but unfinished, and later ticks skip it,
        // so only the second order reaches NAV.
        Assert.True(stored(first).Transferring);
        Assert.Null(stored(first).TransferredToNav);
        Assert.Single(nav.Documents);
    }

    [Fact]
    public void DelayedStartWaitsOneIntervalAndStopEndsTheTicks()
    {
        using var nav = new NavStub(0);
        var first = textOrder("1");
        _stored.InsertOne(first);

        using var service = new NavTransferService(navConnectionString(nav.Port), mongoUrl, TimeSpan.FromSeconds(3), false);
        service.Start();
        // One second into a three-second interval, with the false flag, no tick has run yet.
        Thread.Sleep(1000);
        Assert.True(untouched(first));
        waitUntil(() => stored(first).TransferredToNav != null);
        service.Stop();
        var second = textOrder("2");
        _stored.InsertOne(second);
        // Four seconds is more than one interval, so if any tick still ran after Stop, the second
        // order would be claimed.
        Thread.Sleep(4000);

        Assert.True(untouched(second));
    }
}
