/*
 * Tests for the SDK layer: URL resolution, events, resolve options, version numbers and app
 * configuration. MemHost and MemScheme form an in-memory resolver plugin. Resolve hands out a
 * stream preloaded with the stored text, and Flush stores the stream's text back under the URI
 * path. The resolver test combines the file scheme, this plugin and a delegate scheme, and reaches
 * the resolver both directly and through its RPC namespace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using FW5SDK;
using JBusType;
using JsonRpcEvents;
using RenneRa;
using Xunit;
using Opt = FW5SDK.UrlResolver.ResolveOptions;

namespace Systems.Tests
{
    public class MemHost : UrlResolverHost
    {
        public Dictionary<string, string> Values = new Dictionary<string, string>();

        public override string[] Host() { return new[] { "mem" }; }

        public override Task<Stream> Resolve(Uri a_uri, Opt a_opt)
        {
            return Task.FromResult<Stream>(new MemStream(this, a_uri.AbsolutePath, a_opt));
        }

        class MemStream : MemoryStream
        {
            MemHost m_host;
            string m_key;

            public MemStream(MemHost a_host, string a_key, Opt a_opt)
            {
                m_host = a_host;
                m_key = a_key;
                // A missing key opens only when CreateOrOpen is among the options, and then it
                // starts as empty text.
                if (!a_host.Values.ContainsKey(a_key) && !a_opt.IsSet(Opt.CreateOrOpen))
                    throw new FileNotFoundException(a_key);
                byte[] data = Encoding.UTF8.GetBytes(a_host.Values.ContainsKey(a_key) ? a_host.Values[a_key] : "");
                // Writing the preloaded text leaves the stream position at its end.
                Write(data, 0, data.Length);
            }

            /// <summary>
            /// Writes reach the dictionary only here; the write test expects the new text under its
            /// path once setResource returns.
            /// </summary>
            public override void Flush() { m_host.Values[m_key] = UrlResolver.FromStream(this, false); }
        }
    }

    public class MemScheme : UrlResolverScheme
    {
        public MemScheme(MemHost a_host) { addHost(a_host); }

        public override string[] Scheme() { return new[] { "test" }; }
    }

    public class SdkTests
    {
        [Fact]
        public void UrlResolverReadsFilesSchemesAndHosts()
        {
            string sid = Guid.NewGuid().ToString();
            var resolver = new UrlResolver(sid, "RESOLVER");
            resolver.AddScheme(new FileResolver());
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sdk-test");
            Directory.CreateDirectory(dir);
            // The file holds line and block comments that the "hson:" filter is expected to strip;
            // the compact output escapes forward slashes as \/.
            File.WriteAllText(Path.Combine(dir, "a.hson"), "{\n // note\n \"u\": \"http://x\", /* block */ \"n\": 1\n}");

            // Both a leading-slash path under the base directory and an absolute file URI reach
            // the same file.
            Assert.True(resolver.exists("/sdk-test/a.hson"));
            Assert.True(resolver.exists(new Uri(Path.Combine(dir, "a.hson")).AbsoluteUri));
            Assert.False(resolver.exists("/sdk-test/none.hson"));
            Assert.Equal("{\"u\":\"http:\\/\\/x\",\"n\":1}", JsonValue.parse(resolver.getResourceFilter("/sdk-test/a.hson", "hson:")).stringify(false));

            var host = new MemHost();
            host.Values["/k"] = "v1";
            resolver.AddScheme(new MemScheme(host));
            resolver.AddScheme("fn", (uri, opt) => Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes(uri.AbsolutePath))));
            Assert.Equal("v1", resolver.getResource("test://mem/k"));
            Assert.Equal("/p/q", resolver.getResource("fn:///p/q"));
            Assert.False(resolver.exists("test://other/k"));

            Assert.True(resolver.setResource("test://mem/new", "written"));
            Assert.Equal("written", host.Values["/new"]);
            // The resolver built with the RESOLVER namespace also answers through the session
            // handler, writing and then reading the same memory key.
            Assert.True((bool)Handler.GetSessionHandler(sid).JCall("RESOLVER.setResource", "test://mem/k", "v2"));
            Assert.Equal("v2", (string)Handler.GetSessionHandler(sid).JCall("RESOLVER.getResource", "test://mem/k"));

            // After removal, exists reports false and getResource throws JsonRpcException.
            resolver.RemoveScheme("fn");
            Assert.False(resolver.exists("fn:///p/q"));
            Assert.Throws<JsonRpcException>(() => resolver.getResource("fn:///p/q"));
        }

        [Fact]
        public void EventsReachListenersOfTheirNameAndSession()
        {
            string sid = Guid.NewGuid().ToString();
            var heard = new List<string>();
            // A client without a namespace listens on the full name; one built with "NS" hears
            // "done" as NS.done; the client in another session hears nothing.
            new JsonRpcEventClient(sid).Listen("A.done", v => { heard.Add("A:" + (string)v); return true; });
            new JsonRpcEventClient(sid, "NS").Listen("done", v => { heard.Add("NS:" + (string)v); return true; });
            new JsonRpcEventClient(Guid.NewGuid().ToString()).Listen("A.done", v => { heard.Add("other"); return true; });

            Handler h = Handler.GetSessionHandler(sid);
            Assert.True((bool)h.JCall("EVENT.Emit", "A.done", "1"));
            Assert.True((bool)h.JCall("EVENT.Emit", "NS.done", "2"));
            // Emit reports false when no listener in the session matches the name.
            Assert.False((bool)h.JCall("EVENT.Emit", "B.done", "3"));
            Assert.Equal(new[] { "A:1", "NS:2" }, heard);
        }

        [Fact]
        public void ResolveOptionsIsSetMeansAnyBit()
        {
            // Each check passes when the receiver shares a bit with the mask; CreateOrOpen shares
            // none with OpenIfExists | ReadOnly.
            Assert.True(Opt.ReadOnly.IsSet(Opt.OpenIfExists | Opt.ReadOnly));
            Assert.False(Opt.CreateOrOpen.IsSet(Opt.OpenIfExists | Opt.ReadOnly));
        }

        [Fact]
        public void VersionParsesAndCompares()
        {
            // Missing parts become zero, and parts compare as numbers, so 10 beats 9. Surrounding
            // spaces are trimmed, equal versions are not less, and non-numeric parts throw
            // FormatException.
            Assert.Equal("1.2.0.0", new FW5SDK.Version("1.2").ToString());
            Assert.True(new FW5SDK.Version("1.10.0.0") > new FW5SDK.Version(1, 9, 9, 9));
            Assert.True(new FW5SDK.Version(" 2.0.0.1 ") < new FW5SDK.Version(2, 0, 0, 2));
            Assert.False(new FW5SDK.Version("3.0.0.0") < new FW5SDK.Version(3, 0, 0, 0));
            Assert.Throws<FormatException>(() => new FW5SDK.Version("a.b"));
        }

        [Fact]
        public void AppConfigKeepsValuesAndReadsAppMode()
        {
            // AppConfig is static and process-wide, so the key names are unique to this test; a
            // missing key reads as empty text.
            AppConfig.set("sdk-test-key", "v");
            Assert.True(AppConfig.exists("sdk-test-key"));
            Assert.Equal("v", (string)AppConfig.get("sdk-test-key"));
            Assert.Equal("", (string)AppConfig.get("sdk-test-missing"));

            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appmode.json");
            // The file is deleted first so a leftover appmode.json cannot change the empty result.
            File.Delete(path);
            Assert.Equal(0, AppConfig.loadAppMode().Count());
            File.WriteAllText(path, "{\"headless\":true}");
            Assert.True((bool)AppConfig.loadAppMode()["headless"]);
            File.Delete(path);
        }
    }
}
