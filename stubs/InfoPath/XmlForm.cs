// Stand-in for InfoPath's XmlForm, the opened form: it loads the template folder's data
// sources, creates the form's code and starts it.
namespace Microsoft.Office.InfoPath
{
	using System;
	using System.AddIn.Contract.Collections;
	using System.IO;
	using System.Reflection;
	using System.Xml;
	using Microsoft.VisualStudio.Tools.Applications.Contract;

	/// <summary>An opened form: its data, connections, views, task pane and code.</summary>
	public sealed class XmlForm : IRemoteArgumentArrayContract
	{
		internal const string DataFormSolutionNamespace = "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution";

		private XmlFormHostItem code;

		private XmlForm(string folder, string savedForm)
		{
			string mainFile = savedForm ?? Path.Combine(folder, "template.xml");
			this.Uri = new Uri(Path.GetFullPath(mainFile)).AbsoluteUri;
			this.Template = new FormTemplate(folder);
			this.Application = new Application(this);
			this.EventManager = new EventManager(this);
			this.ViewInfos = new ViewInfoCollection(this.EventManager.FormEvents);
			this.MainDataSource = this.Load("", mainFile);
			// Secondary data sources come from every .xml file in the template folder other than
			// template and SampleData, not from the template's manifest as in InfoPath, and a file
			// whose root is dfs:myFields is taken as a web service connection under its file name.
			foreach (string file in Directory.GetFiles(folder, "*.xml"))
			{
				string name = Path.GetFileNameWithoutExtension(file);
				if (name == "template" || name == "SampleData")
				{
					continue;
				}
				DataSource source = this.Load(name, file);
				this.DataSources.Add(source);
				XmlElement root = source.Document.DocumentElement;
				if (root.LocalName == "myFields" && root.NamespaceURI == XmlForm.DataFormSolutionNamespace)
				{
					this.DataConnections.Add(name, new WebServiceConnection(source));
				}
			}
			this.Errors = new FormErrorCollection(this.MainDataSource, Path.Combine(folder, "myschema.xsd"));
		}

		#region The form's parts
		/// <summary>Where the form is: the saved form opened, or the template's blank form.</summary>
		public string Uri { get; private set; }

		internal FormTemplate Template { get; private set; }

		internal Application Application { get; private set; }

		internal EventManager EventManager { get; private set; }

		internal DataSource MainDataSource { get; private set; }

		internal DataSourceCollection DataSources { get; } = new DataSourceCollection();

		internal XmlNamespaceManager NamespaceManager { get; } = new XmlNamespaceManager(new NameTable());

		internal DataConnectionCollection DataConnections { get; } = new DataConnectionCollection();

		internal FormErrorCollection Errors { get; private set; }

		internal View CurrentView { get; } = new View();

		internal ViewInfoCollection ViewInfos { get; private set; }

		internal TaskPaneCollection TaskPanes { get; } = new TaskPaneCollection();
		#endregion

		#region Opening and closing
		/// <summary>Opens the template folder's blank form, or a saved form, creates the form's code, starts it and raises Loading.</summary>
		public static XmlForm Open(string folder, string savedForm)
		{
			XmlForm form = new XmlForm(folder, savedForm);
			foreach (string file in Directory.GetFiles(folder, "*.dll"))
			{
				Assembly assembly = Assembly.LoadFrom(file);
				if (Array.Find(assembly.GetReferencedAssemblies(), reference => reference.Name == typeof(XmlForm).Assembly.GetName().Name) == null)
				{
					continue;
				}
				foreach (Type type in assembly.GetExportedTypes())
				{
					if (type.IsDefined(typeof(EntryPointAttribute), false))
					{
						form.code = (XmlFormHostItem)Activator.CreateInstance(type, form);
					}
				}
			}
			if (form.code == null)
			{
				throw new FileNotFoundException("No form code in " + folder);
			}
			form.code.Start();
			form.EventManager.FormEvents.RaiseLoading();
			return form;
		}

		/// <summary>Closes the form: its code shuts down.</summary>
		public void Close()
		{
			this.code.Stop();
		}

		private DataSource Load(string name, string file)
		{
			XmlDocument document = new XmlDocument();
			document.Load(file);
			foreach (XmlAttribute attribute in document.DocumentElement.Attributes)
			{
				if (attribute.Prefix == "xmlns")
				{
					this.NamespaceManager.AddNamespace(attribute.LocalName, attribute.Value);
				}
			}
			DataSource source = new DataSource(name, document);
			this.EventManager.XmlEvents.Watch(source);
			return source;
		}
		#endregion
	}
}
