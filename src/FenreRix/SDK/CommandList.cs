/*
 * Presents a BarCommandCollection as a list of Command proxies that extensions can read and change
 * by position or by full name. Each BarCommand is mapped to its proxy through Command.GetCommand.
 * Writes put the proxy's OriginalObject into the underlying collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.UIStudio.Bar;
using FenreRix.ViewModel;

namespace FenreRix.SDK
{
    public class CommandList : ProxyList<Command, BarCommand, Command>, IList<Command>, System.Collections.IList
    {
        // Create a ProxyCommandList which is an IList containing Command proxy objects
        internal CommandList(BarCommandCollection barCommands)
            : base(barCommands, Command.GetCommand, o => o.FullName, cmd => cmd.OriginalObject)
        {
        }

        public new Command this[int index]
        {
            get { return base[index]; }
            set
            {
                // Rejects a null command, then stores its underlying BarCommand at that position.
                SDK.CheckArgumentNull(value);
                _sourceCollection[index] = value.OriginalObject;
            }
        }

        /// <summary>
        /// Setting by name replaces the first entry whose full name matches case-insensitively, or
        /// appends the command when none matches.
        /// </summary>
        public new Command this[string fullName]
        {
            get { return base[fullName]; }
            set
            {
                int idx = base.IndexOf(fullName);
                if (idx != -1)
                    this[idx] = value;
                else
                    Add(value);
            }
        }

        #region Non-generic IList implementation
        public bool IsReadOnly
        {
            get { return false; }
        }

        public int Add(object value)
        {
            return (int)SDK.InvokeGet(() =>
                {
                    base.Add((Command)value);
                    // No filter is passed to the base list, so Count - 1 is the position of the
                    // command just appended.
                    return Count - 1;
                }
            );
        }

        public bool Contains(object value)
        {
            return base.Contains((Command)value);
        }

        public int IndexOf(object value)
        {
            return base.IndexOf((Command)value);
        }

        public void Insert(int index, object value)
        {
            base.Insert(index, (Command)value);
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        public void Remove(object value)
        {
            base.Remove((Command)value);
        }

        /// <summary>
        /// Non-generic access casts to Command, so a value of any other type throws
        /// InvalidCastException.
        /// </summary>
        object System.Collections.IList.this[int index]
        {
            get
            {
                return this[index];
            }
            set
            {
                this[index] = (Command)value;
            }
        }
        #endregion
    }
}
