/*
 * Declares two enums: MongoInventoryKind is written to JSON by member name, and DeliveryAccuracy
 * keeps fixed integer values.
 */
using Newtonsoft.Json;

namespace MongoWebOrders.Data
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum MongoInventoryKind
    {
        Local,
        Cheap,
        Fast,
        Best
    }

    public enum DeliveryAccuracy
    {
        Na = 0,
        Approx = 1,
        After = 2,
        Before = 3,
        Normal = 4,
        Exact = 5
    }
}
