using System.Collections.Generic;
using System.Management.Automation;

namespace FenreRix.PSLanguage
{
    /// <summary>
    /// Interface for getting powershell variables
    /// </summary>
    public interface IVariablesProvider
    {
        /// <summary>
        /// Gets the PS collection.
        /// </summary>
        /// <value>The PS collection.</value>
        IDictionary<string, PSVariable> PSVariables { get; }

        /// <summary>
        /// Gets the PS collection at specified scope.
        /// </summary>
        /// <param name="scope">The scope.</param>
        /// <returns></returns>
        IDictionary<string, PSVariable> GetPSVariablesAtScope(string scope);
    }
}
