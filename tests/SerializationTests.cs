using System;
using System.Linq;
using System.Runtime.CompilerServices;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoWebOrders.Data;
using Newtonsoft.Json;
using Xunit;

public class SerializationTests
{
    public SerializationTests()
    {
        // The serializer is registered as MongoWebOrderCollection registers it.
        RuntimeHelpers.RunClassConstructor(typeof(MongoWebOrderCollection).TypeHandle);
    }

    private static MongoWebOrderLine readLine(BsonDocument line)
    {
        var order = new BsonDocument { { "OrderLines", new BsonArray { line } } };
        return BsonSerializer.Deserialize<MongoWebOrder>(order).OrderLines.Single();
    }

    [Fact]
    public void TypedLinesComeBackAsTheirOwnClass()
    {
        var order = new MongoWebOrder();
        order.OrderLines.Add(new MongoWebTyreItemLine { LineId = "1", LineNo = 10000, LineType = LineType.ItemLine, ItemId = "T1", Quantity = 4, SalesPrice = 99.5m });
        order.OrderLines.Add(new MongoWebItemFeeLine { LineId = "2", LineType = LineType.ItemFeeLine, ParentLineId = "1", ParentLineNo = 10000 });
        order.OrderLines.Add(new MongoWebFreightLine { LineId = "3", LineType = (LineType)7, Description = "Freight" });
        order.OrderLines.Add(new MongoWebTextLine { LineId = "4", LineType = LineType.TextLine, Description = "Note" });

        var back = BsonSerializer.Deserialize<MongoWebOrder>(order.ToBsonDocument()).OrderLines;

        Assert.Equal(new[] { typeof(MongoWebTyreItemLine), typeof(MongoWebItemFeeLine), typeof(MongoWebFreightLine), typeof(MongoWebTextLine) },
            back.Select(l => l.GetType()));
        Assert.Equal(("T1", 4m, 99.5m, 10000), (back[0].ItemId, back[0].Quantity, back[0].SalesPrice, back[0].LineNo));
        Assert.Equal(("1", 10000), (back[1].ParentLineId, back[1].ParentLineNo.Value));
        Assert.Equal("Freight", back[2].Description);
    }

    [Fact]
    public void UntypedLinesAreReadByTheirLineType()
    {
        BsonDocument untyped(int lineType) =>
            new BsonDocument { { "LineId", "1" }, { "LineNo", 10000 }, { "LineType", lineType }, { "Description", "d" } };

        Assert.IsType<MongoWebItemLine>(readLine(untyped((int)LineType.ItemLine)));
        Assert.IsType<MongoWebItemFeeLine>(readLine(untyped((int)LineType.ItemFeeLine)));
        var text = Assert.IsType<MongoWebTextLine>(readLine(untyped((int)LineType.TextLine)));
        Assert.Equal("d", text.Description);
        Assert.IsType<MongoWebOrderLine>(readLine(untyped(9)));
    }

    [Fact]
    public void UnknownDiscriminatorFallsBackToLineType()
    {
        var line = new BsonDocument { { "_t", "MongoWebGoneLine" }, { "LineId", "1" }, { "LineNo", 0 }, { "LineType", (int)LineType.ItemFeeLine } };

        Assert.IsType<MongoWebItemFeeLine>(readLine(line));
    }

    [Fact]
    public void PlainOrderLineCannotBeWritten()
    {
        var order = new MongoWebOrder();
        order.OrderLines.Add(new MongoWebOrderLine { LineId = "1" });

        var ex = Assert.Throws<BsonSerializationException>(() => order.ToBsonDocument());
        Assert.IsType<ArgumentOutOfRangeException>(ex.InnerException);
    }

    [Fact]
    public void InventoryKindIsWrittenByName()
    {
        var json = JsonConvert.SerializeObject(MongoInventoryKind.Fast);

        Assert.Equal("\"Fast\"", json);
        Assert.Equal(MongoInventoryKind.Fast, JsonConvert.DeserializeObject<MongoInventoryKind>(json));
    }
}
