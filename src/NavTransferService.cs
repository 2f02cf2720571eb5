using System;

namespace MongoWebOrders.Data
{
  /// <summary>
  /// Each InsertOrder call stores its order in the shared Order field, so one instance must not
  /// transfer two orders at the same time.
  /// </summary>
  internal abstract class NavTransferInterface
  {
    protected readonly string ConnectionString;
    protected MongoWebOrder Order;

    protected NavTransferInterface(string navConnectionString)
    {
      ConnectionString = navConnectionString;
    }

    public abstract void InsertOrder(MongoWebOrder order);
  }

  /// <summary>
  /// Service for regularly transferring orders from Mongo to NAV.
  /// This service updates the Mongo order, with the order number from NAV, if the transfer did not throw an exception.
  /// 
  /// Updates Mongo order on:
  /// * Order.TransferredToNav
  /// * Order.NavOrderNo
  /// </summary>
  public class NavTransferService : MongoWebOrderServiceBase
  {
    private readonly string _navConnectionString;
    private readonly string _mongoUrl;
    private NavTransferInterface _transfer;
    private MongoWebOrderCollection _mongo;

    public NavTransferService(string navConnectionString, string mongoUrl, TimeSpan interval, bool runAtStartup) : base(interval, runAtStartup) {
      _navConnectionString = navConnectionString;
      _mongoUrl = mongoUrl;
    }

    protected override void Initialize()
    {
      _transfer = new NavTransferServiceWithSp(_navConnectionString);
      _mongo = new MongoWebOrderCollection(new MongoDB.Driver.MongoUrl(_mongoUrl));
    }

    protected override void DoWork()
    {
      MongoWebOrder order;
      // Loops until GetNext returns null, so one tick drains every pending order; an exception
      // ends the tick and reinitializes both clients.
      while ((order = _mongo.GetNext()) != null)
      {
        insertOrder(order);
      }
    }


    private void insertOrder(MongoWebOrder order) {
      // The Mongo update only runs if every stored procedure call succeeded; after a partial
      // failure, part of the ERP document may exist while the web order stays untransferred.
      _transfer.InsertOrder(order);
      order.Transferring = false;
      order.TransferredToNav = DateTime.UtcNow;
      // NavOrderNo was set from the ERP DocID during the insert; DocumentNumber keeps any earlier value.
      _mongo.Update(order);
    }
  }
}
