/*
 * Turns any object into two lookup tables, one of its PowerShell properties and one of its
 * methods, keyed by member name with case ignored. The constructor is private, so an instance is
 * built only through AsPSObjectEnumerator. That method wraps the object in a PSObject when needed,
 * sorts its members into the two dictionaries and, for arrays, adds Count as an alias of Length.
 * GetMethodsInfo and GetPropertyType then read named fields of each member through InternalBinder
 * to get reflection MethodInfo and Type values. In other cases GetMethodsInfo parses overload
 * definition strings into DynamicMethod signatures through ParseMethodDefinition and SearhForType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Reflection.Emit;

namespace FenreRix.PSLanguage
{
	/// <summary>
	/// PSObject enumerator.
	/// </summary>
	public class PSObjectEnumerator
	{
		private Dictionary<string, PSPropertyInfo> _properties;
		private Dictionary<string, PSMethodInfo> _methods;
		private PSObject _internalObject;

		private PSObjectEnumerator(
			Dictionary<string, PSPropertyInfo> properties,
			Dictionary<string, PSMethodInfo> methods,
			PSObject internalObject
			)
		{
			this._properties = properties;
			this._methods = methods;
			this._internalObject = internalObject;
		}

		/// <summary>
		/// Gets the properties.
		/// </summary>
		/// <value>The properties.</value>
		public Dictionary<string, PSPropertyInfo> Properties
		{
			get { return this._properties; }
		}

		/// <summary>
		/// Gets the methods.
		/// </summary>
		/// <value>The methods.</value>
		public Dictionary<string, PSMethodInfo> Methods
		{
			get { return this._methods; }
		}

		/// <summary>
		/// Unwrapped object type.
		/// </summary>
		public Type Type
		{
			get 
			{
				if (this._internalObject == null) return null;
				// Any array, for example an int[], is reported as System.Array rather than as its
				// concrete array type.
				if (this._internalObject.ImmediateBaseObject is Array)
				{
					return Type.GetType("System.Array");
				}
				return this._internalObject.ImmediateBaseObject.GetType();
			}
		}

		public PSObject InternalObject
		{
			get { return this._internalObject; }
		}

		/// <summary>
		/// Converts to string.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// An enumerator built from null prints "null" instead of throwing.
			if (this._internalObject == null) return "null";
			return this._internalObject.ToString();
		}

		/// <summary>
		/// Gets the info on all methods.
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, MethodInfo[]> GetMethodsInfo()
		{
			Dictionary<string, MethodInfo[]> res
				= new Dictionary<string, MethodInfo[]>(StringComparer.InvariantCultureIgnoreCase);
			foreach (PSMethodInfo methInfo in this._methods.Values)
			{
				InternalBinder memberBinder = new InternalBinder(methInfo);
				if (memberBinder.IsFieldExist("adapterData"))
				{
					InternalBinder adapterData = new InternalBinder(memberBinder.GetField("adapterData"));

					if (adapterData.IsFieldExist("methods"))
					{

						// If the field is null or of another type, this method name gets no entry
						// at all.
						if (adapterData.GetField("methods") is MethodInfo[])
						{
							res[methInfo.Name] = (MethodInfo[])adapterData.GetField("methods");
						}
					}
					else if (adapterData.IsFieldExist("methodInformationStructures"))
					{
						FillMethodsArray(res, methInfo.Name, (Array)adapterData.GetField("methodInformationStructures"));
					}
					else if(adapterData.IsPropertyExist("MethodInfoStructure") || methInfo.MemberType == PSMemberTypes.ScriptMethod)
					{
						// An entry stays null wherever ParseMethodDefinition cannot resolve that
						// overload's return type.
						res[methInfo.Name] = new MethodInfo[methInfo.OverloadDefinitions.Count];
						int i=0;
						foreach(string str in methInfo.OverloadDefinitions )
						{
							res[methInfo.Name].SetValue(ParseMethodDefinition(str), i);
							i++;
						}
					}
					else if(methInfo is PSParameterizedProperty)
					{
						if (adapterData.IsFieldExist("setters"))
						{
							res[methInfo.Name] = (MethodInfo[])adapterData.GetField("setters");
						}
						if (adapterData.IsFieldExist("getters"))
						{
							MethodInfo[] getters = (MethodInfo[])adapterData.GetField("getters");
							// A read-only property has no setters (no field, or a null one), so the
							// getters are appended to an empty list.
							MethodInfo[] setters;
							res.TryGetValue(methInfo.Name, out setters);
							int arrayLen = setters == null ? 0 : setters.Length;

							// Array.Resize creates a new array when setters is null, so a property
							// with only getters ends up holding just the getters.
							Array.Resize(ref setters, arrayLen  + getters.Length);
							Array.ConstrainedCopy(getters, 0, setters, arrayLen , getters.Length);

							res[methInfo.Name] = setters;
						}
					}
				}
				else if (memberBinder.IsFieldExist("codeReferenceMethodInformation"))
				{

					FillMethodsArray(res, methInfo.Name, (Array)memberBinder.GetField("codeReferenceMethodInformation"));
				}
				else
				{
					res[methInfo.Name] = new MethodInfo[methInfo.OverloadDefinitions.Count];
					int i = 0;
					foreach (string str in methInfo.OverloadDefinitions)
					{
						res[methInfo.Name].SetValue(ParseMethodDefinition(str), i);
						i++;
					}

				}
			}
			return res;
		}

		private static void FillMethodsArray(Dictionary<string, MethodInfo[]> res,string infoName, Array methodStructures)
		{
			// A structure without a method field leaves its slot null, but i still advances, so
			// each slot keeps the position of its structure.
			res[infoName] = new MethodInfo[methodStructures.Length];
			int i = 0;
			foreach (object methodStruct in methodStructures)
			{
				InternalBinder info = new InternalBinder(methodStruct);
				if (info.IsFieldExist("method"))
				{
					res[infoName].SetValue((MethodInfo)info.GetField("method"), i);
				}
				i++;
			}
		}

		private static MethodInfo ParseMethodDefinition(string  methodDefinition)
		{
			// Group 1 is a dotted return type, group 3 the method name and group 4 the parameter
			// text up to and including ")". For "System.String Substring(System.Int32 startIndex)"
			// this gives "System.String", "Substring" and "System.Int32 startIndex)". Text with no
			// match leaves every group empty, so the return type is null and null is returned.
			Regex r = new Regex(@"(^(\w+\.){1,}\w+)\s(\w+)\(((.+,){0,}(.+)\))*");
			Match m = r.Match(methodDefinition);

			string retType =  m.Groups[1].Value;
			string methodName =  m.Groups[3].Value;
			string paramsStr =  m.Groups[4].Value;
			Type type = SearhForType(retType);
			Type[] parameters = new Type[]{};
			string[] parameterNames = new string[]{};

			if (!string.IsNullOrEmpty(paramsStr))
			{
				// Each parameter needs a dotted type followed by a name. Type names that contain #
				// are matched but never looked up, so they stay System.Object.
				r = new Regex(@"((\w+\.){1,}(\w|#)+)\s(\w+)");

				MatchCollection mc = r.Matches(paramsStr);

				parameters = new Type[mc.Count];
				parameterNames = new string[mc.Count];
				int k = 0;
				foreach (Match m1 in mc)
				{
					parameters.SetValue(Type.GetType("System.Object"),k);

					if (!m1.Groups[1].Value.Contains("#"))
					{
						Type pType = SearhForType(m1.Groups[1].Value);
						if (pType != null)
						{
							parameters.SetValue(pType, k);
						}
					}

					parameterNames.SetValue(m1.Groups[4].Value,k);
					k++;
				}
			}

			if (type != null)
			{
				// The DynamicMethod only carries the name, return type and parameter list; no IL
				// is emitted for it here.
				DynamicMethod dm = new DynamicMethod(methodName, type, parameters);

				// DefineParameter counts from 1 because position 0 stands for the return value.
				int i=1;
				foreach(string param in parameterNames)
				{
					dm.DefineParameter(i, ParameterAttributes.In, param);
					i++;
				}

				return dm;
			}

			return null;
		}

		internal static Type SearhForType(string type)
		{
			if (string.IsNullOrEmpty(type)) return null;
			Type res = null;

			// first let's do it in a simple way, object might be from System.*
			res = Type.GetType(type);

			// seems it's not from system namespace, 
			// let's iterate through assemblies
			if(res == null)
			{
				// The first loaded assembly that knows the name wins, in the order GetAssemblies
				// returns them.
				foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					res = assembly.GetType(type);
					if (res != null) break;
				}
			}

			return res;
		}

		/// <summary>
		/// Gets the type of the property.
		/// </summary>
		/// <param name="property">The property.</param>
		/// <returns></returns>
		public Type GetPropertyType(string property)
		{
			Type res = null;
			// A property that is not known yields null; the name is matched with case ignored,
			// because the dictionary was built that way.
			if (this._properties.ContainsKey(property))
			{
				InternalBinder memberBinder = new InternalBinder(this._properties[property]);
				if (memberBinder.IsFieldExist("adapterData"))
				{
					InternalBinder adapterData = new InternalBinder(memberBinder.GetField("adapterData"));
					res = (Type)adapterData.GetField("propertyType");


				}
				else
				{
					// Type.GetType with a name that is not assembly-qualified may return null for
					// types outside the core library and the calling assembly.
					res = Type.GetType(this._properties[property].TypeNameOfValue);
				}
			}
			return res;
		}

		/// <summary>
		/// Converts the passed object to PSObjectEnumerator.
		/// </summary>
		/// <param name="Object">Any object.</param>
		/// <returns>A PSObjectEnumerator object.</returns>
		/// <remarks>
		/// If the value passed is already a PSObject then it just iterates the members.
		/// Any other value is wrapped in a PSObject and its members are iterated.
		/// </remarks>
		public static PSObjectEnumerator AsPSObjectEnumerator(object Object)
		{
			Dictionary<string, PSPropertyInfo> properties
				= new Dictionary<string, PSPropertyInfo>(StringComparer.InvariantCultureIgnoreCase);
			Dictionary<string, PSMethodInfo> methods
				= new Dictionary<string, PSMethodInfo>(StringComparer.InvariantCultureIgnoreCase);

			// Null input gives empty dictionaries and a null InternalObject, so Type returns null
			// and ToString returns "null".
			if (Object == null)
			{
				return new PSObjectEnumerator(properties, methods, null);
			}
			PSObject psObject = Object as PSObject;
			if (psObject == null)
			{
				psObject = PSObject.AsPSObject(Object);
			}
			try
			{
				using (IEnumerator<PSMemberInfo> em = psObject.Members.GetEnumerator())
				{
					em.Reset();
					while (em.MoveNext())
					{
						if (em.Current is PSPropertyInfo)
						{
							// A second member whose name differs only in case makes Add throw. The
							// catch below then keeps what was collected so far.
							properties.Add(em.Current.Name, em.Current as PSPropertyInfo);
						}
						else if(em.Current is PSMethodInfo)
						{
							methods.Add(em.Current.Name, em.Current as PSMethodInfo);
						}
					}
				}

				// for array we need to point Count to Length.
				if (psObject.TypeNames.Contains("System.Array") && !properties.ContainsKey("Count"))
				{
					// Count is added only when the object has no Count of its own, so completion
					// offers Count on arrays and reads it from Length as an Int32.
					PSAliasProperty newProp = new PSAliasProperty("Count", "Length", Type.GetType("System.Int32"));
					properties[newProp.Name] = newProp;
				}
			}
			catch (PipelineStoppedException)
			{
			}
			catch (PipelineClosedException)
			{
			}
			catch
			{
			}

			// Every exception in member enumeration is swallowed, so the caller may get partly
			// filled dictionaries but never an exception from that step.
			return new PSObjectEnumerator(properties, methods, psObject);
		}


	}
}
