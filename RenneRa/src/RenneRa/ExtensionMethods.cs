/*
 * Gives Type a set of reflection extension methods that all go through GetTypeInfo, so callers can
 * write type.IsEnum() or type.GetProperty(name). Each wrapper except GetPropertyValue forwards to
 * one TypeInfo member and returns its result unchanged; GetPropertyValue reads a named property's
 * value from an object instead.
 */
using System;
using System.Reflection;

namespace RenneRa
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Only properties declared on this exact type are searched, not inherited ones, and a
        /// missing name yields null.
        /// </summary>
        public static PropertyInfo GetProperty(this Type type, string propertyName)
        {
            return type.GetTypeInfo().GetDeclaredProperty(propertyName);
        }

        /// <summary>
        /// Declared methods only, and an overloaded name makes GetDeclaredMethod throw
        /// AmbiguousMatchException.
        /// </summary>
        public static MethodInfo GetMethod(this Type type, string methodName)
        {
            return type.GetTypeInfo().GetDeclaredMethod(methodName);
        }

        public static bool IsSubclassOf(this Type type, Type parentType)
        {
            return type.GetTypeInfo().IsSubclassOf(parentType);
        }

        /// <summary>
        /// True when a value of the argument's type can be assigned to a variable of this type.
        /// </summary>
        public static bool IsAssignableFrom(this Type type, Type parentType)
        {
            return type.GetTypeInfo().IsAssignableFrom(parentType.GetTypeInfo());
        }

        public static bool IsEnum(this Type type)
        {
            return type.GetTypeInfo().IsEnum;
        }

        public static bool IsPrimitive(this Type type)
        {
            return type.GetTypeInfo().IsPrimitive;
        }

        public static Type GetBaseType(this Type type)
        {
            return type.GetTypeInfo().BaseType;
        }

        public static bool IsGenericType(this Type type)
        {
            return type.GetTypeInfo().IsGenericType;
        }

        public static Type[] GetGenericArguments(this Type type)
        {
            // Empty for an open generic definition such as List<>, since GenericTypeArguments
            // lists only bound arguments.
            return type.GetTypeInfo().GenericTypeArguments;
        }

        public static object GetPropertyValue(this object instance, string propertyValue)
        {
            // Inherited public properties are found too; a missing one throws
            // NullReferenceException, since GetRuntimeProperty returns null.
            return instance.GetType().GetRuntimeProperty(propertyValue).GetValue(instance);
        }

        public static TypeInfo GetTypeInfo(this Type type)
        {
            return ((IReflectableType)type).GetTypeInfo();
        }
    }
}
