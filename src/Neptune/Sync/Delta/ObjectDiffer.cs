/*
 * Walks two object graphs side by side by reflection. For each simple value that differs, it
 * records the right-hand value under a path built from member names and collection indexes. Public
 * instance properties are followed, collections are compared by position, TimestampsDelta values
 * are skipped, and a reference-equality set keeps right-hand objects from being walked twice. A
 * null left side is replaced by an empty instance of the right's type, so a new object reports
 * each non-default member.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using quaritor.Neptune.Sync.DataObjects;
using System.Runtime.CompilerServices;


namespace quaritor.Neptune.Sync.Delta
{
    public static class ObjectDiffer
    {
        public static Dictionary<string, object?> GetDifferences(object left, object right, bool activateComplexType = true)
        {
            var differences = new Dictionary<string, object?>();
            var visited = new HashSet<object>(new ReferenceEqualityComparer());
            // When activateComplexType is false or the right's type is simple, left stays null and
            // the comparison runs against null.
            left = left ?? ActivateComplexType(right.GetType(), activateComplexType);
            CompareObjects(left, right, "", differences, visited, activateComplexType);

            return differences;
        }

        // Custom IEqualityComparer for reference equality
        private class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            /// <summary>
            /// Compares by identity and ignores any Equals override, so two records with equal
            /// values are still each visited.
            /// </summary>
            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                // RuntimeHelpers.GetHashCode returns the identity hash even when the type
                // overrides GetHashCode.
                return obj != null ? RuntimeHelpers.GetHashCode(obj) : 0;
            }
        }
        
        private static void CompareObjects(object left, object right, string currentPath, Dictionary<string, object> differences,
            HashSet<object> visited, bool activateComplexType = true)
        {
            if (left == null && right == null) return;

            // Check for circular references; a null right side is never one
            if (right != null && visited.Contains(right))
            {
                return;
            }

            if (left is TimestampsDelta || right is TimestampsDelta)
            {
                return;
            }
            

            // The type comes from the right side when present, so a removed value is classified by
            // the left's type and recorded as null.
            var type = right?.GetType() ?? left?.GetType();

            // Compare simple types
            if (IsSimpleType(type))
            {
                // Object.Equals handles nulls and boxed values, so two boxed 5s compare equal.
                if (Equals(right, left)) return;
                // Paths are built with a leading dot that is stripped here: .name becomes name,
                // .address.city becomes address.city, and .tags[0] becomes tags[0].
                if (currentPath[0] == '.')
                    currentPath = currentPath.Substring(1);
                differences[currentPath] = right;
            }
            else
            {
                // Only complex right-hand objects enter the set, so one reached again through a
                // cycle or a shared reference is compared only at its first path.
                visited.Add(right);

                // Handle collection types
                if (right is IEnumerable rightEnumerable && !(right is string))
                {
                    // Elements are paired by index, and where right is shorter the extra positions
                    // record null; a dictionary yields KeyValuePair items whose Key and Value are
                    // diffed under paths such as map[0].Key.
                    var leftCollection = (left as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                    var rightCollection = rightEnumerable?.Cast<object>().ToList() ?? new List<object>();

                    // Compare each element in the collection
                    for (int i = 0; i < Math.Max(leftCollection.Count, rightCollection.Count); i++)
                    {
                        var leftItem = i < leftCollection?.Count ? leftCollection[i] : null;
                        var rightItem = i < rightCollection?.Count ? rightCollection[i] : null;
                        CompareObjects(leftItem, rightItem, $"{currentPath}[{i}]", differences, visited);
                    }
                }
                else
                {
                    // Compare properties of the object
                    var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                    foreach (var property in properties)
                    {
                        var leftValue = left != null ? property.GetValue(left) : null;
                        var rightValue = right != null ? property.GetValue(right) : null;
                        var propName = GetPropertyName(property);

                        CompareObjects(leftValue, rightValue, $"{currentPath}.{propName}", differences, visited,
                            activateComplexType);
                    }
                }
            }
        }


        /// <summary>
        /// The name is the SyncProperty name if set, else the JsonProperty name, else the CLR name,
        /// so ModifiedAt with JsonProperty("modified_at") yields modified_at.
        /// </summary>
        public static string GetPropertyName(PropertyInfo prop)
        {
            var jsonAttr = prop.GetCustomAttribute<JsonPropertyAttribute>(true);
            var syncAttr = prop.GetCustomAttribute<SyncPropertyAttribute>(true);

            var syncName = syncAttr?.Name;
            var jsonName = jsonAttr?.PropertyName;
            return syncName ?? jsonName ?? prop.Name;
        }

        private static bool IsSimpleType(Type type)
        {
            if (type == null) return false;
            // Nullable<T> is judged by its underlying type.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                return IsSimpleType(type.GetGenericArguments()[0]);
            }

            return type.IsPrimitive || type.IsEnum ||
                   type == typeof(string) ||
                   type == typeof(decimal) ||
                   type == typeof(DateTime) ||
                   type == typeof(DateTimeOffset) ||
                   type == typeof(TimeSpan) ||
                   type == typeof(Guid);
        }

        // Helper method to activate complex types
        private static object ActivateComplexType(Type type, bool activateComplexType = true)
        {
            if (!activateComplexType)
            {
                return null;
            }

            if (IsSimpleType(type) || type == null)
            {
                return null;
            }

            // Arrays become zero-length arrays; other types need a public parameterless
            // constructor, since Activator.CreateInstance throws otherwise.
            if (type.IsArray)
            {
                return Array.CreateInstance(type.GetElementType(), 0);
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return Activator.CreateInstance(type); // e.g., List<T> instance
            }

            return Activator.CreateInstance(type); // Create an empty instance of the type
        }
    }
}
