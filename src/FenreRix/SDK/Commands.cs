using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using FenreRix.Engine.Shell;
using FenreRix.ScriptEditor;
using FenreRix.ScriptEditor.Commands;
using ActiproSoftware.UIStudio.Bar;
using System.Management.Automation;

namespace FenreRix.SDK
{
    /// <summary>
    /// A command that represents script editor shell UI command.
    /// </summary>
    public class Command : BoundObjectBase<BarCommand>
    {
        /// <summary>
        /// Returns the SDK wrapper stored in the bar command's Tag, creating one the first time.
        /// The constructor writes the new wrapper into Tag, so later calls return the same
        /// instance. A null barCmd returns null.
        /// </summary>
        internal static Command GetCommand(BarCommand barCmd)
        {
            Command cmd = null;
            if (barCmd != null)
            {
                cmd = barCmd.Tag as Command;
                if (cmd == null)
                {
                    BarButtonCommand buttonCmd = barCmd as BarButtonCommand;
                    if (buttonCmd != null)
                        cmd = new ItemCommand(buttonCmd);
                    else
                    {
                        BarPopupButtonCommand btnCmd = barCmd as BarPopupButtonCommand;
                        if (btnCmd != null)
                            cmd = new MenuCommand(btnCmd);
                        else
                            cmd = new Command(barCmd);
                    }
                }
            }
            return cmd;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Command"></see> class.
        /// </summary>
        protected Command(BarCommand barCommand)
            : base(barCommand) 
        {
            if (barCommand == null)
                throw new ArgumentNullException("barCommand");
            // A command must have a category, and this throws for a null or empty one.
            SDK.CheckNullOrEmpty(Category, "category");
            OriginalObject.Tag = this;
            // With no display text, the name is shown instead.
            if (string.IsNullOrEmpty(Text))
                Text = Name;
        }

        /// <summary>
        /// Gets a command category identifier.
        /// </summary>
        public string Category
        {
            get { return OriginalObject.Category; }
        }

        /// <summary>
        /// Gets a command identifier.
        /// </summary>
        public string Name
        {
            get { return OriginalObject.Name; }
        }

        /// <summary>
        /// A command identifier, concatenated from command category and command name.
        /// </summary>
        public string FullName
        {
            get
            {
                return OriginalObject.FullName;
            }
        }

        /// <summary>
        /// Specifies the text that is displayed on a bar item that is bound to this command and text that is the default accessible name for the command.
        /// </summary>
        public string Text
        {
            get { return OriginalObject.Text; }
            set
            {
                // Null or empty text is rejected before any UI work is queued.
                SDK.CheckNullOrEmpty(value, "Text");
                SDK.Invoke(delegate
                                {
                                    OriginalObject.Text = value;
                                });
            }
        }

        /// <summary>
        /// Gets a collection of shortcuts, associated with the current command.
        /// </summary>
        public BarKeyboardShortcutCollection Shortcuts
        {
            get { return OriginalObject.KeyboardShortcuts; }
        }

        /// <summary>
        /// Add a new shortcut.
        /// </summary>
        /// <param name="chordKey"></param>
        /// <param name="key"></param>
        public void AddShortcut(Keys chordKey, Keys key)
        {
            // The first argument is passed as null, and Keys.None as the chord key gives a
            // single-key shortcut.
            Shortcuts.Add(new BarKeyboardShortcut(null, chordKey, key));
        }

        /// <summary>
        /// Add a new shortcut.
        /// </summary>
        /// <param name="key"></param>
        public void AddShortcut(Keys key)
        {
            AddShortcut(Keys.None, key);
        }

        /// <summary>
        /// Gets or sets an image that is shown for the command on a bar item.
        /// </summary>
        public Image Image
        {
            get { return OriginalObject.Image; }
            set 
            {
                SDK.Invoke(delegate
                {
                    OriginalObject.Image = value;
                }); 
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the command is available for use.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return OriginalObject.Enabled;
            }
            set
            {
                SDK.Invoke(delegate
                                {
                                    // Bar button commands use SetSDKState instead of Enabled
                                    // directly, so the state set by the SDK is recorded
                                    // separately.
                                    if (OriginalObject is BarButtonCommandBase)
                                        ((BarButtonCommandBase)OriginalObject).SetSDKState(value);
                                    else
                                        OriginalObject.Enabled = value;
                                });
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return FullName;
        }
    }

    /// <summary>
    /// Prrovides data for Command.Invoking script editor events.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        /// <summary>
        /// Only the SDK creates these arguments. Handlers set Canceled to stop the command.
        /// </summary>
        internal CommandEventArgs()
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether the command will be canceled.
        /// </summary>
        public bool Canceled
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Represents script editor shell user interface comannd.
    /// </summary>
    public class ItemCommand : Command 
    {
        private event BarCommandLinkEventHandler _originalClickHandler;

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemCommand"></see> class.
        /// </summary>
        /// <param name="category">A command category identifier.</param>
        /// <param name="name">A command identifier.</param>
        public ItemCommand(string category, string name)
            : this(new BarButtonCommand(category, name, null, -1))
        {
        }

        /// <summary>
        /// Button commands derived from BarButtonCommandBase expose Invoking and Invoked hooks,
        /// which are used directly. For other button commands, the existing Click handlers are
        /// moved off the event and into _originalClickHandler, so Command_Click can run SDK
        /// handlers first and skip the old handlers when the command is cancelled.
        /// </summary>
        internal ItemCommand(BarButtonCommand buttonCmd)
            : base(buttonCmd)
        {
            BarButtonCommandBase barCmdBase = buttonCmd as BarButtonCommandBase;
            if (barCmdBase != null)
            {
                // Setting Value to true cancels the base command.
                barCmdBase.Invoking += (sender, args) => args.Value = !OnInvoking();
                barCmdBase.Invoked += (sender, args) => OnInvoked();
                return;
            }
            Type type = typeof(BarButtonCommand);
            // This scans for the first field of the click handler delegate type and assumes it
            // backs Click. When that field is null, no handlers are moved.
            FieldInfo[] fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            foreach (FieldInfo field in fields)
            {
                if (field.FieldType == typeof(BarCommandLinkEventHandler))
                {
                    BarCommandLinkEventHandler clickHandlers = (BarCommandLinkEventHandler)field.GetValue(buttonCmd);
                    if (clickHandlers == null)
                        break;
                    Delegate[] delegates = clickHandlers.GetInvocationList();
                    foreach (Delegate del in delegates)
                    {
                        _originalClickHandler += (BarCommandLinkEventHandler)del;
                        buttonCmd.Click -= (BarCommandLinkEventHandler)del;
                    }
                    break;
                }
            }
            buttonCmd.Click += Command_Click;
        }

        void HandleExceptions(MethodInvoker action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Main.ShowError(ex, null, null);
            }
        }

        /// <summary>
        /// Invoked is raised even when Invoking cancelled the original handlers.
        /// </summary>
        void Command_Click(object sender, BarCommandLinkEventArgs orgEventArgs)
        {
            if (OnInvoking())
                if (_originalClickHandler != null)
                    _originalClickHandler(sender, orgEventArgs);
            OnInvoked();
        }

        /// <summary>
        /// Returns true when the original action should run. A bound ScriptBlock replaces the
        /// original action, so it also counts as a cancel. Each handler runs on its own worker
        /// thread and this call waits for it, so exceptions are shown to the user instead of being
        /// thrown here.
        /// </summary>
        bool OnInvoking()
        {
            bool cancel;
            {

                CommandEventArgs ea = new CommandEventArgs();

                if (Invoking != null)
                    new MethodSyncExecuter(() =>
                                                {
                                                    HandleExceptions(() =>
                                                                         {
                                                                             Invoking(this, ea);
                                                                         });
                                                })
                        .Execute();
                cancel = ea.Canceled;
            }
            // The script runs only when no Invoking handler cancelled the command.
            if (!cancel && ScriptBlock != null)
            {
                new MethodSyncExecuter(() =>
                                            {
                                                HandleExceptions(() =>
                                                                     {
                                                                         ScriptBlock.Invoke();
                                                                     });
                                            }).Execute();
                cancel = true;
            }
            return !cancel;
        }

        void OnInvoked()
        {
            if (Invoked != null)
                new MethodSyncExecuter(() =>
                                                {
                                                    HandleExceptions(() =>
                                                                         {
                                                                             Invoked(this, EventArgs.Empty);
                                                                         });
                                                })
                        .Execute();
        }

        /// <summary>
        /// A script that is bound to the command.
        /// </summary>
        public ScriptBlock ScriptBlock { get; set; }

        /// <summary>
        /// Occurs before the command is executed.
        /// </summary>
        public event EventHandler<CommandEventArgs> Invoking;

        /// <summary>
        /// Occurs after the command is executed.
        /// </summary>
        public event EventHandler Invoked;

        /// <summary>
        /// Invokes the command.
        /// </summary>
        public void InvokeAsync()
        {
            SDK.InvokeAsync(Invoke);
        }

        /// <summary>
        /// Invokes the command.
        /// </summary>
        public void Invoke()
        {
            // Does nothing while the command is disabled. On the UI thread, a checkable command is
            // toggled before Click is raised.
            if (Enabled)
            {
                SDK.Invoke(delegate
                                {
                                    if (Checkable)
                                        Checked = !Checked;
                                    BarButtonCommand command = (BarButtonCommand)OriginalObject;
                                    BarCommandLinkEventArgs eventArgs = new BarCommandLinkEventArgs(OriginalObject.BarManager, OriginalObject);
                                    command.RaiseClickEvent(eventArgs);
                                });
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the command is a toggle command.
        /// </summary>
        public bool Checkable
        {
            get
            {
                return ((BarButtonCommand)OriginalObject).Checkable;
            }
            set
            {
                SDK.Invoke(delegate { ((BarButtonCommand)OriginalObject).Checkable = value; });
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the command is in a checked state.
        /// </summary>
        public bool Checked
        {
            get
            {
                return ((BarButtonCommand)OriginalObject).Checked;
            }
            set
            {
                SDK.Invoke(delegate { ((BarButtonCommand)OriginalObject).Checked = value; });
            }
        }
    }
    /// <summary>
    /// Represents an nested menu command collection.
    /// </summary>
    public class MenuCommand : Command
    {
        /// <summary>
        /// Wraps the popup's default command links, so changes to Items change the menu.
        /// </summary>
        readonly BarItemList _items;

        /// <summary>
        /// Initializes a new instance of the <see cref="MenuCommand"></see> class.
        /// </summary>
        /// <param name="category">A command category identifier.</param>
        /// <param name="name">A menu command identifier.</param>
        public MenuCommand(string category, string name)
            : this(new BarPopupButtonCommand(category, name, null, -1))
        {
        }

        internal MenuCommand(BarPopupButtonCommand popupCmd)
            : base(popupCmd)
        {
            _items = new BarItemList(popupCmd.DefaultCommandLinks);
        }

        /// <summary>
        /// Gets a collection of sub commands.
        /// </summary>
        public BarItemList Items
        {
            get { return _items; }
        }
    }
}
