using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace MongoWebOrders.Data
{
    /// <summary>
    /// A web order as stored in the MongoDB collection WebOrders.
    /// </summary>
    public class MongoWebOrder
    {
        public ObjectId Id { get; set; }
        public string DebtorId { get; set; }
        public string DocumentNumber { get; set; }
        public int DocumentType { get; set; }
        public string NavOrderNo { get; set; }
        public bool Transferring { get; set; }
        public DateTime? TransferredToNav { get; set; }
        public string ExternalDocumentNumber { get; set; }
        public long MwNumericOrderId { get; set; }
        public DateTime? BidExpiryDate { get; set; }
        public string SalesMan { get; set; }
        public string Supplier { get; set; }
        public DateTime? DirectDeliveryDate { get; set; }
        public bool NeutralShipping { get; set; }
        public bool UseStandardPrices { get; set; }
        public string DeliveryName { get; set; }
        public string DeliveryName2 { get; set; }
        public string DeliveryAddress { get; set; }
        public string DeliveryAddress2 { get; set; }
        public string DeliveryZipcode { get; set; }
        public string DeliveryCity { get; set; }
        public string DeliveryCountry { get; set; }
        public string DeliveryMessage { get; set; }
        public string Email { get; set; }
        public string OrderedBy { get; set; }
        public string Reference { get; set; }
        public List<string> Remarks { get; set; } = new List<string>();
        public string PaymentType { get; set; }
        public DateTime? PaymentDateTime { get; set; }
        public string TransactionId { get; set; }
        public decimal? PrePaidAmount { get; set; }
        public DeliveryAccuracy AgreedDeliveryDateAccuracy { get; set; }
        public DateTime? AgreedDeliveryDate { get; set; }
        public List<MongoWebOrderLine> OrderLines { get; set; } = new List<MongoWebOrderLine>();
        public List<Trail> Trail { get; set; } = new List<Trail>();
    }

    public class Trail
    {
        public Trail(string code, string text)
        {
            Code = code;
            Text = text;
        }

        public string Code { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Explicit values keep stored numbers stable. Do not renumber existing members.
    /// </summary>
    public enum LineType
    {
        ItemLine = 1,
        ItemFeeLine = 2,
        TextLine = 3
    }

    /// <summary>
    /// LineId, LineNo and LineType must stay the first members: MongoWebOrderLineSerializer reads
    /// them in this order.
    /// </summary>
    public class MongoWebOrderLine
    {
        public string LineId { get; set; }
        public int LineNo { get; set; }
        public LineType LineType { get; set; }
        public string ItemId { get; set; }
        public decimal Quantity { get; set; }
        public string CarId { get; set; }
        public string Description { get; set; }
        public string ParentLineId { get; set; }
        public int? ParentLineNo { get; set; }
        public decimal SalesPrice { get; set; }
        public decimal CostPrice { get; set; }
    }

    public class MongoWebFreightLine : MongoWebOrderLine { }
    public class MongoWebFeeLine : MongoWebOrderLine { }
    public class MongoWebAccessoryLine : MongoWebOrderLine { }
    public class MongoWebItemLine : MongoWebOrderLine { }
    public class MongoWebRimItemLine : MongoWebItemLine { }
    public class MongoWebTyreItemLine : MongoWebItemLine { }
    public class MongoWebMountingItemLine : MongoWebItemLine { }
    public class MongoWebItemFeeLine : MongoWebOrderLine { }
    public class MongoWebSetLine : MongoWebOrderLine { }
    public class MongoWebTextLine : MongoWebOrderLine { }
}
