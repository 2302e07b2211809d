using System;
using System.Collections;
using System.Linq;
using System.Management.Automation;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The database cmdlets against the MongoDB stand-in, each test in a collection of its own.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a collection of its own.
        /// </summary>
        private readonly string collection = "test" + Guid.NewGuid().ToString("N");

        private object[] Run(string name, params object[] parameters)
        {
            return Shell.Run(name, new object[] { "CollectionName", collection }.Concat(parameters).ToArray());
        }

        private BsonArray All()
        {
            // Find-DBRecords writes a single string holding a JSON array of every match.
            return BsonSerializer.Deserialize<BsonArray>((string)Run("Find-DBRecords", "Condition", "{}").Single());
        }

        [Fact]
        public void InsertTakesJSONOrAHashtableAndGivesTheNewId()
        {
            string id = (string)Run("Insert-DBRecord", "Value", "{\"a\": 1}").Single();
            Run("Insert-DBRecord", "Value", new Hashtable { { "a", 2 } });

            BsonArray all = All();
            Assert.Equal(new BsonArray { 1, 2 }, new BsonArray(all.Select(doc => doc["a"])));
            // The id is written as extended JSON; the first record found is taken to be the first
            // inserted.
            Assert.Equal("{ \"$oid\" : \"" + all[0]["_id"].AsObjectId + "\" }", id);
        }

        [Fact]
        public void FindOneGivesAMatchOrNull()
        {
            Run("Insert-DBRecord", "Value", "{\"a\": 1, \"b\": \"x\"}");

            string found = (string)Run("Find-OneDBRecord", "Condition", "{\"b\": \"x\"}").Single();
            Assert.StartsWith("{ \"_id\" : { \"$oid\" : ", found);
            Assert.EndsWith(", \"a\" : 1, \"b\" : \"x\" }", found);
            // No match gives the text null, while an empty condition writes nothing.
            Assert.Equal("null", Run("Find-OneDBRecord", "Condition", "{\"b\": \"y\"}").Single());
            Assert.Empty(Run("Find-OneDBRecord", "Condition", ""));
        }

        [Fact]
        public void FindGivesEveryMatchAsOneArray()
        {
            Run("Insert-DBRecord", "Value", "{\"a\": 1}");
            Run("Insert-DBRecord", "Value", "{\"a\": 2}");
            Run("Insert-DBRecord", "Value", "{\"a\": 3}");

            var found = BsonSerializer.Deserialize<BsonArray>((string)Run("Find-DBRecords", "Condition", "{\"a\": {\"$gte\": 2}}").Single());
            Assert.Equal(new BsonArray { 2, 3 }, new BsonArray(found.Select(doc => doc["a"])));
        }

        [Fact]
        public void FindObjectsGivesOneHashtableOrAnArray()
        {
            Run("Insert-DBRecord", "Value", "{\"a\": 1, \"b\": true}");
            Run("Insert-DBRecord", "Value", "{\"a\": 2, \"b\": true}");

            // One match gives a Hashtable and several give Hashtable[]; without a condition the
            // cmdlet writes an empty Hashtable.
            var one = (Hashtable)Run("Find-DBRecordObjects", "Hash", new Hashtable { { "a", 2 } }).Single();
            Assert.Equal(2, one["a"]);
            var several = (Hashtable[])Run("Find-DBRecordObjects", "Condition", "{\"b\": true}").Single();
            Assert.Equal(2, several.Length);
            Assert.Empty((Hashtable)Run("Find-DBRecordObjects").Single());
        }

        [Fact]
        public void UpdateChangesTheFirstMatchBySetModeOrAnUpdateDocument()
        {
            Run("Insert-DBRecord", "Value", "{\"a\": 1, \"b\": 1}");
            Run("Insert-DBRecord", "Value", "{\"a\": 1, \"b\": 2}");

            // SetMode arrives as the string "true" and binds as present because it is non-empty,
            // so "false" would bind as present too. Only the first of the two a:1 records changes.
            string result = (string)Run("Update-DBRecord", "Condition", "{\"a\": 1}", "Value", "{\"c\": 5}", "SetMode", "true").Single();
            Assert.Contains("\"n\" : 1, \"updatedExisting\" : true", result);
            // Without SetMode the value is used as an update document, so $inc applies.
            Run("Update-DBRecord", "Condition", new Hashtable { { "b", 2 } }, "Value", "{\"$inc\": {\"a\": 10}}");

            // Convert-HashToJSON drops _id, so the expected text holds no ids.
            Assert.Equal("[{ \"a\" : 1, \"b\" : 1, \"c\" : 5 }, { \"a\" : 11, \"b\" : 2 }]", Shell.One("Convert-HashToJSON", "Value",
                Run("Find-DBRecordObjects", "Condition", "{}").Single()));
            // An empty update value fails inside the cmdlet and reaches the caller wrapped in
            // CmdletInvocationException.
            Assert.Throws<System.Management.Automation.CmdletInvocationException>(
                () => Run("Update-DBRecord", "Condition", "{}", "Value", ""));
        }

        [Fact]
        public void FindAndModifyChangesOneRecordAtMost()
        {
            Run("Insert-DBRecord", "Value", "{\"a\": 1}");
            Run("Insert-DBRecord", "Value", "{\"a\": 1}");
            Run("Insert-DBRecord", "Value", "{\"a\": 2}");

            // FindAndModify writes nothing, and changes only the first of the two a:1 records.
            Assert.Empty(Run("FindAndModify-DBRecords", "Condition", "{\"a\": 1}", "Value", "{\"b\": 2}", "SetMode", true));
            Run("FindAndModify-DBRecords", "Condition", new PSObject(new Hashtable { { "a", 2 } }), "Value", "{\"$set\": {\"c\": 3}}");
            Assert.Equal("[{ \"a\" : 1, \"b\" : 2 }, { \"a\" : 1 }, { \"a\" : 2, \"c\" : 3 }]", Shell.One("Convert-HashToJSON", "Value",
                Run("Find-DBRecordObjects", "Condition", "{}").Single()));
            // An integer condition is neither JSON nor a hashtable and fails inside the cmdlet.
            Assert.Throws<CmdletInvocationException>(() => Run("FindAndModify-DBRecords", "Condition", 5, "Value", "{\"b\": 3}"));
        }

        [Fact]
        public void RemoveTakesItsMatchesAndNothingWithoutAQuery()
        {
            Run("Insert-DBRecord", "Value", "{\"a\": 1}");
            Run("Insert-DBRecord", "Value", "{\"a\": 2}");
            Run("Insert-DBRecord", "Value", "{\"a\": 2}");

            // An empty hashtable and an empty condition must remove nothing, so all three records
            // remain.
            Run("Remove-DBRecords", "Hash", new Hashtable());
            Run("Remove-DBRecords", "Condition", "");
            Assert.Equal(3, All().Count);
            Run("Remove-DBRecords", "Condition", "{\"a\": 2}");
            Assert.Equal(new BsonArray { 1 }, new BsonArray(All().Select(doc => doc["a"])));
        }

        [Fact]
        public void DropRemovesTheCollection()
        {
            Run("Insert-DBRecord", "Value", "{\"a\": 1}");

            Run("Drop-Collection");
            Assert.Empty(All());
            // Dropping a collection that no longer exists must not throw.
            Run("Drop-Collection");
        }
    }
}
