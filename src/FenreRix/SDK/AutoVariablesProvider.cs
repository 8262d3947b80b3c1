/*
 * Supplies one auto variable, PGSE, holding the shared script editor instance; each call builds a
 * fresh dictionary.
 */
using System.Collections.Generic;
using FenreRix.Interfaces;

namespace FenreRix.SDK
{
    class AutoVariablesProvider : IAutoVariablesProvider
    {
        public IDictionary<string, object> GetVariables()
        {
            return new Dictionary<string, object>
                       {
                           { "PGSE", ScriptEditorFactory.CurrentInstance }
                       };
        }
    }
}
