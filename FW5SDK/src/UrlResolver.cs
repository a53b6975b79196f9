/*
 * Maps URI text to streams and offers reading, writing and existence checks as methods marked for
 * JSON-RPC. Each scheme name is tied to a resolve function. open turns the text into a Uri, picks
 * that function by the Uri's scheme and waits for its stream, and exists, getResource and
 * setResource all build on open. UrlResolverScheme can split one scheme among hosts by the Uri's
 * host. FileResolver serves "file" from the local disk, choosing create-or-open or read-only from
 * the options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RenneRa;

namespace FW5SDK
{
    /// <summary>
    /// Opens resources by URI through the schemes registered on it; a plain path is a file
    /// relative to the program's folder.
    /// </summary>
    public class UrlResolver : JsonRpcService
    {
        /// <summary>
        /// Each value is a single bit, so options combine with | and are tested with IsSet.
        /// </summary>
        [Flags]
        public enum ResolveOptions
        {
            OpenIfExists = 1,
            ReadOnly = 2,
            CreateOrOpen = 4,
            CreateIfNotExist = 8
        }

        /// <summary>
        /// Keys are scheme names matched exactly against Uri.Scheme, and every accessor locks the
        /// dictionary before touching it.
        /// </summary>
        private Dictionary<string, Func<Uri, ResolveOptions, Task<Stream>>> m_schemes = new Dictionary<string, Func<Uri, ResolveOptions, Task<Stream>>>();

        public UrlResolver(string a_sessionId = "", string a_ns = "RESOLVER") : base(a_sessionId, a_ns)
        {
        }

        public void AddScheme(UrlResolverScheme a_scheme)
        {
            // Each name the scheme lists gets the same Resolve delegate, and a name already
            // registered is replaced.
            foreach (string l_name in a_scheme.Scheme())
                AddScheme(l_name, a_scheme.Resolve);
        }

        public void AddScheme(string a_scheme, Func<Uri, ResolveOptions, Task<Stream>> a_resolve)
        {
            lock (m_schemes)
                m_schemes[a_scheme] = a_resolve;
        }

        public void RemoveScheme(string a_scheme)
        {
            lock (m_schemes)
                m_schemes.Remove(a_scheme);
        }

        private Stream open(string a_uri, ResolveOptions a_opt)
        {
            Uri l_uri;
            // The pattern needs two or more scheme characters before the colon, so a drive path
            // such as "C:\data\a.json" goes to the path branch, where Path.Combine keeps the
            // rooted path and it becomes a file URI.
            Match l_scheme = Regex.Match(a_uri, "^([a-zA-Z][a-zA-Z0-9+.-]+):");
            // Without a scheme, leading slashes are trimmed so "/conf/a.json" resolves under the
            // program's folder rather than the drive root.
            if (l_scheme.Success)
                l_uri = new Uri(a_uri);
            else
                l_uri = new Uri(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, a_uri.TrimStart('/', '\\'))));

            Func<Uri, ResolveOptions, Task<Stream>> l_resolve;
            lock (m_schemes)
            {
                // An unregistered scheme raises JSON-RPC error -32000 before any resolve function
                // runs.
                if (!m_schemes.TryGetValue(l_uri.Scheme, out l_resolve))
                    throw new JsonRpcException(-32000, "No scheme registered for " + a_uri, null);
            }
            // Run apart from the caller's synchronization context, so a scheme that awaits cannot
            // deadlock a caller on the UI thread.
            return Task.Run(() => l_resolve(l_uri, a_opt)).GetAwaiter().GetResult();
        }

        [JsonRpcMethod]
        public bool exists(string a_uri)
        {
            try
            {
                // A missing file or unknown scheme throws into the catch, so every failure reads
                // as false, and an opened stream is disposed at once.
                using (Stream l_stream = open(a_uri, ResolveOptions.OpenIfExists | ResolveOptions.ReadOnly))
                    return l_stream != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [JsonRpcMethod]
        public string getResource(string a_uri)
        {
            // Passing true makes FromStream dispose the stream after reading it.
            return FromStream(open(a_uri, ResolveOptions.OpenIfExists | ResolveOptions.ReadOnly), true);
        }

        /// <summary>
        /// "hson:" reads the resource as JSON with comments and drops them.
        /// </summary>
        public string getResourceFilter(string a_uri, string a_filter)
        {
            string l_text = getResource(a_uri);
            // Group 1 matches quoted strings, which are kept whole, so in "\"a//b\" // note" only
            // the trailing comment is dropped.
            if (a_filter == "hson:")
                l_text = Regex.Replace(l_text, "(\"(?:\\\\.|[^\"\\\\])*\")|//[^\\n]*|/\\*[\\s\\S]*?\\*/", m => m.Groups[1].Success ? m.Value : "");
            return l_text;
        }

        /// <summary>
        /// Replaces the resource's content with a_content and flushes it, which stores it.
        /// </summary>
        [JsonRpcMethod]
        public bool setResource(string a_uri, string a_content)
        {
            using (Stream l_stream = open(a_uri, ResolveOptions.CreateOrOpen))
            {
                byte[] l_data = new UTF8Encoding(false).GetBytes(a_content);
                // Truncating first means shorter content leaves no tail of the old bytes, and the
                // encoder writes no byte order mark.
                l_stream.SetLength(0);
                l_stream.Write(l_data, 0, l_data.Length);
                l_stream.Flush();
            }
            return true;
        }

        /// <summary>
        /// The whole content as UTF-8 text, whatever the stream's position.
        /// </summary>
        public static string FromStream(Stream a_stream, bool a_dispose)
        {
            // A stream that cannot seek is read from its current position instead.
            if (a_stream.CanSeek)
                a_stream.Position = 0;
            // A byte order mark is detected if present, and leaveOpen is the inverse of a_dispose.
            using (StreamReader l_reader = new StreamReader(a_stream, Encoding.UTF8, true, 1024, !a_dispose))
                return l_reader.ReadToEnd();
        }
    }

    public static class ResolveOptionsExtensions
    {
        /// <summary>
        /// True when any of a_bits is set.
        /// </summary>
        public static bool IsSet(this UrlResolver.ResolveOptions a_opt, UrlResolver.ResolveOptions a_bits)
        {
            // For example, CreateOrOpen alone passes a test against CreateOrOpen |
            // CreateIfNotExist.
            return (a_opt & a_bits) != 0;
        }
    }

    public abstract class UrlResolverScheme
    {
        protected List<UrlResolverHost> m_hosts = new List<UrlResolverHost>();

        public abstract string[] Scheme();

        public void addHost(UrlResolverHost a_host)
        {
            m_hosts.Add(a_host);
        }

        /// <summary>
        /// Hands the URI to the host whose names hold the URI's host.
        /// </summary>
        public virtual Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            // Hosts are tried in addHost order, and the first whose list holds the Uri's host
            // wins.
            foreach (UrlResolverHost l_host in m_hosts)
            {
                if (Array.IndexOf(l_host.Host(), a_uri.Host) >= 0)
                    return l_host.Resolve(a_uri, a_opt);
            }
            throw new FileNotFoundException("No host for " + a_uri.AbsoluteUri);
        }
    }

    public abstract class UrlResolverHost
    {
        public abstract string[] Host();

        public abstract Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt);
    }

    /// <summary>
    /// The "file" scheme: opens the URI's local path.
    /// </summary>
    public class FileResolver : UrlResolverScheme
    {
        public override string[] Scheme()
        {
            return new string[] { "file" };
        }

        public override Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            // Either create flag opens read-write and creates the file if absent; any other
            // options open read-only and throw FileNotFoundException for a missing file.
            if (a_opt.IsSet(UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.CreateIfNotExist))
                return Task.FromResult<Stream>(new FileStream(a_uri.LocalPath, FileMode.OpenOrCreate, FileAccess.ReadWrite));
            return Task.FromResult<Stream>(new FileStream(a_uri.LocalPath, FileMode.Open, FileAccess.Read));
        }
    }
}
