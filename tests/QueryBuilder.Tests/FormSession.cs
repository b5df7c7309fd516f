namespace PritaVan.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;
	using System.Xml.Linq;
	using Microsoft.Office.InfoPath;

	/// <summary>Opens the form in the host and plays the user's part through the host's commands,
	/// closing each message box the form shows and keeping its caption and text</summary>
	public sealed class FormSession : IDisposable
	{
		private readonly XmlForm form;

		/// <summary>Opens the blank form, or a saved one, from the template in the tests' folder</summary>
		public FormSession(string savedForm = null)
		{
			this.form = XmlForm.Open(AppDomain.CurrentDomain.BaseDirectory, savedForm);
		}

		/// <summary>"caption: text" of each message box shown, in order</summary>
		public List<string> Messages { get; } = new List<string>();

		/// <summary>Runs a host command; a message box it shows is closed by a timer started before</summary>
		public string Run(string command)
		{
			// A Windows Forms timer ticks on this thread's message loop, and a modal message box
			// runs that loop, so the tick can close the box while Program.Run is still waiting on
			// it.
			using (Timer timer = new Timer())
			{
				timer.Interval = 100;
				timer.Tick += delegate { this.CloseMessageBoxes(); };
				timer.Start();
				return Program.Run(this.form, command);
			}
		}

		/// <summary>The value of the node at the XPath, as "show" prints it</summary>
		public string Value(string xpath)
		{
			// Parsing throws unless "show" prints exactly one node.
			return XElement.Parse(this.Run("show " + xpath)).Value;
		}

		/// <summary>How many nodes the XPath selects, as "show" prints them</summary>
		public int Count(string xpath)
		{
			// Wrapped in one root so that zero nodes or several nodes joined by newlines still
			// parse; nothing printed gives a count of 0.
			return XElement.Parse("<nodes>" + this.Run("show " + xpath) + "</nodes>").Elements().Count();
		}

		/// <summary>The value of the node at the XPath in a secondary data source</summary>
		public string Value(string dataSource, string xpath)
		{
			return XElement.Parse(this.Run("show " + dataSource + " " + xpath)).Value;
		}

		/// <summary>Closes the form</summary>
		public void Dispose()
		{
			this.form.Close();
		}

		private void CloseMessageBoxes()
		{
			// Copied first, because closing a form changes OpenForms while it would still be
			// enumerated.
			foreach (Form open in new List<Form>(System.Windows.Forms.Application.OpenForms.Cast<Form>()))
			{
				// Only a form with a non-public msgbox_text field counts as a message box, so any
				// other open form is left alone and not recorded.
				FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (text != null && open.Visible)
				{
					this.Messages.Add(open.Text + ": " + text.GetValue(open));
					open.Close();
				}
			}
		}
	}
}
