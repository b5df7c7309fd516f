/*
 * These xUnit tests drive the query-builder form through text commands on FormSession (set, click,
 * pick, insert, save, show) and check what it gets back from the schema service. Two helpers build
 * a session in steps: the first fills in the service prefix and name, and the second adds a data
 * source and catalog. Tests read the main data by XPath, read the secondary "FormLogic" data by
 * source name plus path, and check the Messages list. Messages build up over a session, so later
 * assertions index past earlier entries.
 */
namespace PritaVan.Tests
{
	using System.IO;
	using Xunit;

	/// <summary>What the form does with the schema web services, through the host and the running QueryService
	/// (stubs/QueryService/start: MariaDB on 127.0.0.1:3307 with sample.sql, the service on 127.0.0.1:8087)</summary>
	public class ServiceTests
	{
		/// <summary>
		/// Prefix carried by the validation messages; other messages start with a bare ": ", so
		/// expected strings use one form or the other.
		/// </summary>
		private const string Title = "Query Builder: ";
		private const string Connection = "/my:QueryBuilder/my:Connection";
		private const string Query = "/my:QueryBuilder/my:Query";
		/// <summary>
		/// A compare row in the top-level filter; LogicOp1 below holds rows one level deeper.
		/// </summary>
		private const string CompareOp = "/my:QueryBuilder/my:Query/my:Filter/my:CompareOps/my:CompareOp";
		private const string LogicOp1 = "/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1";
		/// <summary>
		/// Read as the text "true" or "false"; tests use it to see whether the fetched schema
		/// matches the current connection fields.
		/// </summary>
		private const string UpToDate = "/FormLogic/Values/DatabaseSchemaIsUpToDate";

		// The blank form with the web service's prefix and name filled in
		private static FormSession OpenWithService()
		{
			FormSession form = new FormSession();
			form.Run("set /my:QueryBuilder/my:WebService/my:UrlPrefix http://127.0.0.1:8087");
			form.Run("set /my:QueryBuilder/my:WebService/my:Name QueryService");
			return form;
		}

		// ... and a connection string to the sample database, as the service account (Windows)
		private static FormSession OpenWithShop()
		{
			// Built on OpenWithService, so sessions from here have both the service and the
			// connection filled in.
			FormSession form = ServiceTests.OpenWithService();
			form.Run("set " + Connection + "/my:DataSource 127.0.0.1,3307");
			form.Run("set " + Connection + "/my:InitialCatalog shop");
			return form;
		}

		#region Pick table
		[Fact]
		public void PickTableListsTheTablesAndFillsThePickedTablesColumns()
		{
			using (FormSession form = ServiceTests.OpenWithShop())
			{
				// Clicking CTRL231 opens the pane, and the test expects Initialize_type "DB" for a
				// pane listing database tables.
				Assert.Equal("task pane opened", form.Run("click CTRL231"));
				Assert.Equal("DB", form.Value("FormLogic", "/FormLogic/TaskPane/PollingFlags/Initialize_type"));
				string tables = form.Value("FormLogic", "/FormLogic/TaskPane/DatabaseSchemaDescription");
				Assert.Contains("<entity id=\"[shop].[customers]\"><description>[shop].[customers]</description>", tables);
				Assert.Contains("<entity id=\"[shop].[orders]\">", tables);

				// The pick argument is the entity id followed by four empty pipe-separated fields;
				// picking closes the pane and writes the id to Query/Table.
				Assert.Equal("task pane closed", form.Run("pick [shop].[customers]||||"));
				Assert.Equal("[shop].[customers]", form.Value(Query + "/my:Table"));
				string columns = form.Value("FormLogic", "/FormLogic/TaskPane/ColumnsSchemaDescription");
				// Primary-key columns get paper.withkey.gif and the rest get paper.gif.
				Assert.Contains("<entity id=\"id\" type=\"System.Int32\" primaryKey=\"true\"><description>id</description><oncontextmenu /><image>paper.withkey.gif</image>", columns);
				Assert.Contains("<entity id=\"balance\" type=\"System.Decimal\" primaryKey=\"false\"><description>balance</description><oncontextmenu /><image>paper.gif</image>", columns);
				Assert.Contains("<entity id=\"created\" type=\"System.DateTime\" primaryKey=\"false\">", columns);
				// No messages so far, so the message checked below is at index 0.
				Assert.Empty(form.Messages);

				// A table missing from the fetched schema is reported as a message, and it has no
				// Title prefix.
				form.Run("set " + Query + "/my:Table [shop].[suppliers]");
				Assert.Equal(": Could not find the table in the database schema.", form.Messages[0]);
			}
		}

		[Fact]
		public void PickTableByDatabaseNameOrByAlias()
		{
			using (FormSession form = ServiceTests.OpenWithService())
			{
				// ConnectionType "name" switches from data source and catalog to a database name.
				form.Run("set " + Connection + "/my:ConnectionType name");
				form.Run("set " + Connection + "/my:DatabaseName shop");
				form.Run("click CTRL231");
				Assert.Contains("<entity id=\"[shop].[orders]\">", form.Value("FormLogic", "/FormLogic/TaskPane/DatabaseSchemaDescription"));

				form.Run("set " + Connection + "/my:DatabaseName Sales");
				form.Run("click btnRefreshDatabase");
				// StartsWith, because the rest of the text is the database's own error.
				Assert.StartsWith(": An error occurred trying to refresh the database description: Unknown database", form.Messages[0]);

				// With IsAlias set, the same name "Sales" is expected to give the shop schema;
				// Single shows the earlier error stays and no new one is added.
				form.Run("set " + Connection + "/my:IsAlias true");
				form.Run("click btnRefreshDatabase");
				Assert.Single(form.Messages);
				Assert.Contains("<entity id=\"[shop].[orders]\">", form.Value("FormLogic", "/FormLogic/TaskPane/DatabaseSchemaDescription"));
			}
		}

		[Fact]
		public void SavedFormWithATableRebuildsItsColumnTreeWhenOpened()
		{
			string saved = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			using (FormSession form = ServiceTests.OpenWithShop())
			{
				form.Run("set " + Query + "/my:Table [shop].[orders]");
				// Saved inside the using block, while the session is still open.
				form.Run("save " + saved);
			}

			// The saved file is opened with nothing set afterwards, yet columns must be fetched
			// again and the schema reported up to date.
			using (FormSession form = new FormSession(saved))
			{
				Assert.Contains("<entity id=\"shipCity\" type=\"System.String\"", form.Value("FormLogic", "/FormLogic/TaskPane/ColumnsSchemaDescription"));
				Assert.Equal("true", form.Value("FormLogic", UpToDate));
			}
		}
		#endregion

		#region Pick database column
		[Fact]
		public void PickDatabaseColumnNeedsTheServiceTheConnectionAndATable()
		{
			using (FormSession form = new FormSession())
			{
				// Each click made before its prerequisite is set adds one message, giving three in
				// total, in the order service, connection, table.
				form.Run("click btnPickDatabaseColumn");
				form.Run("set /my:QueryBuilder/my:WebService/my:UrlPrefix http://127.0.0.1:8087");
				form.Run("set /my:QueryBuilder/my:WebService/my:Name QueryService");
				form.Run("click btnPickDatabaseColumn");
				form.Run("set " + Connection + "/my:DataSource 127.0.0.1,3307");
				form.Run("set " + Connection + "/my:InitialCatalog shop");
				// No pane opens here, so the command returns an empty string.
				Assert.Equal("", form.Run("click btnPickDatabaseColumn"));

				// Compared as a whole sequence, so both order and count matter.
				Assert.Equal(new[]
				{
					Title + "Please enter the web service's URL prefix and name first.",
					Title + "Please enter a valid connection first.",
					": Please select a table first."
				}, form.Messages);
			}
		}

		[Fact]
		public void PickedDatabaseColumnBecomesAColumnValue()
		{
			using (FormSession form = ServiceTests.OpenWithShop())
			{
				form.Run("set " + Query + "/my:Table [shop].[customers]");
				form.Run("set " + Query + "/my:Columns/my:ColumnsRow/my:Column name");
				form.Run("insert " + LogicOp1);
				form.Run("insert " + CompareOp);
				form.Run("set " + CompareOp + "/my:Column name");
				form.Run("set " + CompareOp + "/my:Operation eq");
				// Buttons and paths pair by index; each button targets the compare row at its own
				// nesting level.
				string[] buttons = { "btnPickDatabaseColumn", "btnPickDatabaseColumn2", "btnPickDatabaseColumn3" };
				string[] compareOps = { CompareOp, LogicOp1 + "/my:CompareOps/my:CompareOp", LogicOp1 + "/my:LogicOps2/my:LogicOp2/my:CompareOps/my:CompareOp" };
				for (int i = 0; i < 3; i++)
				{
					// The target node's path is passed as the click's second word.
					Assert.Equal("task pane opened", form.Run("click " + buttons[i] + " " + compareOps[i]));
					Assert.Equal("Columns", form.Value("FormLogic", "/FormLogic/TaskPane/PollingFlags/Initialize_type"));
					form.Run("pick city||||");
					// show returns the node markup; my:type="column" marks the value as a column
					// reference rather than a literal.
					Assert.Contains("my:type=\"column\"", form.Run("show " + compareOps[i] + "/my:Value"));
					Assert.Equal("city", form.Value(compareOps[i] + "/my:Value"));
				}

				form.Run("click btnBuildQueryString");
				// Only the top-level comparison appears, rendered as two column elements; the
				// nested rows have no Column or Operation set.
				Assert.Equal("<query table='[shop].[customers]'><columns><column name='name'/></columns><filter><eq><column name='name'/><column name='city'/></eq></filter></query>",
					form.Value("/my:QueryBuilder/my:Results/my:QueryStringForDataConnection"));
				Assert.Empty(form.Messages);
			}
		}
		#endregion

		#region Refresh database
		[Fact]
		public void ChangedConnectionFetchesAgainAndAWrongPasswordLeavesTheSchemaOutOfDate()
		{
			using (FormSession form = ServiceTests.OpenWithShop())
			{
				// The first fetch marks the schema up to date.
				form.Run("click CTRL231");
				Assert.Equal("true", form.Value("FormLogic", UpToDate));
				// Changing only the catalog turns the flag false before any new fetch.
				form.Run("set " + Connection + "/my:InitialCatalog lists");
				Assert.Equal("false", form.Value("FormLogic", UpToDate));
				form.Run("click CTRL231");
				// In the lists catalog the table is named Orders, with a capital letter.
				Assert.Contains("<entity id=\"[lists].[Orders]\">", form.Value("FormLogic", "/FormLogic/TaskPane/DatabaseSchemaDescription"));

				form.Run("set " + Connection + "/my:InitialCatalog shop");
				// SQL authentication sends Login and Password; the database's refusal text is
				// passed through verbatim and the flag stays false.
				form.Run("set " + Connection + "/my:Authentication SQL");
				form.Run("set " + Connection + "/my:Login reader");
				form.Run("set " + Connection + "/my:Password wrong");
				form.Run("click btnRefreshDatabase");
				Assert.Equal(": An error occurred trying to refresh the database description: Access denied for user 'reader'@'127.0.0.1' (using password: YES)", form.Messages[0]);
				Assert.Equal("false", form.Value("FormLogic", UpToDate));

				form.Run("set " + Connection + "/my:Password reader");
				form.Run("click btnRefreshDatabase");
				// A refresh with the correct password marks the schema current again.
				Assert.Equal("true", form.Value("FormLogic", UpToDate));
				Assert.Contains("<entity id=\"[shop].[customers]\">", form.Value("FormLogic", "/FormLogic/TaskPane/DatabaseSchemaDescription"));
			}
		}
		#endregion

		#region SharePoint list
		[Fact]
		public void SharePointListColumnsTellApartSharedDisplayNames()
		{
			using (FormSession form = ServiceTests.OpenWithService())
			{
				string listUrl = "/my:QueryBuilder/my:SharePointConnection/my:ListURL";
				// This target takes columns from a list URL instead of the database connection.
				form.Run("set /my:QueryBuilder/my:WebService/my:Target SharePoint List");
				form.Run("insert " + CompareOp);
				form.Run("click btnPickDatabaseColumn " + CompareOp);
				Assert.Equal(Title + "Please enter the list's URL first.", form.Messages[0]);

				form.Run("set " + listUrl + " http://sharepoint/sites/sales/Lists/Orders");
				Assert.Equal("task pane opened", form.Run("click btnPickDatabaseColumn " + CompareOp));
				string columns = form.Value("FormLogic", "/FormLogic/TaskPane/ColumnsSchemaDescription");
				// Two columns share the display name City, so each description adds the internal
				// name in parentheses; Title is unique and is shown alone.
				Assert.Contains("<entity id=\"OrderCity\" type=\"System.String\" primaryKey=\"false\"><description>City (OrderCity)</description>", columns);
				Assert.Contains("<entity id=\"ShipCity\" type=\"System.String\" primaryKey=\"false\"><description>City (ShipCity)</description>", columns);
				Assert.Contains("<entity id=\"Title\" type=\"System.String\" primaryKey=\"false\"><description>Title</description>", columns);

				// Changing the URL closes the open pane and marks the schema out of date.
				Assert.Equal("task pane closed", form.Run("set " + listUrl + " http://sharepoint/sites/sales/Lists/Returns"));
				Assert.Equal("false", form.Value("FormLogic", UpToDate));
				form.Run("click btnRefreshList");
				// Index 1, because index 0 still holds the missing-URL message.
				Assert.Equal(": An error occurred trying to refresh the list description: No list Returns", form.Messages[1]);

				form.Run("set " + listUrl + " http://sharepoint/sites/sales/Lists/Orders");
				form.Run("click btnRefreshList");
				Assert.Equal("true", form.Value("FormLogic", UpToDate));
				// Still two messages: a successful refresh adds none.
				Assert.Equal(2, form.Messages.Count);
			}
		}
		#endregion
	}
}
