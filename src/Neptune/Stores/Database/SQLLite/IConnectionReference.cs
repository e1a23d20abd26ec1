/*
 * Wraps a replaceable connection of type T that can be opened and closed, with a settable callback
 * that takes the connection.
 */
using System;

namespace quaritor.Neptune.Stores.Database.SQLLite
{
    public interface IConnectionReference<T>
    {
        T Connection { get; }
        Action<T> OnConnectionOpened { get; set; }
        
        void SetConnection(T connection);

        void Open();
        
        void Close();

    }
}
