using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace VALSANO.Reactor.Client
{
	/// <summary>
	/// POSTs a JSON document to a url on a background thread. IsDone turns true when the answer or
	/// an error has arrived; Error is null on success.
	/// </summary>
	internal class ksWebRequest
	{
		private volatile bool m_isDone;
		private string m_error;
		private string m_response;

		public bool IsDone { get { return m_isDone; } }
		public string Error { get { return m_error; } }
		public string Response { get { return m_response; } }

		/// <summary>
		/// The response parsed as JSON; a body that is not JSON throws.
		/// </summary>
		public ksJSON JSONResponse { get { return ksJSON.Parse(m_response); } }

		public ksWebRequest(string url, ksJSON request, Dictionary<string, string> headers)
		{
			string body = request == null ? "" : request.Print();
			Thread thread = new Thread(() => Send(url, body, headers));
			thread.IsBackground = true;
			thread.Start();
		}

		private void Send(string url, string body, Dictionary<string, string> headers)
		{
			try
			{
				HttpWebRequest web = (HttpWebRequest)WebRequest.Create(url);
				web.Method = "POST";
				web.ContentType = "application/json";
				if (headers != null)
				{
					foreach (KeyValuePair<string, string> header in headers)
					{
						web.Headers[header.Key] = header.Value;
					}
				}
				byte[] data = Encoding.UTF8.GetBytes(body);
				using (Stream stream = web.GetRequestStream())
				{
					stream.Write(data, 0, data.Length);
				}
				using (WebResponse response = web.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				{
					m_response = reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				m_error = e.Message;
			}
			m_isDone = true;
		}
	}
}
