using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FenreRix.Configuration.Shared;
using FenreRix.Engine.Shared;

namespace FenreRix.Configuration.Shared
{
    public enum RequireSelection
    {
        None,
        Single,
        Multiple
    }

    public enum DisplayResults
    {
        None,
        Show
    }

    /// <summary>
    /// The user interfaces an action is offered in.
    /// </summary>
    [Flags]
    public enum SupportedUI
    {
        None = 0,
        Console = 1,
        ScriptEditor = 2
    }
}

namespace FenreRix.Configuration.Configuration
{
    /// <summary>
    /// The settings of an action: what it needs selected, whether it shows results, the types it
    /// applies to and the interfaces it is offered in.
    /// </summary>
    public interface IActionItem
    {
        RequireSelection RequireSelection { get; set; }
        DisplayResults DisplayResults { get; set; }
        List<string> ListTypes { get; set; }
        SupportedUI? SupportedUIs { get; set; }
    }

    /// <summary>
    /// The default-action flag read from older files.
    /// </summary>
    public interface IActionItemConverter
    {
        bool IsDefault { get; set; }
    }

    /// <summary>
    /// Extension data kept with a configuration, one XML element per extension id.
    /// </summary>
    public interface IExtensionContainer
    {
        IEnumerable<KeyValuePair<Guid, XElement>> ExtensionsData { get; set; }
    }

    public static class ActionItemHelper
    {
        /// <summary>
        /// Copies the action settings of from into to; a null from changes nothing.
        /// </summary>
        public static void CopyFrom(IActionItem to, IActionItem from)
        {
            if (from == null)
            {
                return;
            }
            to.RequireSelection = from.RequireSelection;
            to.DisplayResults = from.DisplayResults;
            to.ListTypes = from.ListTypes;
            to.SupportedUIs = from.SupportedUIs;
        }
    }
}

namespace FenreRix
{
    /// <summary>
    /// Brings older files to the category layout of the action part: actions kept directly under
    /// the part are moved into its first category, which is created when there is none.
    /// </summary>
    public static class ActionToCategoriesConverter
    {
        public static void Convert(IContainer cfg, SettingsManager settings)
        {
            IContainer part = SettingsManager.GetItem(SettingsManager.ID_ACTIONPART, cfg) as IContainer;
            if (part == null)
            {
                return;
            }
            List<IItem> actions = part.Items.Where(IsAction).ToList();
            if (actions.Count == 0)
            {
                return;
            }
            IContainer category = part.Items.OfType<IContainer>().FirstOrDefault(x => !IsAction(x));
            if (category == null)
            {
                category = settings.Serialize<IContainer>(new ContainerItem<string>(SettingsManager.NAME_ACTIONCATEGORY));
                category.ID = Guid.NewGuid();
                part.Items.Add(category);
            }
            foreach (IItem action in actions)
            {
                part.Items.Remove(action);
                category.Items.Add(action);
            }
        }

        private static bool IsAction(IItem item)
        {
            ItemBase node = item as ItemBase;
            return node != null && node.NodeType == NodeTypeEnum.actionscript;
        }
    }
}
