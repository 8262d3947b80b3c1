/*
 * Describes a command for the UI: shortcuts as mode and key-code pairs, an image, a text supplier,
 * and a Checkable flag that starts false. Full names are read from the FullNameCommandAttribute on
 * the type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace FenreRix.ScriptEditor.Commands
{
	public class ShortcutDescription
	{
		public ShortcutDescription( string mode, int keys )
		{
			Mode = mode;
			Keys = keys;
		}

		public string Mode { get; set; }
		public int Keys { get; set; }
	}

	public abstract class CommandDescription
	{
		public List<ShortcutDescription> ShortCuts { get; set; }
		public object Image { get; set; }
		public Func<string> TextFunc { get; set; }
		public bool Checkable{ get; set; }

		public CommandDescription()
		{
			ShortCuts = new List<ShortcutDescription>();
			Checkable = false;
		}

		/// <summary>
		/// Inherited attributes are searched too, but the type must carry FullNameCommandAttribute,
		/// because FullName is read from the result without a check.
		/// </summary>
		public static string GetFullName( Type type )
		{
			var attrs = type.GetCustomAttribute( typeof(FullNameCommandAttribute), true );
			return ((FullNameCommandAttribute) attrs).FullName;
		}

		/// <summary>
		/// Uses the runtime type, so the attribute of the most derived class is found first.
		/// </summary>
		public virtual string GetFullName()
		{
			var attrs = GetType().GetCustomAttribute( typeof(FullNameCommandAttribute), true );
			return ((FullNameCommandAttribute) attrs).FullName;
		}
	}
}
