/*
 * Wraps a DbConnection so the store can open and close it. OnConnectionOpened runs right after
 * each successful Open and receives the opened connection.
 */
using System;
using System.Data.Common;

namespace quaritor.Neptune.Stores.Database.SQLLite
{
    /// <summary>
    /// Holds an ADO.NET connection, such as a SqliteConnection, for a NeptuneSQL store.
    /// </summary>
    public class ConnectionReference<T> : IConnectionReference<T> where T : DbConnection
    {
        public T Connection { get; private set; }
        public Action<T> OnConnectionOpened { get; set; }

        public ConnectionReference(T connection)
        {
            SetConnection(connection);
        }

        public void SetConnection(T connection)
        {
            Connection = connection;
        }

        public void Open()
        {
            Connection.Open();
            // Not reached when Open throws, so the callback only sees open connections.
            OnConnectionOpened?.Invoke(Connection);
        }

        public void Close()
        {
            Connection.Close();
        }
    }
}
