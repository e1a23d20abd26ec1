/*
 * Process-wide sync settings: Init stores one SyncConfig in a static field, and the internal
 * accessors read straight through it. Init must run before any accessor is used, because each one
 * dereferences that field. Calling Init again replaces the config for every later read.
 */
using System;
using System.Collections.Generic;
using quaritor.Neptune.Pipeline;
using quaritor.Neptune.Store;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using quaritor.Neptune.Sync.Behaviours;


namespace quaritor.Neptune.Sync
{
    public class NeptuneSync
    {
        private static SyncConfig _config;
        internal static IServerInvoker ServerInvoker => _config.ServerInvoker;
        internal static IPayloadInjector PayloadInjector => _config.PayloadInjector;
        internal static Type StoreDeltaType => _config.StoreDeltaType;
        internal static Dictionary<string, string> APIFunctionMap => _config.APIFunctionMap;

        public static SyncConfig Config => _config;

        public static void Init(SyncConfig config)
        {
            _config = config;
        }
    }
}
