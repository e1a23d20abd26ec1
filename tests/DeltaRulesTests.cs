/*
 * Tests for the delta helpers. ObjectDiffer turns two objects into path-keyed changes, and
 * TimestampsDelta.Merge combines per-key times. DeltaLib.UpdateSourceDelta takes each field from
 * whichever delta has the newer time. JsonPathPopulator writes path-keyed values back into an
 * object. DeltaProcessUtils.ProcessItems builds deltas only for items whose synced members
 * changed, and UpdateByQuery renders one SQL update per change. Shape gives the differ and the
 * populator a JSON-named member, a member with both names, an unnamed member, a nested object and
 * a list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using quaritor.Neptune.Sync;
using quaritor.Neptune.Sync.Behaviours;
using quaritor.Neptune.Sync.DataObjects;
using quaritor.Neptune.Sync.Delta;
using quaritor.Neptune.Sync.Remote;
using quaritor.Example;
using Xunit;

namespace quaritor.Neptune.Tests
{
    public class DeltaRulesTests
    {
        public class Part
        {
            [JsonProperty("label")]
            public string Label { get; set; }
        }

        public class Shape
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            /// <summary>
            /// The differ keys this member by its sync name (see the expected "sync_name"). The
            /// populator test addresses it by its JSON name.
            /// </summary>
            [SyncProperty("sync_name"), JsonProperty("json_name")]
            public string Both { get; set; }

            /// <summary>
            /// Count has no attribute and is equal on both sides, so it never shows up in a
            /// difference set.
            /// </summary>
            public int Count { get; set; }
            /// <summary>
            /// Child starts non-null so the tests can fill it with the nested initializer Child = {
            /// Label = "c" }.
            /// </summary>
            public Part Child { get; set; } = new Part();
            public List<Part> Parts { get; set; } = new List<Part>();
        }

        [Fact]
        public void ObjectDifferNamesNestedMembersCollectionItemsAndSyncOrJsonNames()
        {
            var left = new Shape { Name = "a", Both = "x", Count = 1, Parts = { new Part { Label = "p0" }, new Part { Label = "p1" } } };
            var right = new Shape { Name = "b", Both = "y", Count = 1, Child = { Label = "c" }, Parts = { new Part { Label = "p0" }, new Part { Label = "changed" }, new Part { Label = "new" } } };

            var differences = ObjectDiffer.GetDifferences(left, right);

            // Worked case: Name a→b gives "name", and Both x→y gives "sync_name". Child's label
            // goes from null to c as "Child.label", where the segment keeps the member name and
            // the leaf uses the JSON name. Parts[0] is equal and left out, Parts[1] changed, and
            // Parts[2] exists only on the right, so it is reported with its value.
            Assert.Equal(new Dictionary<string, object>
            {
                { "name", "b" }, { "sync_name", "y" }, { "Child.label", "c" }, { "Parts[1].label", "changed" }, { "Parts[2].label", "new" },
            }, differences);
            // When the right-hand nested object is null, its members are reported with null
            // values.
            Assert.Equal(new Dictionary<string, object> { { "Child.label", null } }, ObjectDiffer.GetDifferences(new Shape { Child = { Label = "c" } }, new Shape { Child = null }));
        }

        [Fact]
        public void MergeKeepsTheLargerTimestampOfEachKey()
        {
            var left = new TimestampsDelta { { "a", 5 }, { "b", 2 } };
            var right = new TimestampsDelta { { "a", 3 }, { "c", 9 } };

            // For "a", 5 beats 3. "b" and "c" each exist on one side only, so both are kept as
            // they are.
            Assert.Equal(new TimestampsDelta { { "a", 5 }, { "b", 2 }, { "c", 9 } }, left.Merge(right));
            // Merge returns a new set and leaves the left operand with its two entries.
            Assert.Equal(2, left.Count);
        }

        [Fact]
        public void UpdateSourceDeltaTakesNewerFieldsAndKeepsTheOldOnATie()
        {
            var source = new StoreDelta { ModifiedAt = 5 };
            source.SetChange("x", "old");
            source.SetTimeStamp("x", 5);
            source.SetChange("y", "kept");
            source.SetTimeStamp("y", 5);
            var update = new StoreDelta { ModifiedAt = 6 };
            update.SetChange("x", "new");
            update.SetTimeStamp("x", 6);
            update.SetChange("y", "tie");
            update.SetTimeStamp("y", 5);
            update.SetChange("z", "added");
            update.SetTimeStamp("z", 1);

            // Per field: x has 6 > 5, so the update wins. For y the times tie at 5, so the source
            // keeps "kept". z is missing from the source, so it is added with its time of 1.
            DeltaLib.UpdateSourceDelta(source, update);

            Assert.Equal(new Dictionary<string, object> { { "x", "new" }, { "y", "kept" }, { "z", "added" } }, source.Updates);
            Assert.Equal(new TimestampsDelta { { "x", 6 }, { "y", 5 }, { "z", 1 } }, source.UnixTimeStamps);
            // ModifiedAt is raised to the update's 6.
            Assert.Equal(6, source.ModifiedAt);
        }

        [Fact]
        public void JsonPathPopulatorSetsPathsCreatesMissingStepsAndSkipsNulls()
        {
            var target = new Shape { Name = "a", Both = "x", Child = null, Parts = { new Part { Label = "p0" } } };

            // "Child.label" creates the missing Child, and "Parts[1]" appends a second element.
            // The null for json_name is skipped, so Both stays "x". "missing" matches no member
            // and is ignored without an exception.
            JsonPathPopulator.PopulateObjectWithJsonPaths(new Dictionary<string, object>
            {
                { "name", "b" }, { "Child.label", "c" }, { "Parts[0].label", "q0" }, { "Parts[1].label", "q1" }, { "json_name", null }, { "missing", 1 },
            }, target);

            Assert.Equal(("b", "x", "c"), (target.Name, target.Both, target.Child.Label));
            Assert.Equal(new[] { "q0", "q1" }, target.Parts.Select(p => p.Label));
        }

        /// <summary>
        /// Draft carries both a JSON name and SyncIgnore, so only the ignore marker can explain its
        /// absence from a delta.
        /// </summary>
        public class DraftItem : TodoItem
        {
            [SyncIgnore, JsonProperty("draft")]
            public string Draft { get; set; }
        }

        [Fact]
        public void SyncIgnoreMembersNeverReachADelta()
        {
            TestSupport.InitSync(new LambdaServerInvoker());
            // The arguments are the current items, the previously stored items and the existing
            // deltas. n2 differs only in Draft, so only n1, which has no stored copy, yields a
            // delta.
            var deltas = DeltaProcessUtils.ProcessItems(
                new List<DraftItem> { new DraftItem { NId = "n1", Text = "t", Draft = "d" }, new DraftItem { NId = "n2", Text = "u", Draft = "new" } },
                new List<DraftItem> { new DraftItem { NId = "n2", Text = "u", Draft = "old" } }, new List<IStoreDelta>());

            var delta = Assert.Single(deltas);
            // Delta ids take the form table name, hyphen, nid.
            Assert.Equal("TodoItem-n1", delta.Id);
            Assert.DoesNotContain("draft", delta.Updates.Keys);
            // A null list of existing deltas is accepted, and a new item still gets a delta.
            Assert.Single(DeltaProcessUtils.ProcessItems(new List<TodoItem> { new TodoItem { NId = "n3", Text = "v" } }, new List<TodoItem>(), null));
        }

        [Fact]
        public void UpdateByQueryWritesOneUpdatePerChange()
        {
            var delta = new StoreDelta { Id = "TodoItem-n1", TableName = "TodoItem" };
            delta.SetChange("count", 3);
            delta.SetChange("size", 4);

            var query = new ProcessReturnDeltasForCommitBehaviour().UpdateByQuery<TodoItem>(delta);

            // Each change becomes its own UPDATE statement ending in a semicolon, in the order the
            // changes were set.
            Assert.Equal("UPDATE TodoItem SET count = 3 WHERE nid = TodoItem-n1;UPDATE TodoItem SET size = 4 WHERE nid = TodoItem-n1;", query);
        }
    }
}
