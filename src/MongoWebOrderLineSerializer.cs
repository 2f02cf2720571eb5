/*
 * Reads and writes order lines stored in MongoDB as their concrete line classes. On read,
 * Deserialize peeks at the start of the document through a reader bookmark to get an optional "_t"
 * discriminator and the LineType integer. It then rewinds and hands the whole document to the
 * class map serializer of the chosen subclass. A known discriminator wins over LineType, untyped
 * documents are picked by LineType, and anything else falls back to the MongoWebOrderLine class
 * map. On write, the runtime type's name selects the matching subclass serializer.
 */
using System;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoWebOrders.Data
{
    /// <summary>
    /// Class map serializer for MongoWebOrderLine that dispatches to the class maps of its
    /// subclasses; the class map passed in is used only for lines that no subclass claims.
    /// </summary>
    public class MongoWebOrderLineSerializer : BsonClassMapSerializer<MongoWebOrderLine>
    {
        public MongoWebOrderLineSerializer(BsonClassMap classMap) : base(classMap)
        {
        }

        /// <summary>
        /// Example: a document {_t:"MongoWebTyreItemLine", LineId, LineNo, LineType} goes to the
        /// tyre line serializer whatever its LineType. An untyped document whose LineType is
        /// TextLine reaches the default case with a null discriminator and is read as
        /// MongoWebTextLine.
        /// </summary>
        public override MongoWebOrderLine Deserialize(BsonDeserializationContext context,
            BsonDeserializationArgs args)
        {
            // This only peeks: the reader is back at the document start afterwards, so every
            // branch below reads the full document.
            var identificationInfo = getIdentificationInformation(context);

            var isTypedObject = !string.IsNullOrWhiteSpace(identificationInfo.Item1);
            var discriminator = identificationInfo.Item1;
            var lineType = identificationInfo.Item2;

            // Untyped documents whose LineType is neither ItemLine, ItemFeeLine nor TextLine go to
            // the base class map for MongoWebOrderLine.
            if (!isTypedObject && lineType != (int)LineType.ItemLine &&
                lineType != (int)LineType.ItemFeeLine && lineType != (int)LineType.TextLine)
                return base.Deserialize(context, args);
            // A null discriminator matches no case in a C# string switch and takes default. Each
            // case builds a fresh serializer from its subclass's registered class map and reads
            // the whole document with it.
            switch (discriminator)
            {
                case "MongoWebFreightLine":
                    return new BsonClassMapSerializer<MongoWebFreightLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebFreightLine)))
                        .DeserializeClass(context);
                case "MongoWebFeeLine":
                    return new BsonClassMapSerializer<MongoWebFeeLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebFeeLine)))
                        .DeserializeClass(context);
                case "MongoWebAccessoryLine":
                    return new BsonClassMapSerializer<MongoWebAccessoryLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebAccessoryLine)))
                        .DeserializeClass(context);
                case "MongoWebItemLine":
                    return new BsonClassMapSerializer<MongoWebItemLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebItemLine)))
                        .DeserializeClass(context);
                case "MongoWebRimItemLine":
                    return new BsonClassMapSerializer<MongoWebRimItemLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebRimItemLine)))
                        .DeserializeClass(context);
                case "MongoWebTyreItemLine":
                    return new BsonClassMapSerializer<MongoWebTyreItemLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebTyreItemLine)))
                        .DeserializeClass(context);
                case "MongoWebMountingItemLine":
                    return new BsonClassMapSerializer<MongoWebMountingItemLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebMountingItemLine)))
                        .DeserializeClass(context);
                case "MongoWebItemFeeLine":
                    return new BsonClassMapSerializer<MongoWebItemFeeLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebItemFeeLine)))
                        .DeserializeClass(context);
                case "MongoWebSetLine":
                    return new BsonClassMapSerializer<MongoWebSetLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebSetLine)))
                        .DeserializeClass(context);
                case "MongoWebTextLine":
                    return new BsonClassMapSerializer<MongoWebTextLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebTextLine)))
                        .DeserializeClass(context);
                default:
                    // Reached for untyped item, item fee and text lines, and for typed documents whose
                    // "_t" value has no case here.
                    return getLineFromLineType(context, lineType);
            }
        }

        /// <summary>
        /// Writes each line through the class map of its exact runtime type, looked up by the
        /// type's simple name.
        /// </summary>
        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args,
            MongoWebOrderLine value)
        {
            var writer = context.Writer;
            // A null line becomes a BSON null rather than an empty document.
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            switch (value.GetType().Name)
            {
                case "MongoWebFreightLine":
                    new BsonClassMapSerializer<MongoWebFreightLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebFreightLine)))
                        .Serialize(context, args,
                            (MongoWebFreightLine)value);
                    break;
                case "MongoWebFeeLine":
                    new BsonClassMapSerializer<MongoWebFeeLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebFeeLine)))
                        .Serialize(context, args,
                            (MongoWebFeeLine)value);
                    break;
                case "MongoWebAccessoryLine":
                    new BsonClassMapSerializer<MongoWebAccessoryLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebAccessoryLine)))
                        .Serialize(context, args,
                            (MongoWebAccessoryLine)value);
                    break;
                case "MongoWebItemLine":
                    new BsonClassMapSerializer<MongoWebItemLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebItemLine)))
                        .Serialize(context, args,
                            (MongoWebItemLine)value);
                    break;
                case "MongoWebRimItemLine":
                    new BsonClassMapSerializer<MongoWebRimItemLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebRimItemLine)))
                        .Serialize(context, args,
                            (MongoWebRimItemLine)value);
                    break;
                case "MongoWebTyreItemLine":
                    new BsonClassMapSerializer<MongoWebTyreItemLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebTyreItemLine)))
                        .Serialize(context, args,
                            (MongoWebTyreItemLine)value);
                    break;
                case "MongoWebMountingItemLine":
                    new BsonClassMapSerializer<MongoWebMountingItemLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebMountingItemLine)))
                        .Serialize(context, args,
                            (MongoWebMountingItemLine)value);
                    break;
                case "MongoWebItemFeeLine":
                    new BsonClassMapSerializer<MongoWebItemFeeLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebItemFeeLine)))
                        .Serialize(context, args,
                            (MongoWebItemFeeLine)value);
                    break;
                case "MongoWebSetLine":
                    new BsonClassMapSerializer<MongoWebSetLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebSetLine)))
                        .Serialize(context, args,
                            (MongoWebSetLine)value);
                    break;
                case "MongoWebTextLine":
                    new BsonClassMapSerializer<MongoWebTextLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebTextLine)))
                        .Serialize(context, args,
                            (MongoWebTextLine)value);
                    break;
                // Any type without a case throws here and cannot be written, including a plain
                // MongoWebOrderLine or a further subclass of a listed line.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }


        /// <summary>
        /// Returns the "_t" value, or null when the first element is not "_t", together with
        /// LineType. It relies on a fixed element order: "_t", LineId, LineNo, LineType for typed
        /// documents, and a string element, LineNo, LineType for untyped ones.
        /// </summary>
        private static Tuple<string, int> getIdentificationInformation(BsonDeserializationContext context)
        {
            // The bookmark is taken before the document start so that ReturnToBookmark undoes
            // every read done here.
            var bookmark = context.Reader.GetBookmark();
            context.Reader.ReadStartDocument();
            var isTyped = context.Reader.ReadName(Utf8NameDecoder.Instance) == "_t";
            // Reads the first element's value as a string even when that element is not "_t". This
            // consumes it so the reads below start at the next element, so that value must be a
            // BSON string.
            var discriminator = context.Reader.ReadString();
            if (!isTyped)
                discriminator = null;
            var lineType = getLineType(context, isTyped);
            // Without rewinding, the chosen serializer would start reading after LineType instead
            // of at the document start.
            context.Reader.ReturnToBookmark(bookmark);
            return Tuple.Create(discriminator, lineType);
        }

        /// <summary>
        /// Picks the subclass from LineType for documents with no usable discriminator; other
        /// values fall back to this serializer's own class map.
        /// </summary>
        private MongoWebOrderLine getLineFromLineType(BsonDeserializationContext context, int lineType)
        {
            switch (lineType)
            {
                case (int)LineType.ItemLine:
                    return new BsonClassMapSerializer<MongoWebItemLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebItemLine)))
                        .DeserializeClass(context);
                case (int)LineType.ItemFeeLine:
                    return new BsonClassMapSerializer<MongoWebItemFeeLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebItemFeeLine)))
                        .DeserializeClass(context);
                case (int)LineType.TextLine:
                    return new BsonClassMapSerializer<MongoWebTextLine>(
                            BsonClassMap.LookupClassMap(typeof(MongoWebTextLine)))
                        .DeserializeClass(context);
            }

            // DeserializeClass on this class map builds a MongoWebOrderLine. This is the path for
            // typed documents with an unlisted "_t" and a LineType outside the three cases.
            return DeserializeClass(context);
        }

        /// <summary>
        /// Consumes the elements after the first one, up to LineType. The named reads check element
        /// names, so a document that orders its elements differently throws instead of returning a
        /// wrong value.
        /// </summary>
        private static int getLineType(BsonDeserializationContext context, bool isTyped)
        {
            // In typed documents LineId follows "_t"; untyped documents already consumed their
            // first element in the caller.
            if (isTyped) context.Reader.ReadString("LineId");
            context.Reader.ReadInt32("LineNo");
            return context.Reader.ReadInt32("LineType");
        }
    }
}
