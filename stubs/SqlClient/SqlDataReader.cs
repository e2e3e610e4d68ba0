// Stand-in for Microsoft.Data.SqlClient.SqlDataReader: reads the result sets a command produced,
// each column typed as SQL Server would type it (int, decimal, DateTime, Guid, bool, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlDataReader : DbDataReader, IAsyncDisposable
    {
        readonly List<ResultSet> _sets;
        readonly int _recordsAffected;
        int _set, _row = -1;
        bool _closed;
        internal event Action? Closed;

        internal SqlDataReader(List<ResultSet> sets, int recordsAffected) { _sets = sets; _recordsAffected = recordsAffected; }

        ResultSet? Current => _set < _sets.Count ? _sets[_set] : null;
        object[] Row => Current != null && _row >= 0 && _row < Current.Rows.Count ? Current.Rows[_row]
            : throw new InvalidOperationException("Invalid attempt to read when no data is present.");

        public override int FieldCount => Current?.Names.Length ?? 0;
        public override bool HasRows => Current?.Rows.Count > 0;
        public override bool IsClosed => _closed;
        public override int RecordsAffected => _recordsAffected;
        public override int Depth => 0;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        /// <summary>
        /// Read and the getters keep working after Close here, unlike SqlClient, which throws
        /// InvalidOperationException on a closed reader.
        /// </summary>
        public override bool Read() => Current != null && ++_row < Current.Rows.Count;
        public override bool NextResult()
        {
            if (_set >= _sets.Count) return false;
            _set++;
            _row = -1;
            return _set < _sets.Count;
        }

        public override void Close()
        {
            if (_closed) return;
            _closed = true;
            Closed?.Invoke();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        public ValueTask DisposeAsync() { Dispose(); return default; }

        public override string GetName(int ordinal) => Current!.Names[ordinal];
        public override int GetOrdinal(string name)
        {
            var names = Current?.Names ?? new string[0];
            int i = Array.IndexOf(names, name);
            if (i < 0) i = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) throw new IndexOutOfRangeException(name);
            return i;
        }
        public override Type GetFieldType(int ordinal) => Current!.Types[ordinal];
        public override string GetDataTypeName(int ordinal) => Values.TSqlName(GetFieldType(ordinal));

        public override object GetValue(int ordinal) => Row[ordinal];
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }
        public override bool IsDBNull(int ordinal) => Row[ordinal] is DBNull;

        object NotNull(int ordinal)
        {
            var v = Row[ordinal];
            if (v is DBNull) throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values.");
            return v;
        }

        /// <summary>
        /// These getters convert with Convert, so GetInt32 on a long value or GetBoolean on a
        /// string succeeds here, whereas SqlClient throws InvalidCastException unless the column
        /// already has the matching type.
        /// </summary>
        public override bool GetBoolean(int ordinal) => NotNull(ordinal) is string s ? s == "1" || bool.Parse(s) : Convert.ToBoolean(NotNull(ordinal), CultureInfo.InvariantCulture);
        public override byte GetByte(int ordinal) => Convert.ToByte(NotNull(ordinal), CultureInfo.InvariantCulture);
        public override char GetChar(int ordinal) => Convert.ToChar(NotNull(ordinal), CultureInfo.InvariantCulture);
        public override short GetInt16(int ordinal) => Convert.ToInt16(NotNull(ordinal), CultureInfo.InvariantCulture);
        public override int GetInt32(int ordinal) => Convert.ToInt32(NotNull(ordinal), CultureInfo.InvariantCulture);
        public override long GetInt64(int ordinal) => Convert.ToInt64(NotNull(ordinal), CultureInfo.InvariantCulture);
        public override float GetFloat(int ordinal) => Convert.ToSingle(NotNull(ordinal), CultureInfo.InvariantCulture);
        public override double GetDouble(int ordinal) => Convert.ToDouble(NotNull(ordinal), CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(NotNull(ordinal), CultureInfo.InvariantCulture);
        public override string GetString(int ordinal) => Values.AsString(NotNull(ordinal))!;
        public override DateTime GetDateTime(int ordinal) =>
            NotNull(ordinal) is DateTime d ? d : Values.AsDate(NotNull(ordinal)) ?? throw new InvalidCastException("Not a date: " + NotNull(ordinal));
        public override Guid GetGuid(int ordinal) => NotNull(ordinal) is Guid g ? g : Guid.Parse(Values.AsString(NotNull(ordinal))!);

        public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
        {
            var bytes = (byte[])Values.FromDb(NotNull(ordinal), typeof(byte[]));
            if (buffer == null) return bytes.Length;
            int n = (int)Math.Max(0, Math.Min(length, bytes.Length - dataOffset));
            Array.Copy(bytes, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
        {
            var chars = GetString(ordinal).ToCharArray();
            if (buffer == null) return chars.Length;
            int n = (int)Math.Max(0, Math.Min(length, chars.Length - dataOffset));
            Array.Copy(chars, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

        public override DataTable GetSchemaTable()
        {
            var t = new DataTable("SchemaTable");
            t.Columns.Add("ColumnName", typeof(string));
            t.Columns.Add("ColumnOrdinal", typeof(int));
            t.Columns.Add("ColumnSize", typeof(int));
            t.Columns.Add("NumericPrecision", typeof(short));
            t.Columns.Add("NumericScale", typeof(short));
            t.Columns.Add("DataType", typeof(Type));
            t.Columns.Add("DataTypeName", typeof(string));
            t.Columns.Add("AllowDBNull", typeof(bool));
            t.Columns.Add("IsKey", typeof(bool));
            t.Columns.Add("IsUnique", typeof(bool));
            t.Columns.Add("IsAutoIncrement", typeof(bool));
            t.Columns.Add("IsReadOnly", typeof(bool));
            t.Columns.Add("IsLong", typeof(bool));
            t.Columns.Add("IsRowVersion", typeof(bool));
            t.Columns.Add("IsAliased", typeof(bool));
            t.Columns.Add("IsExpression", typeof(bool));
            t.Columns.Add("BaseColumnName", typeof(string));
            t.Columns.Add("BaseTableName", typeof(string));
            // Size, precision, scale, key and base table entries are fixed here (-1, null, false),
            // and every column allows null, unlike SqlClient, which fills them from the server's
            // column metadata.
            for (int i = 0; i < FieldCount; i++)
                t.Rows.Add(GetName(i), i, -1, DBNull.Value, DBNull.Value, GetFieldType(i), GetDataTypeName(i),
                    true, false, false, false, false, false, false, false, false, GetName(i), DBNull.Value);
            return t;
        }
    }
}
