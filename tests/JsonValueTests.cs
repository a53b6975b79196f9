/*
 * Tests JsonValue parsing, stringifying, array editing and enumeration. Parsing then compact
 * stringifying must give back the input text. Malformed or truncated input must throw and must not
 * hang. Number output must not depend on the thread's culture. Arrays are edited in place through
 * push, pop, shift, unshift and splice, which return new lengths or the removed values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using JBusType;
using Xunit;

namespace Systems.Tests
{
    public class JsonValueTests
    {
        [Theory]
        [InlineData("{\"a\":1,\"b\":[\"x\",true,false,2.5],\"c\":{\"d\":\"q\\\"\\\\\\/\\n\\t\"}}")]
        [InlineData("[1,2,255]")]
        [InlineData("[-1,300,\"s\"]")]
        [InlineData("\"\\u00e9\\u0001\"")]
        [InlineData("{\"k\\\"ey\":[1,null],\"n\":null}")]
        public void ParseStringifyRoundTrip(string a_text)
        {
            Assert.Equal(a_text.Replace("\\u00e9", "\u00e9"), JsonValue.parse(a_text).stringify(false));
        }

        [Fact]
        public async Task ParseReadsTypesEscapesAndPrettyOutput()
        {
            // The same two-element shape changes type with its values: "[1,2]" parses as Binary,
            // but one element of 256 makes it an Array.
            Assert.Equal(json_t.Binary, JsonValue.parse("[1,2]").getType());
            Assert.Equal(json_t.Array, JsonValue.parse("[1,256]").getType());
            Assert.Equal(json_t.Number, JsonValue.parse("3.0").getType());
            Assert.Equal(1.5e-3, (double)JsonValue.parse("1.5e-3"));
            // The surrogate-pair escapes decode into the two UTF-16 units of one code point, not
            // two separate characters.
            Assert.Equal("\ud83d\ude00", (string)JsonValue.parse("\"\\ud83d\\ude00\""));
            // Pretty output breaks lines with "\r" alone, indents four spaces per level and writes
            // ": " after keys.
            Assert.Equal("{\r    \"a\": [\r        1,\r        \"b\"\r    ]\r}", JsonValue.parse("{\"a\":[1,\"b\"]}").stringify(true));
            Assert.Throws<System.Exception>(() => JsonValue.parse("\"open"));
            Assert.Throws<System.Exception>(() => JsonValue.parse("[1 2]"));
            // Each truncated input runs on a worker task that must finish within 5000 ms, so a
            // parser stuck at end of input fails the test instead of hanging it; awaiting the task
            // then rethrows the assertion's own failure.
            foreach (string cut in new[] { "-", "[1.", "{\"a\":2e", "[" })
            {
                Task parsing = Task.Run(() => Assert.ThrowsAny<Exception>(() => JsonValue.parse(cut)));
                Assert.Same(parsing, await Task.WhenAny(parsing, Task.Delay(5000)));
                await parsing;
            }
            Assert.Equal(3.0, new JSON(3).asNumberFloat());

            // de-DE writes decimals with a comma, so "[2.5]" coming back unchanged shows number
            // output ignores the culture; finally restores the culture because later tests run on
            // this thread.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("[2.5]", JsonValue.parse("[2.5]").stringify(false));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ArrayEditing()
        {
            JsonValue arr = new JsonValue(json_t.Array);
            // Trace: push gives [a,b,c] and returns 3; unshift gives [z,a,b,c] and returns 4; pop
            // returns c, shift returns z, leaving [a,b].
            Assert.Equal(3, arr.push("a", "b", "c"));
            Assert.Equal(4, arr.unshift("z"));
            Assert.Equal("c", (string)arr.pop());
            Assert.Equal("z", (string)arr.shift());
            // A start of -1 counts from the end, so "b" is removed and x, y go in its place; the
            // removed items come back as an array.
            JsonValue removed = arr.splice(-1, 1, "x", "y");
            Assert.Equal("[\"b\"]", removed.stringify(false));
            Assert.Equal("[\"a\",\"x\",\"y\"]", arr.stringify(false));
            arr[2] = arr[0];
            Assert.Equal("[\"a\",\"x\",\"a\"]", arr.stringify(false));
        }

        [Fact]
        public void EnumeratesObjectsAsPairsAndArraysAsValues()
        {
            var keys = new List<string>();
            // Enumerating an object yields jsonPair items in key order as written, while
            // enumerating an array yields the elements themselves.
            foreach (jsonPair pair in JsonValue.parse("{\"a\":\"1\",\"b\":[\"2\"]}"))
                keys.Add(pair.key + "=" + pair.value.stringify(false));
            Assert.Equal(new[] { "a=\"1\"", "b=[\"2\"]" }, keys);

            var items = new List<string>();
            foreach (JsonValue item in JsonValue.parse("[\"x\",\"y\"]"))
                items.Add((string)item);
            Assert.Equal(new[] { "x", "y" }, items);

            JsonValue nul = new JsonValue(json_t.Null);
            // Adding a keyed value to a Null value turns it into an object.
            nul.Add("k", "v");
            Assert.Equal("{\"k\":\"v\"}", nul.stringify(false));
        }
    }
}
