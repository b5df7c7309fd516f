/*
 * Runs the Query Builder form's behaviour tests with no schema service to answer it. Each test
 * opens a FormSession, drives the form through host command strings such as set, insert, delete,
 * click, attach, pick, view and show, and checks the node values, node counts and message-box
 * texts that the session records. Parallel runs are turned off because FormSession finds message
 * boxes through the process-wide list of open Windows Forms, so two sessions running at once could
 * close and record each other's boxes. MakeXsn builds the cabinets that the attachment tests need
 * in fresh temp folders.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PritaVan.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using Microsoft.Office.InfoPath;
	using Xunit;

	/// <summary>What the form does without a schema service, each through the host's commands</summary>
	public class FormTests
	{
		/// <summary>
		/// Prefix of every recorded message: FormSession stores each box as caption, colon, space
		/// and text, so this is the form's caption followed by that separator.
		/// </summary>
		private const string Title = "Query Builder: ";
		private const string WebService = "/my:QueryBuilder/my:WebService";
		private const string Connection = "/my:QueryBuilder/my:Connection";
		private const string Query = "/my:QueryBuilder/my:Query";
		private const string Filter = "/my:QueryBuilder/my:Query/my:Filter";
		/// <summary>
		/// The filter's first-level logic group; as the tests build it, its CompareOps hold plain
		/// comparisons and its LogicOps2 hold nested groups.
		/// </summary>
		private const string LogicOp1 = "/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1";
		private const string Results = "/my:QueryBuilder/my:Results";

		#region Opening the form
		/// <summary>
		/// Walks the schema lookup through its failures. With no name or prefix, the click reports
		/// a missing address. A prefix without a scheme fails as an invalid URI. A full prefix
		/// yields an address made of prefix, name and the service file.
		/// </summary>
		[Fact]
		public void WebServicePrefixAndNamePointTheSchemaConnectionsAtTheirServices()
		{
			using (FormSession form = new FormSession())
			{
				// Run returns an empty string for a click whose only effect is a message box, so
				// the outcome is read from Messages.
				Assert.Equal("", form.Run("click CTRL231"));
				Assert.Equal(Title + "Could not determine the database schema: The web service's address is not set.", form.Messages.Last());

				form.Run("set " + WebService + "/my:Name qb");
				form.Run("set " + WebService + "/my:UrlPrefix 127.0.0.1:1");
				// No click comes between the set and this check, so changing the prefix runs the
				// lookup by itself.
				Assert.StartsWith(Title + "Could not determine the database schema: Invalid URI", form.Messages.Last());
				form.Run("set " + WebService + "/my:UrlPrefix http://127.0.0.1:1");
				form.Run("click CTRL231");
				// Only the start of the message is fixed: the built URL, prefix + "/" + name +
				// "/QueryDB.asmx", then a colon before whatever error the call raised.
				Assert.StartsWith(Title + "Could not determine the database schema: http://127.0.0.1:1/qb/QueryDB.asmx: ", form.Messages.Last());

				// Choosing a connection by database name still sends the lookup to QueryDB.asmx.
				form.Run("set " + Connection + "/my:ConnectionType name");
				form.Run("set " + Connection + "/my:DatabaseName shop");
				form.Run("click CTRL231");
				Assert.StartsWith(Title + "Could not determine the database schema: http://127.0.0.1:1/qb/QueryDB.asmx: ", form.Messages.Last());

				// A SharePoint list target sends the lookup to QuerySharePoint.asmx instead, with
				// the same prefix and name.
				form.Run("set " + WebService + "/my:Target SharePoint List");
				form.Run("set /my:QueryBuilder/my:SharePointConnection/my:ListURL http://lists/Orders");
				form.Run("click CTRL231");
				Assert.StartsWith(Title + "Could not determine the database schema: http://127.0.0.1:1/qb/QuerySharePoint.asmx: ", form.Messages.Last());
			}
		}
		#endregion

		#region Connection string
		/// <summary>
		/// The connection string follows its parts on each change. With the default authentication
		/// it ends in Integrated Security=True, and with SQL it carries User ID and Password
		/// instead. Once every part is blank, it is empty in either mode.
		/// </summary>
		[Fact]
		public void ConnectionPartsWriteTheConnectionString()
		{
			using (FormSession form = new FormSession())
			{
				form.Run("set " + Connection + "/my:DataSource db1");
				form.Run("set " + Connection + "/my:InitialCatalog shop");
				Assert.Equal("Data Source=db1;Initial Catalog=shop;Integrated Security=True", form.Value(Connection + "/my:ConnectionString"));

				form.Run("set " + Connection + "/my:Authentication SQL");
				form.Run("set " + Connection + "/my:Login bob");
				form.Run("set " + Connection + "/my:Password secret");
				// This is the key=value form that the QueryService's DescribeDatabaseSchema reads
				// with SqlConnectionStringBuilder.
				Assert.Equal("Data Source=db1;Initial Catalog=shop;User ID=bob;Password=secret", form.Value(Connection + "/my:ConnectionString"));

				form.Run("set " + Connection + "/my:Login");
				form.Run("set " + Connection + "/my:Password");
				form.Run("set " + Connection + "/my:DataSource");
				form.Run("set " + Connection + "/my:InitialCatalog");
				// Blank parts leave an empty string, not keys with empty values.
				Assert.Equal("", form.Value(Connection + "/my:ConnectionString"));

				form.Run("set " + Connection + "/my:Authentication Windows");
				Assert.Equal("", form.Value(Connection + "/my:ConnectionString"));
			}
		}
		#endregion

		#region Filter rules
		/// <summary>
		/// A single top-level compare op stays under the filter. Inserting a second one moves both,
		/// in order, into a new LogicOp1 whose operation is and, and leaves the filter's own
		/// CompareOps empty.
		/// </summary>
		[Fact]
		public void SecondTopLevelCompareOpWrapsBothIntoAnAndLogicOp()
		{
			using (FormSession form = new FormSession())
			{
				form.Run("insert " + Filter + "/my:CompareOps/my:CompareOp");
				form.Run("set " + Filter + "/my:CompareOps/my:CompareOp/my:Column city");
				// show prints nothing when the XPath selects no node, which these empty-string
				// checks rely on.
				Assert.Equal("", form.Run("show " + Filter + "/my:LogicOps1/*"));

				form.Run("insert " + Filter + "/my:CompareOps/my:CompareOp");
				Assert.Equal("", form.Run("show " + Filter + "/my:CompareOps/*"));
				Assert.Equal("and", form.Value(LogicOp1 + "/my:Operation"));
				Assert.Equal("city", form.Value(LogicOp1 + "/my:CompareOps/my:CompareOp[1]/my:Column"));
				Assert.Equal(2, form.Count(LogicOp1 + "/my:CompareOps/my:CompareOp"));
			}
		}

		/// <summary>
		/// Inserting a LogicOp2 under a LogicOp1 that holds a filled compare op moves that compare
		/// op into the second LogicOp2 and leaves the LogicOp1's own CompareOps empty.
		/// </summary>
		[Fact]
		public void NewLogicOp2TakesOverItsParentsCompareOps()
		{
			using (FormSession form = new FormSession())
			{
				form.Run("insert " + LogicOp1);
				form.Run("set " + LogicOp1 + "/my:CompareOps/my:CompareOp/my:Column city");
				form.Run("insert " + LogicOp1 + "/my:LogicOps2/my:LogicOp2");

				Assert.Equal(0, form.Count(LogicOp1 + "/my:CompareOps/*"));
				Assert.Equal("city", form.Value(LogicOp1 + "/my:LogicOps2/my:LogicOp2[2]/my:CompareOps/my:CompareOp/my:Column"));
			}
		}

		/// <summary>
		/// Only the in operation keeps several values. Setting in again leaves Paris and Rome in
		/// place. Switching to eq trims the list to its first value, so Paris stays and Rome is
		/// dropped.
		/// </summary>
		[Fact]
		public void ChangingTheOperationKeepsOnlyTheFirstValueUnlessItIsIn()
		{
			using (FormSession form = new FormSession())
			{
				string compareOp = Filter + "/my:CompareOps/my:CompareOp";
				form.Run("insert " + compareOp);
				form.Run("set " + compareOp + "/my:Operation in");
				form.Run("set " + compareOp + "/my:Value Paris");
				form.Run("insert " + compareOp + "/my:Value");
				form.Run("set " + compareOp + "/my:Value[2] Rome");
				form.Run("set " + compareOp + "/my:Operation in");
				Assert.Equal(2, form.Count(compareOp + "/my:Value"));

				form.Run("set " + compareOp + "/my:Operation eq");
				Assert.Equal(1, form.Count(compareOp + "/my:Value"));
				Assert.Equal("Paris", form.Value(compareOp + "/my:Value"));
			}
		}

		/// <summary>
		/// A not operator takes one operand. A fresh LogicOp1 already holds one compare op and one
		/// LogicOp2, so under not a further insert of either kind throws out of Run with the
		/// refusal text. The same rule holds one level down, and once the operators are and and or,
		/// the insert goes through.
		/// </summary>
		[Fact]
		public void SecondOperandUnderNotIsRefused()
		{
			using (FormSession form = new FormSession())
			{
				form.Run("insert " + LogicOp1);
				form.Run("set " + LogicOp1 + "/my:Operation not");
				string refused = "Cannot add a second operand under a \"not\" operator.";

				Exception compareOp = Assert.ThrowsAny<Exception>(() => form.Run("insert " + LogicOp1 + "/my:CompareOps/my:CompareOp"));
				Assert.StartsWith(refused, compareOp.Message);
				// The refused insert leaves no node behind: the count is still one.
				Assert.Equal(1, form.Count(LogicOp1 + "/my:CompareOps/my:CompareOp"));

				Exception logicOp2 = Assert.ThrowsAny<Exception>(() => form.Run("insert " + LogicOp1 + "/my:LogicOps2/my:LogicOp2"));
				Assert.StartsWith(refused, logicOp2.Message);
				Assert.Equal(1, form.Count(LogicOp1 + "/my:LogicOps2/my:LogicOp2"));

				string logicOp2CompareOp = LogicOp1 + "/my:LogicOps2/my:LogicOp2/my:CompareOps/my:CompareOp";
				form.Run("set " + LogicOp1 + "/my:LogicOps2/my:LogicOp2/my:Operation not");
				Assert.StartsWith(refused, Assert.ThrowsAny<Exception>(() => form.Run("insert " + logicOp2CompareOp)).Message);

				form.Run("set " + LogicOp1 + "/my:Operation and");
				form.Run("set " + LogicOp1 + "/my:LogicOps2/my:LogicOp2/my:Operation or");
				form.Run("insert " + logicOp2CompareOp);
				Assert.Equal(2, form.Count(logicOp2CompareOp));
			}
		}
		#endregion

		#region Build query
		/// <summary>
		/// Builds one filter with all three kinds of value. The compare op whose value has type
		/// column turns shipCity into &lt;column name='shipCity'/&gt;. The in list becomes a values
		/// element, with &amp; escaped as &amp;amp;. The null operation becomes eq with &lt;value
		/// nil='true'/&gt;.
		/// </summary>
		[Fact]
		public void BuildQueryWritesTheFourQueryStrings()
		{
			using (FormSession form = new FormSession())
			{
				form.Run("set " + Query + "/my:Table customers");
				// Setting the table starts a schema lookup, which fails with no service set, so
				// exactly one message is expected.
				Assert.StartsWith(Title + "Could not determine the database schema: ", form.Messages.Single());
				form.Run("set " + Query + "/my:Columns/my:ColumnsRow/my:Column name");
				form.Run("set " + Query + "/my:MaxRows 10");
				form.Run("set " + Query + "/my:Distinct true");
				form.Run("insert " + Query + "/my:Sort/my:SortRow");
				form.Run("set " + Query + "/my:Sort/my:SortRow/my:Column name");
				form.Run("set " + Query + "/my:Sort/my:SortRow/my:Order desc");

				form.Run("insert " + LogicOp1);
				form.Run("set " + LogicOp1 + "/my:Operation or");
				// The new LogicOp1 comes with a LogicOp2; deleting it leaves the compare ops as
				// the or group's only operands.
				form.Run("delete " + LogicOp1 + "/my:LogicOps2/my:LogicOp2");
				string compareOp = LogicOp1 + "/my:CompareOps/my:CompareOp";
				form.Run("set " + compareOp + "/my:Column city");
				form.Run("set " + compareOp + "/my:Operation eq");
				form.Run("set " + compareOp + "/my:Value shipCity");
				form.Run("set " + compareOp + "/my:Value/@my:type column");
				form.Run("insert " + compareOp);
				form.Run("set " + compareOp + "[2]/my:Column city");
				form.Run("set " + compareOp + "[2]/my:Operation in");
				form.Run("set " + compareOp + "[2]/my:Value Paris");
				form.Run("insert " + compareOp + "[2]/my:Value");
				form.Run("set " + compareOp + "[2]/my:Value[2] Rome");
				form.Run("insert " + compareOp + "[2]/my:Value[2]");
				form.Run("set " + compareOp + "[2]/my:Value[3] Bath & Wells");
				form.Run("insert " + compareOp);
				form.Run("set " + compareOp + "[3]/my:Column phone");
				form.Run("set " + compareOp + "[3]/my:Operation null");
				form.Run("click btnBuildQueryString");

				string filter = "<filter><or><eq><column name='city'/><column name='shipCity'/></eq>"
					+ "<in><column name='city'/><values><value>Paris</value><value>Rome</value><value>Bath &amp; Wells</value></values></in>"
					+ "<eq><column name='phone'/><value nil='true'/></eq></or></filter>";
				string query = "<query table='customers' maxrows='10' distinct='true'><columns><column name='name'/></columns>" + filter + "<sort><column name='name' order='desc'/></sort></query>";
				// The sample query keeps the table, columns and sort but drops the filter,
				// distinct and the max rows, and uses maxrows='2' and getSample='true' instead.
				Assert.Equal("<query table='customers' maxrows='2' getSample='true'><columns><column name='name'/></columns><sort><column name='name' order='desc'/></sort></query>", form.Value(Results + "/my:QueryStringForSampleDataConnection"));
				Assert.Equal(query, form.Value(Results + "/my:QueryStringForDataConnection"));
				Assert.Equal(query, form.Value(Results + "/my:QueryStringForRules"));
				// The code string is the same query wrapped in double quotes.
				Assert.Equal("\"" + query + "\"", form.Value(Results + "/my:QueryStringForCode"));
			}
		}

		/// <summary>
		/// Build refuses to run while the table or any column row is blank: it shows the
		/// required-fields message and leaves Results empty. It builds once the second row is
		/// filled.
		/// </summary>
		[Fact]
		public void BuildQueryWithABlankTableOrColumnAsksToCompleteTheRequiredFields()
		{
			using (FormSession form = new FormSession())
			{
				string mustComplete = Title + "Please complete all required fields: the table and every column.";
				form.Run("set " + Query + "/my:Columns/my:ColumnsRow/my:Column name");
				form.Run("click btnBuildQueryString");
				Assert.Equal(mustComplete, form.Messages.Last());

				form.Run("set " + Query + "/my:Table customers");
				form.Run("insert " + Query + "/my:Columns/my:ColumnsRow");
				form.Run("click btnBuildQueryString");
				Assert.Equal(mustComplete, form.Messages.Last());
				Assert.Equal("", form.Value(Results));

				form.Run("set " + Query + "/my:Columns/my:ColumnsRow[2]/my:Column city");
				form.Run("click btnBuildQueryString");
				Assert.NotEqual("", form.Value(Results + "/my:QueryStringForRules"));
			}
		}
		#endregion

		#region Form template and form fields
		/// <summary>
		/// Attaching a template fills FormLogic's XsnSchemaDescription with an entity tree built
		/// from the cabinet's sample data. The tree holds the root, its attribute with
		/// attribute.gif, and groups with folder images that contain their children.
		/// </summary>
		[Fact]
		public void AttachingAFormTemplateDescribesItsFields()
		{
			using (FormSession form = new FormSession())
			{
				form.Run("attach /my:QueryBuilder/my:FormTemplate " + FormTests.MakeXsn());

				string tree = form.Value("FormLogic", "/FormLogic/TaskPane/XsnSchemaDescription");
				Assert.Empty(form.Messages);
				Assert.Contains("<entity id=\"/my:myFields\" type=\"-101\"><description>my:myFields</description>", tree);
				Assert.Contains("<entity id=\"./@my:version\" type=\"-101\"><description>my:version</description><oncontextmenu /><image>attribute.gif</image>", tree);
				Assert.Contains("<entity id=\"my:order\" type=\"-101\"><description>my:order</description><oncontextmenu /><image>folder.small.gif</image><imageOpen>folder.up.gif</imageOpen><contents><entity id=\"my:city\"", tree);
			}

			// an attachment that keeps the folder it came from in its name is still saved in the temp folder
			string xsn = FormTests.MakeXsn();
			// elsewhere sits beside the cabinet in the folder MakeXsn made, so it starts empty and
			// any file in it could only come from the attachment.
			string elsewhere = Path.Combine(Path.GetDirectoryName(xsn), "elsewhere");
			Directory.CreateDirectory(elsewhere);
			using (FormSession form = new FormSession())
			{
				form.Run("set /my:QueryBuilder/my:FormTemplate " + Program.EncodeAttachment(xsn, Path.Combine(elsewhere, "orders.xsn")));

				Assert.Empty(form.Messages);
				Assert.Contains("<description>my:city</description>", form.Value("FormLogic", "/FormLogic/TaskPane/XsnSchemaDescription"));
				Assert.Empty(Directory.GetFiles(elsewhere));
			}
		}

		[Fact]
		public void AttachingAFileThatIsNotACabinetCannotBeOpenedAndLeavesNoTempFolder()
		{
			using (FormSession form = new FormSession())
			{
				// The file goes straight into the temp folder, not into a subfolder, so writing it
				// leaves the directory list taken next unchanged.
				string notCabinet = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
				File.WriteAllText(notCabinet, "not a cabinet");
				string[] before = Directory.GetDirectories(Path.GetTempPath());

				form.Run("attach /my:QueryBuilder/my:FormTemplate " + notCabinet);

				Assert.StartsWith(Title + "Cannot open the form template: ", form.Messages.Single());
				// Comparing the subfolder lists from before and after catches any unpack folder
				// left behind by the failed open.
				Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath()));
				Assert.Equal("", form.Value("FormLogic", "/FormLogic/TaskPane/XsnSchemaDescription"));
			}
		}

		/// <summary>
		/// Without an attached template, the click shows one message and opens no task pane, so Run
		/// returns an empty string.
		/// </summary>
		[Fact]
		public void PickFormFieldAsksForAFormTemplateFirst()
		{
			using (FormSession form = new FormSession())
			{
				form.Run("insert " + Filter + "/my:CompareOps/my:CompareOp");
				Assert.Equal("", form.Run("click btnPickFormField " + Filter + "/my:CompareOps/my:CompareOp"));
				Assert.Equal(Title + "Please attach a form template (.xsn) first.", form.Messages.Single());
			}
		}

		/// <summary>
		/// Picking my:city under /my:myFields/my:order writes {my:city} as the compare op's value
		/// and keeps the field's XPath in its my:type attribute. Building then splices that XPath
		/// into the rules string with concat, and into the code string as placeholder {0} with
		/// argument city. The data-connection string is the sample query, with no filter.
		/// </summary>
		[Fact]
		public void PickedFormFieldBecomesTheValueThatTheQueriesReadFromTheForm()
		{
			using (FormSession form = new FormSession())
			{
				string compareOp = Filter + "/my:CompareOps/my:CompareOp";
				form.Run("attach /my:QueryBuilder/my:FormTemplate " + FormTests.MakeXsn());
				form.Run("set " + Query + "/my:Table customers");
				form.Run("set " + Query + "/my:Columns/my:ColumnsRow/my:Column name");
				form.Run("insert " + compareOp);
				form.Run("set " + compareOp + "/my:Column city");
				form.Run("set " + compareOp + "/my:Operation eq");

				Assert.Equal("task pane opened", form.Run("click btnPickFormField " + compareOp));
				// Opening the pane records Schema as Initialize_type in the FormLogic data source.
				Assert.Equal("Schema", form.Value("FormLogic", "/FormLogic/TaskPane/PollingFlags/Initialize_type"));
				Assert.Equal("task pane closed", form.Run("pick my:city||||/my:myFields/my:order"));

				Assert.Equal("<my:Value my:type=\"&quot;, xdXDocument:get-DOM()/my:myFields/my:order/my:city ,&quot;\" xmlns:my=\"http://schemas.microsoft.com/office/infopath/2003/myXSD/2013-07-01T13:18:40\">{my:city}</my:Value>", form.Run("show " + compareOp + "/my:Value"));
				form.Run("click btnBuildQueryString");
				string start = "<query table='customers'><columns><column name='name'/></columns><filter><eq><column name='city'/><value>";
				string end = "</value></eq></filter></query>";
				Assert.Equal("concat(\"" + start + "\", xdXDocument:get-DOM()/my:myFields/my:order/my:city ,\"" + end + "\")", form.Value(Results + "/my:QueryStringForRules"));
				Assert.Equal("String.Format(\"" + start + "{0}" + end + "\", city)", form.Value(Results + "/my:QueryStringForCode"));
				Assert.Equal("<query table='customers' maxrows='2' getSample='true'><columns><column name='name'/></columns></query>", form.Value(Results + "/my:QueryStringForDataConnection"));
			}
		}

		/// <summary>
		/// Changing the view closes the open task pane. After that a pick has no pane to answer it
		/// and throws InvalidOperationException.
		/// </summary>
		[Fact]
		public void SwitchingViewsClosesTheTaskPane()
		{
			using (FormSession form = new FormSession())
			{
				form.Run("attach /my:QueryBuilder/my:FormTemplate " + FormTests.MakeXsn());
				Assert.Equal("task pane opened", form.Run("click btnPickFormField"));
				Assert.Equal("task pane closed", form.Run("view Diagram"));
				Assert.Throws<InvalidOperationException>(() => form.Run("pick my:city||||/my:myFields/my:order"));
			}
		}

		// A form template (.xsn) cabinet of a manifest and its sample data, made with gcab
		private static string MakeXsn()
		{
			// Each call makes its own random folder under the temp folder, so every test gets a
			// separate cabinet.
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			// The manifest's one file entry marks sampledata.xml with the fileType property
			// sampleData.
			File.WriteAllText(Path.Combine(folder, "manifest.xsf"),
				"<xsf:xDocumentClass xmlns:xsf='http://schemas.microsoft.com/office/infopath/2003/solutionDefinition'><xsf:package><xsf:files>"
				+ "<xsf:file name='sampledata.xml'><xsf:fileProperties><xsf:property name='fileType' type='string' value='sampleData'/></xsf:fileProperties></xsf:file>"
				+ "</xsf:files></xsf:package></xsf:xDocumentClass>");
			// The sample data holds the three shapes the attachment test looks for: a root with
			// one attribute, a leaf field, and a group holding my:city.
			File.WriteAllText(Path.Combine(folder, "sampledata.xml"),
				"<my:myFields xmlns:my='urn:orders' my:version='1'><my:customerId/><my:order><my:city/></my:order></my:myFields>");
			string xsn = Path.Combine(folder, "orders.xsn");
			// gcab runs inside the folder and is given bare file names, so the cabinet stores both
			// files at its root without folder paths.
			ProcessStartInfo gcab = new ProcessStartInfo("gcab", "-c -z orders.xsn manifest.xsf sampledata.xml");
			gcab.WorkingDirectory = folder;
			gcab.UseShellExecute = false;
			// Waiting for gcab to exit ensures the cabinet is written before its path is returned.
			Process.Start(gcab).WaitForExit();
			return xsn;
		}
		#endregion
	}
}
