// Stand-in for InfoPath's WebServiceConnection: it posts a web-service data source's query
// fields as a SOAP 1.1 request and puts the answer in the data source's data fields.
namespace Microsoft.Office.InfoPath
{
	using System;
	using System.IO;
	using System.Net;
	using System.Text;
	using System.Xml;

	/// <summary>A connection that fills a data source from a web service.</summary>
	public sealed class WebServiceConnection : DataConnection
	{
		private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

		private readonly DataSource source;

		internal WebServiceConnection(DataSource source)
		{
			this.source = source;
		}

		/// <summary>The web service's address.</summary>
		public Uri ServiceUrl { get; set; }

		/// <summary>Calls the web service with the query fields' method and puts its answer in the data fields.</summary>
		public override void Execute()
		{
			if (this.ServiceUrl == null)
			{
				throw new InvalidOperationException("The web service's address is not set.");
			}
			XmlNamespaceManager namespaces = new XmlNamespaceManager(this.source.Document.NameTable);
			namespaces.AddNamespace("dfs", XmlForm.DataFormSolutionNamespace);
			namespaces.AddNamespace("soap", WebServiceConnection.SoapNamespace);
			XmlNode method = this.source.Document.SelectSingleNode("/dfs:myFields/dfs:queryFields/*", namespaces);
			XmlNode dataFields = this.source.Document.SelectSingleNode("/dfs:myFields/dfs:dataFields", namespaces);

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.ServiceUrl);
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			request.Headers.Add("SOAPAction", "\"" + method.NamespaceURI + method.LocalName + "\"");
			byte[] body = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"" + WebServiceConnection.SoapNamespace + "\"><soap:Body>" + method.OuterXml + "</soap:Body></soap:Envelope>");

			XmlDocument answer = new XmlDocument();
			HttpWebResponse response;
			try
			{
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException failure)
			{
				if (failure.Response == null)
				{
					throw new WebException(this.ServiceUrl + ": " + failure.Message, failure);
				}
				response = (HttpWebResponse)failure.Response;
			}
			using (response)
			{
				try
				{
					answer.Load(response.GetResponseStream());
				}
				catch (XmlException)
				{
					throw new WebException(string.Format("{0} {1}", (int)response.StatusCode, response.StatusDescription));
				}
			}
			XmlNode result = answer.SelectSingleNode("/soap:Envelope/soap:Body/*", namespaces);
			if (result == null || result.LocalName == "Fault")
			{
				throw new WebException((result == null) ? "No answer in the web service's reply." : result.SelectSingleNode("faultstring").InnerText);
			}
			dataFields.RemoveAll();
			dataFields.AppendChild(this.source.Document.ImportNode(result, true));
		}
	}
}
