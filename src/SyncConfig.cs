/*
 * Settings for sync, validated in the constructor. All four arguments must be non-null, the delta
 * type must implement IStoreDelta, and the function map must hold both the sync-table resolver key
 * and the query-table key. Fields are assigned only after every check passes, so a failing check
 * throws before any state is set.
 */
using System;
using System.Collections.Generic;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;

public class SyncConfig
{
   public Type StoreDeltaType;
   public IServerInvoker ServerInvoker;
   public IPayloadInjector PayloadInjector;
   /// <summary>
   /// This initialiser is replaced by the constructor argument, which must not be null.
   /// </summary>
   public Dictionary<string, string> APIFunctionMap = new Dictionary<string, string>();

   public SyncConfig(IServerInvoker serverInvoker, IPayloadInjector payloadInjector, Type storeDeltaType, 
                     Dictionary<string, string> apiFunctionMap)
   {
      EnsureNotNull(serverInvoker, nameof(serverInvoker));
      EnsureNotNull(payloadInjector, nameof(payloadInjector));
      EnsureNotNull(storeDeltaType, nameof(storeDeltaType));
      EnsureNotNull(apiFunctionMap, nameof(apiFunctionMap));
      EnsureDeltaType(storeDeltaType);
      // Runs after the null checks, so ContainsKey is never called on a null map.
      ValidateApiFunctionMap(apiFunctionMap);

      StoreDeltaType = storeDeltaType;
      ServerInvoker = serverInvoker;
      PayloadInjector = payloadInjector;
      APIFunctionMap = apiFunctionMap;
   }

   private void EnsureNotNull(object obj, string name)
   {
      if (obj == null) {
         throw new ArgumentNullException($"The {name} cannot be null");
      }
   }

   private void EnsureDeltaType(Type storeDeltaType)
   {
      // IsAssignableFrom also accepts IStoreDelta itself and any interface that extends it.
      if (!typeof(IStoreDelta).IsAssignableFrom(storeDeltaType)) {
         throw new ArgumentException("The type passed in must implement the IStoreDelta interface");
      }
   }

   private static void ValidateApiFunctionMap(Dictionary<string, string> apiFunctionMap)
   {
      EnsureMapKey(apiFunctionMap, RemoteServiceResolver<IStoreDelta>.SYNC_TABLE_RESOLVER_ID);
      EnsureMapKey(apiFunctionMap, RemoteServiceQuery.SYNC_QUERY_TABLE_ID);
   }

   private static void EnsureMapKey(Dictionary<string, string> apiFunctionMap, string key)
   {
      if (!apiFunctionMap.ContainsKey(key)) {
         throw new ArgumentException($"ApiFunctionMap must contain the key {key}");
      }
   }
}
