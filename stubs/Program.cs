// Starts the two stand-ins of this project: the MongoDB replacement on 127.0.0.1:27017 and the NAV
// SQL Server stand-in on 127.0.0.1:14330. An optional file of orders (MongoDB Extended JSON, an
// array of documents) is loaded into weborders.WebOrders first.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Stubs;

using var mongo = new MongoStub(27017);
using var nav = new NavStub(14330);
if (args.Length > 0)
    mongo.Insert("weborders.WebOrders", BsonSerializer.Deserialize<BsonArray>(File.ReadAllText(args[0])).Select(o => o.AsBsonDocument));
Console.WriteLine("MongoDB stand-in on 127.0.0.1:27017, NAV stand-in on 127.0.0.1:14330. Ctrl+C stops.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
