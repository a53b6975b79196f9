using System;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using FW5SDK;

namespace FW5Installer
{
    //"installer:///test"
    public class WiXScheme : UrlResolverScheme
    {
        private WixInstaller m_installer;
        public WiXScheme(WixInstaller a_installer)
        {
            m_installer = a_installer;
        }
        public override string[] Scheme()
        {
            return new string[] { "installer" };
        }
        public override async Task<Stream> Resolve(Uri a_uri, UrlResolver.ResolveOptions a_opt)
        {
            return new WiXStream(a_uri, m_installer, a_opt);
        }

        public class WiXStream : MemoryStream
        {
            private Uri m_uri;
            private WixInstaller m_installer;
            private bool m_dirty = true;
            public WiXStream(Uri a_uri, WixInstaller a_installer, UrlResolver.ResolveOptions a_opt)
            {
                m_uri = a_uri;
                m_installer = a_installer;

                // Only read-style opens preload the property value; other opens start with an
                // empty stream.
                if (a_opt.IsSet(UrlResolver.ResolveOptions.OpenIfExists | UrlResolver.ResolveOptions.ReadOnly))
                {
                    // if the version cannot be located, an exception is thrown, we need to catch it or it
                    // will crash the calling thread.
                    try
                    {
                        string strResult = m_installer.GetProperty(m_uri.AbsolutePath.Substring(1)); // skip the leading /

                        Encoding encoding = new UTF8Encoding();
                        byte[] data = encoding.GetBytes(strResult);
    
                        Write(data, 0, data.Length);
                        Position = 0;
                    }
                    catch
                    {
                        // A lookup failure is tolerated only when the caller asked to create the
                        // resource; otherwise the exception goes to the caller.
                        if (!a_opt.IsSet(UrlResolver.ResolveOptions.CreateOrOpen | UrlResolver.ResolveOptions.CreateIfNotExist))
                        {
                            throw;        // not valid to return nothing
                        }
                    }
                }
            }

            public override void Write(byte[] a_buffer, int a_offset, int a_count)
            {
                base.Write(a_buffer, a_offset, a_count);
                m_dirty = true;
            }

            public override void Flush()
            {
                // m_dirty is set at construction and by each write, so the first Flush writes the
                // property back, even unchanged, and later flushes write only what changed since.
                if (!m_dirty)
                    return;
                try
                {
                    byte[] data = this.ToArray();
                    string asString = (new UTF8Encoding()).GetString(data, 0, data.Length);
                    m_installer.SetProperty(m_uri.AbsolutePath.Substring(1), asString);     // skip the leading /.
                    m_dirty = false;
                }
                catch { }
            }
        }
    }
}
