// Stand-in for the two contract types of Visual Studio Tools for Applications that an InfoPath
// form's code-behind names: Mono has no System.AddIn.Contract, and no VSTA.
namespace Microsoft.VisualStudio.Tools.Applications.Contract
{
	using System;

	/// <summary>Marks the class that the host creates as the form's code.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class EntryPointAttribute : Attribute
	{
		/// <summary>Marks the entry point; the host creates the one class so marked.</summary>
		public EntryPointAttribute(int entryPointId)
		{
		}
	}
}

namespace System.AddIn.Contract.Collections
{
	/// <summary>What the host hands to the form code's constructor; here, the opened form itself.</summary>
	public interface IRemoteArgumentArrayContract
	{
	}
}
