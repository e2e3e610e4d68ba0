// Stand-in for Microsoft.Data.SqlClient.SqlParameter and SqlParameterCollection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlParameter : DbParameter
    {
        SqlDbType? _type;

        public SqlParameter() { }
        public SqlParameter(string parameterName, object? value) { ParameterName = parameterName; Value = value; }
        public SqlParameter(string parameterName, SqlDbType dbType) { ParameterName = parameterName; _type = dbType; }
        public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType) { Size = size; }

        /// <summary>
        /// With no explicit type this reads NVarChar whatever Value holds, and setting DbType
        /// leaves it unchanged; SqlClient infers the type from Value and keeps DbType and SqlDbType
        /// in step.
        /// </summary>
        public SqlDbType SqlDbType { get => _type ?? SqlDbType.NVarChar; set => _type = value; }
        internal SqlDbType? ExplicitType => _type;
        // The CLR type an output value is given back as.
        internal Type? ClrType => _type is SqlDbType t ? Values.ClrType(t.ToString()) : Value is null or DBNull ? null : Value.GetType();

        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
#pragma warning disable CS8765
        public override string ParameterName { get; set; } = "";
        public override string SourceColumn { get; set; } = "";
#pragma warning restore CS8765
        public override int Size { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object? Value { get; set; }
        public override byte Precision { get; set; }
        public override byte Scale { get; set; }
        public override void ResetDbType() { _type = null; }
        public override string ToString() => ParameterName;
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        readonly List<SqlParameter> _items = new List<SqlParameter>();

        /// <summary>
        /// A null parameter is added with no check here, unlike SqlClient, which throws
        /// ArgumentNullException.
        /// </summary>
        public SqlParameter Add(SqlParameter value) { _items.Add(value); return value; }
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType) => Add(new SqlParameter(parameterName, sqlDbType));
        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) => Add(new SqlParameter(parameterName, sqlDbType, size));
        public SqlParameter AddWithValue(string parameterName, object? value) => Add(new SqlParameter(parameterName, value));
        public void AddRange(SqlParameter[] values) { _items.AddRange(values); }

        public new SqlParameter this[int index] { get => _items[index]; set => _items[index] = value; }
        /// <summary>
        /// A name that is not found gives index -1 and so an ArgumentOutOfRangeException from List,
        /// unlike SqlClient, which throws IndexOutOfRangeException.
        /// </summary>
        public new SqlParameter this[string parameterName] { get => _items[IndexOf(parameterName)]; set => _items[IndexOf(parameterName)] = value; }

        public override int Count => _items.Count;
        public override object SyncRoot => this;
        public override int Add(object value) { _items.Add((SqlParameter)value); return _items.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v!); }
        public override void Clear() => _items.Clear();
        public override bool Contains(object value) => _items.Contains((SqlParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        public override int IndexOf(object value) => _items.IndexOf((SqlParameter)value);
        public override int IndexOf(string parameterName) =>
            _items.FindIndex(p => Bare(p.ParameterName).Equals(Bare(parameterName), StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => _items.Insert(index, (SqlParameter)value);
        public override void Remove(object value) => _items.Remove((SqlParameter)value);
        public override void RemoveAt(int index) => _items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => _items[index];
        protected override DbParameter GetParameter(string parameterName) => this[parameterName];
        protected override void SetParameter(int index, DbParameter value) => _items[index] = (SqlParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => this[parameterName] = (SqlParameter)value;

        static string Bare(string name) => name.TrimStart('@');
    }
}
