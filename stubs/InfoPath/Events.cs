// Stand-in for InfoPath's events: the form's Loading and ViewSwitched, button clicks, and the
// Changing and Changed events that the data itself raises, whoever changes it.
namespace Microsoft.Office.InfoPath
{
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Xml.XPath;

	#region Handlers and arguments
	/// <summary>Handles the form's Loading event.</summary>
	public delegate void LoadingEventHandler(object sender, LoadingEventArgs e);

	/// <summary>Handles the form's ViewSwitched event.</summary>
	public delegate void ViewSwitchedEventHandler(object sender, ViewSwitchedEventArgs e);

	/// <summary>Handles a button's Clicked event.</summary>
	public delegate void ClickedEventHandler(object sender, ClickedEventArgs e);

	/// <summary>Handles a change made to the data.</summary>
	public delegate void XmlChangedEventHandler(object sender, XmlEventArgs e);

	/// <summary>Handles a change to the data before it stands; it may cancel it.</summary>
	public delegate void XmlChangingEventHandler(object sender, XmlChangingEventArgs e);

	/// <summary>What a change to the data did.</summary>
	public enum XmlOperation
	{
		/// <summary>An element was added.</summary>
		Insert,
		/// <summary>An element was removed.</summary>
		Delete,
		/// <summary>The value of an element or attribute changed.</summary>
		ValueChange
	}

	/// <summary>The arguments of Loading.</summary>
	public sealed class LoadingEventArgs : EventArgs
	{
	}

	/// <summary>The arguments of ViewSwitched.</summary>
	public sealed class ViewSwitchedEventArgs : EventArgs
	{
	}

	/// <summary>The arguments of Clicked.</summary>
	public sealed class ClickedEventArgs : EventArgs
	{
		internal ClickedEventArgs(string controlId, XPathNavigator source)
		{
			this.ControlId = controlId;
			this.Source = source;
		}

		/// <summary>The button clicked.</summary>
		public string ControlId { get; private set; }

		/// <summary>The button's context node.</summary>
		public XPathNavigator Source { get; private set; }
	}

	/// <summary>The arguments of a change to the data.</summary>
	public class XmlEventArgs : EventArgs
	{
		internal XmlEventArgs(XPathNavigator site, XmlOperation operation, string oldValue, string newValue)
		{
			this.Site = site;
			this.Operation = operation;
			this.OldValue = oldValue;
			this.NewValue = newValue;
		}

		/// <summary>The node changed.</summary>
		public XPathNavigator Site { get; private set; }

		/// <summary>What the change did.</summary>
		public XmlOperation Operation { get; private set; }

		/// <summary>The node's value before the change.</summary>
		public string OldValue { get; private set; }

		/// <summary>The node's value after the change.</summary>
		public string NewValue { get; private set; }
	}

	/// <summary>The arguments of Changing, which may cancel the change.</summary>
	public sealed class XmlChangingEventArgs : XmlEventArgs
	{
		internal XmlChangingEventArgs(XPathNavigator site, XmlOperation operation, string oldValue, string newValue)
			: base(site, operation, oldValue, newValue)
		{
		}

		/// <summary>Whether to cancel the change, and what to tell the user.</summary>
		public CancelableArgs CancelableArgs { get; } = new CancelableArgs();
	}

	/// <summary>Cancels a change and says why.</summary>
	public sealed class CancelableArgs
	{
		/// <summary>Set to undo the change.</summary>
		public bool Cancel { get; set; }

		/// <summary>What the user is told.</summary>
		public string Message { get; set; }

		/// <summary>More of what the user is told.</summary>
		public string MessageDetails { get; set; }
	}
	#endregion

	#region Event sources
	/// <summary>The form's events.</summary>
	public sealed class EventManager
	{
		internal EventManager(XmlForm form)
		{
			this.XmlEvents = new XmlEvents(form);
		}

		/// <summary>The form's own events.</summary>
		public FormEvents FormEvents { get; } = new FormEvents();

		/// <summary>The data's events, by XPath.</summary>
		public XmlEvents XmlEvents { get; private set; }

		/// <summary>The buttons' events, by control id.</summary>
		public ControlEvents ControlEvents { get; } = new ControlEvents();
	}

	/// <summary>The form's own events.</summary>
	public sealed class FormEvents
	{
		/// <summary>Raised once the form is open.</summary>
		public event LoadingEventHandler Loading;

		/// <summary>Raised when another view is shown.</summary>
		public event ViewSwitchedEventHandler ViewSwitched;

		internal void RaiseLoading()
		{
			if (this.Loading != null)
			{
				this.Loading(this, new LoadingEventArgs());
			}
		}

		internal void RaiseViewSwitched()
		{
			if (this.ViewSwitched != null)
			{
				this.ViewSwitched(this, new ViewSwitchedEventArgs());
			}
		}
	}

	/// <summary>The buttons' events, by control id.</summary>
	public sealed class ControlEvents
	{
		private readonly Dictionary<string, ButtonEvent> buttons = new Dictionary<string, ButtonEvent>();

		/// <summary>The events of the button of that id.</summary>
		public ButtonEvent this[string controlId]
		{
			get
			{
				if (!this.buttons.ContainsKey(controlId))
				{
					this.buttons.Add(controlId, new ButtonEvent());
				}
				return this.buttons[controlId];
			}
		}

		internal void Click(string controlId, XPathNavigator source)
		{
			ButtonEvent button;
			if (!this.buttons.TryGetValue(controlId, out button) || !button.Click(new ClickedEventArgs(controlId, source)))
			{
				throw new ArgumentException("No button " + controlId);
			}
		}
	}

	/// <summary>A button's events.</summary>
	public sealed class ButtonEvent
	{
		/// <summary>Raised when the button is clicked.</summary>
		public event ClickedEventHandler Clicked;

		internal bool Click(ClickedEventArgs e)
		{
			if (this.Clicked == null)
			{
				return false;
			}
			this.Clicked(this, e);
			return true;
		}
	}

	/// <summary>The events of the nodes an XPath selects in one data source.</summary>
	public sealed class XmlEvent
	{
		internal XmlEvent(string xpath, string dataSourceName)
		{
			this.XPath = xpath;
			this.DataSourceName = dataSourceName;
		}

		/// <summary>Raised after a change, before it stands; a handler may cancel it.</summary>
		public event XmlChangingEventHandler Changing;

		/// <summary>Raised after a change.</summary>
		public event XmlChangedEventHandler Changed;

		internal string XPath { get; private set; }

		internal string DataSourceName { get; private set; }

		internal void RaiseChanging(XmlChangingEventArgs e)
		{
			if (this.Changing != null)
			{
				this.Changing(e.Site, e);
			}
		}

		internal void RaiseChanged(XmlEventArgs e)
		{
			if (this.Changed != null)
			{
				this.Changed(e.Site, e);
			}
		}
	}

	/// <summary>The data's events, by XPath; the data raises them, whoever changes it.</summary>
	public sealed class XmlEvents
	{
		private readonly XmlForm form;
		private readonly List<XmlEvent> events = new List<XmlEvent>();
		private List<XmlEvent> removing;
		private XmlNode removingNextSibling;
		private bool undoing;

		internal XmlEvents(XmlForm form)
		{
			this.form = form;
		}

		/// <summary>The events of the main data's nodes that the XPath selects.</summary>
		public XmlEvent this[string xpath]
		{
			get { return this[xpath, ""]; }
		}

		/// <summary>The events of the named data source's nodes that the XPath selects.</summary>
		public XmlEvent this[string xpath, string dataSourceName]
		{
			get
			{
				XmlEvent found = this.events.Find(registered => registered.XPath == xpath && registered.DataSourceName == dataSourceName);
				if (found == null)
				{
					found = new XmlEvent(xpath, dataSourceName);
					this.events.Add(found);
				}
				return found;
			}
		}

		#region Raising
		internal void Watch(DataSource source)
		{
			source.Document.NodeInserted += delegate(object sender, XmlNodeChangedEventArgs e)
			{
				XmlNode site = XmlEvents.SiteOf(e.Node, e.NewParent);
				if (site != null)
				{
					XmlOperation operation = (site == e.Node) ? XmlOperation.Insert : XmlOperation.ValueChange;
					this.Raise(this.Matching(source, site), site, operation, "", site.InnerText, delegate { e.NewParent.RemoveChild(e.Node); });
				}
			};
			source.Document.NodeRemoving += delegate(object sender, XmlNodeChangedEventArgs e)
			{
				XmlNode site = XmlEvents.SiteOf(e.Node, e.OldParent);
				this.removing = (site == null) ? null : this.Matching(source, site);
				this.removingNextSibling = e.Node.NextSibling;
			};
			source.Document.NodeRemoved += delegate(object sender, XmlNodeChangedEventArgs e)
			{
				XmlNode nextSibling = this.removingNextSibling;
				if (this.removing == null)
				{
					return;
				}
				if (e.Node.NodeType == XmlNodeType.Element)
				{
					this.Raise(this.removing, e.Node, XmlOperation.Delete, e.Node.InnerText, "", delegate { e.OldParent.InsertBefore(e.Node, nextSibling); });
				}
				else
				{
					this.Raise(this.removing, e.OldParent, XmlOperation.ValueChange, e.Node.Value, e.OldParent.InnerText, delegate { e.OldParent.InsertBefore(e.Node, nextSibling); });
				}
			};
			source.Document.NodeChanged += delegate(object sender, XmlNodeChangedEventArgs e)
			{
				XmlNode site = XmlEvents.SiteOf(e.Node, e.Node.ParentNode);
				if (site != null && site != e.Node)
				{
					this.Raise(this.Matching(source, site), site, XmlOperation.ValueChange, e.OldValue, site.InnerText, delegate { e.Node.Value = e.OldValue; });
				}
			};
		}

		// An element inserted or removed is the site; a text changed, inserted or removed changes its parent element's
		// or attribute's value. Nodes still being built outside the document raise nothing.
		private static XmlNode SiteOf(XmlNode node, XmlNode parent)
		{
			XmlNode site = node;
			if (node is XmlCharacterData && !(node is XmlComment))
			{
				site = parent;
			}
			else if (node.NodeType != XmlNodeType.Element)
			{
				return null;
			}
			for (XmlNode ancestor = site; ancestor != null; ancestor = XmlEvents.ParentOf(ancestor))
			{
				if (ancestor.NodeType == XmlNodeType.Document)
				{
					return site;
				}
			}
			return null;
		}

		private static XmlNode ParentOf(XmlNode node)
		{
			XmlAttribute attribute = node as XmlAttribute;
			return (attribute != null) ? attribute.OwnerElement : node.ParentNode;
		}

		// Every registered XPath that selects the site or one of its ancestors gets the event.
		private List<XmlEvent> Matching(DataSource source, XmlNode site)
		{
			List<XmlNode> ancestors = new List<XmlNode>();
			for (XmlNode ancestor = site; ancestor != null; ancestor = XmlEvents.ParentOf(ancestor))
			{
				ancestors.Add(ancestor);
			}
			return this.events.FindAll(registered =>
			{
				if (registered.DataSourceName != source.Name)
				{
					return false;
				}
				foreach (XmlNode selected in source.Document.SelectNodes(registered.XPath, this.form.NamespaceManager))
				{
					if (ancestors.Contains(selected))
					{
						return true;
					}
				}
				return false;
			});
		}

		// Changing comes first, after the change is made; a cancel undoes it and tells whoever made it.
		private void Raise(List<XmlEvent> matching, XmlNode site, XmlOperation operation, string oldValue, string newValue, Action undo)
		{
			if (this.undoing || matching.Count == 0)
			{
				return;
			}
			XPathNavigator navigator = site.CreateNavigator();
			foreach (XmlEvent registered in matching)
			{
				XmlChangingEventArgs changing = new XmlChangingEventArgs(navigator, operation, oldValue, newValue);
				registered.RaiseChanging(changing);
				if (changing.CancelableArgs.Cancel)
				{
					this.undoing = true;
					try
					{
						undo();
					}
					finally
					{
						this.undoing = false;
					}
					throw new InvalidOperationException((changing.CancelableArgs.Message + " " + changing.CancelableArgs.MessageDetails).Trim());
				}
			}
			foreach (XmlEvent registered in matching)
			{
				registered.RaiseChanged(new XmlEventArgs(navigator, operation, oldValue, newValue));
			}
		}
		#endregion
	}
	#endregion
}
