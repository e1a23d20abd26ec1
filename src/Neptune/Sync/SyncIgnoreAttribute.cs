/*
 * Marker attribute for fields and properties; it carries no data.
 */
using System;

namespace quaritor.Neptune.Sync
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
        public class SyncIgnoreAttribute : Attribute
        {
            public SyncIgnoreAttribute() { }
        }
}
