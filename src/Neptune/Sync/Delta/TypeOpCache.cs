/*
 * Holds two shared static tables keyed by Type, one mapping to sets of MemberInfo and one to sets
 * of names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace quaritor.Neptune.Sync.Delta
{
	public static class TypeOpCache
	{
		public static Dictionary<Type, HashSet<MemberInfo>> SyncIgnoreMembers = new Dictionary<Type, HashSet<MemberInfo>>();

		public static Dictionary<Type, HashSet<string>> SyncIgnoreNames = new Dictionary<Type, HashSet<string>>();
	}
}
