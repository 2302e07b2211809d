using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Xunit;

namespace Tests
{
    public class ConvertTests
    {
        [Fact]
        public void JSONToHashTakesAnObjectOrAnArrayOfObjects()
        {
            var hash = (Hashtable)Shell.One("Convert-JSONToHash", "Value", "{\"a\": 1, \"b\": \"x\"}");
            Assert.Equal(1, hash["a"]);
            Assert.Equal("x", hash["b"]);

            // An array of objects gives Hashtable[] rather than a single Hashtable.
            var array = (Hashtable[])Shell.One("Convert-JSONToHash", "Value", "[{\"a\": 1}, {\"a\": 2}]");
            Assert.Equal(new object[] { 1, 2 }, new[] { array[0]["a"], array[1]["a"] });

            // The failure may reach the caller as any RuntimeException subtype.
            Assert.ThrowsAny<RuntimeException>(() => Shell.Run("Convert-JSONToHash", "Value", "neither"));
        }

        [Fact]
        public void ArrayToJSONGivesAnArrayAlways()
        {
            Assert.Equal("[\"a\", \"b\"]", Shell.One("Convert-ArrayToJSON", "Value", new List<string> { "a", "b" }));
            // A single string still becomes a one-element array, and no value gives [].
            Assert.Equal("[\"one\"]", Shell.One("Convert-ArrayToJSON", "Value", "one"));
            Assert.Equal("[]", Shell.One("Convert-ArrayToJSON"));
        }

        [Fact]
        public void HashToJSONDropsIdsAndSkipsWhatIsNoHashtable()
        {
            var hash = new Hashtable { { "_id", 7 }, { "a", 1 } };
            Assert.Equal("{ \"a\" : 1 }", Shell.One("Convert-HashToJSON", "Value", hash));
            Assert.Equal("[{ \"a\" : 1 }]", Shell.One("Convert-HashToJSON", "Value", new[] { hash }));
            // Items that are not hashtables are skipped, and a PSObject is unwrapped to its
            // hashtable.
            Assert.Equal("[{ \"a\" : 1 }]", Shell.One("Convert-HashToJSON", "Value", new object[] { "text", new PSObject(hash) }));
            Assert.Equal("[]", Shell.One("Convert-HashToJSON", "Value", new object[0]));
            // A value that is neither a hashtable nor an array writes nothing at all.
            Assert.Empty(Shell.Run("Convert-HashToJSON", "Value", 5));
        }

        [Fact]
        public void StringToJSONQuotesTheText()
        {
            Assert.Equal("\"say \\\"hi\\\"\"", Shell.One("Convert-StringToJSON", "Value", "say \"hi\""));
            Assert.Equal("\"\"", Shell.One("Convert-StringToJSON"));
        }

        [Fact]
        public void ConvertToJSONWritesArraysByHandAndNullWithoutAValue()
        {
            var value = new object[] { new Dictionary<string, int> { { "a", 1 } }, "x", null, new object[] { true } };
            // Objects are written compactly, but array items are joined with ", ".
            Assert.Equal("[{\"a\":1}, \"x\", null, [true]]", Shell.One("ConvertTo-JSON", "Value", value));
            Assert.Equal("[1, 2]", Shell.One("ConvertTo-JSON", "Value", new[] { 1, 2 }));
            // Without a value the output is the text null.
            Assert.Equal("null", Shell.One("ConvertTo-JSON"));
        }
    }
}
