using System;

namespace FenreRix.Interfaces
{
    /// <summary>
    /// One choice offered when a parameter value is prompted for.
    /// </summary>
    public interface ICommandChoiceDescription
    {
        string Label { get; }
        string HelpMessage { get; }
    }

    public interface ICommandParameter
    {
        string Name { get; }
        object Value { get; }
        Type SysType { get; }
        /// <summary>
        /// True when the value came from prompting rather than from the caller.
        /// </summary>
        bool Prompted { get; }
    }

    public interface ICommandParameterInfo
    {
        //
        // Summary:
        //     Get the associated parameter
        ICommandParameter CommandParameter { get; }
        
        //
        // Summary:
        //     Get the declared parameter default value in string representation
        string DefaultValue { get; }
        
        //
        // Summary:
        //     Get the description
        string Description { get;  }
        
        //
        // Summary:
        //     The name of the parameter
        string Name { get; }
        
        //
        // Summary:
        //     Get the stringified parameter type
        string Type { get; }

        /// <summary>
        /// Mirrors ICommandParameter.Prompted for the associated parameter.
        /// </summary>
        bool Prompted { get; }
    }
}
