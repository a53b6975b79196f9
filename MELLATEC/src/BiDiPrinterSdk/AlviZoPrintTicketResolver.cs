/*
 * Maps a URI to an in-memory stream holding one named extra setting of a print ticket, using the
 * URI path minus its first character as the key. The stream starts filled with that setting's
 * UTF-8 text and rewinds to the start. On Flush it writes its whole contents back through
 * SetExtraSetting.
 */
using System;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Markup;

namespace BiDiPrinterSdk
{
	public class AlviZoPrintTicketResolver
	{
		public AlviZoPrintTicketResolver (PrintTicketHelper.PrintTicket a_printTicket)
		{
			m_printTicket = a_printTicket;
		}

		public async Task<Stream> resolvePrintTicket (Uri a_uri, FW5SDK.UrlResolver.ResolveOptions a_opt)
		{
			// For a path "/abc" the setting key is "abc".
			var hash = a_uri.AbsolutePath.Substring (1);
			return new ExtraSettingStream (m_printTicket, hash, a_opt);
		}
		
		PrintTicketHelper.PrintTicket m_printTicket;

		
		class ExtraSettingStream : MemoryStream
		{
			PrintTicketHelper.PrintTicket m_printTicket;
			string m_hash;
			bool m_dirty;
			
			public ExtraSettingStream (PrintTicketHelper.PrintTicket a_printTicket, string a_hash, FW5SDK.UrlResolver.ResolveOptions a_opt)
			{
				m_printTicket = a_printTicket;
				m_hash = a_hash;
				// Starts true so the first Flush writes the buffer back; later Flush calls write
				// only after another write.
				m_dirty = true;
				
				// initialize cache
				try {
					// If reading or encoding the setting throws, the error is swallowed and the
					// stream starts empty but still dirty.
					var json = m_printTicket.GetExtraSetting (m_hash);
					var encoding = new UTF8Encoding(false);
					byte[] bytes = encoding.GetBytes (json);
					Write (bytes, 0, bytes.Length);
					// Rewinds so that readers start at the beginning of the preloaded text rather
					// than at its end.
					Position = 0;
				} catch (Exception) {
				}
			}

			public override void Write (byte[] a_buffer, int a_offset, int a_count)
			{
				base.Write (a_buffer, a_offset, a_count);
				m_dirty = true;
			}

			public override void Flush()
			{
				// Saves what was written since the last Flush.
				if ( m_dirty ) {
					m_dirty = false;
					
					// ToArray copies the whole buffer regardless of Position, so the full setting
					// is replaced, not just the bytes added since the last Flush.
					byte[] bytes = ToArray ();
					var encoding = new UTF8Encoding (false);
					var json = encoding.GetString (bytes, 0, bytes.Length);
					m_printTicket.SetExtraSetting (m_hash, json);
				}
			}
		}
	}
}
