/*
 * Tests for SyncConfig construction and NeptuneSync.Init. Init stores the given config as the
 * global one. The constructor rejects null arguments, a delta type it does not accept, and a
 * function map that lacks any of the required keys.
 */
using System;
using System.Collections.Generic;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Remote;
using quaritor.Example;
using Xunit;

namespace quaritor.Neptune.Tests
{
    public class SyncConfigTests
    {
        [Fact]
        public void InitTakesAValidConfigAndRefusesBadOnes()
        {
            var invoker = new LambdaServerInvoker();
            var injector = new PlainPayloadInjector();
            // StoreDelta is accepted as the delta type.
            var config = new SyncConfig(invoker, injector, typeof(StoreDelta), TestSupport.FunctionMap());
            NeptuneSync.Init(config);
            Assert.Same(config, NeptuneSync.Config);

            Assert.Throws<ArgumentNullException>(() => new SyncConfig(null, injector, typeof(StoreDelta), TestSupport.FunctionMap()));
            Assert.Throws<ArgumentNullException>(() => new SyncConfig(invoker, null, typeof(StoreDelta), TestSupport.FunctionMap()));
            Assert.Throws<ArgumentNullException>(() => new SyncConfig(invoker, injector, null, TestSupport.FunctionMap()));
            Assert.Throws<ArgumentNullException>(() => new SyncConfig(invoker, injector, typeof(StoreDelta), null));
            // DeltaDTO is refused as the delta type with an ArgumentException rather than a
            // null-argument error.
            Assert.Throws<ArgumentException>(() => new SyncConfig(invoker, injector, typeof(DeltaDTO), TestSupport.FunctionMap()));
            foreach (var key in TestSupport.FunctionMap().Keys)
            {
                // A fresh map is built for each key, so exactly one key is missing per attempt.
                var map = TestSupport.FunctionMap();
                map.Remove(key);
                var refused = Assert.Throws<ArgumentException>(() => new SyncConfig(invoker, injector, typeof(StoreDelta), map));
                // The error message names the missing key.
                Assert.Contains(key, refused.Message);
            }
        }
    }
}
