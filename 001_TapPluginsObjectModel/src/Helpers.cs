using OpenTap;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Tap.Plugins.ObjectModel
{
    public static class Helpers
    {
        /// <summary>
        /// Check if the string is a valid Json string
        /// </summary>
        /// <param name="jsonData">String to check</param>
        /// <returns>True if the string is a valid Json string </returns>
        public static bool IsJson(this string jsonData)
        {
            // Json data always starts with { or [
            return jsonData.Trim().IndexOfAny(new char[] { '[', '{' }) == 0;
        }

        /// <summary>
        /// Check if the the string is a valid xml
        /// </summary>
        /// <param name="xmlData">string to check</param>
        /// <returns>True if the string is a valid xml</returns>
        public static bool IsXml(this string xmlData)
        {
            // xml data always starts from <
            return xmlData.Trim().IndexOfAny(new char[] { '<' }) == 0;
        }

        /// <summary>
        /// True if the argument has the attribute "T"
        /// </summary>
        /// <typeparam name="T">attribute</typeparam>
        /// <param name="prop"> object to check for attribute</param>
        /// <returns>True if the type has the attribute specified, False otherwise.</returns>
        public static bool HasAttribute<T>(this IMemberData prop) where T : System.Attribute
        {
            return prop.Attributes.OfType<T>().Count() > 0;
        }

        /// <summary>
        /// Checks if a type either inherits from another type, or is a derived generic type.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="otherType">type used for check</param>
        /// <returns>True if the type is a derived type, false otherwise.</returns>
        public static bool DescendsTo(this Type t, Type otherType)
        {
            if (t == otherType)
                return true;
            if (otherType.IsGenericTypeDefinition)
            {

                var interfaces = t.GetInterfaces();
                if (otherType.IsInterface)
                {
                    foreach (var i in interfaces)
                    {
                        if (i.IsGenericType && i.GetGenericTypeDefinition() == otherType)
                            return true;
                    }
                }
                else
                {
                    for (var ancestor = t; ancestor != typeof(object) && ancestor != null; ancestor = ancestor.BaseType)
                    {
                        if (ancestor.IsGenericType && ancestor.GetGenericTypeDefinition() == otherType)
                            return true;
                    }
                }

            }
            return otherType.IsAssignableFrom(t);

        }
        /// <summary> Determines whether the specified type is numeric. </summary>
        /// <param name="t"> The type to check if is numeric. </param>
        /// <returns> True if the specified type is numeric; otherwise, false. </returns>
        public static bool IsNumeric(this Type t)
        {
            if (t.IsEnum)
                return false;

            var typecode = Type.GetTypeCode(t);

            // These are the only numeric types.
            switch (typecode)
            {
                case TypeCode.Double:
                case TypeCode.Int32:
                case TypeCode.Int16:
                case TypeCode.Int64:
                case TypeCode.Single:
                case TypeCode.UInt16:
                case TypeCode.UInt64:
                case TypeCode.UInt32:
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }
        public static string StandardLogSourceName = "TAP Object Model";
        static Dictionary<IMemberData, DisplayAttribute> displayLookup = new Dictionary<IMemberData, DisplayAttribute>();
        public static DisplayAttribute GetDisplayAttribute(this IMemberData type)
        {

            if (displayLookup.ContainsKey(type) == false)
            {
                DisplayAttribute displayAttribute;
                try
                {
                    displayAttribute = type.Attributes.OfType<DisplayAttribute>().FirstOrDefault();
                }
                catch
                {
                    displayAttribute = null;
                }
                if (displayAttribute == null)
                    displayAttribute = new DisplayAttribute(type.Name, null, null, -10000, false);
                displayLookup[type] = displayAttribute;
            }
            return displayLookup[type];
        }

        /// <summary>
        /// Gets a value indicating whether this instance filter default.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance filter default; otherwise, <c>false</c>.
        /// </value>
        public static bool FilterDefault(this OpenTap.IMemberData m)
        {
            // Check the browsable attribute, and if not available return false if the xmlignore attribute res
            var browsable = m.GetAttribute<System.ComponentModel.BrowsableAttribute>();
            if (browsable != null)
                return browsable.Browsable;
            if (m.GetAttribute<System.Xml.Serialization.XmlIgnoreAttribute>() != null)
                return false;
            // Output attributes override all other settings
            if (m.HasAttribute<OutputAttribute>())
                return true;

            // Not readable or has getter/setter property, so return false.
            if (m.Writable == false || m.Readable == false)
                return false;
            return true;
        }
        /// <summary>
        /// Returns the element type of an enumerable if it can easily be found.
        /// </summary>
        /// <param name="enumType"></param>
        /// <returns></returns>
        public static Type GetEnumerableElementType(this Type enumType)
        {
            if (enumType.IsArray)
                return enumType.GetElementType();

            var type = enumType.GetInterface("IEnumerable`1") ?? enumType;
            // A non-generic enumerable has no element type of its own, so object is used.
            if (type.GetGenericArguments().Length > 0)
                return type.GetGenericArguments().FirstOrDefault();
            else
                return typeof(Object);
        }

        /// <summary>
        /// Gets a value indicatiing whether an enumerable is longer than the specificed length.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static bool IsLongerThan<T>(this IEnumerable<T> source, long count)
        {
            foreach (var _ in source) if (--count < 0) return true;
            return false;
        }

        /// <summary>
        /// Check if the object is List{}
        /// </summary>
        /// <param name="o">Object to be evaluated</param>
        /// <returns>True if input object is List{}</returns>
        public static bool IsList(object o)
        {
            //check if the input object is of type generic collection
            return o == null ? false : o is System.Collections.IList && o.GetType().IsGenericType && o.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>));
        }

        /// <summary>
        /// Returns a properly formatted name for a type.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string GetRealTypeName(this Type t)
        {
            if (t == null)
                return "null";
            if (!t.IsGenericType)
                return t.Name;

            StringBuilder sb = new StringBuilder();
            // A type nested in a generic class is generic without a backtick in its name.
            sb.Append(t.Name.Contains('`') ? t.Name.Substring(0, t.Name.IndexOf('`')) : t.Name);
            sb.Append('<');
            bool appendComma = false;
            foreach (Type arg in t.GetGenericArguments())
            {
                if (appendComma) sb.Append(',');
                sb.Append(GetRealTypeName(arg));
                appendComma = true;
            }
            sb.Append('>');
            return sb.ToString();
        }

        /// <summary>
        /// Flattens a hierarchy of items of a certain type into a list by extracting sub items from each item in a list.
        /// Useful for searh functions. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="lst"></param>
        /// <param name="lookup"></param>
        /// <returns></returns>
        public static List<T> FlattenHeirarchy<T>(IEnumerable<T> lst, Func<T, IEnumerable<T>> lookup)
        {
            List<T> result = new List<T>();
            flattenHeirarchy(lst, lookup, result);
            return result;
        }

        private static void flattenHeirarchy<T>(IEnumerable<T> lst, Func<T, IEnumerable<T>> lookup, List<T> result)
        {
            foreach (var item in lst)
            {
                result.Add(item);
                IEnumerable<T> subitems;
                if ((subitems = lookup(item)) != null)
                {
                    flattenHeirarchy(subitems, lookup, result);
                }
            }
        }
    }

    class Timeout
    {
        const int TimerTickMS = 20;
        static long TickCounter;
        static void TimeoutTick()
        {
            while (true)
            {
                System.Threading.Interlocked.Add(ref TickCounter, TimerTickMS);
                System.Threading.Thread.Sleep(TimerTickMS);
            }
        }
        static Timeout()
        {
            var t = new System.Threading.Thread(TimeoutTick)
            {
                Priority = System.Threading.ThreadPriority.AboveNormal,
                IsBackground = true
            };
            t.Start();
        }

        long StartTime, TimeoutMS;

        public bool Expired => System.Threading.Interlocked.Read(ref TickCounter) - StartTime >= TimeoutMS;
        public Timeout(int timeoutMS)
        {
            StartTime = System.Threading.Interlocked.Read(ref TickCounter);
            TimeoutMS = timeoutMS;
        }
        public Timeout(TimeSpan timeout)
        {
            StartTime = System.Threading.Interlocked.Read(ref TickCounter);
            TimeoutMS = (long)timeout.TotalMilliseconds;
        }
    }
}
