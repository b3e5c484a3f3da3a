// Stand-in for the dataflow platform's transport (Microsoft.Dataflows.Core.Platform.Transport): the reader
// of a direct query's binary result stream, which the dataflow service stand-in writes.
//
// The result stream, in BinaryWriter's encoding (strings length-prefixed UTF-8):
//   stream    = { (byte)1 resultSet } (byte)0
//   resultSet = (int)fieldCount, fieldCount x (string name, string CLR type full name), { (byte)1 row } (byte)0
//   row       = fieldCount x value
//   value     = (bool)false for a null, or (bool)true and then, by the column's type:
//               Int64 as long, Double as double, String as string, anything else as byte[]: (int)length, bytes
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;

namespace Microsoft.Dataflows.Core.Platform.Transport
{
    /// <summary>
    /// A read-only stream whose Read fills the requested count unless the inner stream ends.
    /// </summary>
    public class ReadWithCertaintyStream : Stream
    {
        private readonly Stream inner;

        public ReadWithCertaintyStream(Stream inner)
        {
            this.inner = inner;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            int read;
            while (total < count && (read = this.inner.Read(buffer, offset + total, count - total)) > 0)
            {
                total += read;
            }

            return total;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Reads the result stream a page (at most pageSize rows) ahead of the caller.
    /// </summary>
    public class PagingDataReader : DbDataReader
    {
        private readonly BinaryReader reader;
        private readonly int pageSize;
        private readonly Queue<object[]> page = new Queue<object[]>();
        private string[] names;
        private Type[] types;
        private object[] current;
        private bool rowsEnded;
        private bool streamEnded;
        private bool hasRows;
        private bool closed;

        public PagingDataReader(Stream stream, int pageSize)
        {
            this.reader = new BinaryReader(stream, Encoding.UTF8);
            this.pageSize = pageSize;
            this.ReadResultSetHeader();
        }

        public override int Depth => 0;

        public override int FieldCount => this.names.Length;

        public override bool HasRows => this.hasRows;

        public override bool IsClosed => this.closed;

        public override int RecordsAffected => -1;

        public override object this[int ordinal] => this.GetValue(ordinal);

        public override object this[string name] => this.GetValue(this.GetOrdinal(name));

        public override bool Read()
        {
            if (this.page.Count == 0)
            {
                this.ReadPage();
            }

            this.current = this.page.Count > 0 ? this.page.Dequeue() : null;
            return this.current != null;
        }

        public override bool NextResult()
        {
            while (!this.rowsEnded)
            {
                this.page.Clear();
                this.ReadPage();
            }

            this.page.Clear();
            return !this.streamEnded && this.ReadResultSetHeader();
        }

        public override void Close()
        {
            this.closed = true;
            this.reader.Dispose();
        }

        public override string GetName(int ordinal) => this.names[ordinal];

        public override int GetOrdinal(string name)
        {
            int ordinal = Array.FindIndex(this.names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return ordinal >= 0 ? ordinal : throw new IndexOutOfRangeException(name);
        }

        public override Type GetFieldType(int ordinal) => this.types[ordinal];

        public override string GetDataTypeName(int ordinal) => this.types[ordinal].Name;

        public override object GetValue(int ordinal) => (this.current ?? throw new InvalidOperationException("No current row."))[ordinal];

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, this.FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = this.GetValue(i);
            }

            return count;
        }

        public override bool IsDBNull(int ordinal) => this.GetValue(ordinal) is DBNull;

        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override byte GetByte(int ordinal) => Convert.ToByte(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override char GetChar(int ordinal) => Convert.ToChar(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override double GetDouble(int ordinal) => Convert.ToDouble(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override float GetFloat(int ordinal) => Convert.ToSingle(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override Guid GetGuid(int ordinal) => (Guid)this.GetValue(ordinal);

        public override short GetInt16(int ordinal) => Convert.ToInt16(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override int GetInt32(int ordinal) => Convert.ToInt32(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override long GetInt64(int ordinal) => Convert.ToInt64(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override string GetString(int ordinal) => Convert.ToString(this.GetValue(ordinal), CultureInfo.InvariantCulture);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => CopyOut((byte[])this.GetValue(ordinal), dataOffset, buffer, bufferOffset, length);

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => CopyOut(this.GetString(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        /// <summary>
        /// Copies part of a value out as GetBytes and GetChars do; with no buffer, the value's length.
        /// </summary>
        private static long CopyOut<T>(T[] value, long dataOffset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null)
            {
                return value.Length;
            }

            int count = (int)Math.Max(0, Math.Min(length, value.Length - dataOffset));
            Array.Copy(value, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        /// <summary>
        /// Reads the marker of the next result set and, when there is one, its columns and first page.
        /// </summary>
        private bool ReadResultSetHeader()
        {
            this.current = null;
            this.streamEnded = this.reader.ReadByte() == 0;
            int fieldCount = this.streamEnded ? 0 : this.reader.ReadInt32();
            this.names = new string[fieldCount];
            this.types = new Type[fieldCount];
            for (int i = 0; i < fieldCount; i++)
            {
                this.names[i] = this.reader.ReadString();
                this.types[i] = Type.GetType(this.reader.ReadString(), true);
            }

            this.rowsEnded = this.streamEnded;
            this.ReadPage();
            this.hasRows = this.page.Count > 0;
            return !this.streamEnded;
        }

        private void ReadPage()
        {
            while (!this.rowsEnded && this.page.Count < this.pageSize)
            {
                if (this.reader.ReadByte() == 0)
                {
                    this.rowsEnded = true;
                    break;
                }

                var row = new object[this.types.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = this.reader.ReadBoolean() ? this.ReadValue(this.types[i]) : DBNull.Value;
                }

                this.page.Enqueue(row);
            }
        }

        private object ReadValue(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int64:
                    return this.reader.ReadInt64();
                case TypeCode.Double:
                    return this.reader.ReadDouble();
                case TypeCode.String:
                    return this.reader.ReadString();
                default:
                    return this.reader.ReadBytes(this.reader.ReadInt32());
            }
        }
    }
}
