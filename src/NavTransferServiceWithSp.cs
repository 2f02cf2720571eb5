/*
 * Writes one order into the SQL Server database as a sequence of stored procedure calls, made
 * through Dapper. InsertOrder stores the order in the inherited Order field, and every private
 * step reads from and writes back to that shared object. insertSaleDoc must run first because it
 * sets NavOrderNo, which each later call passes as DocID. Each step opens and disposes its own
 * connection, so a failure partway leaves the earlier procedure calls in place and the exception
 * propagates to the caller.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;

namespace MongoWebOrders.Data {

  internal class NavTransferServiceWithSp : NavTransferInterface
  {
    public NavTransferServiceWithSp(string navConnectionString) : base(navConnectionString)
    {
    }

    /// <summary>
    /// Runs the steps in a fixed order: the header, the optional delivery address, then the lines,
    /// texts, transaction, payment and external order number. closeOrder always runs last. The
    /// Trail entries and the line numbers are only collected on the in-memory order.
    /// </summary>
    public override void InsertOrder(MongoWebOrder order)
    {
      // The private steps take no arguments and read the order through this field, so it must be
      // set before any of them runs.
      Order = order; // Convenience
      insertSaleDoc();
      if (!string.IsNullOrWhiteSpace(order.DeliveryAddress))
      {
        updateDelivery();
      }
      // The lines are sent in list order, and insertSaleDocLine relies on this when it assigns the
      // parent line numbers.
      foreach (MongoWebOrderLine line in Order.OrderLines)
      {
        insertSaleDocLine(line);
      }
      updateText();
      // The transaction is only sent when the payment type, the payment time and the transaction
      // id are all present.
      if (order.PaymentType != null && order.PaymentDateTime.HasValue && order.TransactionId != null)
      {
        updateTransaction();
      }
      if (order.PrePaidAmount.HasValue)
      {
        setPayment();
      }
      // This step also runs when only MwNumericOrderId is non-zero, and it then sends a blank
      // ExternalDocumentNumber.
      if (!string.IsNullOrWhiteSpace(order.ExternalDocumentNumber) || order.MwNumericOrderId != 0)
      {
        setOrderNoFromMyWheels();
      }
      closeOrder();
    }

    private void insertSaleDoc()
    {
      using (SqlConnection con = getOpen())
      {
        DynamicParameters parms = new DynamicParameters();
        parms.Add("DebtorID", Order.DebtorId);
        // This output parameter receives the new document id, up to 20 characters.
        parms.Add("DocID", dbType: DbType.String, direction: ParameterDirection.Output, size: 20);
        parms.Add("BidExpiryDate", Order.BidExpiryDate);
        parms.Add("SalesMan", Order.SalesMan);
        parms.Add("Supplier", Order.Supplier);
        parms.Add("DirectDeliveryDate", Order.DirectDeliveryDate);
        parms.Add("NeutralShipping", Order.NeutralShipping);
        parms.Add("DeliveryMessage", Order.DeliveryMessage);
        parms.Add("UseStandardPrices", Order.UseStandardPrices);
        con.Query("[dbo].[Misadex_Web_InsertSaleDoc]", parms, commandType: CommandType.StoredProcedure);
        // The output value can only be read after the procedure has executed. Query discards any
        // rows the procedure returns.
        var res = parms.Get<string>("DocID");
        Order.NavOrderNo = res;
        // The value 0 marks the document as open until closeOrder sets it to 1. Because of this,
        // setOrderNoFromMyWheels always sends 0.
        Order.DocumentType = 0;
        // An existing DocumentNumber is kept, and only a blank one takes the new id.
        if (string.IsNullOrWhiteSpace(Order.DocumentNumber))
        {
          Order.DocumentNumber = res;
        }
        Order.Trail.Add(new Trail("INSERTSP", "Inserted doc " + res + " with SP Misadex_Web_InsertSaleDoc"));
      }
    }

    private void updateDelivery()
    {
      using (SqlConnection con = getOpen())
      {
        DynamicParameters parms = new DynamicParameters();
        parms.Add("DocID", Order.NavOrderNo);
        parms.Add("Name", Order.DeliveryName);
        parms.Add("Attention", Order.DeliveryName2);
        parms.Add("Address1", Order.DeliveryAddress);
        parms.Add("Address2", Order.DeliveryAddress2);
        parms.Add("PostalCode", Order.DeliveryZipcode);
        parms.Add("City", Order.DeliveryCity);
        parms.Add("Email", Order.Email);
        parms.Add("CountryCode", Order.DeliveryCountry);
        parms.Add("PersonOrderedBy", Order.OrderedBy);
        con.Query("[dbo].[Misadex_Web_SaleDoc_UpdateDelivery]", parms, commandType: CommandType.StoredProcedure);
        Order.Trail.Add(new Trail("INSERTSP", "Updating deliveryaddress on order " + Order.NavOrderNo + " with SP Misadex_Web_SaleDoc_UpdateDelivery"));
      }
    }

    /// <summary>
    /// Inserts one line and records the number the database assigns to it. That number is then
    /// passed on to every line whose ParentLineId equals this line's LineId.
    /// </summary>
    private void insertSaleDocLine(MongoWebOrderLine line)
    {
      using (SqlConnection con = getOpen())
      {
        DynamicParameters parms = new DynamicParameters();
        parms.Add("DocID", Order.NavOrderNo);
        parms.Add("TypeID", line.LineType);
        parms.Add("ItemID", line.ItemId);
        parms.Add("Qty", line.Quantity);
        parms.Add("CarID", line.CarId);
        parms.Add("LineID", dbType: DbType.Int32, direction: ParameterDirection.Output);
        parms.Add("Description", line.Description);
        parms.Add("ParentLine", line.ParentLineNo);
        parms.Add("SalesPrice", line.SalesPrice);
        parms.Add("CostPrice", line.CostPrice);
        con.Query("[dbo].[Misadex_Web_InsertSaleDocLine]", parms, commandType: CommandType.StoredProcedure);
        // For example, if this line returns 10000, its child lines later send ParentLine = 10000.
        int res = parms.Get<int>("LineID");
        line.LineNo = res;
        // A child line listed before its parent has already been inserted, so it went in without
        // this number.
        foreach (MongoWebOrderLine childLine in Order.OrderLines.Where(p => p.ParentLineId == line.LineId))
        {
          childLine.ParentLineNo = res;
        }
        Order.Trail.Add(new Trail("INSERTSP", "Inserted line " + res + " into doc " + Order.NavOrderNo + " with SP Misadex_Web_InsertSaleDocLine"));
      }
    }

    private void updateText()
    {
      using (SqlConnection con = getOpen())
      {
        DynamicParameters parms = new DynamicParameters();
        parms.Add("DocID", Order.NavOrderNo);
        parms.Add("Reference", Order.Reference);
        // The remarks are joined with single spaces, so ["a", "b"] becomes "a b".
        parms.Add("Notes", string.Join(" ", Order.Remarks));
        parms.Add("OrderedBy", Order.OrderedBy);
        parms.Add("DeliveryMessage", Order.DeliveryMessage);
        con.Query("[dbo].[Misadex_Web_SaleDoc_UpdateTexts]", parms, commandType: CommandType.StoredProcedure);
        Order.Trail.Add(new Trail("INSERTSP", "Updating texts on order " + Order.NavOrderNo + " with SP Misadex_Web_SaleDoc_UpdateTexts"));
      }
    }

    private void updateTransaction()
    {
      using (SqlConnection con = getOpen())
      {
        DynamicParameters parms = new DynamicParameters();
        parms.Add("DocID", Order.NavOrderNo);
        parms.Add("PaymentType", Order.PaymentType);
        parms.Add("PaymentDateTime", Order.PaymentDateTime);
        parms.Add("TransactionId", Order.TransactionId);
        con.Query("[dbo].[Misadex_Web_SaleDoc_UpdateTransaction]", parms, commandType: CommandType.StoredProcedure);
        Order.Trail.Add(new Trail("INSERTSP", "Set transaction to " + Order.TransactionId + " on order " + Order.NavOrderNo + " with SP Misadex_Web_SaleDoc_UpdateTransaction"));
      }
    }

    private void setPayment()
    {
      using (SqlConnection con = getOpen())
      {
        DynamicParameters parms = new DynamicParameters();
        parms.Add("DocID", Order.NavOrderNo);
        parms.Add("Amount", Order.PrePaidAmount);
        con.Query("[dbo].[Misadex_Web_SaleDoc_SetPayment]", parms, commandType: CommandType.StoredProcedure);
        Order.Trail.Add(new Trail("INSERTSP", "Set prepaid to " + Order.PrePaidAmount + " on order " + Order.NavOrderNo + " with SP Misadex_Web_SaleDoc_SetPayment"));
      }
    }

    private void setOrderNoFromMyWheels()
    {
      using (SqlConnection con = getOpen())
      {
        DynamicParameters parms = new DynamicParameters();
        parms.Add("DocID", Order.NavOrderNo);
        parms.Add("DocType", Order.DocumentType);
        parms.Add("OrderNo", Order.ExternalDocumentNumber);
        con.Query("[dbo].[Misadex_Web_SaleDoc_SetOrderNoFromMyWheels]", parms, commandType: CommandType.StoredProcedure);
        Order.Trail.Add(new Trail("INSERTSP", "Set MW order no. to " + Order.ExternalDocumentNumber + " on order " + Order.NavOrderNo + " with SP Misadex_Web_SaleDoc_SetOrderNoFromMyWheels"));
      }
    }

    /// <summary>
    /// Finalizes the document with the agreed delivery date and its accuracy. The DocumentType
    /// change to 1 happens only if the procedure does not throw.
    /// </summary>
    private void closeOrder()
    {
      using (SqlConnection con = getOpen())
      {
        DynamicParameters parms = new DynamicParameters();
        parms.Add("DocID", Order.NavOrderNo);
        parms.Add("DeliveryDateDesiredAccuracy", Order.AgreedDeliveryDateAccuracy);
        parms.Add("DeliveryDateDesired", Order.AgreedDeliveryDate);
        con.Query("[dbo].[Misadex_Web_SaleDoc_CloseOrder]", parms, commandType: CommandType.StoredProcedure);
        Order.DocumentType = 1;
        Order.Trail.Add(new Trail("INSERTSP", "Completed transfer of doc " + Order.NavOrderNo + " with SP Misadex_Web_SaleDoc_Close_order"));
      }
    }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose. Every step wraps
    /// it in a using block.
    /// </summary>
    private SqlConnection getOpen()
    {
      SqlConnection con = new SqlConnection(ConnectionString);
      con.Open();
      return con;
    }

  }

}
