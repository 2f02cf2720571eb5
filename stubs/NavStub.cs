// A stand-in for NAV's SQL Server database, for trying and testing this project without one: a small
// TDS server on 127.0.0.1 that answers the stored procedures that NavTransferServiceWithSp calls and
// keeps the sale documents in memory. It is not NAV, runs no SQL and offers no encryption.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public class NavDocument
    {
        public string DocID;
        public bool Closed;
        public List<string> Procedures = new List<string>();
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public List<Dictionary<string, object>> Lines = new List<Dictionary<string, object>>();
    }

    public class NavStub : LoopbackServer
    {
        private static readonly string[] updatingProcedures =
        {
            "Misadex_Web_SaleDoc_UpdateDelivery", "Misadex_Web_SaleDoc_UpdateTexts", "Misadex_Web_SaleDoc_UpdateTransaction",
            "Misadex_Web_SaleDoc_SetPayment", "Misadex_Web_SaleDoc_SetOrderNoFromMyWheels", "Misadex_Web_SaleDoc_CloseOrder"
        };

        /// <summary>
        /// The sale documents by their number. Lock it while the stand-in may be called.
        /// </summary>
        public Dictionary<string, NavDocument> Documents { get; } = new Dictionary<string, NavDocument>();

        public NavStub(int port) : base(port)
        {
        }

        protected override async Task serveAsync(NetworkStream stream)
        {
            var header = new byte[8];
            while (true)
            {
                var message = new MemoryStream();
                do
                {
                    await stream.ReadExactlyAsync(header);
                    var packet = new byte[(header[2] << 8 | header[3]) - 8];
                    await stream.ReadExactlyAsync(packet);
                    message.Write(packet);
                } while ((header[1] & 1) == 0);
                var answer = header[0] switch
                {
                    // PRELOGIN: VERSION, and ENCRYPTION 2 (not supported)
                    0x12 => new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 },
                    0x10 => login(),
                    0x03 => rpc(message.ToArray()),
                    _ => null
                };
                if (answer == null) return;
                var length = answer.Length + 8;
                await stream.WriteAsync(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }.Concat(answer).ToArray());
            }
        }

        private static byte[] login()
        {
            var answer = new MemoryStream();
            var writer = new BinaryWriter(answer);
            // ENVCHANGE: the collation
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            token(writer, 0xAD, body =>
            {
                body.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                bVarChar(body, "NAV stand-in");
                body.Write(new byte[] { 15, 0, 0, 0 });
            });
            done(writer, 0xFD, 0);
            return answer.ToArray();
        }

        private byte[] rpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(reader.ReadInt32() - 4); // ALL_HEADERS
            var procedure = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2)).Replace("[", "").Replace("]", "").Replace("dbo.", "");
            reader.ReadUInt16();
            var parameters = new List<(string Name, bool Output, byte Type, byte[] TypeInfo)>();
            var values = new Dictionary<string, object>();
            while (reader.BaseStream.Position < message.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                var output = (reader.ReadByte() & 1) != 0;
                var type = reader.ReadByte();
                var typeInfo = reader.ReadBytes(type == 0xE7 ? 7 : type == 0x6C ? 3 : 1);
                var length = type == 0xE7 ? reader.ReadUInt16() : reader.ReadByte();
                var data = length == 0xFFFF ? null : reader.ReadBytes(length);
                values[name.TrimStart('@')] = data == null || (type != 0xE7 && length == 0) ? null : type switch
                {
                    0xE7 => Encoding.Unicode.GetString(data),
                    0x26 => length == 8 ? BitConverter.ToInt64(data) : (object)(int)new System.Numerics.BigInteger(data),
                    0x68 => data[0] != 0,
                    0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0),
                    0x6C => new decimal(BitConverter.ToInt32(data, 1), BitConverter.ToInt32(data, 5), BitConverter.ToInt32(data, 9), data[0] == 0, typeInfo[2]),
                    _ => throw new InvalidDataException("TDS type " + type + " is not read here")
                };
                parameters.Add((name, output, type, typeInfo));
            }
            Console.WriteLine("nav " + procedure + " " + string.Join(", ", values.Select(v => v.Key + "=" + v.Value)));

            var answer = new MemoryStream();
            var writer = new BinaryWriter(answer);
            var known = procedure == "Misadex_Web_InsertSaleDocLine" || updatingProcedures.Contains(procedure);
            NavDocument document = null;
            lock (Documents)
            {
                if (procedure == "Misadex_Web_InsertSaleDoc")
                {
                    document = new NavDocument { DocID = "WEB" + (Documents.Count + 1).ToString("D6") };
                    Documents.Add(document.DocID, document);
                    values["DocID"] = document.DocID;
                }
                else if (known)
                    Documents.TryGetValue(values["DocID"] as string ?? "", out document);
                if (document == null)
                {
                    var text = known ? "Sale document " + values["DocID"] + " does not exist." : "Could not find stored procedure '" + procedure + "'.";
                    token(writer, 0xAA, body =>
                    {
                        body.Write(known ? 50000 : 2812);
                        body.Write(new byte[] { 1, 16 }); // state, class
                        body.Write((ushort)text.Length);
                        body.Write(Encoding.Unicode.GetBytes(text));
                        bVarChar(body, "NAV");
                        bVarChar(body, procedure);
                        body.Write(1);
                    });
                    done(writer, 0xFE, 2);
                    return answer.ToArray();
                }
                if (procedure == "Misadex_Web_InsertSaleDocLine")
                {
                    values["LineID"] = (document.Lines.Count + 1) * 10000;
                    document.Lines.Add(values);
                }
                else
                    foreach (var value in values)
                        document.Values[value.Key] = value.Value;
                document.Closed |= procedure == "Misadex_Web_SaleDoc_CloseOrder";
                document.Procedures.Add(procedure);
            }
            for (var ordinal = 0; ordinal < parameters.Count; ordinal++)
            {
                var parameter = parameters[ordinal];
                if (!parameter.Output) continue;
                // RETURNVALUE
                writer.Write((byte)0xAC);
                writer.Write((ushort)ordinal);
                bVarChar(writer, parameter.Name);
                writer.Write((byte)1);
                writer.Write(0);
                writer.Write((ushort)0);
                writer.Write(parameter.Type);
                writer.Write(parameter.TypeInfo);
                var value = values[parameter.Name.TrimStart('@')];
                if (parameter.Type == 0xE7)
                {
                    var text = Encoding.Unicode.GetBytes((string)value);
                    writer.Write((ushort)text.Length);
                    writer.Write(text);
                }
                else
                {
                    writer.Write(parameter.TypeInfo[0]);
                    writer.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, parameter.TypeInfo[0]);
                }
            }
            done(writer, 0xFE, 0);
            return answer.ToArray();
        }

        private static void bVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// Writes a token with a 16-bit length before its body.
        /// </summary>
        private static void token(BinaryWriter writer, byte type, Action<BinaryWriter> write)
        {
            var body = new MemoryStream();
            write(new BinaryWriter(body));
            writer.Write(type);
            writer.Write((ushort)body.Length);
            writer.Write(body.ToArray());
        }

        private static void done(BinaryWriter writer, byte type, ushort status)
        {
            writer.Write(type);
            writer.Write(status);
            writer.Write((ushort)0xE0);
            writer.Write(0L);
        }
    }
}
