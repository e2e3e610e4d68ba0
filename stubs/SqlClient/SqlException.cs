// Stand-in for Microsoft.Data.SqlClient.SqlException, SqlError and SqlErrorCollection: errors of the SQLite-backed client
// carry the SQL Server error number that comes closest.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlException : DbException
    {
        internal SqlException(string message, int number, Exception? inner) : base(message, inner)
        {
            Number = number;
            Errors = new SqlErrorCollection(new SqlError(number, message));
        }

        public int Number { get; }
        public SqlErrorCollection Errors { get; }
        /// <summary>
        /// Class, State, LineNumber, Procedure and Server are fixed values (16, 1, 1, empty), and
        /// Errors holds exactly one error, unlike SqlClient, which takes all of them from the
        /// server's messages.
        /// </summary>
        public byte Class => 16;
        public byte State => 1;
        public int LineNumber => 1;
        public string Procedure => "";
        public string Server => "";
        public override string Source => "Core Microsoft SqlClient Data Provider";

        internal static SqlException From(SqliteException e, string? sql)
        {
            string m = e.Message;
            int number = e.SqliteErrorCode switch
            {
                5 or 6 => 1222,                                   // busy / locked: lock request time out
                19 when m.Contains("UNIQUE") || m.Contains("PRIMARY KEY") => 2627,
                19 when m.Contains("NOT NULL") => 515,
                19 => 547,
                _ when m.Contains("no such table") => 208,
                _ when m.Contains("no such column") => 207,
                _ when m.Contains("syntax error") => 102,
                _ => 50000
            };
            return new SqlException(sql == null ? m : m + "\n" + sql, number, e);
        }
    }

    public sealed class SqlError
    {
        internal SqlError(int number, string message) { Number = number; Message = message; }
        public int Number { get; }
        public string Message { get; }
        public byte Class => 16;
        public byte State => 1;
        public int LineNumber => 1;
        public string Procedure => "";
        public string Server => "";
        public string Source => "Core Microsoft SqlClient Data Provider";
        public override string ToString() => "Microsoft.Data.SqlClient.SqlError: " + Message;
    }

    public sealed class SqlErrorCollection : ICollection, IEnumerable<SqlError>
    {
        readonly List<SqlError> _errors = new List<SqlError>();
        internal SqlErrorCollection(params SqlError[] errors) { _errors.AddRange(errors); }
        public int Count => _errors.Count;
        public SqlError this[int index] => _errors[index];
        public object SyncRoot => this;
        public bool IsSynchronized => false;
        public void CopyTo(Array array, int index) => ((ICollection)_errors).CopyTo(array, index);
        public IEnumerator GetEnumerator() => _errors.GetEnumerator();
        IEnumerator<SqlError> IEnumerable<SqlError>.GetEnumerator() => _errors.GetEnumerator();
    }
}
