/*
 * Partial store class, generic over its connection type. This part holds the connection reference,
 * a store-result observer, static logging hooks and a command queue. Connection reads through the
 * reference on every access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using quaritor.Mediation.CommandPattern;
using quaritor.Neptune.Store;

namespace quaritor.Neptune.Stores.Database.SQLLite
{
    public partial class NeptuneSQL<T> : INeptuneStore, ICommit, IGet, IDelete, IGetNIds
    {
        private IConnectionReference<T> _connectionReference;

        public EventSubjectController<StoreResult> StoreObserver { get; private set; }

        public T Connection => _connectionReference.Connection;

        /// <summary>
        /// Defaults to a no-op, so informational messages are dropped until a caller assigns a
        /// handler.
        /// </summary>
        private static Action<string> _log = msg => { };
        public static Action<string> Log
        {
            get => _log;
            set => _log = value;
        }

        /// <summary>
        /// Static, so replacing it affects every instance that shares the same type argument.
        /// </summary>
        private static Action<string> _logError = Logger.Error;
        public static Action<string> LogError
        {
            get => _logError;
            set => _logError = value;
        }
        /// <summary>
        /// Combines the response's error code and error message with the caller's message into one
        /// error line.
        /// </summary>
        private void OnError(IResponseDTO response, string message)
        {
            LogError($"SQLLiteConnectionInteface.Error: Code[{response.ErrorCode}] responseMessage[{response.ErrorMessage}] Message[{message}]");
        }

        public readonly CommandQueue Queue = new CommandQueue();
        private readonly object _queueLock = new object();
    }
}
