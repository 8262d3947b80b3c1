/*
 * Wraps another ICommand in a Freezable so it can be set in XAML and used as a command itself.
 * Setting Command moves the CanExecuteChanged subscription from the old inner command to the new
 * one. Each inner notification is raised again with this wrapper as sender. CanExecute reports
 * false while no inner command is set.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace FenreRix.Parts.Commands
{
	public class CommandReference : Freezable, ICommand
	{
		public CommandReference()
		{
		}

		public static readonly DependencyProperty CommandProperty =
			DependencyProperty.Register("Command", typeof(ICommand), typeof(CommandReference), new PropertyMetadata(OnCommandChanged));

		public ICommand Command
		{
			get { return (ICommand)GetValue(CommandProperty); }
			set { SetValue(CommandProperty, value); }
		}

		public bool CanExecute(object parameter)
		{
			return Command != null && Command.CanExecute(parameter);
		}

		public void Execute(object parameter)
		{
			Command.Execute(parameter);
		}

		public event EventHandler CanExecuteChanged;

		private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var commandReference = d as CommandReference;
			var oldCommand = e.OldValue as ICommand;
			var newCommand = e.NewValue as ICommand;

			// Unsubscribing here stops a replaced command from still raising events through this
			// wrapper.
			if (oldCommand != null)
			{
				oldCommand.CanExecuteChanged -= commandReference.OnCanExecuteChanged;
			}
			if (newCommand != null)
			{
				newCommand.CanExecuteChanged += commandReference.OnCanExecuteChanged;
			}
		}

		private void OnCanExecuteChanged(object sender, EventArgs e)
		{
			EventHandler handler = CanExecuteChanged;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// WPF uses this empty instance when it clones the Freezable, then copies property values
		/// such as Command into it.
		/// </summary>
		protected override Freezable CreateInstanceCore()
		{
			return new CommandReference();
		}

	}
}
