using System;
using System.Linq;
using MongoDB.Driver;
using MongoWebOrders.Data;
using Stubs;
using Xunit;

public class CollectionTests
{
    [Fact]
    public void GetNextClaimsEachWaitingOrderOnceAndUpdateStoresIt()
    {
        using var mongo = new MongoStub(0);
        var url = new MongoUrl("mongodb://127.0.0.1:" + mongo.Port + "/weborders");
        var stored = new MongoClient(url).GetDatabase("weborders").GetCollection<MongoWebOrder>("WebOrders");
        var collection = new MongoWebOrderCollection(url);
        stored.InsertMany(new[]
        {
            new MongoWebOrder { DebtorId = "A" },
            new MongoWebOrder { DebtorId = "B", TransferredToNav = DateTime.UtcNow },
            new MongoWebOrder { DebtorId = "C" }
        });

        var first = collection.GetNext();
        var second = collection.GetNext();

        Assert.Equal(("A", true), (first.DebtorId, first.Transferring));
        Assert.Equal("C", second.DebtorId);
        Assert.Null(collection.GetNext());
        Assert.True(stored.Find(o => o.Id == second.Id).Single().Transferring);

        first.NavOrderNo = "WEB1";
        first.OrderLines.Add(new MongoWebRimItemLine { LineId = "1", LineType = LineType.ItemLine });
        first.OrderLines.Add(new MongoWebTextLine { LineId = "2", LineType = LineType.TextLine });
        collection.Update(first);

        var back = stored.Find(o => o.Id == first.Id).Single();
        Assert.Equal("WEB1", back.NavOrderNo);
        Assert.Equal(new[] { typeof(MongoWebRimItemLine), typeof(MongoWebTextLine) }, back.OrderLines.Select(l => l.GetType()));
    }
}
