namespace PritaVan
{
	using System;
	using System.Diagnostics;
	using System.Xml;
	using System.Xml.XPath;
	using System.Xml.Schema;
	using System.Data;
	using Microsoft.Office.InfoPath;
	using System.Windows.Forms;
	using System.IO;
	using System.Collections;
	using System.Data.SqlClient;
	using System.Net;
	using System.Text;
	using System.Collections.Generic;

	[Microsoft.VisualStudio.Tools.Applications.Contract.EntryPointAttribute(0)]
	public sealed class FormCode : Microsoft.Office.InfoPath.XmlFormHostItem
	{
		/// <summary>
		/// The enum controls where AddNode puts the new node: First and Last as a child of
		/// StartNode, Before and After as a sibling.
		/// </summary>
		public enum AddWhere		{ First, Before, After, Last }
		public enum AutoUpdate		{ Disabled, Enabled }

		#region Task pane image constants
		private const string c_TaskPane_Image_Folder_Small_Nochildren = "folder.small.nochildren.gif";
		private const string c_TaskPane_Image_Folder_Up_Nochildren = "folder.up.nochildren.gif";
		#endregion

		#region Misc constants
		private const string c_LocalizedMessagePath = "/Localization/Language/Code/Messages";
		private const string c_DescribeDatabaseSchemaByName = "DescribeDatabaseSchemaFromDatabaseName";
		private const string RootNode = "/my:QueryBuilder";
		private const string QueryNode = "/my:QueryBuilder/my:Query";
		private const string TableNode = "/my:QueryBuilder/my:Query/my:Table";
		private const string c_pathToDatabaseDescription = "/dfs:myFields/dfs:dataFields/tns:DescribeDatabaseSchemaResponse/tns:DescribeDatabaseSchemaResult/database";		
		#endregion

		#region Enums

		private enum NodeValueType { 
			DatabaseTable,
			DatabaseColumn,
			DatabaseValueColumn
		}
		#endregion

			#region Task pane images constants
			private string g_TaskPane_Image_Attribute = "attribute.gif";
			private string g_TaskPane_Image_Folder_Small = "folder.small.gif";
			private string g_TaskPane_Image_Folder_Up = "folder.up.gif";
			private string g_TaskPane_Image_Paper_Closed = "paper.closed.gif";
			private string g_TaskPane_Image_Paper = "paper.gif";
			private string g_TaskPane_Image_Paper_Open = "paper.open.gif";
			private string g_TaskPane_Image_Paper_With_Key = "paper.withkey.gif";
			#endregion

		#region Form state
		private XPathNavigator g_CurrentNodeMapInfoNode;
		private bool g_CurrentNodeMapIsDatabase;
		private XPathNavigator domFormLogic;
		private XPathNavigator domLocalization;
		private XPathNavigator domDescribeDatabaseSchema;
		private XPathNavigator domDescribeSchemaFromName;
		private NodeValueType g_NodeTypeBeingSelected;
		#endregion

		#region Host item members
		internal Microsoft.Office.InfoPath.Application Application;
		internal Microsoft.Office.InfoPath.EventManager EventManager;

		public event System.EventHandler Startup;
		public event System.EventHandler Shutdown;

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Diagnostics.DebuggerNonUserCode]
		public FormCode(System.AddIn.Contract.Collections.IRemoteArgumentArrayContract initArgs) : base(initArgs)
		{
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override string PrimaryCookie
		{
			get { return "XmlForm"; }
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void OnStartup()
		{
			base.OnStartup();
			this.Application = (Microsoft.Office.InfoPath.Application)base.GetHostObject("Microsoft.Office.InfoPath.Application", "Application");
			this.EventManager = (Microsoft.Office.InfoPath.EventManager)base.GetHostObject("Microsoft.Office.InfoPath.EventManager", "EventManager");
		}

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Diagnostics.DebuggerNonUserCode]
		protected override void FinishInitialization()
		{
			base.FinishInitialization();
			// Handlers are wired before Startup subscribers run.
			this.InternalStartup();
			if (this.Startup != null)
			{
				this.Startup(this, System.EventArgs.Empty);
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		protected override void OnShutdown()
		{
			if (this.Shutdown != null)
			{
				this.Shutdown(this, System.EventArgs.Empty);
			}
			base.OnShutdown();
		}
		#endregion

		#region Form Events

		private bool g_DatabaseSchemaDescriptionIsUpToDate
		{
			// The flag is stored in the FormLogic data source as "true" or "false" text, not in a
			// field of this class.
			get { return this.GetNodeValueAsBool(this.domFormLogic, "/FormLogic/Values/DatabaseSchemaIsUpToDate"); }
			set { this.SetNodeValue(this.domFormLogic, "/FormLogic/Values/DatabaseSchemaIsUpToDate", System.Xml.XmlConvert.ToString(value)); }
		}

		public void InternalStartup()
		{
			this.EventManager.FormEvents.Loading += new Microsoft.Office.InfoPath.LoadingEventHandler(this.FormEvents_Loading);
			this.EventManager.FormEvents.ViewSwitched += new Microsoft.Office.InfoPath.ViewSwitchedEventHandler(this.FormEvents_ViewSwitched);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:WebService"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.WebService_Changed);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Query/my:Filter/my:CompareOps/my:CompareOp"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.Filter_CompareOps_CompareOp_Changed);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.LogicOp1_Changed);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1/my:LogicOps2/my:LogicOp2"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.LogicOp2_Changed);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Query/my:Filter/my:CompareOps/my:CompareOp/my:Operation"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.Filter_CompareOps_CompareOp_Operation_Changed);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1/my:CompareOps/my:CompareOp/my:Operation"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.LogicOp1_CompareOps_CompareOp_Operation_Changed);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1/my:LogicOps2/my:LogicOp2/my:CompareOps/my:CompareOp/my:Operation"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.LogicOp2_CompareOps_CompareOp_Operation_Changed);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Connection/my:ConnectionString"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.ConnectionString_Changed);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:FormTemplate"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.FormTemplate_Changed);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Connection"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.Connection_Changed);
			this.EventManager.XmlEvents["/FormLogic/TaskPane/TreeStateNode", "FormLogic"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.FormLogic__TreeStateNode_Changed);

			// The following events ensure that data is added correctly to the filter node
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1/my:LogicOps2/my:LogicOp2"].Changing += new Microsoft.Office.InfoPath.XmlChangingEventHandler(this.LogicOp2_Changing);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1/my:CompareOps/my:CompareOp"].Changing += new Microsoft.Office.InfoPath.XmlChangingEventHandler(this.LogicOp1_CompareOps_CompareOp_Changing);
			this.EventManager.XmlEvents["/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1/my:LogicOps2/my:LogicOp2/my:CompareOps/my:CompareOp"].Changing += new Microsoft.Office.InfoPath.XmlChangingEventHandler(this.LogicOp2_CompareOps_CompareOp_Changing);

			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["btnBuildQueryString"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.btnBuildQueryString_Clicked);
			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["btnPickFormField"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.btnPickFormField_Clicked);
			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["btnPickDatabaseColumn"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.btnPickDatabaseColumn_Clicked);
			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["btnPickDatabaseColumn2"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.btnPickDatabaseColumn2_Clicked);
			
			this.EventManager.XmlEvents["/my:QueryBuilder/my:SharePointConnection/my:ListURL"].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.ListURL_Changed);
			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["CTRL231"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.CTRL231_Clicked);
			this.EventManager.XmlEvents[TableNode].Changed += new Microsoft.Office.InfoPath.XmlChangedEventHandler(this.Table_Changed);
			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["btnRefreshDatabase"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.btnRefreshDatabase_Clicked);
			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["CTRL239"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.CTRL239_Clicked);
			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["CTRL238"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.CTRL238_Clicked);
			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["btnPickDatabaseColumn3"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.btnPickDatabaseColumn3_Clicked);
			((Microsoft.Office.InfoPath.ButtonEvent)(this.EventManager.ControlEvents["btnRefreshList"])).Clicked += new Microsoft.Office.InfoPath.ClickedEventHandler(this.btnRefreshList_Clicked);
			
		}

		public void FormEvents_Loading(object sender, LoadingEventArgs e)
		{
			NamespaceManager.GetNamespacesInScope(XmlNamespaceScope.All);
			// Every field that reads FormLogic, Localization or the schema sources is null until
			// this handler runs.
			domFormLogic = DataSources["FormLogic"].CreateNavigator();


			domLocalization = DataSources["Localization"].CreateNavigator();
			domDescribeDatabaseSchema = DataSources["DescribeDatabaseSchema"].CreateNavigator();
			domDescribeSchemaFromName = DataSources[FormCode.c_DescribeDatabaseSchemaByName].CreateNavigator();

			// The data sources must be bound first because this call writes the up-to-date flag
			// through domFormLogic.
			this.DetermineWebServiceUrl();

			// On reopening a form that already has a table, the column tree is rebuilt. This can
			// call the schema service when the description is out of date.
			this.LoadTableSchema();
		}

		private void LoadTableSchema()
		{
			string tableName = GetNodeValue(FormCode.TableNode);
			if (!String.IsNullOrEmpty(tableName))
			{
				// Using the table name, update the available columns
				this.UpdateColumnTree(tableName);
			}
		}
	
		public void FormEvents_ViewSwitched(object sender, ViewSwitchedEventArgs e)
		{
			this.CloseTaskPane();
		}
 
		private bool IsSharePoint()
		{
			// Only the exact text "SharePoint List" selects the SharePoint path. Every other
			// value, including empty, is treated as a database target.
			return GetNodeValue("/my:QueryBuilder/my:WebService/my:Target") == "SharePoint List";
		}
			
		#region Form Control Events
		public string GetLocalizedString(string xpath)
		{
			// Only the Language whose lcid matches the selected language is read. With no match
			// the result is "".
			String result = this.GetNodeValue(domLocalization, xpath + "[ancestor::Language/@lcid = ancestor::Localization/@selectedLanguage]");
			return result;
		}

		public void WebService_Changed(object sender, XmlEventArgs e)
		{
			this.DetermineWebServiceUrl();
		}

		private void DetermineWebServiceUrl()
		{
			try
			{
				string urlPrefix = this.GetNodeValue("/my:QueryBuilder/my:WebService/my:UrlPrefix");
				string name = this.GetNodeValue("/my:QueryBuilder/my:WebService/my:Name");

				if (urlPrefix != "" && name != "")
				{

					string serviceUrl;
					if (!IsSharePoint())
					{
						// Set query db service URL
						serviceUrl = string.Format("{0}/{1}/QueryDB.asmx", urlPrefix, name);
						// With prefix "P" and name "N" the service address is "P/N/QueryDB.asmx".
						// A prefix that does not form an absolute URI throws here and ends in the
						// catch below.
						Uri url = new Uri(serviceUrl);
						WebServiceConnection wsc = (WebServiceConnection)this.DataConnections["DescribeDatabaseSchema"];
						wsc.ServiceUrl = url;

						WebServiceConnection wsc2 = (WebServiceConnection)this.DataConnections[c_DescribeDatabaseSchemaByName];
						wsc2.ServiceUrl = url;
					}
					else
					{
						// Set SharePoint service URL
						serviceUrl = string.Format("{0}/{1}/QuerySharePoint.asmx", urlPrefix, name);
						WebServiceConnection wsc = (WebServiceConnection)this.DataConnections["DescribeListSchema"];
						wsc.ServiceUrl = new Uri(serviceUrl);
					}

					// A new service address means any stored description may come from another
					// service, so it is marked out of date.
					this.g_DatabaseSchemaDescriptionIsUpToDate = false;
				}
			}
			catch (Exception serviceUrlFailureExp)
			{
				this.g_DatabaseSchemaDescriptionIsUpToDate = false;
				MessageBox.Show(
					this.GetLocalizedString("/Localization/Language/Code/Messages/CouldNotDetermineDbSchema")
					+ serviceUrlFailureExp.Message,
					this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
					MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		public void Filter_CompareOps_CompareOp_Changed(object sender, XmlEventArgs e)
		{
			if (e.Operation != XmlOperation.Insert) return;
			XPathNavigator node = (XPathNavigator)sender;
			// Only an insert of a CompareOp directly under Filter/CompareOps is handled here.
			// Inserts under a LogicOp share the element name but fail the "../.." test.
			if (node.Name != "my:CompareOp" || node.SelectSingleNode("../..").Name != "my:Filter") return;
			
			// We've added a CompareOp to the very base of the filter node and there is now more than one
			// Add a newly created LogicOp so that the compare ops can be moved inside it
			if (GetNodes(e.Site, "../node()").Count > 1)
			{
				// Once the root of the filter holds two or more compare ops, an empty "and"
				// LogicOp1 is added first in LogicOps1. Its own insert fires LogicOp1_Changed,
				// which moves the root compare ops inside it.
				XPathNavigator newLogicOp1 = GetNodeFromSampleData("/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1");
				this.SetNodeValue(newLogicOp1, "my:Operation", "and");
				this.DeleteNode(newLogicOp1, "my:LogicOps2/my:LogicOp2");
				this.DeleteNode(newLogicOp1, "my:CompareOps/my:CompareOp");
				// The sample-data node is used as a template, and its LogicOp2 and CompareOp
				// children are deleted first so the new LogicOp1 starts empty.
				this.AddNode("/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1", newLogicOp1, AddWhere.First);
			}
		}

		public void LogicOp1_Changed(object sender, XmlEventArgs e)
		{			
			if (e.Operation != XmlOperation.Insert) return;

			// Ensure that if this is a logic op element that we move its compare ops into LogicOps2
			XPathNavigator node = (XPathNavigator)sender;
			if (node.Name != "my:LogicOp1") return;
			this.MoveCompareOpsInsideLogicOps(e);			
		}

		public void LogicOp2_Changed(object sender, XmlEventArgs e)
		{
			// Ensure that if this is a logic op element that we move its compare ops into LogicOps2
			if (e.Operation != XmlOperation.Insert) return;
			XPathNavigator node = (XPathNavigator)sender;
			if (node.Name != "my:LogicOp2") return;
			this.MoveCompareOpsInsideLogicOps(e);				
		}

		public void Filter_CompareOps_CompareOp_Operation_Changed(object sender, XmlEventArgs e)
		{
			this.RemoveAllButFirstValue(e);
		}

		public void LogicOp1_CompareOps_CompareOp_Operation_Changed(object sender, XmlEventArgs e)
		{
			this.RemoveAllButFirstValue(e);
		}

		public void LogicOp2_CompareOps_CompareOp_Operation_Changed(object sender, XmlEventArgs e)
		{
			this.RemoveAllButFirstValue(e);
		}

		public void ConnectionString_Changed(object sender, XmlEventArgs e)
		{
			if (this.g_DatabaseSchemaDescriptionIsUpToDate)
			{
				this.g_DatabaseSchemaDescriptionIsUpToDate = false;
			}

			//validate connection string
			try
			{
				// The builder is constructed only to see whether the string parses. An
				// ArgumentException is swallowed and the result is discarded.
				SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder(e.NewValue);
			}
			catch (ArgumentException)
			{
				//If this fails, it just means a bad connection string
				//No reason to display an error since the form will fully validate the connection string
				//before attempting to connect
			}
		}

		public void FormLogic__TreeStateNode_Changed(object sender, XmlEventArgs e)
		{
			// Resetting the tree-state node to "" at the end re-raises this event. The empty-value
			// check makes that second call do nothing, and nothing happens either until a pick
			// target has been recorded.
			if (this.g_CurrentNodeMapInfoNode == null || e.NewValue == "") return;

			if (this.g_CurrentNodeMapIsDatabase)
			{
				// DATABASE DATASOURCE
				switch (this.g_NodeTypeBeingSelected)
				{
					case NodeValueType.DatabaseValueColumn:
						// Tree ids may carry extra '|'-separated parts, and only the first part is
						// the column name. A column picked as a value is tagged with type "column"
						// so the builders emit a column reference instead of a literal.
						this.SetNodeValue(this.g_CurrentNodeMapInfoNode, "my:Value", e.NewValue.Split('|')[0]); // Take only what's before any "|"
						this.SetNodeValue(this.g_CurrentNodeMapInfoNode, "my:Value/@my:type", "column");
						break;
					case NodeValueType.DatabaseColumn:
						this.SetNodeValue(this.g_CurrentNodeMapInfoNode, "my:Column", e.NewValue.Split('|')[0]); // Take only what's before any "|"
						break;
					case NodeValueType.DatabaseTable:
						// This sets the table node itself, which raises Table_Changed and rebuilds
						// the column tree for the new table.
						this.SetNodeValue(this.g_CurrentNodeMapInfoNode, e.NewValue.Split('|')[0]); // Take only what's before any "|"						
						break;
				}
			}
			else
			{
				// XSN DATASOURCE
				HandleXsnSchemaDoubleClick(e.NewValue);
			}

			this.CloseTaskPane();
			// The pane is closed before the node is cleared, so one pick is consumed once.
			this.SetNodeValue(e.Site, "");
		}

		public void FormTemplate_Changed(object sender, XmlEventArgs e)
		{
			if (e.Operation == XmlOperation.ValueChange && e.Site.Value != "")
			{
				ExtractXsn();
			}
		}

		public void Connection_Changed(object sender, XmlEventArgs e)
		{
			// This handler is bound to the whole Connection group, so it runs for any child. It
			// returns early for my:ConnectionString because it writes that node itself, and a
			// write there would call it again.
			XPathNavigator node = (XPathNavigator)sender;

			//ignore change events to fields that don't affect connectionString
			if (node.Name == "my:isVisible" || node.Name == "my:ConnectionString") return;

			//Construct the connection String
			string connStr = "";
			string dataSource = this.GetNodeValue("/my:QueryBuilder/my:Connection/my:DataSource");
			string initialCatalog = this.GetNodeValue("/my:QueryBuilder/my:Connection/my:InitialCatalog");
			string connType = this.GetNodeValue("/my:QueryBuilder/my:Connection/my:Authentication");
			SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder();

			connBuilder.DataSource = dataSource;
			connBuilder.InitialCatalog = initialCatalog;
			if (connType.Equals("Windows"))
			{
				if (dataSource.Length == 0 && initialCatalog.Length == 0)
					connStr = string.Empty;
				else
				{
					connBuilder.IntegratedSecurity = true;
					connStr = connBuilder.ToString();
				}
			}
			else
			{
				string login = this.GetNodeValue("/my:QueryBuilder/my:Connection/my:Login");
				string password = this.GetNodeValue("/my:QueryBuilder/my:Connection/my:Password");
				if (dataSource.Length == 0 &&
					initialCatalog.Length == 0 &&
					login.Length == 0 &&
					password.Length == 0)
					connStr = string.Empty;
				else
				{
					connBuilder.UserID = login;
					connBuilder.Password = password;
					connStr = connBuilder.ToString();
				}
			}
			
			// An all-blank connection gives "" rather than a builder string. The write raises
			// ConnectionString_Changed, which marks the schema description out of date.
			this.SetNodeValue("/my:QueryBuilder/my:Connection/my:ConnectionString", connStr);
		}

		public void ListURL_Changed(object sender, XmlEventArgs e)
		{
			// If a list URL has been entered and the form thinks it's up to date, mark the schema description as outdated
			if (this.g_DatabaseSchemaDescriptionIsUpToDate)
			{
				this.g_DatabaseSchemaDescriptionIsUpToDate = false;
				this.CloseTaskPane();
			}

		}

		#endregion

		#region Control Events

		#region EventHandlers

		// Moves compare ops inside the first child compare op node if one exists. This allows us to study parent logic op
		// element only rather than each kind of logic op element separately
		private void MoveCompareOpsInsideLogicOps(XmlEventArgs e)
		{
			// For a LogicOp1, "../.." is Filter, so the source is Filter/CompareOps. For a
			// LogicOp2, it is the enclosing LogicOp1's CompareOps.
			XPathNavigator parentCompareOps = this.GetNode(e.Site, "../../my:CompareOps");
			if (this.GetNodes(parentCompareOps, "my:CompareOp").Count > 0)
			{
				this.SetAutoUpdate(AutoUpdate.Disabled);

				// Copy values to the child node
				XPathNavigator childCompareOps = this.GetNode(e.Site, "my:CompareOps");
				// The compare ops are copied as markup into the new LogicOp. The parent's
				// CompareOps is then replaced by an empty one, so each compare op ends up in
				// exactly one place.
				childCompareOps.InnerXml = parentCompareOps.InnerXml;

				// Clean the parent's compare op by inserting an empty dummy element
				XPathNavigator emptyCompareOps = this.GetNodeFromSampleData("/my:QueryBuilder/my:Query/my:Filter/my:CompareOps");
				this.DeleteNode(emptyCompareOps, "my:CompareOp");
				ReplaceNode(parentCompareOps, emptyCompareOps);

				// Auto update is disabled for the copy and replace and enabled again only here, so
				// the view never shows the compare ops in both places.
				this.SetAutoUpdate(AutoUpdate.Enabled);
			}
		}

		private void RemoveAllButFirstValue(XmlEventArgs e)
		{
			// If the op is not valid (because it was deleted) or is "in", just return
			if (e.Operation == XmlOperation.Delete || GetNodeValue(e.Site) == "in") return;

			// Any operation other than "in" allows one value, so every my:Value after the first is
			// removed from the nearest CompareOp.
			this.DeleteNodes(e.Site, "ancestor-or-self::my:CompareOp/my:Value[position() != 1]");
		}

		/// <summary>
		/// Turns a pick from the form-template tree into a field reference on the CompareOp being
		/// edited. The value is '|'-separated: field 0 is the picked item and field 4 is its
		/// '/'-separated path. With fewer than five fields the indexing throws.
		/// </summary>
		private void HandleXsnSchemaDoubleClick(string newValue)
		{
			char[] delimiter = { '|' };
			string[] strings = newValue.Split(delimiter);
			string type = strings[0]; 
			string nodeValue = strings[4];

			string[] nodeValuearr = nodeValue.Split("/".ToCharArray());
			nodeValue = nodeValuearr[nodeValuearr.Length - 1];
			if (type == "n") type = null;
			string nodeXPath = "";
			if (nodeValue.Equals("folderTree")) {
				type = type.Replace("/", "");
				nodeXPath = type.Replace("/", "");
			}
			else
				nodeXPath = nodeValue + "/" + type;
			// This walks the path segments right to left, skipping the last one, and prefixes each
			// non-empty segment. For "/root/child/leaf" with item "a", "leaf/a" grows into
			// "root/child/leaf/a". The empty segment before the leading '/' only overwrites type.
			for (int j = nodeValuearr.Length - 2; j >= 0; j--)
			{
				if (nodeValuearr[j] != "")
					nodeXPath = nodeValuearr[j] + "/" + nodeXPath;
				else type = nodeXPath;
			}

			// my:Value keeps a "{item}" placeholder for display, while the real reference goes
			// into the type attribute below.
			string fieldPlaceholder = "{" + strings[0] + "}";
			this.SetNodeValue(g_CurrentNodeMapInfoNode, "my:Value", fieldPlaceholder);
			// The leading `"` of this string is the marker the three filter builders test with
			// StartsWith("\"") to tell a form-field value from a literal or a column.
			nodeXPath = string.Format("\", xdXDocument:get-DOM()/{0} ,\"", nodeXPath);
			this.SetNodeValue(g_CurrentNodeMapInfoNode, "my:Value/@my:type", nodeXPath);

	}
		#endregion

		#region ChangingEvents

		// When we add a new logic op, ensure there is only one "not" operator
		// NOTE: This method actually does three different things since we can't
		// add two different eventhandlers for similar actions
		public void LogicOp2_Changing(object sender, XmlChangingEventArgs e)
		{
			if (e.Operation != XmlOperation.Insert) return;

			// Ensure only one not element can exist per parent
			XPathNavigator parentLogicOp = this.GetNode(e.Site, "ancestor::my:LogicOp1");
			
			// Only one "not" element is valid, so ensure that we cancelled
			// the change if we are performing an add that would result in
			// two not elements
			if (this.GetNodeValue(parentLogicOp, "my:Operation") == "not")
			{
				// With a "not" LogicOp1, the insert is cancelled when the count found here is
				// above one. The user sees the localized message and details.
				int count = this.GetNodes(parentLogicOp, "my:LogicOps2/my:LogicOp2").Count;
				if (count > 1)
				{
					e.CancelableArgs.Message = (this.GetLocalizedString("/Localization/Language/Code/Messages/CannotAddSecondNotOperator"));
					e.CancelableArgs.MessageDetails = (this.GetLocalizedString("/Localization/Language/Code/Messages/CannotAddSecondNotOperatorDetails"));
					e.CancelableArgs.Cancel = true;
				}
			}
		}

		public void LogicOp1_CompareOps_CompareOp_Changing(object sender, XmlChangingEventArgs e)
		{
			if (e.Operation != XmlOperation.Insert) return;

			// Ensure only one not element can exist per parent
			XPathNavigator parentLogicOp = this.GetNode(e.Site, "ancestor::my:LogicOp1");

			// Only one "not" element is valid, so ensure that we cancelled
			// the change if we are performing an add that would result in
			// two not elements
			if (this.GetNodeValue(parentLogicOp, "my:Operation") == "not")
			{
				int count = this.GetNodes(parentLogicOp, "my:CompareOps/my:CompareOp").Count;
				if (count > 1)
				{
					e.CancelableArgs.Message = (this.GetLocalizedString("/Localization/Language/Code/Messages/CannotAddSecondNotOperator"));
					e.CancelableArgs.MessageDetails = (this.GetLocalizedString("/Localization/Language/Code/Messages/CannotAddSecondNotOperatorDetails"));
					e.CancelableArgs.Cancel = true;
				}
			}
		}

		public void LogicOp2_CompareOps_CompareOp_Changing(object sender, XmlChangingEventArgs e)
		{
			if (e.Operation != XmlOperation.Insert) return;

			// Ensure only one not element can exist per parent
			XPathNavigator parentLogicOp = this.GetNode(e.Site, "ancestor::my:LogicOp2");

			// Only one "not" element is valid, so ensure that we cancelled
			// the change if we are performing an add that would result in
			// two not elements
			if (this.GetNodeValue(parentLogicOp, "my:Operation") == "not")
			{
				int count = this.GetNodes(parentLogicOp, "my:CompareOps/my:CompareOp").Count;
				if (count > 1)
				{
					e.CancelableArgs.Message = (this.GetLocalizedString("/Localization/Language/Code/Messages/CannotAddSecondNotOperator"));
					e.CancelableArgs.MessageDetails = (this.GetLocalizedString("/Localization/Language/Code/Messages/CannotAddSecondNotOperatorDetails"));
					e.CancelableArgs.Cancel = true;
				}
			}
		}
		#endregion

		/// <summary>
		/// For SQL targets, the query strings are only built when the form has no validation
		/// errors. SharePoint targets skip that check.
		/// </summary>
		public void btnBuildQueryString_Clicked(object sender, ClickedEventArgs e)
		{
			if (!this.IsSharePoint())
			{
				// Just to make sure they've entered valid stuff and have a valid schema
				// and that at least one column is returned
				if (this.IsAnyBlankQueryFields())
				{
					MessageBox.Show(
							this.GetLocalizedString("/Localization/Language/Code/Messages/MustCompleteAllRequiredFields"),
							this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
							MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					return;
				}
			}

			// Building query string for xpath function

			string queryAttributes = CreateQueryAttributesXml();
			string sampleQueryAttributes = CreateSampleQueryAttributesXml();
			string columns = CreateColumnsXml();
			string sort = CreateSortXml();

			// Create query for sample data, but only with maxRows=2 and getSample=true
			string sampleQueryString = String.Format("<query{0} maxrows='2' getSample='true'>{1}{2}</query>",
				sampleQueryAttributes, columns, sort);

			// The sample query never carries a filter. It runs with maxrows='2' and
			// getSample='true' and without the distinct or maxrows settings from the form.
			this.SetNodeValue("/my:QueryBuilder/my:Results/my:QueryStringForSampleDataConnection", sampleQueryString);
			
						
			// Rules need special handling when the data being concatenated contains an XPath concat operator		
			bool isConcat = false;
			// isConcat comes back true if any compare op in the filter refers to a form field.
			string queryForRulesFilterBody = CreateFilterXmlForRules(ref isConcat);
			string queryForRules;			

		
			// A query with isConcat set is not plain XML, so below it is only stored for rules.
			// The data-connection field then gets the filterless sample query instead.
			queryForRules = String.Format("<query{0}>{1}{2}{3}</query>",
					queryAttributes,
					columns,
					queryForRulesFilterBody,
					sort);						

		// Always display concat strings for queries that need to concat our first expression
			if (isConcat)
			{

				// The value type of a form-field pick has the shape `", xdXDocument:get-DOM()/path
				// ,"`, so wrapping the whole query in concat(" ... ") turns it into an XPath
				// expression. For example, concat("<query table='T'><filter><eq><column
				// name='C'/><value>", xdXDocument:get-DOM()/a/b
				// ,"</value></eq></filter></query>").
				queryForRules = String.Format("concat(\"{0}\")", queryForRules);				
				// Set Query String For Data Adapater here so that if this is a concat that we don't fail on the saving the schema action
				SetNodeValue("/my:QueryBuilder/my:Results/my:QueryStringForDataConnection", sampleQueryString);				
			}
			else
			{
				// Set Query String For Data Adapater here so that if this is a concat that we don't fail on the saving the schema action
				SetNodeValue("/my:QueryBuilder/my:Results/my:QueryStringForDataConnection", queryForRules);		
			}

			// Set Query String For Rules
			SetNodeValue("/my:QueryBuilder/my:Results/my:QueryStringForRules", queryForRules);		
							

			// End User Code needs special handling when the data being concatenated contains variable data
			string variables = "";
			string queryForCodeFilterBody = CreateFilterXmlForCode(ref variables);		
			// The code query is a quoted literal. When the filter refers to form fields it is
			// wrapped in String.Format with the extracted expressions as arguments.
			string queryForCode = String.Format("\"<query{0}>{1}{2}{3}</query>\"",
					queryAttributes,
					columns,
					queryForCodeFilterBody,
					sort);

			if (variables != "")
			{
				// With one form-field value this yields String.Format("<query
				// table='T'>...<value>{0}</value>...</query>", get-DOM()/a/b). The literal already
				// carries its own double quotes from the format above, and the attributes inside
				// use single quotes.
				queryForCode = String.Format("String.Format({0}{1})", queryForCode, variables);									
			}
			SetNodeValue("/my:QueryBuilder/my:Results/my:QueryStringForCode", queryForCode);		
		}
		
		public void btnPickDatabaseColumn_Clicked(object sender, ClickedEventArgs e)
		{
			this.g_NodeTypeBeingSelected = NodeValueType.DatabaseValueColumn;
			this.PickDataBaseColumn(e);
		}

		public void btnPickDatabaseColumn2_Clicked(object sender, ClickedEventArgs e)
		{
			this.g_NodeTypeBeingSelected = NodeValueType.DatabaseValueColumn;
			this.PickDataBaseColumn(e);
		}
		public void btnPickDatabaseColumn3_Clicked(object sender, ClickedEventArgs e)
		{
			this.g_NodeTypeBeingSelected = NodeValueType.DatabaseValueColumn;
			this.PickDataBaseColumn(e);
		}
		

		public void btnPickFormField_Clicked(object sender, ClickedEventArgs e)
		{
			// A form-field pick needs an attached template and a non-empty template description.
			if (this.GetNodeValue("/my:QueryBuilder/my:FormTemplate") == "")
			{
				MessageBox.Show(
				this.GetLocalizedString("/Localization/Language/Code/Messages/MustAttachXsn"),
				this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
				MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}


			// The control id is passed as refType, so the pane knows which control opened it.
			if (!this.GetNode(this.domFormLogic, "/FormLogic/TaskPane/XsnSchemaDescription").InnerXml.Equals(string.Empty))
			{
				this.g_CurrentNodeMapIsDatabase = false;
				this.ShowTree("Schema", e.ControlId);
				this.g_CurrentNodeMapInfoNode = e.Source.CreateNavigator();
			}

		}

		private bool IsAnyBlankQueryFields()
		{
			return (this.Errors.Count > 0);
		}

		/// <summary>This opens the advanced panel which will allow users to pick the database table and column they want to map the UI element to</summary>
		private void PickDataBaseColumn(ClickedEventArgs e)
		{
			// The web service address must be complete before any schema call.
			if ((this.GetNodeValue("/my:QueryBuilder/my:WebService/my:UrlPrefix") == "") ||
				(this.GetNodeValue("/my:QueryBuilder/my:WebService/my:Name") == ""))
			{
				MessageBox.Show(
					this.GetLocalizedString("/Localization/Language/Code/Messages/MustEnterValidWebServiceValues"),
					this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
					MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			else
			{
				if (!IsSharePoint())
				{
					// Ensure they've entered a proper connection string
					if (!ValidConnectionEntered())
					{
						MessageBox.Show(
							this.GetLocalizedString("/Localization/Language/Code/Messages/MustEnterValidConnectionString"),
							this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
							MessageBoxButtons.OK, MessageBoxIcon.Hand);
						return;
					}

					// They can't pick a column until they've picked a table too, warn them
					if (this.IsInvalidOrEmpty(this.domFormLogic, "/FormLogic/TaskPane/ColumnsSchemaDescription"))
					{
						MessageBox.Show(this.GetLocalizedString("/Localization/Language/Code/Messages/MustSelectTable"));
						return;
					}
				}
				else
				{
					// Make sure their URL is valid
					if (GetNodeValue("/my:QueryBuilder/my:SharePointConnection/my:ListURL") == "") {
						MessageBox.Show(
							this.GetLocalizedString("/Localization/Language/Code/Messages/MustEnterValidURL"),
							this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
							MessageBoxButtons.OK, MessageBoxIcon.Hand);
						return;
					}
				}

				// The pick target is recorded before the schema update so that the tree-state
				// handler has a target once a column is chosen.
				this.g_CurrentNodeMapInfoNode = e.Source.CreateNavigator();

				// Make sure we can connect to the server and have all the info we need about it before continuing
				if (this.UpdateDatabaseSchemaIfNecessary())
				{
					this.g_CurrentNodeMapIsDatabase = true;
					this.ShowTree("Columns");
				}
			}
		}

		private bool ValidConnectionEntered()
		{
			XPathNavigator connection = this.GetNode("/my:QueryBuilder/my:Connection");
			string connectionType = this.GetNodeValue(connection, "my:ConnectionType");

			// Connection type "name" is checked by database name, and any other type by the built
			// connection string.
			if (connectionType == "name")
			{
				return !this.IsInvalidOrEmpty(connection, "my:DatabaseName");

			}
			else
			{
				return !this.IsInvalidOrEmpty(connection, "my:ConnectionString");
			}

		}

		/// <summary>
		/// This returns false only after the failure has been shown and the pane closed. Callers
		/// must not open a tree then.
		/// </summary>
		private bool UpdateDatabaseSchemaIfNecessary()
		{
			// If database schema description isn't up to date try to return it, and inform the user if we can't and exit the method
			if (!g_DatabaseSchemaDescriptionIsUpToDate)
			{
				try
				{
					this.UpdateDatabaseSchemaDescription();
				}
				catch (Exception setTreeStateFailureExp)
				{
					MessageBox.Show(
						this.GetLocalizedString("/Localization/Language/Code/Messages/CouldNotDetermineDbSchema")
						+ setTreeStateFailureExp.Message,
						this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"), 
						MessageBoxButtons.OK, MessageBoxIcon.Hand);
					this.CloseTaskPane();
					return false;
				}
			}

			return true;
		}

		private void PickDatabaseTable(ClickedEventArgs e)
		{
			// Here the pick target is the table node itself, which TreeStateNode_Changed sets
			// directly.
			this.g_CurrentNodeMapInfoNode = this.MainDataSource.CreateNavigator().SelectSingleNode(FormCode.TableNode, this.NamespaceManager);

			this.g_CurrentNodeMapIsDatabase = true;
			this.g_NodeTypeBeingSelected = NodeValueType.DatabaseTable;

			if (!this.UpdateDatabaseSchemaIfNecessary()) return;

			this.ShowTree("DB");
		}

		#endregion

		#region Class Methods

		/// <summary>This method creates the XML fragment containing 
		/// the query's attributes</summary>
		private string CreateQueryAttributesXml()
		{
			string database = this.GetNodeValue("/my:QueryBuilder/my:Query/my:Database");
			string table = this.GetNodeValue(FormCode.TableNode);
			string maxRows = this.GetNodeValue("/my:QueryBuilder/my:Query/my:MaxRows");
			string distinct = this.GetNodeValue("/my:QueryBuilder/my:Query/my:Distinct");
			string queryAttributes = "";

			// Each attribute carries a leading space so the fragment follows "<query" directly.
			// For example, " database='Sales' table='[dbo].[Orders]' maxrows='10'". A distinct of
			// "false" is omitted.
			if (database != "") { queryAttributes += string.Format(" database='{0}'", database); }
			if (table != "") {queryAttributes += string.Format(" table='{0}'", table); }
			if (maxRows != "") { queryAttributes += string.Format(" maxrows='{0}'", maxRows); }
			if (distinct != "" && distinct != "false") { queryAttributes += string.Format(" distinct='{0}'", distinct); }

			return queryAttributes;
		}

		/// <summary>This method creates the XML fragment containing 
		/// the query's sample data attributes (no maxrows, distinct)</summary>
		private string CreateSampleQueryAttributesXml()
		{
			string database = this.GetNodeValue("/my:QueryBuilder/my:Query/my:Database");
			string table = this.GetNodeValue(FormCode.TableNode);
			string queryAttributes = "";

			if (database != "") { queryAttributes += string.Format(" database='{0}'", database); }
			if (table != "") {queryAttributes += string.Format(" table='{0}'", table); }

			return queryAttributes;
		}

		/// <summary>Creates an XML fragment containing the columns section of the query string</summary>
		private string CreateColumnsXml()
		{
			string columnXml = "";
			XPathNodeIterator columnsNodes = this.GetNodes("/my:QueryBuilder/my:Query/my:Columns/my:ColumnsRow");

			foreach (XPathNavigator columnRow in columnsNodes)
			{
				columnXml += string.Format("<column name='{0}'/>", this.GetNodeValue(columnRow, "my:Column"));
			}

			// With no rows the element is left out entirely, not emitted empty.
			if (columnXml == "") return columnXml;
			return string.Format("<columns>{0}</columns>", columnXml);
		}

		/// <summary>Creates the filter XML for data connection queries</summary>
		private string CreateFilterXmlForDataConn()
		{
			// Create the CompareOps nodes
			string filter = "";
			XPathNodeIterator compareOpNodes = this.GetNodes("/my:QueryBuilder/my:Query/my:Filter/my:CompareOps/my:CompareOp");
			// Compare ops at the root of the filter take precedence. LogicOps1 is read only when
			// the root has none.
			if (compareOpNodes.Count > 0)
			{
				filter += this.CreateFilterXmlForDataConnCompareOps(compareOpNodes);
			}
			else
			{
				// Create the outer LogicOp nodes (there will be at least one, but there could be two and they will have and operator relationship to each other)
				XPathNodeIterator logicOp1Nodes = this.GetNodes("/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1");
				foreach (XPathNavigator logicOp1Node in logicOp1Nodes)
				{
					string logicOp1Operator = this.GetNodeValue(logicOp1Node, "my:Operation");

					filter += string.Format("<{0}>", logicOp1Operator);

					// Create the nested CompareOps nodes inside the outer LogicOp node
					compareOpNodes = this.GetNodes(logicOp1Node, "my:CompareOps/my:CompareOp");
					if (compareOpNodes.Count > 0)
					{
						filter += this.CreateFilterXmlForDataConnCompareOps(compareOpNodes);
					}
					else
					{
						// Create the nested LogicOp nodes inside the outer LogicOp node
						XPathNodeIterator logicOp2Nodes = this.GetNodes(logicOp1Node, "my:LogicOps2/my:LogicOp2");
						foreach (XPathNavigator logicOp2Node in logicOp2Nodes)
						{
							string logicOp2Operator = this.GetNodeValue(logicOp2Node, "my:Operation");
							compareOpNodes = this.GetNodes(logicOp2Node, "my:CompareOps/my:CompareOp");
							filter += string.Format("<{0}>{1}</{0}>",
								logicOp2Operator,
								this.CreateFilterXmlForDataConnCompareOps(compareOpNodes));
						}
					}

					filter += string.Format("</{0}>", logicOp1Operator);
				}

				// If there are multiple LogicOp nodes, they must be combined using an "and" element as XPath supports only one outer element
				if (logicOp1Nodes.Count > 1)
				{
					// Two or more LogicOp1 groups are joined under one <and> so the filter has a
					// single root element.
					filter = string.Format("<and>{0}</and>", filter);
				}
			}

			if (filter == "") return filter;
			return string.Format("<filter>{0}</filter>", filter);
		}

		/// <summary>Creates the compare op XML for data connection queries</summary>
		private string CreateFilterXmlForDataConnCompareOps(XPathNodeIterator nodes)
		{
			string compareOpString = "";
			string columnString, compareOpValue;
			foreach (XPathNavigator compareOpNode in nodes)
			{
				// Reinitialize the value of the string
				columnString = string.Format("<column name='{0}'/>", this.GetNodeValue(compareOpNode, "my:Column"));
				compareOpValue = this.GetNodeValue(compareOpNode, "my:Operation");

				switch (compareOpValue)
				{
					// "null" is sent as an eq test against a nil value.
					case "null":
						columnString += "<value nil='true'/>";
						compareOpValue = "eq";
						break;
					// "in" lists every my:Value, escaped, inside one <values> element.
					case "in":
						columnString += "<values>";
						foreach (XPathNavigator valueNode in GetNodes(compareOpNode, "my:Value"))
						{
							columnString += string.Format("<value>{0}</value>", System.Security.SecurityElement.Escape(GetNodeValue(valueNode)));
						}
						columnString += "</values>";
						break;
					default:
						string valueType = this.GetNodeValue(compareOpNode, "my:Value/@my:type");
						if (valueType == "column")
						{
							columnString += string.Format("<column name='{0}'/>", this.GetNodeValue(compareOpNode, "my:Value"));
						}
						// If this is an xsn function return empty string right away as this is not valid XPath. If not, simply display the desired value
						else if (valueType.StartsWith("\""))
						{
							columnString = "";
						}
						else
						{
							columnString += string.Format("<value>{0}</value>", System.Security.SecurityElement.Escape(this.GetNodeValue(compareOpNode, "my:Value")));
						}
						break;
				}

				// A form-field value cannot be evaluated by the data connection. columnString is
				// emptied for it, and this drops the whole compare element rather than sending a
				// half-built one.
				if (columnString != "") compareOpString += string.Format("<{0}>{1}</{0}>", compareOpValue, columnString);
			}

			return compareOpString;
		}
		
		/// <summary>Creates the XML for Rule queries</summary>
		private string CreateFilterXmlForRules(ref bool isConcat)
		{
			// Create the CompareOps nodes
			string filter = "";
			XPathNodeIterator compareOpNodes = this.GetNodes("/my:QueryBuilder/my:Query/my:Filter/my:CompareOps/my:CompareOp");
			if (compareOpNodes.Count > 0)
			{
				filter += this.CreateFilterXmlForRulesCompareOps(compareOpNodes, ref isConcat);
			}
			else
			{
				// Create the outer LogicOp nodes (there will be at least one, but there could be two and they will have and operator relationship to each other)
				XPathNodeIterator logicOp1Nodes = this.GetNodes("/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1");
				foreach (XPathNavigator logicOp1Node in logicOp1Nodes)
				{
					string logicOp1Operator = this.GetNodeValue(logicOp1Node, "my:Operation");

					filter += string.Format("<{0}>", logicOp1Operator);

					// Create the nested CompareOps nodes inside the outer LogicOp node
					compareOpNodes = this.GetNodes(logicOp1Node, "my:CompareOps/my:CompareOp");
					if (compareOpNodes.Count > 0)
					{
						filter += this.CreateFilterXmlForRulesCompareOps(compareOpNodes, ref isConcat);
					}
					else
					{
						// Create the nested LogicOp nodes inside the outer LogicOp node
						XPathNodeIterator logicOp2Nodes = this.GetNodes(logicOp1Node, "my:LogicOps2/my:LogicOp2");
						foreach (XPathNavigator logicOp2Node in logicOp2Nodes)
						{
							string logicOp2Operator = this.GetNodeValue(logicOp2Node, "my:Operation");
							compareOpNodes = this.GetNodes(logicOp2Node, "my:CompareOps/my:CompareOp");
							filter += string.Format("<{0}>{1}</{0}>",
								logicOp2Operator,
								this.CreateFilterXmlForRulesCompareOps(compareOpNodes, ref isConcat));
						}
					}

					filter += string.Format("</{0}>", logicOp1Operator);
				}

				// If there are multiple LogicOp nodes, they must be combined using an "and" element as XPath supports only one outer element
				if (logicOp1Nodes.Count > 1)
				{
					filter = string.Format("<and>{0}</and>", filter);
				}
			}

			if (filter == "") return filter;
			return string.Format("<filter>{0}</filter>", filter);
		}
		private string CreateFilterXmlForRulesCompareOps(XPathNodeIterator nodes, ref bool isConcat)
		{
			string compareOpString = "";
			string columnString;
			string compareOpValue;
			foreach (XPathNavigator compareOpNode in nodes)
			{
				// Reinitialize the value of the string
				columnString = string.Format("<column name='{0}'/>", this.GetNodeValue(compareOpNode, "my:Column"));
				compareOpValue = this.GetNodeValue(compareOpNode, "my:Operation");

				switch (compareOpValue)
				{
					case "null":
						columnString += "<value nil='true'/>";
						compareOpValue = "eq";
						break;
					case "in":
						columnString += "<values>";
						foreach (XPathNavigator valueNode in GetNodes(compareOpNode, "my:Value"))
						{
							columnString += string.Format("<value>{0}</value>", System.Security.SecurityElement.Escape(GetNodeValue(valueNode)));
						}
						columnString += "</values>";
						break;
					default:
						string valueType = GetNodeValue(compareOpNode, "my:Value/@my:type");
						if (valueType == "column")
						{
							columnString += string.Format("<column name='{0}'/>", this.GetNodeValue(compareOpNode, "my:Value"));
						}
						// If this is an xsn function, display it
						else if (valueType.StartsWith("\""))
						{
							// The value type is inserted without escaping because it is meant to
							// close and reopen the concat string literal. isConcat tells the
							// caller to wrap the result in concat(...).
							columnString += string.Format("<value>{0}</value>", valueType);
							isConcat = true;
						}
						else
						{
							columnString += string.Format("<value>{0}</value>", System.Security.SecurityElement.Escape(this.GetNodeValue(compareOpNode, "my:Value")));
						}


						break;
				}

				compareOpString += string.Format("<{0}>{1}</{0}>", compareOpValue, columnString);
			}

			return compareOpString;
		}
		
		/// <summary>Creates XML for End User Code queries with embedded variables so that the Dev can call e.g. String.Format</summary>
		private string CreateFilterXmlForCode(ref string variables)
		{
			int variableCount = 0;
			// Create the CompareOps nodes
			string filter = "";
			XPathNodeIterator compareOpNodes = this.GetNodes("/my:QueryBuilder/my:Query/my:Filter/my:CompareOps/my:CompareOp");
			if (compareOpNodes.Count > 0)
			{
				filter += this.CreateFilterXmlForCodeCompareOps(compareOpNodes, ref variables, ref variableCount);
			}
			else
			{
				// Create the outer LogicOp nodes (there will be at least one, but there could be two and they will have and operator relationship to each other)
				XPathNodeIterator logicOp1Nodes = this.GetNodes("/my:QueryBuilder/my:Query/my:Filter/my:LogicOps1/my:LogicOp1");
				foreach (XPathNavigator logicOp1Node in logicOp1Nodes)
				{
					string logicOp1Operator = this.GetNodeValue(logicOp1Node, "my:Operation");

					filter += string.Format("<{0}>", logicOp1Operator);

					// Create the nested CompareOps nodes inside the outer LogicOp node
					compareOpNodes = this.GetNodes(logicOp1Node, "my:CompareOps/my:CompareOp");
					if (compareOpNodes.Count > 0)
					{
						filter += this.CreateFilterXmlForCodeCompareOps(compareOpNodes, ref variables, ref variableCount);
					}
					else
					{
						// Create the nested LogicOp nodes inside the outer LogicOp node
						XPathNodeIterator logicOp2Nodes = this.GetNodes(logicOp1Node, "my:LogicOps2/my:LogicOp2");
						foreach (XPathNavigator logicOp2Node in logicOp2Nodes)
						{
							string logicOp2Operator = this.GetNodeValue(logicOp2Node, "my:Operation");
							compareOpNodes = this.GetNodes(logicOp2Node, "my:CompareOps/my:CompareOp");
							filter += string.Format("<{0}>{1}</{0}>",
								logicOp2Operator,
								this.CreateFilterXmlForCodeCompareOps(compareOpNodes, ref variables, ref variableCount));
						}
					}

					filter += string.Format("</{0}>", logicOp1Operator);
				}

				// If there are multiple LogicOp nodes, they must be combined using an "and" element as XPath supports only one outer element
				if (logicOp1Nodes.Count > 1)
				{
					filter = string.Format("<and>{0}</and>", filter);
				}
			}

			if (filter == "") return filter;
			return string.Format("<filter>{0}</filter>", filter);
		}
		private string CreateFilterXmlForCodeCompareOps(XPathNodeIterator nodes, ref string variables, ref int variableCount)
		{
			string compareOpString = "";
			string columnString;
			string compareOpValue;
			foreach (XPathNavigator compareOpNode in nodes)
			{
				// Reinitialize the value of the string
				columnString = string.Format("<column name='{0}'/>", this.GetNodeValue(compareOpNode, "my:Column"));
				compareOpValue = this.GetNodeValue(compareOpNode, "my:Operation");


				switch (compareOpValue)
				{
					case "null":
						columnString += "<value nil='true'/>";
						compareOpValue = "eq";
						break;
					case "in":
						columnString += "<values>";
						foreach (XPathNavigator valueNode in GetNodes(compareOpNode, "my:Value"))
						{
							columnString += string.Format("<value>{0}</value>", System.Security.SecurityElement.Escape(GetNodeValue(valueNode)));
						}
						columnString += "</values>";
						break;
					default:
						string valueType = GetNodeValue(compareOpNode, "my:Value/@my:type");
						if (valueType == "column")
						{
							columnString += string.Format("<column name='{0}'/>", this.GetNodeValue(compareOpNode, "my:Value"));
						}
						// Handle concat and non concat directly, if we see a {number} extract its variable
						else
						{
							if (valueType.StartsWith("\""))
							{
								// Each form-field value becomes a numbered placeholder {0}, {1}
								// and so on, in document order. variableCount is passed by ref so
								// the numbering keeps running across every LogicOp and CompareOp
								// group of one query.
								columnString += string.Format("<value>{{{0}}}</value>", variableCount++);

								// Find function content
								int variableStart = valueType.LastIndexOf(":") + 1;
								// The variable text is everything after the last ':' up to " ,".
								// For `", xdXDocument:get-DOM()/a/b ,"` that gives
								// "get-DOM()/a/b", which is appended as ", get-DOM()/a/b". It
								// needs both a ':' and a " ," in the value type, and those are
								// only there for values written by HandleXsnSchemaDoubleClick.
								int variableLength = valueType.IndexOf(" ,") - variableStart;
								variables += ", " + valueType.Substring(variableStart, variableLength);

								}
							else
								{

								columnString += string.Format("<value>{0}</value>", System.Security.SecurityElement.Escape(this.GetNodeValue(compareOpNode, "my:Value")));
							}
						}
						break;
				}

				compareOpString += string.Format("<{0}>{1}</{0}>", compareOpValue, columnString);
			}

			return compareOpString;
		}

		/// <summary>This method creates an XML fragment containing the sort section of the final query</summary>
		private string CreateSortXml()
		{
			string sortXml = "";
			XPathNodeIterator columnsNodes = this.GetNodes("/my:QueryBuilder/my:Query/my:Sort/my:SortRow");

			foreach (XPathNavigator sortRow in columnsNodes)
			{
				sortXml += string.Format("<column name='{0}' order='{1}'/>", this.GetNodeValue(sortRow, "my:Column"), this.GetNodeValue(sortRow, "my:Order"));
			}

			// Each row becomes, for example, <column name='C' order='asc'/>, with the order text
			// taken as entered.
			if (sortXml == "") return sortXml;
			return string.Format("<sort>{0}</sort>", sortXml);
		}
		#endregion

		#endregion

		#region Explode/Implode Xsn methods

		/// <summary>
		/// The finally block deletes the temp folder even when unpacking or loading failed.
		/// </summary>
		private void ExtractXsn()
		{
			string tempFolderPath = "";

			try
			{
				// read in the xml data
				XPathNavigator cabAttachment = this.GetNode("/my:QueryBuilder/my:FormTemplate");

				string cabFilePath = this.SaveAttachmentToFile(cabAttachment);

				// extract xsn to the temp folder
				// You have to include Microsoft.Deployment.Compression.Cab Assembly to reference Microsoft.Deployment.Compression.Cab;
				tempFolderPath = FileUtil.UnCabXsn(cabFilePath);

				// set path to the xsn's manifest, sample data, etc.
				string xsnManifestFilePath = tempFolderPath + "manifest.xsf";

				// load manifest
				XmlDocument docManifest = new XmlDocument();
				
				docManifest.Load(xsnManifestFilePath);
				
				// loads the sample data xml
				string sampleDataFilePath = tempFolderPath + GetSampleDataFileNameFromManifest(docManifest);

				XmlDocument docSampleData = new XmlDocument();
				
				docSampleData.Load(sampleDataFilePath);

				// analyse and update the schema
				if (docSampleData != null)
				{
					this.UpdateXsnSchemaDescription(docSampleData);							
				}
			}
			catch (Exception extractXsn)
			{
				MessageBox.Show(
					this.GetLocalizedString("/Localization/Language/Code/Messages/CannotOpenXsn") + extractXsn.Message, 
					this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
					MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				// *** Important *** delete temp directory
				this.DeleteTempFolder(tempFolderPath);
			}

		}//end ExtractXsn

		public static string GetSampleDataFileNameFromManifest(XmlDocument docManifest)
		{
			XmlNamespaceManager xnmgr = new XmlNamespaceManager(docManifest.NameTable);
			xnmgr.AddNamespace("xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
						
			// The sample-data file is the manifest entry whose file property has the value
			// "sampleData". SelectSingleNode returns null when none is found, and .Value then
			// throws.
			return docManifest.SelectSingleNode("/xsf:xDocumentClass/xsf:package/xsf:files/xsf:file[xsf:fileProperties/xsf:property[@value=\"sampleData\"]]/@name", xnmgr).Value;
		}

		private string SaveAttachmentToFile(XPathNavigator attachment)
		{

			// The attachment text is decoded and written under the user's temp path. The returned
			// file path is what gets unpacked.
			Base64Decoder dcd = new Base64Decoder(attachment.ToString());
			
			// Use the Temp directory within the current user profile
			string localTempPath = Path.GetTempPath();
			
			string cabFilePath = dcd.SaveAttachment(localTempPath);

			return cabFilePath;

		}

		private void DeleteTempFolder(string folderPath) {
			FileUtil.DeleteFolder(folderPath, true);
		}
		private void DeleteTempFile(string filePath)
		{
			FileUtil.DeleteFile(filePath);
		}

		private void UpdateXsnSchemaDescription(XmlDocument docSampleData)
		{
			try
			{
				// The tree state is reset before the new description is written.
				this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/PollingFlags/UninitializeTreeState", "true");
				string xsnDescription = this.DescribeXsnSchema(docSampleData.DocumentElement.OuterXml);

				this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/XsnSchemaDescription", xsnDescription);
			}
			catch (Exception sampleNodeFailure)
			{
				MessageBox.Show(
					this.GetLocalizedString("/Localization/Language/Code/Messages/CannotUpdateXsnSchemaDescription") + sampleNodeFailure.Message, 
					this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
					MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}		

		private string DescribeXsnSchema(string sampleDataXml)
		{
			try{


				// An empty string gives null, and that null is stored as the description.
				if (sampleDataXml == string.Empty) return null;

				XmlDocument docSampleData = new XmlDocument();
				// Reloading from DocumentElement.OuterXml drops the declaration and processing
				// instructions, so FirstChild below is the root element.
				docSampleData.LoadXml(sampleDataXml);
				
				string rootXml  = docSampleData.DocumentElement.OuterXml;
				
				int index1  = rootXml.LastIndexOf("</");
				int index2  = rootXml.LastIndexOf(">");
				
				// The root name is read from the closing tag. For "<my:myFields
				// ...>...</my:myFields>" that is "my:myFields", and the root entity id becomes
				// "/my:myFields".
				string rootName = rootXml.Substring(index1 + 2, index2 - index1 - 2); 
				XmlDocument docParent = new XmlDocument();
				docParent.LoadXml("<tree/>");
				XmlNode parent = docParent.DocumentElement;

				// Add the root node
				XmlNode folder = docParent.CreateElement("entity");
				
				XmlAttribute id = docParent.CreateAttribute("id");
				id.Value = "/" + rootName;
				
				folder.Attributes.Append(id);

				XmlAttribute type = docParent.CreateAttribute("type");
				type.Value = "-101";
				folder.Attributes.Append(type);

				XmlNode folderName = docParent.CreateElement("description");
				folderName.InnerText = rootName;
				folder.AppendChild(folderName);

				XmlNode contextMenu = docParent.CreateElement("oncontextmenu");
				folder.AppendChild(contextMenu);

				XmlNode folderImg = docParent.CreateElement("image");
				folderImg.InnerText = this.g_TaskPane_Image_Folder_Small;
				folder.AppendChild(folderImg);

				XmlNode folderOpenImg = docParent.CreateElement("imageOpen");
				folderOpenImg.InnerText = this.g_TaskPane_Image_Folder_Up;
				folder.AppendChild(folderOpenImg);

				XmlNode children = docParent.CreateElement("contents");
				children.InnerXml = this.DescribeChildren(docParent, docSampleData.FirstChild);
				folder.AppendChild(children);

				parent.AppendChild(folder);

				return docParent.DocumentElement.OuterXml;
			}
			catch (Exception describeSchemaFailure)
			{
				MessageBox.Show(
					this.GetLocalizedString("/Localization/Language/Code/Messages/FailedToGenerateXsnSchemaDescription") + describeSchemaFailure.Message, 
					this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
					MessageBoxButtons.OK, MessageBoxIcon.Hand);
						
				return null;
			}
		}//end DescribeXsnSchema

		private string DescribeChildren(XmlDocument docContainer, XmlNode nParent)
		{
			try
			{
				IDictionary<string, string> namespaces = this.NamespaceManager.GetNamespacesInScope(System.Xml.XmlNamespaceScope.All);
				ICollection<string> keyColl = namespaces.Keys;
				ICollection col = (ICollection) keyColl;
				
				ArrayList namespaceValues = new ArrayList(col);
				
				// Prefixes in scope are excluded from the tree except "my", and "xmlns" is added
				// so namespace declarations are skipped. "my" must be in scope, or RemoveAt(-1)
				// throws and the catch returns null.
				int index = namespaceValues.IndexOf("my");
				namespaceValues.RemoveAt(index);
				namespaceValues.Add("xmlns");	// Add special null system prefix

				
				XmlNode containerField = docContainer.CreateElement("temp");

					XmlNode columnField;		// The treeview record of the node
					XmlAttribute id;	// The id of the node - relative xpath
					XmlAttribute type;	// The column type - relative xpath
					XmlNode columnDescription;	// The friendly description of the column
					XmlNode onContextMenu;		// There is no actual context menu, but the empty node must exist
					XmlNode columnImg;			// Image name to use when node is closed
					XmlNode columnImgOpen;		// Image name to use when node is open

				
				// ATTRIBUTES ---------------------------------------------------------
				foreach (XmlNode attrib in nParent.Attributes)
				{
					if (namespaceValues.Contains(attrib.Prefix)) continue;

					// Capture the node details in the folder tree
					columnField = docContainer.CreateElement("entity");

					id = docContainer.CreateAttribute("id");

					id.Value = "./@" + attrib.Name;

					columnField.Attributes.Append(id);

					type = docContainer.CreateAttribute("type");
					type.Value = "-101";
					columnField.Attributes.Append(type);

					columnDescription = docContainer.CreateElement("description");
					columnDescription.InnerText = attrib.Name;
					columnField.AppendChild(columnDescription);

					onContextMenu = docContainer.CreateElement("oncontextmenu");
					columnField.AppendChild(onContextMenu);

					columnImg = docContainer.CreateElement("image");
					columnImg.InnerText = this.g_TaskPane_Image_Attribute;
					columnField.AppendChild(columnImg);

					columnImgOpen = docContainer.CreateElement("imageOpen");
					columnImgOpen.InnerText = this.g_TaskPane_Image_Attribute;
					columnField.AppendChild(columnImgOpen);

					// Add the newly built treeview record onto the container
					containerField.AppendChild(columnField);

				}

				//NODES ---------------------------------------------------------
                foreach (XmlNode descendant in nParent.SelectNodes("./node()[local-name(.) != local-name( following-sibling::node() )]"))
				{
					// The XPath above keeps a node only when its next sibling has a different
					// local name, so a run of repeated elements shows once. For example,
					// <a/><a/><b/> lists the second a and b.
					if (namespaceValues.Contains(descendant.Prefix)) continue;

					// Capture the node details in the folder tree
					columnField = docContainer.CreateElement("entity");

					id = docContainer.CreateAttribute("id");

					id.Value = descendant.Name;

					columnField.Attributes.Append(id);

					type = docContainer.CreateAttribute("type");
					type.Value = "-101";
					columnField.Attributes.Append(type);

					columnDescription = docContainer.CreateElement("description");
					columnDescription.InnerText = descendant.Name;

					columnField.AppendChild(columnDescription);

					onContextMenu = docContainer.CreateElement("oncontextmenu");
					columnField.AppendChild(onContextMenu);

					// Default image names
					string columnImgName = "";
					string columnImgOpenName = "";

					// If this node is a node with a leaf text child set it's icon to a "paper"... since it's the concrete value
					bool fIsAttributeContainer = (descendant.Attributes.Count > 0);
					
					// A node whose first child is text is a leaf and gets paper icons, closed and
					// open ones if it also has attributes. A node whose first child is an element
					// gets folder icons.
					if (descendant.HasChildNodes)
					{
						if (descendant.ChildNodes[0].Name == "#text")
						{
							if (!fIsAttributeContainer)
							{
								columnImgName = this.g_TaskPane_Image_Paper;
								columnImgOpenName = this.g_TaskPane_Image_Paper;
							}
							else {

								columnImgName = this.g_TaskPane_Image_Paper_Closed;
								columnImgOpenName = this.g_TaskPane_Image_Paper_Open;
							}
						}
						else{
							columnImgName = this.g_TaskPane_Image_Folder_Small;
							columnImgOpenName = this.g_TaskPane_Image_Folder_Up;
						}
					}
					else{	// If this is the terminal node, apply normal paper icons
						if (!fIsAttributeContainer)
						{
							columnImgName = this.g_TaskPane_Image_Paper;
							columnImgOpenName = this.g_TaskPane_Image_Paper;
						}
						else{
							// APPLYING ICONS TO tag with attribute!!!

							columnImgName = this.g_TaskPane_Image_Paper_Closed;
							columnImgOpenName = this.g_TaskPane_Image_Paper_Open;
						}					
					}

					columnImg = docContainer.CreateElement("image");
					columnImg.InnerText = columnImgName;

					columnField.AppendChild(columnImg);

					columnImgOpen = docContainer.CreateElement("imageOpen");
					columnImgOpen.InnerText = columnImgOpenName;
					columnField.AppendChild(columnImgOpen);

					// If this node contains any children, pot them too
					XmlNode childDescriptors = docContainer.CreateElement("contents");
					// Recursion covers element children and attributes alike. A null from a
					// failing inner call leaves this node's contents empty.
					if ((descendant.HasChildNodes) || (fIsAttributeContainer))
					{
						childDescriptors.InnerXml = this.DescribeChildren(docContainer, descendant);
					}

					columnField.AppendChild(childDescriptors);

					// Add the newly built treeview record onto the container
					containerField.AppendChild(columnField);
				}// end for each node
				
				// return all child tag descriptions
				StringBuilder sbChildren = new StringBuilder();
				foreach (XmlNode child in containerField.ChildNodes)
				{
					sbChildren.Append(child.OuterXml);
				}
				
				return sbChildren.ToString();
			}
			catch (Exception describeChildrenExp)
			{
				MessageBox.Show(
					this.GetLocalizedString("/Localization/Language/Code/Messages/FailedToGenerateXsnSchemaDescription") + describeChildrenExp.Message, 
					this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
					MessageBoxButtons.OK, MessageBoxIcon.Hand);
						
				return null;
			}
		}//end DescribeChildren

		#endregion

		#region Show Tree
		
		private void ShowTree(string type)
		{
			this.ShowTree(type, "");
		}

		private void ShowTree(string type, string refType)
		{
			try
			{
				// Type and refType are written before Initialize is set to "true", so both are in
				// place when the pane sees the flag. TreeStateWarning is cleared for the new tree.
				this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/PollingFlags/Initialize_type", type);
				this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/PollingFlags/Initialize_refType", refType);
				this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/PollingFlags/Initialize", "true");
				this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/TreeStateWarning", "");
				this.OpenTaskPane();
			}
			catch (Exception failureToFlagSchemaUpdate)
			{
				MessageBox.Show(
					this.GetLocalizedString("/Localization/Language/Code/Messages/FailedToUpdateTaskPane") 
					+ failureToFlagSchemaUpdate.Message, 
					this.GetLocalizedString("/Localization/Language/View/Banner/FormTitle"),
					MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
		}

		private void DisplayDiagramWarningInTaskpane()
		{
			this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/PollingFlags/DisplayDiagramWarningInTaskPane", "true");
		}
		#endregion

		#region UpdateDbDescription

		private void UpdateDatabaseSchemaDescription()
		{
				// This flag tells the task pane to drop its tree state before a new description
				// arrives.
				this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/PollingFlags/UninitializeTreeState", "true");


				XPathNavigator description;
				bool isSharePoint = this.IsSharePoint();

				if (!isSharePoint)
				{
					// Get schema from service
					description = UpdateDatabaseSchemaQueryDb();

					//QueryDB.asmx returns tables and columns in http://database.xml-data-structures.com/schema namespace, which has no @displayName so set it here
					foreach (XPathNavigator colDesc in description.Select("table/column[@name and not(@displayName)]"))
					{
						// Columns without @displayName get one copied from @name, so
						// BuildColumnTreeNode and the ambiguity check always have a display name
						// to use.
						colDesc.CreateAttribute("", "displayName", "", colDesc.GetAttribute("name", ""));
					}
				}
				else
				{
					// Set WebMethod parameters
					string url = this.GetNodeValue("/my:QueryBuilder/my:SharePointConnection/my:ListURL");
					XPathNavigator webserviceQueryFields = this.DataSources["DescribeListSchema"].CreateNavigator();
					this.SetNodeValue(webserviceQueryFields, "/dfs:myFields/dfs:queryFields/tns:DescribeListSchema/tns:listUrl", url);					

					// Request schema from webservice
					this.DataConnections["DescribeListSchema"].Execute();

					// Read schema from datasource
					description = this.GetNode(webserviceQueryFields, "/dfs:myFields/dfs:dataFields/tns:DescribeListSchemaResponse/tns:DescribeListSchemaResult/database");

					if (description != null) DifferentiateAmbiguousColumns(description);
				}
				
				// A null description from either service is turned into an exception. The
				// up-to-date flag is therefore not set, and the caller reports the failure.
				if (description == null)
				{
					throw new Exception("No schema could be derived from this connection string.");
				}
				
				//Save full description with no changes to FormLogic
				XPathNavigator fullDescription = this.GetNode(this.domFormLogic, "/FormLogic/DatabaseSchema");
				// The stored description is replaced, not merged. UpdateColumnTree later looks
				// tables up in this copy.
				this.DeleteChildNodes(fullDescription);
				fullDescription.AppendChild(description);

				// Columns appear in the main tree only for SharePoint. For a database, the tree
				// lists tables, and columns come from ColumnsSchemaDescription once a table is
				// chosen.
				String sDescription = this.DescribeDatabaseSchema(description, isSharePoint) ;

				this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/DatabaseSchemaDescription", sDescription);
																			

				// A SharePoint list has one table, so its column tree is filled at once and no
				// table pick is needed.
				if (isSharePoint)
				{
					XPathNavigator loadDatabaseTableNode = description.SelectSingleNode("table");

					SetColumnTree(loadDatabaseTableNode);
				}


				// This is set only when every step above has succeeded, so any exception leaves
				// the description marked out of date.
				this.g_DatabaseSchemaDescriptionIsUpToDate = true;
	}

		/// <summary>Appends a counter to ambiguous columns (e.g. duplicate primary and foreign key columns)</summary>
		private static void DifferentiateAmbiguousColumns(XPathNavigator nXmlDescription)
		{
			// This ensures no odd .NET(sometimes manifesting itself as a java) exception
			// nature when processing these types of WebMethod return values
			XPathNodeIterator axWeirdNodeListFailure = nXmlDescription.Select(
				"table/column[@name " +
					"and @displayName = (preceding-sibling::column | following-sibling::column)/@displayName]/@displayName");

			// Build-in-rest-safety copy operation to new collection
			List <XPathNavigator> xnavsAmbiguousColumnNames = new List <XPathNavigator>();
			// All clashing display names are collected before any is changed, because renaming the
			// first of a pair would stop the second from matching. The suffix is the @name of the
			// column that owns the attribute. For example, two columns shown as "Title" named
			// "Title" and "LinkTitle" become "Title (Title)" and "Title (LinkTitle)".
			foreach (XPathNavigator xnavAmbiguousColumn in axWeirdNodeListFailure)
			{
				xnavsAmbiguousColumnNames.Add(xnavAmbiguousColumn);
			}

			// Modify the description on the fly to keep displayed description and stored description in sync
			foreach (XPathNavigator xnavAmbiguousColumnName in xnavsAmbiguousColumnNames)
			{
				// Change the display value to "name (table)"
				xnavAmbiguousColumnName.SetValue(
					string.Format("{0} ({1})", 
						xnavAmbiguousColumnName.Value, 
						xnavAmbiguousColumnName.SelectSingleNode("../@name")));
			}
		}
		

		private XPathNavigator UpdateDatabaseSchemaQueryDb()
		{
			XPathNavigator description;
			XPathNavigator connectionInfo = GetNode("/my:QueryBuilder/my:Connection");

			String connectionType = GetNodeValue(connectionInfo,"my:ConnectionType");

			// Request schema from webservice
			if (connectionType == "name"){

				Boolean isAlias=GetNodeValueAsBool(connectionInfo,"my:IsAlias");
				String databaseName = GetNodeValue(connectionInfo, "my:DatabaseName");
				if (isAlias)
				{
					// An alias is sent wrapped in '#', so "Sales" is sent as "#Sales#".
					databaseName = "#" + databaseName + "#";
				}			

				// Request schema from webservice.
				SetNodeValue(domDescribeSchemaFromName, "/dfs:myFields/dfs:queryFields/tns:DescribeDatabaseSchemaFromDatabaseName/tns:database", databaseName);
				DataConnections[FormCode.c_DescribeDatabaseSchemaByName].Execute();

				description= GetNode(domDescribeSchemaFromName, 
					"/dfs:myFields/dfs:dataFields/tns:DescribeDatabaseSchemaFromDatabaseNameResponse/tns:DescribeDatabaseSchemaFromDatabaseNameResult/database");
		
			}else {

				// Get the connection String
				String connectionString = this.GetNodeValue(connectionInfo, "my:ConnectionString");

				// Request schema from webservice.
				SetNodeValue(domDescribeDatabaseSchema, "/dfs:myFields/dfs:queryFields/tns:DescribeDatabaseSchema/tns:dataSource", connectionString);
				DataConnections["DescribeDatabaseSchema"].Execute();

				description= GetNode(domDescribeDatabaseSchema, FormCode.c_pathToDatabaseDescription);
			}


			if (description == null)
			{
				throw new Exception("An error occurred returing the database description." + Environment.NewLine + "Please verify the DBXL service account has permissions to your target database.");
			}

			// The qualified name includes the schema (using T-SQL 3 part reference syntax) (if one exists)
			XPathNodeIterator databaseTables = GetNodes(description, "//table[@schema]");
			// Tables with a schema get a bracketed two-part name, so schema "dbo" and table
			// "Orders" give "[dbo].[Orders]". That is the name the table tree shows, the table
			// node stores and UpdateColumnTree matches on @name.
			foreach (XPathNavigator loadDatabaseTable in databaseTables)
			{
				// Get the actual table name and schema name nodes
				XPathNavigator loadDatabaseTableName = GetNode(loadDatabaseTable, "@name");
				XPathNavigator loadDatabaseTableSchema = GetNode(loadDatabaseTable, "@schema");

				// Set the actual qualified table name using these two FormLogic's
				SetNodeValue(loadDatabaseTableName, 
					string.Format("[{0}].[{1}]", loadDatabaseTableSchema.Value, loadDatabaseTableName.Value));
			}

			return description;
		}

		private string DescribeDatabaseSchema(XPathNavigator databaseDescription, bool showColumns)
		{
			// Create the description container
			XmlDocument fullXmlSchemaDescription = new XmlDocument();
			fullXmlSchemaDescription.LoadXml("<tree/>");
			XmlNode xmlTree = fullXmlSchemaDescription.SelectSingleNode("/tree");

			// Create description for each database table node
			XPathNodeIterator aDatabaseTables = databaseDescription.Select("//table");
			foreach (XPathNavigator tableNode in aDatabaseTables)
			{
				XmlNode tableEntity = this.BuildTableTreeNode(showColumns, fullXmlSchemaDescription, tableNode);
				xmlTree.AppendChild(tableEntity);		// Dump table record in
			}
						
			return xmlTree.OuterXml;
		}

		private XmlNode BuildTableTreeNode(bool showColumns, XmlDocument xdocFullXmlSchemaDescription, XPathNavigator tableDescriptionNode)
		{
			XPathNodeIterator aTableFields = tableDescriptionNode.Select("column");
			

			// Never show columns if we don't have to
			showColumns = (showColumns) && (aTableFields.Count > 0);

			// Create new node for table with column List
			string tableName = tableDescriptionNode.SelectSingleNode("@name").Value;
			
			

			XmlNode tableEntity = xdocFullXmlSchemaDescription.CreateElement("entity");
			XmlAttribute idAttr = xdocFullXmlSchemaDescription.CreateAttribute("id");
			idAttr.InnerText = tableName;
			tableEntity.Attributes.Append(idAttr);
			XmlNode tableDescription = xdocFullXmlSchemaDescription.CreateElement("description");
			tableDescription.InnerText = tableName;
			tableEntity.AppendChild(tableDescription);
			XmlNode tableContextMenu = xdocFullXmlSchemaDescription.CreateElement("oncontextmenu");
			tableEntity.AppendChild(tableContextMenu);
			XmlNode tableUnexpanded = xdocFullXmlSchemaDescription.CreateElement("image");		// The image name of this node when unexpanded
			// A table with no columns, or any table when columns are not shown, gets the
			// "nochildren" folder images.
			tableUnexpanded.InnerText = (showColumns) ? g_TaskPane_Image_Folder_Small : FormCode.c_TaskPane_Image_Folder_Small_Nochildren;
			tableEntity.AppendChild(tableUnexpanded);
			XmlNode tableExpanded = xdocFullXmlSchemaDescription.CreateElement("imageOpen");	// The image name of this node when expanded
			tableExpanded.InnerText = (showColumns) ? g_TaskPane_Image_Folder_Up : FormCode.c_TaskPane_Image_Folder_Up_Nochildren;
			tableEntity.AppendChild(tableExpanded);
			XmlNode tableContents = xdocFullXmlSchemaDescription.CreateElement("contents");		// The nodes of the column description contained herein
			if (showColumns)
			{
				foreach (XPathNavigator loadDatabaseTableField in aTableFields)
				{
					XmlNode columnEntity = this.BuildColumnTreeNode(xdocFullXmlSchemaDescription, loadDatabaseTableField);
					tableContents.AppendChild(columnEntity);	// Dump column record into table node
				}
			}
			tableEntity.AppendChild(tableContents);
			return tableEntity;
		}

		private XmlNode BuildColumnTreeNode(XmlDocument xdocFullXmlSchemaDescription, XPathNavigator columnField)
		{
			string columnName = columnField.SelectSingleNode("@name").Value;
			string columnDataType = columnField.SelectSingleNode("@type").Value;
			string columnDisplayName = null;
			XPathNavigator displayName = columnField.SelectSingleNode("@displayName");
			if (displayName != null)
			{
				columnDisplayName = displayName.Value;
			}
			bool isPrimaryKey = false;

			string columnDataImage = this.g_TaskPane_Image_Paper;
			XPathNavigator primaryKey = columnField.SelectSingleNode("@primaryKey");
			if (primaryKey != null && primaryKey.Value == "true")
			{
				columnDataImage = this.g_TaskPane_Image_Paper_With_Key;
				isPrimaryKey = true;
			}

			XmlNode columnEntity = xdocFullXmlSchemaDescription.CreateElement("entity");

			// Store ID (the column name, e.g. "CustomerID")
			XmlAttribute columnIDAttrib = xdocFullXmlSchemaDescription.CreateAttribute("id");
			columnIDAttrib.InnerText = columnName;
			columnEntity.Attributes.Append(columnIDAttrib);

			// Store column data type as custom "type" attribute, which Infopath uses to determine node grouping semantics (text, empty, etc.)
			XmlAttribute columnTypeAttrib = xdocFullXmlSchemaDescription.CreateAttribute("type");
			// SQL type names map to .NET type names. Any type not listed gets "-1".
			columnTypeAttrib.Value = this.GetColumnDataType(columnDataType);
			columnEntity.Attributes.Append(columnTypeAttrib);

			XmlAttribute isPrimaryKeyAttrib = xdocFullXmlSchemaDescription.CreateAttribute("primaryKey");
			// bool.ToString() gives "True" or "False", lowered here to "true" or "false". Only a
			// @primaryKey of exactly "true" marks a key.
			isPrimaryKeyAttrib.Value = isPrimaryKey.ToString().ToLower();
			columnEntity.Attributes.Append(isPrimaryKeyAttrib);

			// Description is the displayed value
			XmlNode columnDescription = xdocFullXmlSchemaDescription.CreateElement("description");
			// The display name falls back to the column name. Both @name and @type must exist, or
			// .Value throws on a null navigator.
			columnDescription.InnerText = (columnDisplayName == null) ?  columnName : columnDisplayName; 
			columnEntity.AppendChild(columnDescription);
			XmlNode columnContextMenu = xdocFullXmlSchemaDescription.CreateElement("oncontextmenu");
			columnEntity.AppendChild(columnContextMenu);
			XmlNode columnImg = xdocFullXmlSchemaDescription.CreateElement("image");
			columnImg.InnerText = columnDataImage;
			columnEntity.AppendChild(columnImg);
			XmlNode columnImgOpen = xdocFullXmlSchemaDescription.CreateElement("imageOpen");
			columnImgOpen.InnerText = columnDataImage;
			columnEntity.AppendChild(columnImgOpen);
			XmlNode columnChildren = xdocFullXmlSchemaDescription.CreateElement("contents");
			columnEntity.AppendChild(columnChildren);

			return columnEntity;
		}

		private string GetColumnDataType(string dbDataType)
		{
		    string type = string.Empty;
		
		    switch(dbDataType)
		    {
			    case "bit":
				    type = "System.Boolean";
				    break;
			    case "image":
			    case "tinyint":
			    case "varbinary":
			    case "binary":
			    case "timestamp":
				    type = "System.Byte";
				    break;
			    case "smalldatetime":
			    case "datetime":
				    type = "System.DateTime";
				    break;
			    case "money":
			    case "decimal":
			    case "numeric":
			    case "smallmoney":
				    type = "System.Decimal";
				    break;
			    case "float":
				    type = "System.Double";
				    break;
			    case "uniqueidentifier":
				    type = "System.Guid";
				    break;
			    case "smallint":
				    type = "System.Int16";
				    break;
			    case "int":
				    type = "System.Int32";
				    break;
			    case "bigint":
				    type = "System.Int64";
				    break;
			    case "real":
				    type = "System.Single";
				    break;
			    case "text":
			    case "ntext":
			    case "varchar":
			    case "char":
			    case "nvarchar":
			    case "nchar":
			    case "sysname":
     				    type = "System.String";
				    break;
			    default:
				    type = "-1"; // unsupported type
				    break;
		    }
		    return type;
		}
		#endregion

		#region UI CONTROLS

		public void CTRL231_Clicked(object sender, ClickedEventArgs e)
		{

			this.PickDatabaseTable(e);
		}
		#endregion

		#region TABLE NODE

		public void Table_Changed(object sender, XmlEventArgs e)
		{
			UpdateColumnTree(e.NewValue);
		}

		private void UpdateColumnTree(string tableName)
		{
			// Make sure schema is up to date / update with current data
			// IMPORTANT TO DO THIS CHECK HERE.
			// Has to be done when you select tables directly
			if (this.UpdateDatabaseSchemaIfNecessary())
			{

				XPathNavigator databaseSchema = GetNode(domFormLogic, "/FormLogic/DatabaseSchema/database");
				// tableName must equal a stored @name exactly, including any "[schema].[table]"
				// brackets. With no match, table is null and SetColumnTree reports it.
				XPathNavigator table = databaseSchema.SelectSingleNode(string.Format("//table[@name = '{0}']", tableName));

				SetColumnTree(table);
			}
		}

		private void SetColumnTree(XPathNavigator tableNode)
		{
			// A missing table shows a message and leaves the previous column tree in place.
			if (tableNode == null)
			{
				MessageBox.Show(
					this.GetLocalizedString("/Localization/Language/Code/Messages/CouldNotFindTable")
					);
			}
			else
			{
				// Get treeview description & set taskpane node
				String columnTree = GetColumnTree(tableNode);

				this.SetNodeValue(this.domFormLogic, "/FormLogic/TaskPane/ColumnsSchemaDescription", columnTree);
			}
		}

		/// <summary>Converts a table node representing a compressed (type information only per column) schema for a single SQL Server(tm) table into 
		/// an XML element with child elements designed to populate an Infopath TreeView collection control.  The resulting XML element is NOT set to the output
		/// collection and is simply returned for informational parsing needs.</summary>
		/// <param name="tableNode">A node containing a single SQL Server(tm) table describing itself and its theoretical columns</param>
		/// <returns>An XML node containing the parsed description suitable for stuffing into a TreeView input collection</returns>
		private string GetColumnTree(XPathNavigator tableNode)
		{
			// Create the description container
			XmlDocument columnTreeDescription = new XmlDocument();
			columnTreeDescription.LoadXml("<tree/>");

			// Create the nodes for each column
			foreach (XPathNavigator loadDatabaseTableField in tableNode.Select("column"))
			{
				columnTreeDescription.DocumentElement.AppendChild(BuildColumnTreeNode(columnTreeDescription, loadDatabaseTableField));
			}

			return columnTreeDescription.DocumentElement.OuterXml;
		}


		#endregion

		// *** Click, Change Form Events (excluding Task Pane events) ***

		#region Form Control Events
		public void btnRefreshDatabase_Clicked(object sender, ClickedEventArgs e)
		{
			try
			{
				this.UpdateDatabaseSchemaDescription();
			}
			catch (Exception refreshFailure){
				MessageBox.Show("An error occurred trying to refresh the database description: " + refreshFailure.Message);
			}
		}
		#endregion

		public void CTRL239_Clicked(object sender, ClickedEventArgs e)
		{

		}

		public void CTRL238_Clicked(object sender, ClickedEventArgs e)
		{

		}

		public void btnRefreshList_Clicked(object sender, ClickedEventArgs e)
		{
			try
			{
				this.UpdateDatabaseSchemaDescription();
			}
			catch (Exception refreshList)
			{
				MessageBox.Show("An error occurred trying to refresh the list description: " + refreshList.Message);
			}
		}
		#region FormCode

		//**********************************************
		//
		// TheFormCode for any Form can include any of the
		// methods below which expose most of the Infopath
		// object model via convenience methods which simplify
		// coding requirements
		//
		//**********************************************


		#region PUBLIC OM METHODS
		#region SetNodeValue Methods
		/// <summary>Sets node value to ValueObject.ToString()</summary>
		public void SetNodeValue(string XPath, object ValueObject)
		{
			XPathNavigator Node = this.GetNode(XPath);
			this.SetNodeValue(Node, ValueObject);
		}

		/// <summary>Sets node value to ValueObject.ToString()</summary>
		public void SetNodeValue(XPathNavigator StartNode, string XPath, object ValueObject)
		{
			XPathNavigator Node = this.GetNode(StartNode, XPath);
			this.SetNodeValue(Node, ValueObject);
		}

		/// <summary>Sets node value to ValueObject.ToString()</summary>
		public void SetNodeValue(XPathNavigator Node, object ValueObject)
		{
			if (Node == null)
				return;

			// ValueObject must not be null. A missing Node is ignored silently.
			String newVal = ValueObject.ToString();
			// Remove the node's nil attribute before setting a non-empty value
			if (XPathNodeType.Attribute != Node.NodeType && 0 != newVal.CompareTo(String.Empty))
			{
				XPathNavigator nilAttribute = this.GetNode(Node, "@xsi:nil");

				// May be null in case other code already deleted node or no value entered
				if(nilAttribute != null)
					nilAttribute.DeleteSelf();
			}
			// Booleans are lowered so they are stored as "true" or "false", the forms XmlConvert
			// and the XPath tests in this form use.
			if (ValueObject.GetType() == Type.GetType("System.Boolean")) newVal = newVal.ToLower();
            // An unchanged value is not written again, so Changed handlers bound to the node are
            // not raised for no change.
            if(String.Compare(Node.Value, newVal)!=0)
			    Node.SetValue(newVal);
		}
		#endregion
 
		#region GetNode Methods
		public XPathNavigator GetNode(string XPath)
		{
			return this.GetNode(this.MainDataSource.CreateNavigator(), XPath);
		}
		public XPathNavigator GetNode(XPathNavigator StartNode, string XPath)
		{
			return StartNode.SelectSingleNode(XPath, this.NamespaceManager);
		}
		#endregion
 
		#region GetNodes Methods
		public XPathNodeIterator GetNodes(string XPath)
		{
			return this.GetNodes(this.MainDataSource.CreateNavigator(), XPath);
		}
		public XPathNodeIterator GetNodes(XPathNavigator StartNode, string XPath)
		{
			return StartNode.Select(XPath, this.NamespaceManager);
		}
		#endregion
 
		#region GetNodeValue Methods
		/// <summary>Returns Node.Value</summary>
		public string GetNodeValue(string XPath)
		{
			return this.GetNodeValue(XPath, "");
		}
		/// <summary>Returns Node.Value</summary>
		public string GetNodeValue(XPathNavigator StartNode, string XPath)
		{
			return this.GetNodeValue(StartNode, XPath, "");
		}
		/// <summary>Returns Node.Value</summary>
		public string GetNodeValue(string XPath, object DefaultValueObject)
		{
			XPathNavigator Node = this.GetNode(XPath);
			return GetNodeValue(Node, DefaultValueObject);
		}
		/// <summary>Returns Node.Value</summary>
		public string GetNodeValue(XPathNavigator StartNode, string XPath, object DefaultValueObject)
		{
			XPathNavigator Node = this.GetNode(StartNode, XPath);
			return GetNodeValue(Node, DefaultValueObject);
		}
		/// <summary>Returns Node.Value</summary>
		public static string GetNodeValue(XPathNavigator Node)
		{
			return GetNodeValue(Node, "");
		}
		/// <summary>Returns Node.Value</summary>
		public static string GetNodeValue(XPathNavigator Node, object DefaultValueObject)
		{
			string DefaultValue = DefaultValueObject.ToString();
			// A missing node and an empty value both give the default, so callers cannot tell them
			// apart.
			if (IsInvalidOrEmpty(Node))
				return DefaultValue;
			return Node.Value;
		}
		#endregion
 
		#region GetNodeValueAsInt Methods
		/// <summary>Returns Node.Value as an int or 0 if the value cannot be converted to an int</summary>
		public int GetNodeValueAsInt(string XPath)
		{
			return Convert.ToInt32(this.GetNodeValue(XPath, ""));
		}
		/// <summary>Returns Node.Value as an int or 0 if the value cannot be converted to an int</summary>
		public int GetNodeValueAsInt(XPathNavigator StartNode, string XPath)
		{
			return Convert.ToInt32(this.GetNodeValue(StartNode, XPath, ""));
		}
		/// <summary>Returns Node.Value as an int or 0 if the value cannot be converted to an int</summary>
		public int GetNodeValueAsInt(string XPath, object DefaultValueObject)
		{
			return Convert.ToInt32(this.GetNodeValue(XPath, DefaultValueObject));
		}
		/// <summary>Returns Node.Value as an int or DefaultValue if the value cannot be converted to an int</summary>
		public int GetNodeValueAsInt(XPathNavigator StartNode, string XPath, object DefaultValueObject)
		{
			return Convert.ToInt32(this.GetNodeValue(StartNode, XPath, DefaultValueObject));
		}
		/// <summary>Returns Node.Value as an int or 0 if the value cannot be converted to an int</summary>
		public static int GetNodeValueAsInt(XPathNavigator Node)
		{
			return Convert.ToInt32(GetNodeValue(Node, ""));
		}
		/// <summary>Returns Node.Value as an int or DefaultValue if the value cannot be converted to an int</summary>
		public static int GetNodeValueAsInt(XPathNavigator Node, object DefaultValueObject)
		{
			return Convert.ToInt32(GetNodeValue(Node, DefaultValueObject));
		}
		#endregion
 
		#region GetNodeValueAsBool Methods
		/// <summary>Returns Node.Value as a bool or false if the value cannot be converted</summary>
		public bool GetNodeValueAsBool(string XPath)
		{
			return Convert.ToBoolean(this.GetNodeValue(XPath, ""));
		}

		/// <summary>Returns Node.Value as a bool or false if the value cannot be converted</summary>
		public bool GetNodeValueAsBool(XPathNavigator StartNode, string XPath)
		{
			return Convert.ToBoolean(this.GetNodeValue(StartNode, XPath, ""));
		}

		/// <summary>Returns Node.Value as a bool or false if the value cannot be converted</summary>
		public bool GetNodeValueAsBool(string XPath, object DefaultValueObject)
		{
			return Convert.ToBoolean(this.GetNodeValue(XPath, DefaultValueObject));
		}

		/// <summary>Returns Node.Value as a bool or false if the value cannot be converted</summary>
		public bool GetNodeValueAsBool(XPathNavigator StartNode, string XPath, object DefaultValueObject)
		{
			return Convert.ToBoolean(this.GetNodeValue(StartNode, XPath, DefaultValueObject));
		}

		/// <summary>Returns Node.Value as a bool or false if the value cannot be converted</summary>
		public bool GetNodeValueAsBool(XPathNavigator Node)
		{
			return Convert.ToBoolean(GetNodeValue(Node, ""));
		}

		/// <summary>Returns Node.Value as a bool or false if the value cannot be converted</summary>
		public bool GetNodeValueAsBool(XPathNavigator Node, object DefaultValueObject)
		{
			return Convert.ToBoolean(GetNodeValue(Node, DefaultValueObject));
		}
		#endregion
 
		#region SetNil Methods
		/// <summary>Adds an xsi:nil='true' attr to the Node and deletes it's scalar value, if any</summary>
		public void SetNil(string XPath)
		{
			this.SetNil(this.GetNode(XPath));
		}
		/// <summary>Adds an xsi:nil='true' attr to the Node and deletes it's scalar value, if any</summary>
		public void SetNil(XPathNavigator StartNode, string XPath)
		{
			this.SetNil(this.GetNode(StartNode, XPath));
		}
		/// <summary>Adds an xsi:nil='true' attr to the Node and deletes it's scalar value, if any</summary>
		public void SetNil(XPathNavigator Node)
		{
			if (Node == null || !Node.IsNode) return;
			
			XPathNavigator TestNode = this.GetNode(Node, "@xsi:nil");
			if (TestNode == null || !TestNode.IsNode)
			{
				// The value is cleared before xsi:nil is added, and nothing changes when xsi:nil
				// is already present.
				if (Node.Value != "")
					Node.SetValue("");
				Node.CreateAttribute("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
			}
		}
		#endregion
 
		#region IsInvalidOrEmpty Methods
		public static bool IsInvalidOrEmpty(XPathNavigator Node)
		{
			if (Node == null || !Node.IsNode || string.IsNullOrEmpty(Node.Value))
				return true;
			return false;
		}
		public bool IsInvalidOrEmpty(string xPath)
		{
			return IsInvalidOrEmpty(this.GetNode(xPath));
		}
		public bool IsInvalidOrEmpty(XPathNavigator dom, string xPath)
		{
			return IsInvalidOrEmpty(this.GetNode(dom, xPath));
		}
		#endregion
 
		#region DeleteNode Methods
		/// <summary>Deletes Node.Clone() the copy returned if not null</summary>
		public XPathNavigator DeleteNode(string XPath)
		{
			XPathNavigator Node = this.GetNode(XPath);
			return DeleteNode(Node);
		}
		/// <summary>Deletes Node.Clone() the copy returned if not null</summary>
		public XPathNavigator DeleteNode(XPathNavigator StartNode, string XPath)
		{
			XPathNavigator Node = this.GetNode(StartNode, XPath);
			return DeleteNode(Node);
		}
		/// <summary>Deletes Node.Clone() the copy returned if not null</summary>
		public static XPathNavigator DeleteNode(XPathNavigator Node)
		{
			if (Node == null || !Node.IsNode)
				return null;

			XPathNavigator OldNode = Node.Clone();
			Node.DeleteSelf();
			return OldNode;
		}
		/// <summary>Deletes all child nodes returned by the XPath</summary>
		/// <remarks>This code advises Infopath not to update while multiple nodes are being deleted so that
		/// other nodes are not updated with the values of nodes that will be deleted at the end of the session</remarks>
		public bool DeleteNodes(string XPath)
		{
			return this.DeleteNodes(this.MainDataSource.CreateNavigator(), XPath);
		}
		/// <summary>Deletes all child nodes returned by the XPath</summary>
		/// <remarks>This code advises Infopath not to update while multiple nodes are being deleted so that
		/// other nodes are not updated with the values of nodes that will be deleted at the end of the session</remarks>
		public bool DeleteNodes(string StartXPath, string XPath)
		{
			XPathNavigator Node = this.GetNode(StartXPath);
			return this.DeleteNodes(Node, XPath);
		}
		/// <summary>Deletes all child nodes returned by the XPath</summary>
		/// <remarks>This code advises Infopath not to update while multiple nodes are being deleted so that
		/// other nodes are not updated with the values of nodes that will be deleted at the end of the session</remarks>
		public bool DeleteNodes(XPathNavigator StartNode, string XPath)
		{
			XPathNodeIterator Nodes = this.GetNodes(StartNode, XPath);
			if (Nodes.Count == 0)
				return false;

			// Auto update is switched off only around the deletes, and only when at least one node
			// matched.
			this.CurrentView.DisableAutoUpdate();
			foreach (XPathNavigator Node in Nodes)
				DeleteNode(Node);
			this.CurrentView.EnableAutoUpdate();
			return true;
		}
		#endregion
 
		#region DeleteChildNodes Methods
		/// <summary>Deletes all the child nodes of the Node by calling DeleteNodes(&lt;Node>, "*")</summary>
		public void DeleteChildNodes(string XPath)
		{
			XPathNavigator ParentNode = this.GetNode(XPath);
			this.DeleteChildNodes(ParentNode);
		}
		/// <summary>Deletes all the child nodes of the Node by calling DeleteNodes(&lt;Node>, "*")</summary>
		public void DeleteChildNodes(XPathNavigator StartNode, string XPath)
		{
			XPathNavigator ParentNode = this.GetNode(StartNode, XPath);
			this.DeleteChildNodes(ParentNode);
		}
		/// <summary>Deletes all the child nodes of the Node by calling DeleteNodes(&lt;Node>, "*")</summary>
		public void DeleteChildNodes(XPathNavigator ParentNode)
		{
			this.DeleteNodes(ParentNode, "*");
		}
		#endregion
 
		#region AddNode Methods (returned XPathNavigator can't be referenced outside the containing method)
		/// <summary>Adds node before, after, or as last child or first child of StartNode based on parameters.  Returns the added node.</summary>
		/// <param name="StartXPath">The XPath of the starting node</param>
		/// <param name="NewNode">The node to clone and add</param>
		/// <param name="Where">Where should the node be added</param>
		public XPathNavigator AddNode(string StartXPath, XPathNavigator NewNode, AddWhere Where)
		{
			XPathNavigator StartNode = this.GetNode(StartXPath);
			return this.AddNode(StartNode, NewNode, Where);
		}
		/// <summary>Adds node before, after, or as last child or first child of StartNode based on parameters.  Returns the added node.</summary>
		/// <param name="StartNode">Starting node</param>
		/// <param name="StartXPath">The XPath of the starting node</param>
		/// <param name="NewNode">The node to clone and add</param>
		/// <param name="Where">Where should the node be added</param>
		public XPathNavigator AddNode(XPathNavigator StartNode, string StartXPath, XPathNavigator NewNode, AddWhere Where)
		{
			XPathNavigator UpdatedStartNode = this.GetNode(StartNode, StartXPath);
			return this.AddNode(UpdatedStartNode, NewNode, Where);
		}
		/// <summary>Adds node before, after, or as last child or first child of StartNode based on parameters.  Returns the added node.</summary>
		/// <param name="StartNode">Starting node</param>
		/// <param name="NewNode">The node to clone and add</param>
		/// <param name="Where">Where should the node be added</param>
		public XPathNavigator AddNode(XPathNavigator StartNode, XPathNavigator NewNode, AddWhere Where)
		{
			if (StartNode == null || !StartNode.IsNode || NewNode == null || !NewNode.IsNode)
				return null;

			switch (Where)
			{
				case AddWhere.First:
					StartNode.PrependChild(NewNode);
					return NewNode;
				case AddWhere.Before:
					StartNode.InsertBefore(NewNode);
					return NewNode;
				case AddWhere.After:
					StartNode.InsertAfter(NewNode);
					return NewNode;
				case AddWhere.Last:
					StartNode.AppendChild(NewNode);
					return NewNode;
			}
			return null;
		}
		#endregion
 
		#region ReplaceNode Methods
		/// <summary>Replaces the old node with the new node</summary>
		public XPathNavigator ReplaceNode(string StartXPath, XPathNavigator NewNode)
		{
			XPathNavigator OldNode = this.GetNode(StartXPath);
			return ReplaceNode(OldNode, NewNode);
		}
		/// <summary>Replaces the old node with the new node</summary>
		public XPathNavigator ReplaceNode(XPathNavigator StartNode, string StartXPath, XPathNavigator NewNode)
		{
			XPathNavigator OldNode = this.GetNode(StartNode, StartXPath);
			return ReplaceNode(OldNode, NewNode);
		}
		/// <summary>Replaces the old node with the new node</summary>
		public XPathNavigator ReplaceNode(XPathNavigator StartNode, string StartXPath, XPathNavigator NewStartNode, string NewStartXPath)
		{
			XPathNavigator OldNode = this.GetNode(StartNode, StartXPath);
			XPathNavigator NewNode = this.GetNode(NewStartNode, NewStartXPath);
			return ReplaceNode(OldNode, NewNode);
		}
		/// <summary>Replaces the old node with the new node</summary>
		public static XPathNavigator ReplaceNode(XPathNavigator StartNode, XPathNavigator NewNode)
		{
			StartNode.ReplaceSelf(NewNode);
			return NewNode;
		}
		#endregion

		#region GetNode... Methods
		/// <summary>Returns an XPathNavigator positioned at the root node of an XML fragment</summary>
		public XPathNavigator GetNodeFromXmlString(string XmlString)
		{
			XmlDocument Doc = new XmlDocument();
			Doc.LoadXml(XmlString);
			return Doc.CreateNavigator();
		}
		/// <summary>Returns the XPathNavigator for the specified datasource</summary>
		public XPathNavigator GetDom(string DomName, string Namespaces)
		{
			Microsoft.Office.InfoPath.DataSource DataSource = this.DataSources[DomName];
			return DataSource.CreateNavigator();
		}
		#endregion

		#region Get Date, Time, DateTime Strings
		/// <summary>Returns a UTC formatted date string for the current date</summary>
		public static string GetDateString()
		{
			return GetDateString(DateTime.Now);
		}
		/// <summary>Returns a UTC formatted date string for the given date</summary>
		public static string GetDateString(DateTime dt)
		{
			string dateStr = dt.ToString("s");
			// The "s" format gives "yyyy-MM-ddTHH:mm:ss". The date is the part before 'T' and the
			// time the part after it.
			return dateStr.Substring(0, dateStr.IndexOf("T"));
		}
		/// <summary>Returns a UTC formatted time string for the current date</summary>
		public static string GetTimeString()
		{
			return GetTimeString(DateTime.Now);
		}
		/// <summary>Returns a UTC formatted time string for the given date</summary>
		public static string GetTimeString(DateTime dt)
		{
			string dateStr = dt.ToString("s");
			return dateStr.Substring(dateStr.IndexOf("T") + 1);
		}
		/// <summary>Returns a UTC formatted date + time string for the current date</summary>
		public static string GetDateTimeString()
		{
			return GetDateTimeString(DateTime.Now);
		}
		/// <summary>Returns a GMT formatted date + time string</summary>
		public static string GetUtcDateTimeString()
		{
			return GetDateTimeString(DateTime.UtcNow);
		}
		/// <summary>Returns a UTC formatted date + time string for the given date</summary>
		public static string GetDateTimeString(DateTime dt)
		{
			return dt.ToString("s");
		}
		/// <summary>Returns the current date advanced by the iYear parameter</summary>
		/// <param name="iYears">Number of years to advance the date</param>
		public static string GetYearsFromNow(int iYears)
		{
			return GetDateString(DateTime.Now.AddYears(iYears));
		}
		/// <summary>Returns the current date advanced by the iMonths parameter</summary>
		/// <param name="iMonths">Number of months to advance the date</param>
		public static string GetMonthsFromNow(int iMonths)
		{
			return GetDateString(DateTime.Now.AddMonths(iMonths));
		}
		/// <summary>Returns the current date advanced by the iDays parameter</summary>
		/// <param name="iDays">Number of days to advance the date</param>
		public static string GetDaysFromNow(int iDays)
		{
			return GetDateString(DateTime.Now.AddDays(iDays));
		}
		/// <summary>Returns the current date advanced by the iHours parameter</summary>
		/// <param name="iHours">Number of hours to advance the date</param>
		public static string GetHoursFromNow(int iHours)
		{
			return GetDateTimeString(DateTime.Now.AddHours(iHours));
		}
		/// <summary>Returns the current date advanced by the iMinutes parameter</summary>
		/// <param name="iMinutes">Number of minutes to advance the date</param>
		public static string GetMinutesFromNow(int iMinutes)
		{
			return GetDateTimeString(DateTime.Now.AddMinutes(iMinutes));
		}
		/// <summary>Returns the current date advanced by the iSeconds parameter</summary>
		/// <param name="iSeconds">Number of seconds to advance the date</param>
		public static string GetSecondsFromNow(int iSeconds)
		{
			return GetDateTimeString(DateTime.Now.AddSeconds(iSeconds));
		}
		#endregion

		#region IsNullOrEmpty
		/// <summary>Returns true if the string parameter is null or empty</summary>
		public static bool IsNullOrEmpty(string Value)
		{
			if (Value == null || Value.Trim().Length == 0)
				return true;
			return false;
		}
		#endregion


		#region SetAutoUpdate
		/// <summary>Disables or enables the Auto Update feature of the current view (used to improve performance when code in the CodeFile makes many updates) </summary>
		/// <param name="State">Disable or Enable AutoUpdate for the current view.</param>
		public void SetAutoUpdate(AutoUpdate State)
		{
			if (this != null)
			{
				if (State == AutoUpdate.Enabled)
					CurrentView.EnableAutoUpdate();
				else
					CurrentView.DisableAutoUpdate();
			}
		}
		#endregion

		#region SwitchViews
		public void SwitchViews(string ViewName)
		{
			ViewInfos.SwitchView(ViewName);
		}
		#endregion

		#region NavigateTaskPane methods

		public void NavigateTaskPane(string HtmlFile)
		{
			// Index 0 must be an HTML task pane, or the cast throws.
			Microsoft.Office.InfoPath.HtmlTaskPane taskPane = (Microsoft.Office.InfoPath.HtmlTaskPane)TaskPanes[0];
			taskPane.Navigate(HtmlFile);
			taskPane.Visible = true;
		}
		public void OpenTaskPane()
		{
			this.TaskPanes[0].Visible = true;
		}
		public void CloseTaskPane()
		{
			this.TaskPanes[0].Visible = false;
		}
		#endregion

		#region GetSampleDataDom
		public XPathNavigator SampleDataDom = null;
		public XPathNavigator GetSampleDataDom()
		{
			// The sample data is read from the template package once and cached for the lifetime
			// of this object.
			if (this.SampleDataDom == null)
			{
				using (Stream tmpStream = this.Template.OpenFileFromPackage("SampleData.xml"))
				{
					XmlDocument xdSampleData = new XmlDocument();
					xdSampleData.Load(tmpStream);
					this.SampleDataDom = xdSampleData.CreateNavigator();
				}
			}
			return this.SampleDataDom;
		}
		#endregion

		#region GetNodeFromSampleData
		public XPathNavigator GetNodeFromSampleData(string XPath)
		{
			XPathNavigator Node = this.GetNode(this.GetSampleDataDom().CreateNavigator(), XPath);
			// Returns null when the XPath matches nothing. Callers such as the CompareOp handler
			// pass the result on to AddNode, which ignores null.
			if (Node == null || !Node.IsNode)
				return null;
			else
				return Node.Clone();
		}
		#endregion

		#region Get Form Path
		/// <summary>Gets the directory name of the form (if published</summary>
		public string GetFormPath()
		{
			string tmpstr = Application.ActiveWindow.XmlForm.Uri;
			int tmpi = tmpstr.LastIndexOf("/");
			if (tmpi != -1)
				return tmpstr.Substring(0, tmpi + 1);
			else
				return string.Empty;

		}
		#endregion

		#region GetSharePointFolder
		/// <summary>Gets the Document Folder. 
		/// The assumption made is that the form is stored in a SubFolder called Forms, 
		/// so it gets the path of the parent folder (for doc lib/form lists)</summary>
		public string GetSharePointFolder()
		{
			string uri = this.Template.Uri.ToString();
			int i = uri.LastIndexOf("/Forms/");
			// For "a/b/Forms/x.xsn" this gives "a/b/". With no "/Forms/" segment it gives "".
			return (i != -1) ? uri.Substring(0, i + 1) : string.Empty;
		}
		#endregion

		#region GetEscapedFileName
		/// <summary>Gets an name from the path - replaces illegal characters with a "-"</summary>
		public string GetEscapedFileName(string fileName)
		{
			// ':' becomes '-' and the name is resolved against the template Uri, which escapes it.
			// '&' then becomes '_'. For example, "Q1: A&B" gives "Q1-%20A_B".
			fileName = fileName.Replace(":", "-");
			Uri documentUri = this.Template.Uri;

			Uri uri = new Uri(documentUri, fileName);

			fileName = uri.AbsolutePath.Replace("&", "_");

			return fileName.Substring(fileName.LastIndexOf('/') + 1);
		}
		#endregion

		#region GetEscapedFilePath
		/// <summary>Gets a path from the file name - replaces illegal characters with a "-"</summary>
		public string GetEscapedFilePath(string fileName)
		{
			fileName = fileName.Replace(":", "-");
			Uri documentUri = this.Template.Uri;

			Uri uri = new Uri(documentUri, fileName);
			fileName = uri.AbsolutePath.Replace("&", "_");
			return fileName;
		}
		#endregion
		#region GetRootFolder
		/// <summary>Gets the SharePoint Root Folder. 
		/// The assumption made is that the form is stored in a SubFolder called Forms, 
		/// so it gets the path of the grandparent folder form list Forms folder (for doc lib/form lists)</summary>
		public string GetRootFolder()
		{
			string uri = this.Template.Uri.ToString();
			int i = uri.LastIndexOf("/Forms/");
			if (i == -1)	// Not found: return empty string
				return "";	
			else
			{
				// For "a/b/Forms/x.xsn" this gives "a/", the folder above the library.
				i = uri.LastIndexOf("/", i - 1);			// Look for the parent folder
				return (i == -1) 
					? ""									// Not folder found, return empty string
					: uri.Substring(0, i + 1);				// Return path with a terminating "/"
			}
		}
		#endregion

		#region EncodeUri

		public static string EncodeUri(string inputValue)
		{
			// Null and "" are returned unchanged.
			if (inputValue == null || inputValue.Length <= 0)
			{
				return inputValue;
			}

			// Unsafe chars: Control, reserved %, etc.
			string regExpString = "[#&%/\\\\\\?\\~\\|\\[\\]\\{\\}\\*\\<\\>\\:\\\"]";

			// Remove probably unsafe chars first
			String input = System.Text.RegularExpressions.Regex.Replace(inputValue, regExpString, "");

			// replace extended visible ASCII chars with % and a two byte hex value
			// http://msdn2.microsoft.com/en-us/library/ms951698.aspx
			StringBuilder sb = new StringBuilder(input.Length+64);
			for (int i = 0; i < input.Length; i++)
			{
				// The listed characters are removed first, and then each character below 33
				// becomes %xx. For example, "a b#c" gives "a%20bc". Characters from 33 upward pass
				// through.
				if (input[i] < 33 /* Shifted ascii range for char to byte cast in the following line */)
				{
					sb.AppendFormat("%{0:x2}", (int)input[i]);
				}
				else
				{
					sb.Append(input[i]);
				}
			}
			return sb.ToString();
		}
		#endregion

		#region GetRelativePath
		/// <summary>Gets the relative path of the form in relation to the document library / form library</summary>
		public string GetRelativePath()
		{
			// Resolves relative to GetRootFolder, so it needs a template stored under a "/Forms/"
			// folder.
			Uri absoluteUri = new Uri(Application.ActiveWindow.XmlForm.Uri);
			Uri rootUri = new Uri(this.GetRootFolder());
			return rootUri.MakeRelativeUri(absoluteUri).ToString();
		}
		#endregion

		#region SubmitToSharePoint
		/// <summary>Submits the Form to SharePoint.</summary>
		/// <param name="submitAdapterName">The name of the submit adapter to use</param>
		public bool SubmitToSharePoint(string submitAdapterName, string sharePointFolderPath, string fileName)
		{
			try
			{
				FileSubmitConnection con = (FileSubmitConnection)this.DataConnections[submitAdapterName];
				con.Filename.SetStringValue(fileName);
				con.FolderUrl = sharePointFolderPath;
				con.Execute();
			}
			catch (Exception e)
			{
				string error = FormCode.FAILED_UNKNOWN;

				// The message is chosen from substrings of the exception text, and anything else
				// is reported as unknown.
				if (-1 != e.Message.IndexOf("DAVAdapter")) error = FormCode.FAILED_SUBMIT_SHAREPOINT;
				else if (-1 != e.Message.IndexOf("validation errors")) error = FormCode.FAILED_SUBMIT_VALIDATION;

				MessageBox.Show(error, "Submit Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			return true;
		}
		#endregion

		#region SubmitDataToSharePoint
		/// <summary>Submits a data node from the current form.</summary>
		/// <param name="submitAdapterName">The name of the submit adapter to use</param>
		public bool SubmitDataToSharePoint(string submitAdapterName, string sharePointFolderPath, string fileName, XPathNavigator dataNode)
		{
			try
			{
				FileSubmitConnection con = (FileSubmitConnection)this.DataConnections[submitAdapterName];
				con.Filename.SetStringValue(fileName);
				con.FolderUrl = sharePointFolderPath;
				con.Execute(dataNode);
			}
			catch (Exception e)
			{
				string error = FormCode.FAILED_UNKNOWN;

				if (-1 != e.Message.IndexOf("DAVAdapter")) error = FormCode.FAILED_SUBMIT_SHAREPOINT;
				else if (-1 != e.Message.IndexOf("validation errors")) error = FormCode.FAILED_SUBMIT_VALIDATION;

				MessageBox.Show(error, "Submit Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			return true;
		}
		#endregion

		#region SaveFileToSharepoint
		/// <summary>Saves a data packet as a file to the form library / document library folder for this form.</summary>
		public bool SaveFileToSharepoint(string url, string data)
		{
			byte[] bytedata = System.Text.Encoding.UTF8.GetBytes(data);
			return this.SaveFileToSharepoint(url, bytedata);
		}
		/// <summary>Saves a data packet as a file to the form library / document library folder for this form.</summary>
		public bool SaveFileToSharepoint(string sharePointFolderPath, string fileName, XmlNode dataNode)
		{
			byte[] bytedata = System.Text.Encoding.UTF8.GetBytes(dataNode.OuterXml);
			return this.SaveFileToSharepoint(sharePointFolderPath + fileName, bytedata);
		}
		/// <summary>Saves a data packet as a file to the form library / document library folder for this form.</summary>
		public bool SaveFileToSharepoint(string destinationUrl, byte[] bytes)
		{
			HttpWebResponse response = null;
			try
			{
				// A PUT with the user's default credentials. 200 and 201 count as success.
				HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(destinationUrl);
				request.Method = "PUT";
				request.Credentials = CredentialCache.DefaultCredentials;
				request.AllowWriteStreamBuffering = true;
				Stream stream = request.GetRequestStream();
				stream.Write(bytes, 0, bytes.Length);
				stream.Flush();
				stream.Close();
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException webException)
			{
				// An HTTP error status arrives as a WebException, and its response still carries
				// the status code checked below.
				response = (HttpWebResponse)webException.Response;
			}
			catch (System.Security.SecurityException)
			{
				MessageBox.Show(FormCode.FAILED_WEBREQUEST_SUBMIT_MESSAGE, "Security Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}



			if (response != null)
			{
				// The status is read before the response is closed so the connection is released
				// on every path.
				HttpStatusCode httpStatusCode = response.StatusCode;
				// You must close this before doing updates 
				response.Close();
				if (httpStatusCode == HttpStatusCode.OK || httpStatusCode == HttpStatusCode.Created)
				{
					return true;
				}
				else {
					if (httpStatusCode == HttpStatusCode.Unauthorized)
					{
						MessageBox.Show(FormCode.FAILED_WEBREQUEST_SUBMIT_MESSAGE, "Authorization Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					return false;
				}
			}
			else
				return false;
		}
		#endregion
		#endregion
		#region Error Messaging
		private const string FAILED_SUBMIT_SHAREPOINT = "Error: Failed to submit form to SharePoint.";
		private const string FAILED_UNKNOWN = "Error: Failed to submit for an unknown reason.";
		private const string FAILED_SUBMIT_VALIDATION = "This form includes errors. Use 'Go to Next error' in the Tools menu to view and correct them before saving. Please fill all of the fields so that you do not see any red asterisks.";
		private const string FAILED_WEBREQUEST_SUBMIT_MESSAGE = "You do not have adequate permissions to submit the form";

		#endregion		
		#endregion FormCode	
	}
}
