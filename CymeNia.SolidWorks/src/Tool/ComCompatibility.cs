/*
 * Late-bound reflection helpers for COM objects: setting a property or calling a method by name
 * with invariant culture, and looking up an enum value by name. Reflection wraps errors thrown by
 * the target in TargetInvocationException, and these helpers rethrow the inner exception instead.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace CymeNia.SolidWorks.Tool
{
    internal static class ComCompatibility
    {
        /// <summary>
        /// Returns false when the property is missing, whether that arrives directly or wrapped;
        /// any other failure is rethrown.
        /// </summary>
        public static bool TrySetProperty(object target, string propertyName, object value)
        {
            if (target == null) throw new ArgumentNullException("target");
            try
            {
                target.GetType().InvokeMember(
                    propertyName,
                    BindingFlags.SetProperty,
                    null,
                    target,
                    new object[] { value },
                    CultureInfo.InvariantCulture);
                return true;
            }
            catch (MissingMethodException)
            {
                return false;
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException is MissingMethodException) return false;
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// Unlike TrySetProperty, a missing member is not caught and propagates.
        /// </summary>
        public static object Invoke(object target, string methodName, params object[] arguments)
        {
            if (target == null) throw new ArgumentNullException("target");
            try
            {
                return target.GetType().InvokeMember(
                    methodName,
                    BindingFlags.InvokeMethod,
                    null,
                    target,
                    arguments,
                    CultureInfo.InvariantCulture);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// Returns null when the name is not defined; the case-sensitive match means "Foo" and
        /// "foo" differ.
        /// </summary>
        public static int? EnumValue(Type enumType, string name)
        {
            if (enumType == null) throw new ArgumentNullException("enumType");
            if (!Enum.IsDefined(enumType, name)) return null;
            return Convert.ToInt32(Enum.Parse(enumType, name), CultureInfo.InvariantCulture);
        }
    }
}
