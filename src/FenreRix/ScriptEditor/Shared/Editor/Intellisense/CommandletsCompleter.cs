/*
 * Fills the editor's IntelliPrompt member list with commands from PSCommandISense.AllCommands
 * whose names start with the typed text, and gives each item a markup tooltip. The base
 * constructor binds the completer to the editor first; this constructor then stores the pre-text
 * option and fills the list, so that Show or CompleteWord on the base can follow. The tooltip is
 * built in two stages. GetCmdletHelpTooltip writes a synopsis and module block.
 * GetCommandDefinition then adds one syntax line per parameter set, built with AppendCommandName
 * and AppendParameter, and stops adding once about 600 characters are reached.
 */
using System;
using FenreRix.Engine.Shared;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using FenreRix.PSLanguage;
using FenreRix.ScriptEditor.Shared.Properties;

using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared.Editor.Intellisense
{
	/// <summary>
	/// Sense for complete word when printing
	/// </summary>
    internal class CommandletsCompleter : ISenseCompleterBase
    {
        /// <summary>
        /// Handed to the base through AllowedChars; while the completer is bound, the member list's
        /// AllowedCharacters becomes these three characters, and Unbind restores the previous set.
        /// </summary>
        private static readonly char[] allowedChars = new [] { '.', ':', '-' };

        /// <summary>
        /// The same image index is given to every command item this completer adds.
        /// </summary>
        private const int KeywordImageIndex = 15;
        
        /// <summary>
        /// When set, each item's AutoCompletePreText is only the part of the name after its first
        /// '-'.
        /// </summary>
        private bool _cutAutoCompletePreText;

        /// <summary>
        /// Empty start text matches every command name, so this overload lists all commands and
        /// keeps full names as pre-text.
        /// </summary>
        public CommandletsCompleter(SyntaxEditor editor) 
            : this(editor, string.Empty, false)
        {
        }

        public CommandletsCompleter(SyntaxEditor editor, string startText, bool bCutAutoCompletePreText)
            : base(editor)
        {
            _cutAutoCompletePreText = bCutAutoCompletePreText;
            // The base constructor has already run and set _editor, and the flag is stored just
            // above, so both are ready before items are built.
            PopulateMemberList(_editor.IntelliPrompt.MemberList, startText);
        }

        protected override char[] AllowedChars
        {
            get { return allowedChars; }
        }

        /// <summary>
        /// Adds one item per matching command, using a case-insensitive prefix test; an empty
        /// tokenText matches every name, which the explicit empty check also covers.
        /// </summary>
        protected override void PopulateMemberList(IntelliPromptMemberList memberList, string tokenText)
        {
            foreach (MonadCommandInfo commandInfo in PSCommandISense.AllCommands)
            {
                if (commandInfo.Name.StartsWith(tokenText, StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(tokenText, string.Empty))
                {
                    string sHelpForPopupTooltip = GetCmdletHelpTooltip(commandInfo);
                    IntelliPromptMemberListItem item = new IntelliPromptMemberListItem(
                        commandInfo.Name, KeywordImageIndex, sHelpForPopupTooltip);
                    if (_cutAutoCompletePreText)
                    {
                        // For example, "Get-ChildItem" gives "ChildItem"; a name with no '-' gives
                        // IndexOf -1, plus 1 is 0, so the whole name is kept.
                        item.AutoCompletePreText = commandInfo.Name.Substring(commandInfo.Name.IndexOf('-') + 1);
                    }
                    memberList.Add(item);
                }
            }
        }

        #region command definition text

        /// <summary>
        /// Get's cmldet's tooltip.
        /// </summary>
        /// <param name="commandInfo">MonadCommandInfo instance</param>
        /// <returns>string with tooltip</returns>
        
        public static string GetCmdletHelpTooltip(MonadCommandInfo commandInfo)
        {
            // Any exception while building the text yields an empty tooltip rather than breaking
            // the filling of the list.
            try
            {
                // Soft limit: lengths are checked only after a part is appended, so text can run
                // past it by one part, and overflow is marked with "..." rather than cut.
                const int maxTooltipSize = 600;
                
                var sbDesc = new StringBuilder(maxTooltipSize);
                sbDesc = sbDesc.Append("<B>").Append(Resources.CMDLET_TLTIP_SYNOPSIS).Append(":</B><BR/>").Append(
                    IntelliPrompt.EscapeMarkupText(commandInfo.Synopsis));

                // The module block is written only for commands that are not built in and that
                // name a snap-in.
                if (!commandInfo.BuiltIn && !string.IsNullOrEmpty(commandInfo.SnapInName))
                {
                    sbDesc = sbDesc.Append("<BR/>").Append("<B>").Append(Resources.CMDLET_TLTIP_MODULE).Append(":</B><BR/>").Append(
                        IntelliPrompt.EscapeMarkupText(commandInfo.SnapInName));
                }

                string sDescription = sbDesc.Length > maxTooltipSize ? sbDesc.ToString() + "..." : sbDesc.ToString();

                return sDescription+ GetCommandDefinition(commandInfo, maxTooltipSize);
            }
            catch
            { }
            return string.Empty;
        }

        private static string GetCommandDefinition(MonadCommandInfo commandInfo, int maxTooltipSize)
        {
            StringBuilder sbDef = new StringBuilder(maxTooltipSize);

            if (commandInfo.ParameterSets != null)
            {

                // Case-insensitive, so parameter-set entries match parameter names whatever their
                // case; common parameters are left out, and a later duplicate name overwrites an
                // earlier one.
                Dictionary<string, MonadCommandParameterInfo> paramDictionary = new Dictionary<string, MonadCommandParameterInfo>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var sParam in commandInfo.Parameters.Ensure().Where(x=> !MemberListPopulator.IsCmdletCommonParameter(x.Name)))
                {
                    paramDictionary[sParam.Name] = sParam;
                }

                for (int i = 0; i < commandInfo.ParameterSets.Length; i++)
                {
                    MonadCommandParameterSetInfo cmdParamSet = commandInfo.ParameterSets[i];

                    // appenf command name on every iteration		
                    sbDef = AppendCommandName(commandInfo, sbDef, cmdParamSet.IsDefault);

                    // Names missing from the dictionary, such as the common parameters filtered
                    // out above, are skipped.
                    foreach (string sParam in cmdParamSet.Parameters.Ensure())
                    {
                        MonadCommandParameterInfo sParamInfo;
                        if (paramDictionary.TryGetValue(sParam, out sParamInfo))
                        {
                            sbDef = sbDef.Append(" ");
                            sbDef = AppendParameter(sbDef, sParamInfo);
                            if (sbDef.Length > maxTooltipSize)
                            {
                                break;
                            }
                        }
                    }
                    // Once the limit is passed no further sets are written; the trailing "..." is
                    // added at the end of the method.
                    if (sbDef.Length > maxTooltipSize)
                    {
                        break;
                    }
                    // Sets that also take the common parameters get the localized placeholder text
                    // instead of listing them.
                    if (cmdParamSet.AllCommon)
                    {
                        sbDef = sbDef.Append(" ").Append(IntelliPrompt.EscapeMarkupText(Resources.CMDLET_TLTIP_COMMONPARAMETERS));
                    }
                    if (i != commandInfo.ParameterSets.Length - 1)
                    {
                        sbDef = sbDef.Append("<BR/>");
                    }

                }
            }
            else
            {
                // Without parameter sets, all parameters go on one line after the name, and common
                // ones are included because no filter is applied here.
                foreach (MonadCommandParameterInfo oParam in commandInfo.Parameters)
                {
                    // The command's name goes before the first parameter, as for a parameter set.
                    if (sbDef.Length == 0)
                    {
                        sbDef = AppendCommandName(commandInfo, sbDef, false);
                    }
                    sbDef = sbDef.Append(" ");
                    sbDef = AppendParameter(sbDef, oParam);
                    if (sbDef.Length > maxTooltipSize)
                    {
                        break;
                    }
                }
            }

            // An empty builder, from no sets and no parameters, gives no definition block at all,
            // not even the header.
            var sDefinition = sbDef.Length > 0 ? "<BR/><B>" +
                Resources.CMDLET_TLTIP_DEFINITION + ":</B><BR/>" + sbDef : string.Empty;
            return (sbDef.Length > maxTooltipSize) ? sDefinition + "..." : sDefinition;
        }

        /// <summary>
        /// The default parameter set's line has the command name underlined with &lt;U&gt;; the
        /// other lines show it plain.
        /// </summary>
        private static StringBuilder AppendCommandName(MonadCommandInfo commandInfo, StringBuilder sbDef, bool IsDefault)
        {
            if (!IsDefault)
            {
                return sbDef.Append(IntelliPrompt.EscapeMarkupText(commandInfo.Name));
            }
            return sbDef
                .Append("<U>")
                .Append(IntelliPrompt.EscapeMarkupText(commandInfo.Name))
                .Append("</U>");
        }

        /// <summary>
        /// For example, an optional parameter named Path whose LastPartType is String becomes
        /// "[-Path&amp;nbsp;&amp;lt;String&amp;gt;]"; a required one has no brackets.
        /// </summary>
        private static StringBuilder AppendParameter(StringBuilder sbDef, MonadCommandParameterInfo monCommandParamInfo)
        {
            var sParamValue = "-" + IntelliPrompt.EscapeMarkupText(monCommandParamInfo.Name) + "&nbsp;&lt;" + monCommandParamInfo.LastPartType + "&gt;";
            sbDef = monCommandParamInfo.Required ?
                sbDef.Append(sParamValue) : 
                sbDef.Append("[").Append(sParamValue).Append("]");
            return sbDef;
        }
        #endregion
    }
}
