/*
 * Names the style elements a color scheme sets for the PowerShell console: foreground, background
 * and one entry per syntax-highlight category.
 */
using System;
using FenreRix.ScriptEditor.Shared.Debugger;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// All color schemes style element + default Console settings
    /// </summary>
    public enum ColorThemeElement
    {
        /// <summary>
        /// Members take default values from 0 upward in declaration order, so inserting or
        /// reordering members changes the number of each later member.
        /// </summary>
        PSConsoleForeground,
        PSConsoleBackground,
        PSConsoleHLReservedWordStyle,
        PSConsoleHLOperatorStyle,
        PSConsoleHLOperatorWordStyle, 
        PSConsoleHLVariableStyle,
        PSConsoleHLCmdletStyle,
        PSConsoleHLNetClassStaticStyle,
        PSConsoleHLNetClassStaticMethodStyle,
        PSConsoleHLCmdletParamStyle,
        PSConsoleHLNumberStyle,
        PSConsoleHLStringDelimiterStyle,
        PSConsoleHLStringDefaultStyle,
        PSConsoleHLCommentDelimiterStyle,
        PSConsoleHLCommentDefaultStyle,
        PSConsoleHLAutoVars,
        PSConsoleHLFunctionStyle
    }
}
