using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace MongoWebOrders.Data
{
    /// <summary>
    /// The collection WebOrders in the database that the MongoDB URL names.
    /// </summary>
    public class MongoWebOrderCollection
    {
        private readonly IMongoCollection<MongoWebOrder> _orders;

        static MongoWebOrderCollection()
        {
            BsonSerializer.RegisterSerializer(typeof(MongoWebOrderLine),
                new MongoWebOrderLineSerializer(BsonClassMap.LookupClassMap(typeof(MongoWebOrderLine))));
        }

        public MongoWebOrderCollection(MongoUrl url)
        {
            _orders = new MongoClient(url).GetDatabase(url.DatabaseName).GetCollection<MongoWebOrder>("WebOrders");
        }

        /// <summary>
        /// Claims one order that waits for the transfer by setting Transferring, in one atomic step.
        /// Returns null when none waits.
        /// </summary>
        public MongoWebOrder GetNext()
        {
            return _orders.FindOneAndUpdate(
                Builders<MongoWebOrder>.Filter.Where(o => o.TransferredToNav == null && o.Transferring != true),
                Builders<MongoWebOrder>.Update.Set(o => o.Transferring, true),
                new FindOneAndUpdateOptions<MongoWebOrder, MongoWebOrder> { ReturnDocument = ReturnDocument.After });
        }

        public void Update(MongoWebOrder order)
        {
            _orders.ReplaceOne(o => o.Id == order.Id, order);
        }
    }
}
