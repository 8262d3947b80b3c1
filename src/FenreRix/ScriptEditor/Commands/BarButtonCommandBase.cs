/*
 * Wraps a toolbar button command that is built from a CommandDescription and routes clicks to
 * receiver objects implementing IContainsCommands. A click first raises Invoking, whose handlers
 * can cancel dispatch. Otherwise the first receiver that is activated or is the default, and whose
 * Execute succeeds, handles the click, and the button's own Click handlers run only when no
 * receiver does. Enabled state comes from an override set through SetSDKState, or else from the
 * selected receiver's CanExecute with the attribute states OR-ed in. Checked state is read either
 * from a supplied callback or from that receiver.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ActiproSoftware.UIStudio.Bar;
using FenreRix.Engine.Shell.Host;
using FenreRix.Interfaces;

namespace FenreRix.ScriptEditor.Commands
{
    public partial class BarButtonCommandBase : BarButtonCommand, ICommandBase, ISupportLocalization
    {
        /// <summary>
        /// Static, so a single handler list is shared by every button. It is raised with the button
        /// as sender whenever SetSDKState or ResetSDKState changes the override.
        /// </summary>
        public static EventHandler SDKStateModified;

        /// <summary>
        /// Supplies the checked state for ReadCheckedState. It stays null when the button was built
        /// without it, and then ReadCheckedState leaves Checked unchanged.
        /// </summary>
        private Func<bool> _GetCheckedState;

        /// <summary>
        /// When non-null, CalculateCommandState returns this value directly and skips receivers and
        /// attribute states. Null means the state is computed.
        /// </summary>
        CommandState? _customerState;

        private Dictionary<Attribute, CommandState> _Attribute2CommandState;

        public CommandDescription Description { get; set; }

        public BarButtonCommandBase(CommandDescription description)
            : this(description.GetFullName())
        {
            InitDescription(description);
        }

        public BarButtonCommandBase(CommandDescription description, BarCommandLinkEventHandler onClick, Func<bool> getCheckedState)
            : this(description.GetFullName())
        {
            InitDescription(description);
            Click += onClick;
            _GetCheckedState = getCheckedState;

        }
        public BarButtonCommandBase(CommandDescription description, BarCommandLinkEventHandler onClick)
            : this(description.GetFullName())
        {
            InitDescription(description);
            Click += onClick;
        }

        public void ReadCheckedState()
        {
            // Only a checkable command with a callback is updated; otherwise Checked keeps its
            // current value.
            if (Description.Checkable && _GetCheckedState != null) Checked = _GetCheckedState();
        }

        private void InitDescription(CommandDescription description)
        {
            Description = description;
            Image = Description.Image as Image;
            Text = Description.TextFunc();
            Checkable = Description.Checkable;

            // Each shortcut in the description becomes a keyboard shortcut with Always validation,
            // so a description with no shortcuts adds none.
            foreach (ShortcutDescription desired in Description.ShortCuts)
            {
                KeyboardShortcuts.Add(new BarKeyboardShortcut(desired.Mode, ActiproSoftware.UIStudio.Bar.BarShortcutValidationType.Always, desired.Keys));
            }
            Process(new BarProcessEventArgs(BarProcessFlag.Image | BarProcessFlag.ToolTip | BarProcessFlag.KeyboardShortcut, null));

            // The receiver list is created here, so every call replaces it with an empty list. The
            // DefaultReciever setter relies on this list being non-null.
            Recievers = new List<IContainsCommands>();
        }

        public void SetSDKState(bool bEnabled)
        {
            // True maps to VisibleEnabled and false to VisibleNotEnabled. The value overrides the
            // receivers until ResetSDKState clears it.
            _customerState = bEnabled ? CommandState.VisibleEnabled : CommandState.VisibleNotEnabled;
            if (SDKStateModified != null)
                SDKStateModified(this, EventArgs.Empty);
        }

        public void ResetSDKState()
        {
            _customerState = null;
            if (SDKStateModified != null)
                SDKStateModified(this, EventArgs.Empty);
        }

        public List<IContainsCommands> Recievers { get; set; }

        private IContainsCommands _DefaultReciever;
        public IContainsCommands DefaultReciever
        {
            get { return _DefaultReciever; }
            set { 
                _DefaultReciever = value;
                // Adding the default to Recievers makes it take part in click dispatch and state
                // lookup. Assigning a new default does not remove the previous one from the list.
                if(!Recievers.Contains(_DefaultReciever))
                    Recievers.Add(value);
            }
        }
        protected override void OnClick(BarCommandLinkEventArgs e)
        {
            // Invoking handlers may set Value to true, which skips both the receivers and the
            // Click handlers. Invoked is raised in either case.
            TypedEventArgs<bool> preargs = new TypedEventArgs<bool>();
            Invoking(this, preargs);
            if (!preargs.Value)
            {
                // Find walks the receivers in list order and stops at the first one that is
                // activated or is the default and whose Execute returns true, so later receivers
                // are never asked. Each receiver is cast to ISupportActived before any other
                // check, so a receiver that does not implement it throws InvalidCastException.
                IContainsCommands cmd = Recievers.Find(x => (((ISupportActived)x).IsActivated || x== DefaultReciever) && x.Execute(FullName, new object[] { this, e }));
                // Only when no receiver handled the click does the base raise Click, which reaches
                // any handler passed to the constructor.
                if (cmd == null) base.OnClick(e);
            }
            Invoked(this, EventArgs.Empty);
        }

        public void SetLocalizedStringResources()
        {
            // Re-reads the text through the description's function, so the caption follows the
            // current language.
            Text = Description.TextFunc();
        }


        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public  event EventHandler<TypedEventArgs<bool>> Invoking = (b, c) => { };
        public event EventHandler Invoked = (b, c) => { };

        public Dictionary<Attribute, CommandState> Attribute2CommandState
        {
            get { return _Attribute2CommandState; }
        }

        public void UpdateCheckableState()
        {
            // Unlike OnClick, this takes the first active-or-default receiver whether or not it
            // handles this command.
            IContainsCommands cmd = Recievers.Where(x => (((ISupportActived)x).IsActivated || x == DefaultReciever)).FirstOrDefault();
            if (Description.Checkable && cmd != null)
                Checked = cmd.IsChecked(FullName);
        }

        CommandState ICommandBase.CalculateCommandState()
        {
            if (_customerState != null) return (CommandState)_customerState;

            IContainsCommands cmd = Recievers.Where(x => (((ISupportActived)x).IsActivated || x == DefaultReciever)).FirstOrDefault();
            // Example: with no receivers at all the result is VisibleEnabled. With receivers
            // present but none activated and no default set, the result is VisibleNotEnabled.
            CommandState result = (cmd != null && cmd.CanExecute(FullName)) || Recievers.Count() == 0 ?
                CommandState.VisibleEnabled :
                CommandState.VisibleNotEnabled;
            // Attribute states are OR-ed into the result as flags.
            return Attribute2CommandState.Aggregate(result, (acc, y) => acc | y.Value);
        }
    }
}
