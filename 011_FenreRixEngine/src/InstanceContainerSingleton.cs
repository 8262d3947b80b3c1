using System;
using System.Collections.Generic;
using System.Linq;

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
            Type[] types = typeof(T).Assembly.GetTypes()
                .Where(x => x.IsClass && !x.IsAbstract && !x.ContainsGenericParameters && typeof(T).IsAssignableFrom(x)
                    && x.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                .ToArray();
            if (types.Length != 1)
            {
                throw new InvalidOperationException(string.Format("{0} classes implement {1}; register the one to use.", types.Length, typeof(T)));
            }
            return (T)Activator.CreateInstance(types[0], true);
        }
    }
}
