namespace FenreRix.PSLanguage {
    #region Using Directives
    // CLR
    using System;
    using System.Management.Automation;
    using System.Collections;
    using System.Collections.Generic;

    // Syntax Editor
    using ActiproSoftware.SyntaxEditor;
    using FenreRix.Engine.Shared;
    using System.Reflection;
    #endregion

    public class FunctionData
    {
        public FunctionData()
        {
        }

        internal PSModuleInfo Module { get; set; }

        internal RuntimeDefinedParameterDictionary RuntimeDefinedParameterDictionary { get; set; }
    }

    /// <summary>
    /// A helper class providing the logic to populate an IntelliPromptMemberList object
    /// with the relevant PowerShell members according to the current context.
    /// </summary>
    public class MemberListPopulator {

		public void PopulateMemberListWithAutoVars(string varStartTyped, bool bWithoutDollar)
		{
			string sHelp;
			IntelliPromptMemberListItem item;

			//  Add autovars including $true/$false/$null
			foreach (string name in PSCommandISense.AutoVariables.AllKeys)
			{
				// Audit the var start
				if ((varStartTyped.Trim().Length == 0) || name.StartsWith(varStartTyped, StringComparison.InvariantCultureIgnoreCase))
				{
					// Read out the help
					sHelp = PSCommandISense.AutoVariables.Get(name);

					// When the dollar sign is already typed, the text inserted drops the first
					// character of the name so it is not doubled.
					if (!bWithoutDollar)
						item = new IntelliPromptMemberListItem(name, (int)ProtectedKnownImages.AutoVar, sHelp);
					else
						item = new IntelliPromptMemberListItem(name, (int)ProtectedKnownImages.AutoVar, sHelp, name.Substring(1), string.Empty);

					//handle the new vars, by simply updating the var collection
					AddItem(item);
				}
			}
		}

		public void PopulateMemberListWithOperators(string opStartTyped) {
			foreach (string name in PSCommandISense.Operators.AllKeys)
			{
				// Audit the operator start
				if ((opStartTyped.Trim().Length == 0) || name.StartsWith(opStartTyped, StringComparison.InvariantCultureIgnoreCase)) {
					IntelliPromptMemberListItem item = new IntelliPromptMemberListItem(name, (int)ProtectedKnownImages.Operator, PSCommandISense.Operators.Get(name));
					// When only "-" has been typed, just the rest of the operator name is inserted
					// after it.
					if (string.Equals(opStartTyped, "-")) item.AutoCompletePreText = name.Substring(1);
					AddItem(item);
				}
			}
		}

        /// <summary>
        /// The MonCommandComparer class implements the IComparer interface to 
        /// support Parameter sorting (sort the parameters by the positions they are accepting)
        /// </summary>
        private class MonCommandComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                /// x and y will always be of type MonadCommandParameterInfo

                MonadCommandParameterInfo mcpix = x as MonadCommandParameterInfo;
                MonadCommandParameterInfo mcpiy = y as MonadCommandParameterInfo;

                // Equal positions, including two "named" entries, compare as 0, so the two checks
                // below only run when exactly one side is "named".
                if (mcpix.Position == mcpiy.Position) return 0;
                // "named" parameters always sort after positional ones, whatever the text of the
                // other position.
                if (mcpix.Position == "named") return 1;
                if (mcpiy.Position == "named") return -1;

                // Positions are compared as numbers, so "2" sorts before "10".
                int positionX, positionY;
                if (int.TryParse(mcpix.Position, out positionX) && int.TryParse(mcpiy.Position, out positionY))
                    return positionX.CompareTo(positionY);
                return String.Compare(mcpix.Position, mcpiy.Position);
            }
        }

        /// <summary>
        /// The GetSortOrderedParams function returns an ArrayList from the param array received in parameters.
        /// The list is sorted by the position of the parameters.
        /// </summary>
        /// <param name="monParameters"> The array of MonadCommandParameterInfo objects to be transformed into an ArrayList
        /// and sorted by position</param>
        /// <returns> An ArrayList containing the sorted collection of MonadCommandParameterInfo objects</returns>
        public static ArrayList GetSortOrderedParams(MonadCommandParameterInfo[] monParameters)
        {
            // The capacity is the array length; a null array throws here.
            ArrayList alParams = new ArrayList(monParameters.GetLength(0));

            foreach (MonadCommandParameterInfo mcpi in monParameters)
                alParams.Add(mcpi);

            // Entries that are not MonadCommandParameterInfo would make the comparer throw on a
            // null reference.
            alParams.Sort(new MonCommandComparer());
            return alParams;
        }
        /// <summary>
        /// The GetTypeBySignature function returns the Type from its full name (including NameSpace) or from just the name when 
        /// the type is in the System NameSpace.
        /// </summary>
        /// <param name="typeSignature">The Type signature (just name or full name)</param>
        /// <returns>The type associated with the given signature</returns>
        public static Type GetTypeBySignature(string typeSignature)
        {
			// The signature is lowered before lookup, so the keys of LoadedTypes must be stored in
			// lower case for this lookup to find them.
			typeSignature = typeSignature.ToLower();
            //Search in PSCommandISense loaded type collection
            Type cmdParamType = PSCommandISense.LoadedTypes[typeSignature];
            // A bare name such as "string" is retried with the "system." prefix, letting System
            // types be found without their namespace.
            if (cmdParamType == null)
                cmdParamType = PSCommandISense.LoadedTypes["system." + typeSignature];

            //When the ISense Types collection doesn't have the queried type, make a global search on all loaded assemblies
            if (cmdParamType == null)
            {
                Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly asm in loadedAssemblies)
                {
                    // The third argument makes the lookup ignore case, which is needed because the
                    // signature was lowered above; the second keeps a miss from throwing.
                    cmdParamType = asm.GetType(typeSignature, false, true);

					// The first assembly that resolves the name wins, so the result depends on the
					// order AppDomain returns assemblies.
					if (cmdParamType != null)
                        return cmdParamType;

                    cmdParamType = asm.GetType("system." + typeSignature, false, true);

					if (cmdParamType != null)
						return cmdParamType;
                }
            }

            // Returns null when neither the cache nor any loaded assembly knows the name.
            return cmdParamType;
        }

        /// <summary>
        /// The IsCmdletCommonParameter function returns a boolean value determining whether a given parameter name is part of the Cmdlet Common Parameters.
        /// </summary>
        /// <param name="sParamName">The parameter name</param>
        /// <returns>True when the parameter given with name sParamName is part of the cmdlet common parameters, False otherwise</returns>
        public static bool IsCmdletCommonParameter(string sParamName)
        {
            // The match is case-sensitive, so "verbose" returns false.
            switch (sParamName)
            {
                case "Verbose":
                case "Debug":
                case "WarningAction":
                case "WarningVariable":
                case "ErrorAction":
                case "ErrorVariable":
                case "OutVariable":
                case "OutBuffer":
                    return true;
                default:
                    return false;
            }
        }

        private void AddItem(IntelliPromptMemberListItem item)
        {
			_lstItems.Add(item);
        }

        /// <summary>
        /// Items accumulate across calls and are never cleared, so one populator instance holds the
        /// results of every populate call made on it.
        /// </summary>
        List<IntelliPromptMemberListItem> _lstItems = new List<IntelliPromptMemberListItem>();
        public IEnumerable<IntelliPromptMemberListItem> Items
        {
            get { return _lstItems;}
        }
    }
}
