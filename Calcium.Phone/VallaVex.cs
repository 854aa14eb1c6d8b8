/*
 * Holds small shared helpers: a null check that returns its argument for inline use, a fixed
 * design-time flag, a process-wide registry mapping a type plus an optional string key to one
 * instance, and stream and assembly extension methods. A registration is found only under the same
 * type and key it was made with.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VallaVex
{
    public static class ArgumentValidator
    {
        public static T AssertNotNull<T>(T value, string parameterName) where T : class
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
            return value;
        }
    }

    public static class EnvironmentValues
    {
        /// <summary>
        /// True only inside a visual designer, and no designer hosts the library here.
        /// </summary>
        public static bool DesignTime
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Holds what the application registers (services, keys and settings) by type and optional key.
    /// </summary>
    public static class Dependency
    {
        /// <summary>
        /// The key pairs the declared T, not the instance's runtime type, with the string key, or
        /// null when unkeyed; Register("FlickrApiKey", "x") stores under (string, "FlickrApiKey"),
        /// and a later registration under the same pair replaces the earlier one.
        /// </summary>
        static readonly ConcurrentDictionary<Tuple<Type, string>, object> instances = new ConcurrentDictionary<Tuple<Type, string>, object>();

        public static void Register<T>(T instance)
        {
            Register(null, instance);
        }

        public static void Register<T>(string key, T instance)
        {
            instances[Tuple.Create(typeof(T), key)] = instance;
        }

        public static T Resolve<T>(string key = null)
        {
            T result;
            if (!TryResolve(out result, key))
            {
                // The message names the type and key, such as "Nothing is registered for
                // System.String FlickrSecret".
                throw new KeyNotFoundException("Nothing is registered for " + typeof(T) + " " + key);
            }
            return result;
        }

        public static bool TryResolve<T>(out T result, string key = null)
        {
            object instance;
            var found = instances.TryGetValue(Tuple.Create(typeof(T), key), out instance);
            // The type must match exactly: an instance registered as MessageBus is not found by
            // Resolve<IMessageBus>().
            result = found ? (T)instance : default(T);
            return found;
        }
    }
}

namespace VallaVex.Data
{
    public static class StreamExtensions
    {
        public static byte[] ToBytes(this Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Copies from the stream's current position to its end, so a stream already read
                // part of the way gives only the remainder.
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}

namespace VallaVex.Reflection
{
    public static class AssemblyExtensions
    {
        public static string GetShortName(this Assembly assembly)
        {
            return assembly.GetName().Name;
        }
    }
}
