// Stand-in for the QueryDB and QuerySharePoint web services (QueryDB.asmx, QuerySharePoint.asmx) that Query Builder
// asks to describe a database or a SharePoint list. It answers their SOAP 1.1 calls, computed at each call from
// MariaDB's information_schema; SharePoint, a server that can't be had, is stood in for by one MariaDB database that
// keeps each list as a table.
namespace PritaVan.QueryService
{
	using System;
	using System.Configuration;
	using System.Data.SqlClient;
	using System.IO;
	using System.Net;
	using System.Security;
	using System.Text;
	using System.Xml;
	using MySqlConnector;

	/// <summary>The web services: mono QueryService.exe http://127.0.0.1:8087/</summary>
	public static class Program
	{
		private const string ServiceNamespace = "http://tempuri.org/";
		private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

		/// <summary>Answers each POST to a path ending in QueryDB.asmx or QuerySharePoint.asmx</summary>
		public static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(args[0]);
			listener.Start();
			Console.WriteLine("Listening on " + args[0]);
			while (true)
			{
				Program.Answer(listener.GetContext());
			}
		}

		#region SOAP
		private static void Answer(HttpListenerContext context)
		{
			string body;
			try
			{
				XmlDocument request = new XmlDocument();
				request.Load(context.Request.InputStream);
				XmlNamespaceManager namespaces = new XmlNamespaceManager(request.NameTable);
				namespaces.AddNamespace("soap", Program.SoapNamespace);
				XmlElement method = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", namespaces);
				if (method == null || method.NamespaceURI != Program.ServiceNamespace)
				{
					throw new ArgumentException("The request calls no method of " + Program.ServiceNamespace);
				}
				string result = Program.Call(context.Request.Url.AbsolutePath, method.LocalName, method.InnerText);
				body = string.Format("<tns:{0}Response xmlns:tns=\"{1}\"><tns:{0}Result>{2}</tns:{0}Result></tns:{0}Response>", method.LocalName, Program.ServiceNamespace, result);
			}
			catch (Exception failure)
			{
				context.Response.StatusCode = 500;
				body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(failure.Message) + "</faultstring></soap:Fault>";
			}

			byte[] answer = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"" + Program.SoapNamespace + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.ContentLength64 = answer.Length;
			using (Stream stream = context.Response.OutputStream)
			{
				stream.Write(answer, 0, answer.Length);
			}
		}

		private static string Call(string path, string method, string argument)
		{
			if (path.EndsWith("/QueryDB.asmx", StringComparison.OrdinalIgnoreCase))
			{
				switch (method)
				{
					case "DescribeDatabaseSchema":
						return Program.DescribeDatabaseSchema(argument);
					case "DescribeDatabaseSchemaFromDatabaseName":
						return Program.DescribeDatabaseSchemaFromDatabaseName(argument);
				}
			}
			else if (path.EndsWith("/QuerySharePoint.asmx", StringComparison.OrdinalIgnoreCase) && method == "DescribeListSchema")
			{
				return Program.DescribeListSchema(argument);
			}
			throw new ArgumentException(string.Format("{0} has no method {1}", path, method));
		}
		#endregion

		#region Web methods
		/// <summary>Describes the database of a connection string: Data Source, Initial Catalog, and User ID
		/// and Password, or Integrated Security, which connects as the service account</summary>
		public static string DescribeDatabaseSchema(string dataSource)
		{
			SqlConnectionStringBuilder given = new SqlConnectionStringBuilder(dataSource);
			MySqlConnectionStringBuilder connection = given.IntegratedSecurity ? Program.ServiceAccount() : new MySqlConnectionStringBuilder();
			string[] server = given.DataSource.Split(',');	// host[,port]
			connection.Server = server[0];
			if (server.Length > 1)
			{
				connection.Port = uint.Parse(server[1]);
			}
			connection.Database = given.InitialCatalog;
			if (!given.IntegratedSecurity)
			{
				connection.UserID = given.UserID;
				connection.Password = given.Password;
			}
			return Program.Describe(connection, null);
		}

		/// <summary>Describes a database of the service account's server by its name, or "#NAME#", the database
		/// of the connection string NAME in the settings</summary>
		public static string DescribeDatabaseSchemaFromDatabaseName(string database)
		{
			if (database.Length > 1 && database.StartsWith("#") && database.EndsWith("#"))
			{
				string alias = database.Trim('#');
				ConnectionStringSettings aliased = ConfigurationManager.ConnectionStrings[alias];
				if (aliased == null)
				{
					throw new ArgumentException("No database alias " + alias);
				}
				return Program.Describe(new MySqlConnectionStringBuilder(aliased.ConnectionString), null);
			}

			MySqlConnectionStringBuilder connection = Program.ServiceAccount();
			connection.Database = database;
			return Program.Describe(connection, null);
		}

		/// <summary>Describes a SharePoint list, named by the URL's last path segment: each column with its
		/// display name, which is its comment, or its name where it has none</summary>
		public static string DescribeListSchema(string listUrl)
		{
			string[] segments = listUrl.TrimEnd('/').Split('/');
			MySqlConnectionStringBuilder connection = Program.ServiceAccount();
			connection.Database = ConfigurationManager.AppSettings["ListsDatabase"];
			return Program.Describe(connection, Uri.UnescapeDataString(segments[segments.Length - 1]));
		}
		#endregion

		#region Schema
		private static MySqlConnectionStringBuilder ServiceAccount()
		{
			return new MySqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ServiceAccount"].ConnectionString);
		}

		// <database><table name="…" schema="…"><column name="…" type="DATA_TYPE" primaryKey="true"/>…</table>…</database>;
		// a list has no schema, and its columns have a displayName
		private static string Describe(MySqlConnectionStringBuilder connection, string list)
		{
			XmlDocument description = new XmlDocument();
			XmlElement database = description.CreateElement("database");
			using (MySqlConnection server = new MySqlConnection(connection.ConnectionString))
			using (MySqlCommand command = server.CreateCommand())
			{
				server.Open();
				command.CommandText = "SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE, COLUMN_KEY, COLUMN_COMMENT FROM information_schema.COLUMNS "
					+ "WHERE TABLE_SCHEMA = DATABASE() AND (@list IS NULL OR TABLE_NAME = @list) ORDER BY TABLE_NAME, ORDINAL_POSITION";
				command.Parameters.AddWithValue("@list", list);
				using (MySqlDataReader reader = command.ExecuteReader())
				{
					XmlElement table = null;
					while (reader.Read())
					{
						if (table == null || table.GetAttribute("name") != reader.GetString(1))
						{
							table = (XmlElement)database.AppendChild(description.CreateElement("table"));
							table.SetAttribute("name", reader.GetString(1));
							if (list == null)
							{
								table.SetAttribute("schema", reader.GetString(0));
							}
						}
						XmlElement column = (XmlElement)table.AppendChild(description.CreateElement("column"));
						column.SetAttribute("name", reader.GetString(2));
						column.SetAttribute("type", reader.GetString(3));
						if (reader.GetString(4) == "PRI")
						{
							column.SetAttribute("primaryKey", "true");
						}
						if (list != null)
						{
							column.SetAttribute("displayName", (reader.GetString(5) == "") ? reader.GetString(2) : reader.GetString(5));
						}
					}
				}
			}
			if (list != null && !database.HasChildNodes)
			{
				throw new ArgumentException("No list " + list);
			}
			return database.OuterXml;
		}
		#endregion
	}
}
