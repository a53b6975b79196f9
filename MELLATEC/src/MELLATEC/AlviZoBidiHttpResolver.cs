using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using Windows.Data.Xml.Dom;
using System.Text;

namespace MELLATEC
{
	public class AlviZoBidiHttpResolver
	{

		private string _presentationUrl;


		public AlviZoBidiHttpResolver(string a_presentationUrl)
		{
			this._presentationUrl = a_presentationUrl;
		}

		public static string protocolName()
		{
			return "fwebbidi://";
		}

		public async Task<Stream> resolveBiDi(Uri a_uri, FW5SDK.UrlResolver.ResolveOptions a_opt)
		{
			var queryString = a_uri.AbsoluteUri.Replace(protocolName(), "");
			var i = queryString.LastIndexOf("/");
			if (i != -1)
			{
				queryString = queryString.Substring(i + 1);
			}

			var bidiMemoryStream = new PrinterQueryStream(this._presentationUrl, queryString, a_opt);


			// Awaited so the caller receives a stream already holding the reply and positioned at
			// zero.
			await bidiMemoryStream.WriteQueryAsync();


			return bidiMemoryStream;
		}

		private class PrinterQueryStream : System.IO.MemoryStream
		{
			string _bidiResponse;
			string _queryString;
			string _presentationUrl;


			private string GetResult(Microsoft.Samples.Printing.PrinterExtension.Types.PrinterQueueEventArgs result)
			{
				if (result.StatusHResult == 0 /*S_OK*/ )
				{
					return result.Response;
				}
				else
				{
					return GetComErrorMessage(result.StatusHResult);
				}
			}
			private string GetComErrorMessage(int hr)
			{
				// Unrecognised codes fall through to a generic message with the numeric code
				// appended.
				switch (hr)
				{
					case 1: //S_FALSE
						return "FALAHR_PARAMETERERROR BiDi request could not be processed.";
					case -2147024809:
						return "Invalid parameter.";
					case -2147024882:
						return "Out of memory.";
					case -2147023728:
						return "Reading data failed.";
					case 262145:   //SPAPPLICATION_BIDIPARSEERROR:Extension could not parse command data.
						return "FALAHR_PARSEERROR BiDi request could not be parsed.";
					default:
						return "E_UNEXPECTED: Unexpected error. " + hr;
				}
			}


			public async Task<bool> WriteQueryAsync()
			{
				// Sets _bidiResponse as a side effect; the encoding below reads that field, so the
				// post must complete first.
				await this.PostQueryAsync(this._queryString);

				System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
				Byte[] encodedBytes = encoding.GetBytes(this._bidiResponse);
				this.Write(encodedBytes, 0, encodedBytes.Length);
				// Rewinds so readers start at the first byte rather than where Write left the
				// position.
				this.Seek(0, System.IO.SeekOrigin.Begin);
				return true;
			}






			public PrinterQueryStream(string application, string queryString, FW5SDK.UrlResolver.ResolveOptions a_opt)
			{
				this._presentationUrl = application;
				this._queryString = queryString;
			}

			public override void Flush()
			{
			}


			public async Task<string> PostQueryAsync(string queryString)
			{
				var handler = new HttpClientHandler();

				var httpClient = new HttpClient(handler);

				// The query fills the url field as given, with no further encoding.
				string formBody = "method=GET&url=" + queryString + "&correlationID=00JU09761K2%2C00JU09761K2";

				var encoding = new System.Text.UTF8Encoding();
				var bytes = encoding.GetBytes(formBody);
				var stream = new System.IO.MemoryStream(bytes);
				var content = new System.Net.Http.StreamContent(stream);
				var uri = this._presentationUrl;
				var req = new HttpRequestMessage(HttpMethod.Post, uri);

				req.Content = content;
				httpClient.CancelPendingRequests();

				// Ten-second limit; a slower reply cancels the post with an exception.
				httpClient.Timeout = TimeSpan.FromMilliseconds(10000);


				var returnValue = await httpClient.PostAsync(uri, req.Content);
				// An error status is not a BiDi reply, so its body is not returned as one.
				returnValue.EnsureSuccessStatusCode();
				var responseValue = await returnValue.Content.ReadAsStringAsync();


				// Kept in the field so WriteQueryAsync can encode it after this returns.
				this._bidiResponse = responseValue;

				return this._bidiResponse;
			}

		}




		/// <summary>
		/// Holds one XmlDocument: call loadXml with a reply before getValuebyID, which hands the
		/// document and ID to BidiResponseParser.
		/// </summary>
		public sealed class AlviZoBidiHttpParser
		{
			private XmlDocument _xmlDoc;//Stores the reference of the XmlDocument  

			public AlviZoBidiHttpParser()
			{
				this._xmlDoc = new XmlDocument();
			}

			public Object getValuebyID(string id)
			{
				return AlviZoBiDiResolver.BidiResponseParser.getValuebyID(this._xmlDoc, id);
			}

			public void loadXml(string bidiResponse)
			{
				// Replaces any earlier content; malformed XML makes LoadXml throw.
				this._xmlDoc.LoadXml(bidiResponse);
			}
		}

	}
}
