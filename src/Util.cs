/*
 * Reflection helpers that look up a property or field by name on type T, matching public,
 * non-public, instance and static members.
 */
using System.Reflection;

namespace CustomTroop
{
    internal class Util
    {
        private const BindingFlags bindFlags = BindingFlags.Instance
                                   | BindingFlags.Static
                                   | BindingFlags.Public
                                   | BindingFlags.NonPublic;

        /// <summary>
        /// T is the type inferred at the call site, not the runtime type of instance; the argument
        /// only drives that inference.
        /// </summary>
        internal static PropertyInfo GetInstanceProperty<T>(T instance, string propertyName)
        {
            return typeof(T).GetProperty(propertyName, bindFlags);
        }

        internal static FieldInfo GetInstanceField<T>(T instance, string fieldName)
        {
            return typeof(T).GetField(fieldName, bindFlags);
        }
    }
}
