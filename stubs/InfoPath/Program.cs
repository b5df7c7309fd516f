// Stand-in for the InfoPath filler: the host program. It opens a form template folder (or a
// saved form), creates the form's code, then plays the user's part from typed commands.
namespace Microsoft.Office.InfoPath
{
	using System;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Xml;
	using System.Xml.XPath;

	/// <summary>The host program: one command a line from standard input.</summary>
	public static class Program
	{
		private const string TreeStateNode = "/FormLogic/TaskPane/TreeStateNode";

		/// <summary>mono Microsoft.Office.InfoPath.exe TEMPLATE_FOLDER [SAVED_FORM.xml]</summary>
		[STAThread]
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: mono Microsoft.Office.InfoPath.exe TEMPLATE_FOLDER [SAVED_FORM.xml]");
				return 2;
			}
			XmlForm form = XmlForm.Open(args[0], (args.Length > 1) ? args[1] : null);
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.Trim() == "")
				{
					continue;
				}
				try
				{
					string output = Program.Run(form, line);
					if (output != "")
					{
						Console.WriteLine(output);
					}
				}
				catch (Exception failure)
				{
					Console.WriteLine("error: " + failure.Message);
				}
			}
			form.Close();
			return 0;
		}

		/// <summary>Does what the user asks of the form and returns what the host shows of it:
		/// set XPATH VALUE, insert XPATH, delete XPATH, attach XPATH FILE, click CONTROLID [XPATH], pick VALUE,
		/// view NAME, show [DATASOURCE] [XPATH], save FILE.</summary>
		public static string Run(XmlForm form, string command)
		{
			string[] words = command.Trim().Split(new char[] { ' ' }, 2);
			string argument = (words.Length > 1) ? words[1] : "";
			string[] arguments = argument.Split(new char[] { ' ' }, 2);
			string rest = (arguments.Length > 1) ? arguments[1] : "";
			bool paneWasVisible = form.TaskPanes[0].Visible;
			string output = "";
			switch (words[0])
			{
				case "set":
					Program.Select(form.MainDataSource, form, arguments[0]).SetValue(rest);
					break;
				case "insert":
					Program.Insert(form, argument);
					break;
				case "delete":
					Program.Select(form.MainDataSource, form, argument).DeleteSelf();
					break;
				case "attach":
					Program.Select(form.MainDataSource, form, arguments[0]).SetValue(Program.EncodeAttachment(rest, Path.GetFileName(rest)));
					break;
				case "click":
					form.EventManager.ControlEvents.Click(arguments[0], Program.Select(form.MainDataSource, form, (rest == "") ? "/*" : rest));
					break;
				case "pick":
					if (!paneWasVisible)
					{
						throw new InvalidOperationException("The task pane is closed.");
					}
					Program.Select(form.DataSources["FormLogic"], form, Program.TreeStateNode).SetValue(argument);
					break;
				case "view":
					form.ViewInfos.SwitchView(argument);
					break;
				case "show":
					DataSource source = (argument == "" || argument.StartsWith("/")) ? form.MainDataSource : form.DataSources[arguments[0]];
					string xpath = argument.StartsWith("/") ? argument : ((rest == "") ? "/*" : rest);
					foreach (XPathNavigator node in source.CreateNavigator().Select(xpath, form.NamespaceManager))
					{
						output += ((output == "") ? "" : Environment.NewLine) + node.OuterXml;
					}
					break;
				case "save":
					form.MainDataSource.Document.Save(argument);
					break;
				default:
					throw new ArgumentException("Unknown command " + words[0]);
			}
			if (form.TaskPanes[0].Visible != paneWasVisible)
			{
				output += ((output == "") ? "" : Environment.NewLine) + (form.TaskPanes[0].Visible ? "task pane opened" : "task pane closed");
			}
			return output;
		}

		private static XPathNavigator Select(DataSource source, XmlForm form, string xpath)
		{
			XPathNavigator node = source.CreateNavigator().SelectSingleNode(xpath, form.NamespaceManager);
			if (node == null)
			{
				throw new ArgumentException("No node at " + xpath);
			}
			return node;
		}

		// Inserts a copy of the sample data's node at the XPath (less its predicates) after the last node there, or into its parent.
		private static void Insert(XmlForm form, string xpath)
		{
			XmlDocument sampleData = new XmlDocument();
			using (Stream stream = form.Template.OpenFileFromPackage("SampleData.xml"))
			{
				sampleData.Load(stream);
			}
			XmlNode sample = sampleData.SelectSingleNode(Regex.Replace(xpath, @"\[[^\]]*\]", ""), form.NamespaceManager);
			if (sample == null)
			{
				throw new ArgumentException("No sample data at " + xpath);
			}
			XmlDocument data = form.MainDataSource.Document;
			XmlNode copy = data.ImportNode(sample, true);
			XmlNodeList existing = data.SelectNodes(xpath, form.NamespaceManager);
			if (existing.Count > 0)
			{
				XmlNode last = existing[existing.Count - 1];
				last.ParentNode.InsertAfter(copy, last);
			}
			else
			{
				XmlNode parent = data.SelectSingleNode(xpath.Substring(0, xpath.LastIndexOf('/')), form.NamespaceManager);
				if (parent == null)
				{
					throw new ArgumentException("No node to insert into at " + xpath);
				}
				parent.AppendChild(copy);
			}
		}

		/// <summary>The file as InfoPath attaches it under the name given: a header of six little-endian uint32 (signature,
		/// header size, version, reserved, file size, file name length with its NUL), the file name in UTF-16LE with its NUL,
		/// then the file's bytes.</summary>
		public static string EncodeAttachment(string file, string fileName)
		{
			byte[] content = File.ReadAllBytes(file);
			string name = fileName + "\0";
			using (MemoryStream attachment = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(attachment))
			{
				writer.Write(new byte[] { 0xC7, 0x49, 0x46, 0x41 });
				writer.Write((uint)20);
				writer.Write((uint)1);
				writer.Write((uint)0);
				writer.Write((uint)content.Length);
				writer.Write((uint)name.Length);
				writer.Write(Encoding.Unicode.GetBytes(name));
				writer.Write(content);
				writer.Flush();
				return Convert.ToBase64String(attachment.ToArray());
			}
		}
	}
}
