// Stand-in for InfoPath's XmlFormHostItem, the base class of a form's code-behind: it hands
// the code the opened form's data sources, connections, views, task pane and events.
namespace Microsoft.Office.InfoPath
{
	using System;
	using System.AddIn.Contract.Collections;
	using System.Xml;

	/// <summary>The base class of a form's code: the opened form as the code sees it.</summary>
	public abstract class XmlFormHostItem
	{
		private readonly XmlForm form;

		/// <summary>Binds the code to the form that the host hands in.</summary>
		protected XmlFormHostItem(IRemoteArgumentArrayContract initArgs)
		{
			this.form = (XmlForm)initArgs;
		}

		#region Startup and shutdown
		/// <summary>The cookie under which the host knows this item.</summary>
		protected virtual string PrimaryCookie
		{
			get { return ""; }
		}

		/// <summary>Called first when the form opens.</summary>
		protected virtual void OnStartup()
		{
		}

		/// <summary>Called once the host objects are handed out.</summary>
		protected virtual void FinishInitialization()
		{
		}

		/// <summary>Called when the form closes.</summary>
		protected virtual void OnShutdown()
		{
		}

		/// <summary>Hands out the host's Application or EventManager.</summary>
		protected object GetHostObject(string primaryType, string primaryCookie)
		{
			switch (primaryType)
			{
				case "Microsoft.Office.InfoPath.Application":
					return this.form.Application;
				case "Microsoft.Office.InfoPath.EventManager":
					return this.form.EventManager;
			}
			throw new ArgumentException("No host object " + primaryType, "primaryType");
		}

		internal void Start()
		{
			this.OnStartup();
			this.FinishInitialization();
		}

		internal void Stop()
		{
			this.OnShutdown();
		}
		#endregion

		#region The form
		/// <summary>The form's main data.</summary>
		public DataSource MainDataSource
		{
			get { return this.form.MainDataSource; }
		}

		/// <summary>The form's secondary data sources, by name.</summary>
		public DataSourceCollection DataSources
		{
			get { return this.form.DataSources; }
		}

		/// <summary>Every prefix declared on the data sources' roots.</summary>
		public XmlNamespaceManager NamespaceManager
		{
			get { return this.form.NamespaceManager; }
		}

		/// <summary>The form's data connections, by name.</summary>
		public DataConnectionCollection DataConnections
		{
			get { return this.form.DataConnections; }
		}

		/// <summary>The main data's errors against the form's schema.</summary>
		public FormErrorCollection Errors
		{
			get { return this.form.Errors; }
		}

		/// <summary>The view shown.</summary>
		public View CurrentView
		{
			get { return this.form.CurrentView; }
		}

		/// <summary>The form's views.</summary>
		public ViewInfoCollection ViewInfos
		{
			get { return this.form.ViewInfos; }
		}

		/// <summary>The form's task panes.</summary>
		public TaskPaneCollection TaskPanes
		{
			get { return this.form.TaskPanes; }
		}

		/// <summary>The form template.</summary>
		public FormTemplate Template
		{
			get { return this.form.Template; }
		}
		#endregion
	}
}
