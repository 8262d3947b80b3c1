/*
 * Splits "Category.Name" at dots into Category and Name. At least one dot is required, and "A.B.C"
 * yields FullName "A.B".
 */
using System;

namespace FenreRix.ScriptEditor.Commands
{
	public sealed class FullNameCommandAttribute : Attribute
	{
		public FullNameCommandAttribute( string categoryAndName )
		{
			var arr = categoryAndName.Split( '.' );
			Category = arr[0];
			Name = arr[1];
		}

		public string Category { get; set; }
		public string Name { get; set; }
		public string FullName { get { return Category + "." + Name; } }
	}
}
