using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FenreRix
{
    /// <summary>
    /// The one container the parts get their services from. A registered instance is given for
    /// its interface; otherwise each Resolve creates a new object of the one class in the
    /// interface's assembly that implements it and has a parameterless constructor.
    /// </summary>
    public class InstanceContainerSingleton
    {
        private static readonly InstanceContainerSingleton s_Instance = new InstanceContainerSingleton();

        private readonly Dictionary<Type, object> m_Instances = new Dictionary<Type, object>();

        public static InstanceContainerSingleton Instance
        {
            get { return s_Instance; }
        }

        /// <summary>
        /// Gives instance for T from now on; null takes the registration back.
        /// </summary>
        public void Register<T>(T instance) where T : class
        {
            lock (m_Instances)
            {
                if (instance == null)
                {
                    m_Instances.Remove(typeof(T));
                }
                else
                {
                    m_Instances[typeof(T)] = instance;
                }
            }
        }

        public T Resolve<T>() where T : class
        {
            lock (m_Instances)
            {
                object instance;
                if (m_Instances.TryGetValue(typeof(T), out instance))
                {
                    return (T)instance;
                }
            }
            Type[] types = LoadableTypes(typeof(T).Assembly)
                .Where(x => x.IsClass && !x.IsAbstract && !x.ContainsGenericParameters && Implements(x, typeof(T)))
                .ToArray();
            if (types.Length != 1)
            {
                throw new InvalidOperationException(string.Format("{0} classes implement {1}; register the one to use.", types.Length, typeof(T)));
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
