using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FenreRix
{
    /// <summary>
    /// The one container the parts get their services from: each Resolve creates a new object of
    /// the one class in the interface's assembly that implements it and has a parameterless
    /// constructor.
    /// </summary>
    public class InstanceContainerSingleton
    {
        private static readonly InstanceContainerSingleton s_Instance = new InstanceContainerSingleton();

        public static InstanceContainerSingleton Instance
        {
            get { return s_Instance; }
        }

        public T Resolve<T>() where T : class
        {
            Type[] types = LoadableTypes(typeof(T).Assembly)
                .Where(x => x.IsClass && !x.IsAbstract && !x.ContainsGenericParameters && Implements(x, typeof(T)))
                .ToArray();
            if (types.Length != 1)
            {
                throw new InvalidOperationException(string.Format("{0} classes implement {1}; one is needed.", types.Length, typeof(T)));
            }
            return (T)Activator.CreateInstance(types[0], true);
        }

        private static bool Implements(Type type, Type service)
        {
            try
            {
                return service.IsAssignableFrom(type)
                    && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        /// <summary>
        /// The assembly's types less those that cannot be loaded here (WPF's under Mono).
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(x => x != null);
            }
        }
    }
}
