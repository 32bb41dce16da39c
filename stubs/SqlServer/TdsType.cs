// Stand-in for SQL Server: the TDS types that the stand-in reads from System.Data.SqlClient's RPC
// parameters and writes into result sets and output values.
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using Npgsql.Schema;

namespace SqlServer
{
    /// <summary>
    /// One TYPE_INFO: the type byte, its length in bytes (0xFFFF: PLP, nvarchar(max)) and, for
    /// decimals, precision and scale.
    /// </summary>
    public class TdsType
    {
        private static readonly byte[] _collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime _baseDate = new DateTime(1900, 1, 1);
        private byte _id;
        private int _length;
        private byte _precision;
        private byte _scale;

        public TdsType(byte id, int length, byte precision, byte scale)
        {
            _id = id;
            _length = length;
            _precision = precision;
            _scale = scale;
        }

        /// <summary>
        /// The type a PostgreSQL column is sent as; an unconstrained numeric takes the largest
        /// scale among its values.
        /// </summary>
        public static TdsType ForColumn(NpgsqlDbColumn column, int valueScale)
        {
            Type type = column.DataType;
            if (type == typeof(short) || type == typeof(int) || type == typeof(long))
                return new TdsType(0x26, type == typeof(short) ? 2 : type == typeof(int) ? 4 : 8, 0, 0);
            if (type == typeof(bool))
                return new TdsType(0x68, 1, 0, 0);
            if (type == typeof(float) || type == typeof(double))
                return new TdsType(0x6D, type == typeof(float) ? 4 : 8, 0, 0);
            // Decimals always go out with precision 38, where SQL Server sends the column's
            // declared precision.
            if (type == typeof(decimal))
                return new TdsType(0x6A, 17, 38, (byte)Math.Min(38, column.NumericScale ?? valueScale));
            // Dates and timestamps all go out as the 8-byte datetime type, whose time part is
            // rounded to 1/300 second, where SQL Server sends date and datetime2 columns under
            // their own types.
            if (type == typeof(DateTime) || type == typeof(DateOnly))
                return new TdsType(0x6F, 8, 0, 0);
            if (type == typeof(Guid))
                return new TdsType(0x24, 16, 0, 0);
            int size = type == typeof(string) ? column.ColumnSize ?? 0 : 0;
            // Any other column type is sent as nvarchar text of its value, as nvarchar(max) when
            // the width is unknown or over 4000 characters.
            return new TdsType(0xE7, size > 0 && size <= 4000 ? size * 2 : 0xFFFF, 0, 0);
        }

        public static TdsType Read(BinaryReader reader)
        {
            byte id = reader.ReadByte();
            switch (id)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
                    return new TdsType(id, reader.ReadByte(), 0, 0);
                case 0x6A: case 0x6C:
                    return new TdsType(id, reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                case 0xE7: case 0xA7:
                    TdsType text = new TdsType(id, reader.ReadUInt16(), 0, 0);
                    reader.ReadBytes(_collation.Length);
                    return text;
                // Parameter types outside this list, such as varbinary or datetime2, are refused,
                // where SQL Server accepts them.
                default:
                    throw new NotSupportedException(String.Format("TDS type 0x{0:X2} is not served", id));
            }
        }

        public void WriteInfo(BinaryWriter writer)
        {
            writer.Write(_id);
            if (_id == 0xE7 || _id == 0xA7)
            {
                writer.Write((ushort)_length);
                writer.Write(_collation);
                return;
            }
            writer.Write((byte)_length);
            if (_id == 0x6A || _id == 0x6C)
            {
                writer.Write(_precision);
                writer.Write(_scale);
            }
        }

        /// <summary>
        /// Reads a parameter's value as the text PostgreSQL takes for an untyped value; null for NULL.
        /// </summary>
        public string ReadValue(BinaryReader reader)
        {
            if (_id == 0xE7 || _id == 0xA7)
            {
                byte[] bytes;
                if (_length == 0xFFFF)
                {
                    if (reader.ReadUInt64() == UInt64.MaxValue)
                        return null;
                    MemoryStream chunks = new MemoryStream();
                    for (int chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
                        chunks.Write(reader.ReadBytes(chunk));
                    bytes = chunks.ToArray();
                }
                else
                {
                    int length = reader.ReadUInt16();
                    if (length == 0xFFFF)
                        return null;
                    bytes = reader.ReadBytes(length);
                }
                // Varchar parameters are decoded as Latin-1 whatever their collation, where SQL
                // Server uses the collation's code page.
                return (_id == 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
            }

            int size = reader.ReadByte();
            if (size == 0)
                return null;
            byte[] value = reader.ReadBytes(size);
            switch (_id)
            {
                case 0x26:
                    return (size == 1 ? value[0] : size == 2 ? BitConverter.ToInt16(value) : size == 4 ? BitConverter.ToInt32(value) : BitConverter.ToInt64(value)).ToString(CultureInfo.InvariantCulture);
                case 0x68:
                    return value[0] != 0 ? "true" : "false";
                case 0x6D:
                    return size == 4 ? BitConverter.ToSingle(value).ToString("R", CultureInfo.InvariantCulture) : BitConverter.ToDouble(value).ToString("R", CultureInfo.InvariantCulture);
                case 0x6A: case 0x6C:
                    string digits = new BigInteger(value.AsSpan(1), true).ToString().PadLeft(_scale + 1, '0');
                    return (value[0] == 0 ? "-" : "") + (_scale == 0 ? digits : digits.Insert(digits.Length - _scale, "."));
                case 0x6F:
                    return _baseDate.AddDays(BitConverter.ToInt32(value)).AddMilliseconds(BitConverter.ToUInt32(value, 4) / 0.3).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                default:
                    return new Guid(value).ToString();
            }
        }

        public void WriteValue(BinaryWriter writer, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (_id == 0xE7 || _id == 0xA7)
            {
                byte[] bytes = isNull ? null : (_id == 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetBytes(Text(value));
                if (_length != 0xFFFF)
                {
                    writer.Write(isNull ? (ushort)0xFFFF : (ushort)bytes.Length);
                }
                else if (isNull)
                {
                    writer.Write(UInt64.MaxValue);
                }
                else
                {
                    writer.Write((long)bytes.Length);
                    if (bytes.Length > 0)
                        writer.Write(bytes.Length);
                }
                if (bytes != null)
                    writer.Write(bytes);
                if (_length == 0xFFFF && !isNull)
                    writer.Write(0);
                return;
            }

            if (isNull)
            {
                writer.Write((byte)0);
                return;
            }
            writer.Write((byte)_length);
            switch (_id)
            {
                case 0x26:
                    writer.Write(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)), 0, _length);
                    break;
                case 0x68:
                    writer.Write(Convert.ToBoolean(value, CultureInfo.InvariantCulture));
                    break;
                case 0x6D:
                    if (_length == 4)
                        writer.Write(Convert.ToSingle(value, CultureInfo.InvariantCulture));
                    else
                        writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                case 0x6A: case 0x6C:
                    decimal number = Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), _scale);
                    writer.Write((byte)(number < 0 ? 0 : 1));
                    byte[] magnitude = new byte[_length - 1];
                    BigInteger.Parse(Math.Abs(number).ToString("F" + _scale, CultureInfo.InvariantCulture).Replace(".", "")).TryWriteBytes(magnitude, out _, true);
                    writer.Write(magnitude);
                    break;
                case 0x6F:
                    DateTime date = value is DateOnly ? ((DateOnly)value).ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    writer.Write((int)(date.Date - _baseDate).TotalDays);
                    writer.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    writer.Write((value is Guid ? (Guid)value : Guid.Parse(Text(value))).ToByteArray());
                    break;
            }
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
