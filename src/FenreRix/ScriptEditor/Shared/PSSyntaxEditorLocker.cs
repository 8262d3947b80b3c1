/*
 * Adapts a PSSyntaxEditorControl to the Locker base by treating enabled as the opposite of
 * read-only. Enabled reads and writes the negated ReadOnly flag, and EnabledChanged subscribes to
 * ReadOnlyChanged.
 */
using FenreRix.ScriptEditor.Shared;
using System;
using FenreRix.UI.Controls.Base;

// ReSharper disable once CheckNamespace

namespace FenreRix.ScriptEditor.Shared
{
	/// <summary>
	/// Synchronize lock between PSSyntaxEditorControl
	/// </summary>
	public class PSSyntaxEditorLocker : Locker
	{
		public PSSyntaxEditorLocker(PSSyntaxEditorControl lockingObject) : base(lockingObject)
		{
		}

	    /// <inheritdoc />
	    protected override bool Enabled
		{
			get
			{
				return !PSSyntaxEditorControl.ReadOnly;
			}
			set
			{
                // Negating means enabling writes ReadOnly false; a value equal to the current flag
                // is not written again.
                value = !value;
                if ((PSSyntaxEditorControl.ReadOnly == value))
					return;
				PSSyntaxEditorControl.ReadOnly = value;
			}
		}

	    /// <inheritdoc />
	    protected override event EventHandler EnabledChanged
		{
			add
			{
				PSSyntaxEditorControl.ReadOnlyChanged += value;
			}
			remove
			{
				PSSyntaxEditorControl.ReadOnlyChanged -= value;
			}
		}

        /// <summary>
        /// Locking object.
        /// </summary>
        public PSSyntaxEditorControl PSSyntaxEditorControl
	    {
	        get { return (PSSyntaxEditorControl) LockingObject; }
	    }
	}
}
