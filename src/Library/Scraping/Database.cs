/*
 * Wraps one SqlConnection, opened in the constructor and shared by every command until disposal,
 * and runs command text as non-queries, scalars or row lists. Only an explicit Dispose closes the
 * connection; the finalizer just marks the object disposed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ZenveMex.Database
{
    public class Database : IDisposable
    {
        private bool _disposed;
        private readonly SqlConnection _connection;

        public Database(string connectionString)
        {
            _connection = new SqlConnection(connectionString);
            _connection.Open();
        }

        public int Execute(string command)
        {
            var c = new SqlCommand(command, _connection);
            return c.ExecuteNonQuery();
        }

        public object GetScalar(string command)
        {
            var c = new SqlCommand(command, _connection);
            return c.ExecuteScalar();
        }

        /// <summary>
        /// Each row becomes a list of FieldCount values converted with as T, so a value of another
        /// type, including DBNull, becomes null. The reader is closed before the list is returned.
        /// </summary>
        public List<List<T>> GetRecords<T>(string command) where T : class
        {
            var result = new List<List<T>>();

            using (var reader = new SqlCommand(command, _connection).ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new List<T>(reader.FieldCount);
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        row.Add(reader.GetValue(i) as T);
                    }
                    result.Add(row);
                }
            }
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing. The finalizer passes false, which
        /// leaves the managed connection untouched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                    _connection.Dispose();

                _disposed = true;
            }
        }
        ~Database()
        {
            Dispose(false);
        }
    }
}
