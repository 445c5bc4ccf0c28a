using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Tallelor.Utility
{
    /// <summary>
    /// Keeps track of items in the Tallelor Assemblies. This is used
    /// at runtime to find items that where not specifically referenced to
    /// assist in loading components and modules.
    /// </summary>
    public static class ClassLoader
    {
        static List<Assembly> assemblies;

        static object syncRoot;

        static ClassLoader()
        {
            syncRoot = new object();
            lock (syncRoot)
            {
                // Only assemblies already loaded on first use whose full name starts with
                // "Tallelor." are found. Assemblies loaded later need AddAssembly.
                assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(x => x.FullName.StartsWith("Tallelor.")).ToList();
                // The entry assembly is added even without that prefix, so the application's own
                // types are searched too.
                Assembly origAssembly = Assembly.GetEntryAssembly();
                if (!assemblies.Contains(origAssembly))
                    assemblies.Add(origAssembly);
            }
        }

        /// <summary>
        /// Adds an additions assembly to the sistem to search for items.
        /// </summary>
        /// <param name="assembly"></param>
        public static void AddAssembly(Assembly assembly)
        {
            lock (syncRoot)
            {
                if (!assemblies.Contains(assembly))
                    assemblies.Add(assembly);
            }
        }
        /// <summary>
        /// Gets the assemblies that are loaded related to the system
        /// </summary>
        /// <returns></returns>
        internal static IReadOnlyList<Assembly> GetSystemAssemblies()
        {
            lock (syncRoot)
            {
                // Returns a copy, so callers can enumerate without holding the lock while
                // AddAssembly runs.
                return assemblies.ToArray();
            }
        }

        /// <summary>
        /// Gets the list of classes that inherit from a given class
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        internal static Type[] GetSubclasses(Type item)
        {
            List<Type> items = new List<Type>();
            // An assembly whose types cannot all be loaded is skipped whole, and the search goes
            // on with the rest.
            foreach (var oneAssembly in GetSystemAssemblies())
                try
                {
                    // IsSubclassOf matches classes at any inheritance depth, including abstract
                    // ones, but not the type itself.
                    foreach (Type curType in oneAssembly.GetTypes())
                        if (curType.IsSubclassOf(item))
                            items.Add(curType);
                }
                catch (ReflectionTypeLoadException)
                { }
            return items.ToArray();
        }


        /// <summary>
        /// Gets a list of classes implementing a given interface
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        internal static Type[] GetItemsWithInterface(Type item)
        {
            List<Type> items = new List<Type>();
            // A null interface gives an empty array instead of an exception.
            if (item != null)
            {
                foreach (var oneAssembly in GetSystemAssemblies())
                    try
                    {
                        // Keeps only concrete classes. A concrete class passed as item matches
                        // itself too.
                        foreach (Type curType in oneAssembly.GetTypes())
                            if (item.IsAssignableFrom(curType) && !curType.IsAbstract && !curType.IsInterface)
                                items.Add(curType);
                    }
                    catch (ReflectionTypeLoadException)
                    { }
            }
            return items.ToArray();
        }

        /// <summary>
        /// Gets a dictionary of classes that have a given attribute attached with the instance of the attribute.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        internal static Dictionary<T, Type> GetItemsWithAttribute<T>() where T : Attribute
        {
            // Keyed by attribute instance, since attributes with equal field values compare equal.
            Dictionary<T, Type> retValue = new Dictionary<T, Type>(ReferenceEqualityComparer.Instance);

            foreach (var oneAssembly in GetSystemAssemblies())
                try
                {
                    foreach (Type curType in oneAssembly.GetTypes())
                    {
                        T typeAttribute = curType.GetCustomAttribute<T>();
                        if (typeAttribute != null && !curType.IsAbstract && !curType.IsInterface)
                            retValue.Add(typeAttribute, curType);
                    }
                }
                catch (ReflectionTypeLoadException)
                { }
            return retValue;
        }
        /// <summary>
        /// Given a type, instanciates it and returns it to the caller.
        /// </summary>
        /// <param name="curRuleType"></param>
        /// <returns></returns>
        internal static object CreateType(Type curRuleType, params object[] args)
        {
            // The arguments must fit a public constructor, or Activator throws
            // MissingMethodException.
            return Activator.CreateInstance(curRuleType, args);
        }

        /// <summary>
        /// Extention to lazy load a new type if it doesn't already exists and return it. This provides thread safety.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent"></param>
        /// <param name="fieldValue"></param>
        /// <returns></returns>
        public static T LazyLoad<T>(this object parent, ref T fieldValue) where T : class, new()
        {
            // The field is created at most once only if every writer goes through here with the
            // same parent object.
            lock (parent)
            {
                if (fieldValue == null)
                    fieldValue = new T();
            }
            return fieldValue;
        }
    }
}
