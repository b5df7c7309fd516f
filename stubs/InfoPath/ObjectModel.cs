// Stand-in for the parts of InfoPath's object model that a form's code reaches through
// XmlFormHostItem: data sources, data connections, errors, views, task panes, the template.
namespace Microsoft.Office.InfoPath
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;
	using System.Xml.Schema;
	using System.Xml.XPath;

	#region Data sources
	/// <summary>One XML document of the form: the main data or a secondary data source.</summary>
	public sealed class DataSource
	{
		internal DataSource(string name, XmlDocument document)
		{
			this.Name = name;
			this.Document = document;
		}

		internal string Name { get; private set; }

		internal XmlDocument Document { get; private set; }

		/// <summary>A navigator on the data source's document.</summary>
		public XPathNavigator CreateNavigator()
		{
			return this.Document.CreateNavigator();
		}
	}

	/// <summary>The secondary data sources, by name.</summary>
	public sealed class DataSourceCollection
	{
		private readonly Dictionary<string, DataSource> sources = new Dictionary<string, DataSource>();

		/// <summary>The data source of that name.</summary>
		public DataSource this[string name]
		{
			get { return this.sources[name]; }
		}

		internal void Add(DataSource source)
		{
			this.sources.Add(source.Name, source);
		}
	}
	#endregion

	#region Data connections
	/// <summary>A connection that fills or sends a data source.</summary>
	public abstract class DataConnection
	{
		/// <summary>Runs the connection.</summary>
		public abstract void Execute();
	}

	/// <summary>The form's data connections, by name.</summary>
	public sealed class DataConnectionCollection
	{
		private readonly Dictionary<string, DataConnection> connections = new Dictionary<string, DataConnection>();

		/// <summary>The connection of that name.</summary>
		public DataConnection this[string name]
		{
			get { return this.connections[name]; }
		}

		internal void Add(string name, DataConnection connection)
		{
			this.connections.Add(name, connection);
		}
	}

	/// <summary>A connection that submits the form as a file; this template has none.</summary>
	public abstract class FileSubmitConnection : DataConnection
	{
		/// <summary>The name of the file to write.</summary>
		public abstract FileNameValue Filename { get; }

		/// <summary>The folder to write it to.</summary>
		public abstract string FolderUrl { get; set; }

		/// <summary>Submits the given data instead of the whole form.</summary>
		public abstract void Execute(XPathNavigator input);
	}

	/// <summary>The value of a file submit connection's file name.</summary>
	public abstract class FileNameValue
	{
		/// <summary>Sets the file name to a fixed string.</summary>
		public abstract void SetStringValue(string value);
	}
	#endregion

	#region Errors
	/// <summary>The main data's errors against the form's schema.</summary>
	public sealed class FormErrorCollection
	{
		private readonly DataSource data;
		private readonly XmlSchemaSet schemas = new XmlSchemaSet();

		internal FormErrorCollection(DataSource data, string schemaFile)
		{
			this.data = data;
			this.schemas.Add(null, schemaFile);
		}

		/// <summary>How many errors the main data has now.</summary>
		public int Count
		{
			get
			{
				int count = 0;
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.ValidationType = ValidationType.Schema;
				settings.Schemas = this.schemas;
				settings.ValidationEventHandler += delegate { count++; };
				using (XmlReader reader = XmlReader.Create(new XmlNodeReader(this.data.Document), settings))
				{
					while (reader.Read())
					{
					}
				}
				return count;
			}
		}
	}
	#endregion

	#region Views and task panes
	/// <summary>A view of the form; with no renderer there is nothing to refresh.</summary>
	public sealed class View
	{
		/// <summary>Resumes refreshing the view.</summary>
		public void EnableAutoUpdate()
		{
		}

		/// <summary>Holds off refreshing the view.</summary>
		public void DisableAutoUpdate()
		{
		}
	}

	/// <summary>The form's views.</summary>
	public sealed class ViewInfoCollection
	{
		private readonly FormEvents events;

		internal ViewInfoCollection(FormEvents events)
		{
			this.events = events;
		}

		/// <summary>Shows the named view.</summary>
		public void SwitchView(string name)
		{
			this.events.RaiseViewSwitched();
		}
	}

	/// <summary>A task pane beside the form.</summary>
	public class TaskPane
	{
		/// <summary>Whether the pane is shown.</summary>
		public bool Visible { get; set; }
	}

	/// <summary>A task pane that shows an HTML page of the template.</summary>
	public sealed class HtmlTaskPane : TaskPane
	{
		/// <summary>Shows the page; with no renderer there is nothing to show.</summary>
		public void Navigate(string url)
		{
		}
	}

	/// <summary>The form's task panes; this host has the one custom pane.</summary>
	public sealed class TaskPaneCollection
	{
		private readonly TaskPane[] panes = { new HtmlTaskPane() };

		/// <summary>The pane at that index.</summary>
		public TaskPane this[int index]
		{
			get { return this.panes[index]; }
		}
	}
	#endregion

	#region Template and application
	/// <summary>The form template: here, a folder of its files.</summary>
	public sealed class FormTemplate
	{
		private readonly string folder;

		internal FormTemplate(string folder)
		{
			this.folder = Path.GetFullPath(folder);
			this.Uri = new Uri(this.folder + Path.DirectorySeparatorChar);
		}

		/// <summary>Where the template is.</summary>
		public Uri Uri { get; private set; }

		/// <summary>Opens one of the template's files.</summary>
		public Stream OpenFileFromPackage(string fileName)
		{
			return File.OpenRead(Path.Combine(this.folder, fileName));
		}
	}

	/// <summary>The host application.</summary>
	public sealed class Application
	{
		internal Application(XmlForm form)
		{
			this.ActiveWindow = new Window(form);
		}

		/// <summary>The window the user works in.</summary>
		public Window ActiveWindow { get; private set; }
	}

	/// <summary>A window of the host application.</summary>
	public sealed class Window
	{
		internal Window(XmlForm form)
		{
			this.XmlForm = form;
		}

		/// <summary>The form the window shows.</summary>
		public XmlForm XmlForm { get; private set; }
	}
	#endregion
}
