namespace FenreRix.PSLanguage
{
    /// <summary>
    /// Token ids the editor tells tokens apart by (hover tooltips, method parameter info); the
    /// values are the ids PowerShellSyntax.xml gives (see PSLanguageXMLNames.TokenIDs).
    /// </summary>
    public enum TokenId
    {
        /// <summary>A call of a function the script declares (FunctionToken).</summary>
        Name = 44,
        Cmdlet = 33,
        CmdletParam = 38,
        /// <summary>The type name in "[Type]" (NetClassStatic).</summary>
        DotNetType = 25,
        /// <summary>A dotted name such as a type given to New-Object (Dotted).</summary>
        Type = 30,
        /// <summary>No token of the definition has this id.</summary>
        BuiltinType = -1,
        /// <summary>A static member after "[Type]::", the type token its parent (NetClassStaticMethod).</summary>
        NetClassStatic = 26,
        /// <summary>A method after "." (NetClassStaticMethodExpandMethod).</summary>
        PSMethod = 28,
        /// <summary>A property after "." (NetClassStaticMethodExpandProperty).</summary>
        NetClassMethod = 27,
        Operator = 32,
        /// <summary>The automatic variables $$, $? and $^ (PSAutoVars), shown like variables.</summary>
        Drive = 23,
        Variable = 39
    }
}
