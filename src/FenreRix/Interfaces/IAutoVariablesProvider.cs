/*
 * Declares a source that returns named values as a string-keyed dictionary.
 */
using System.Collections.Generic;

namespace FenreRix.Interfaces
{
    public interface IAutoVariablesProvider
    {
        IDictionary<string,object> GetVariables();
    }
}
