/*
 * Helpers shared by adapters: turning strings into SecureString, finding a test step's plan and
 * external parameters, writing a member value only when it changed, detecting component settings
 * types, flattening trees, and reading or writing options on the action stack. The option helpers
 * use the first IRootOptionsAdapter found in the stack, and SetValue uses them to flag a change
 * under the PropertyChanged key.
 */
using System.Linq;
using System.Collections.Generic;
using OpenTap;
using System;
using System.Security;

namespace Tap.Plugins.ObjectModel
{
    public static class Utilities
    {
        /// <summary>
        /// Handy to have in Insecure cases.
        /// </summary>
        public static SecureString ToSecureString(this string str)
        {
            SecureString result = new SecureString();
            foreach (char c in str)
                result.AppendChar(c);
            return result;
        }

        public static string GetExternalParameterName(object obj, IMemberData propertyInfo)
        {
            var testPlan = GetTestPlan(obj);

            // Returns an empty string, not null, when the step has no plan or the member is not an
            // external parameter.
            if (testPlan == null) return "";

            ExternalParameter extParam = testPlan.ExternalParameters.Find(obj as ITestStep, propertyInfo);
            if (extParam == null) return "";
            return extParam.Name;
        }


        public static bool IsExternalParameter(object obj, IMemberData propertyInfo)
        {
            var testPlan = GetTestPlan(obj);

            if (testPlan == null) return false;
            // Unlike GetExternalParameterName, this calls Clean on the plan's external parameters
            // before the lookup.
            testPlan.ExternalParameters.Clean();
            return testPlan.ExternalParameters.Find(obj as ITestStep, propertyInfo) != null;
        }


        public static TestPlan GetTestPlan(object obj)
        {
            if(obj is ITestStep testStep)
            {
                ITestStepParent parent = testStep;

                // Climbs parents until the first non-step; a detached step reaches null and yields
                // null, as does a chain ending in anything other than a TestPlan.
                while(parent is ITestStep)
                {
                    parent = parent.Parent as ITestStepParent;
                }

                if (parent is TestPlan testPlan)
                    return testPlan;
            }

            return null;
        }

        public static readonly string PropertyChanged = "PropertyChanged";
        public static readonly string TestPlanChanged = "TestPlanChanged";

        public static void SetValue(IMemberData memberInfo, object obj, object newValue, Stack<AdapterAction> actions)
        {
            var originalValue = memberInfo.GetValue(obj);
            // Both null counts as unchanged; otherwise Equals decides. Example: 5 to 5 writes
            // nothing, while null to "x" or 5 to 6 writes the value and sets the PropertyChanged
            // option to an empty string.
            if(originalValue == null && newValue == null)
            {
                return;
            }
            else if(originalValue == null || !originalValue.Equals(newValue))
            {
                memberInfo.SetValue(obj, newValue);
                actions.SetOption(PropertyChanged, "");
            }
        }

        public static bool IsComponentSettings(this Type settingsType)
        {
            var baseType = settingsType;
            // Checks only base types, not the type itself, so a type must derive from a closed
            // ComponentSettingsList<,>; typeof(object) returns false without looping.
            while(baseType != typeof(object))
            {
                baseType = baseType.BaseType;
                if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(ComponentSettingsList<,>)
                    && baseType.GetGenericArguments().Length == 2)
                {
                    return true;
                }
            }
            return false;
        }

        public static List<T> FlattenHeirarchy<T>(IEnumerable<T> lst, Func<T, IEnumerable<T>> lookup, bool distinct = false, List<T> buffer = null)
        {
            if (buffer != null)
                buffer.Clear();
            else
                buffer = new List<T>();

            // Depth-first, each item before its children. With distinct, a repeated item and its
            // subtree are skipped: A with children B and C, where B also has C, gives A, B, C
            // instead of A, B, C, C. A supplied buffer is cleared and returned.
            flattenHeirarchy(lst, lookup, buffer, distinct ? new HashSet<T>() : null);

            return buffer;
        }

        private static void flattenHeirarchy<T>(IEnumerable<T> lst, Func<T, IEnumerable<T>> lookup, IList<T> result, HashSet<T> found)
        {
            foreach (var obj in lst)
            {
                if (found != null)
                {
                    if (found.Contains(obj))
                        continue;
                    found.Add(obj);
                }
                result.Add(obj);

                var children = lookup(obj);

                if (children != null)
                {
                    flattenHeirarchy(children, lookup, result, found);
                }

            }
        }

        public static string GetOption(this Stack<AdapterAction> actions, string key)
        {
            // Stack enumeration starts at the top, so the innermost enclosing IRootOptionsAdapter
            // is used; returns null when there is none or it lacks the key.
            var action = actions.FirstOrDefault(s => typeof(IRootOptionsAdapter).IsAssignableFrom(s.Adapter.GetType()));
            if (action == null)
                return null; 

            var adapter = action.Adapter as IRootOptionsAdapter;

            if (!adapter.Options.ContainsKey(key))
                return null;

            return adapter.Options[key];
        }

        public static void SetOption(this Stack<AdapterAction> actions, string key, string value)
        {
            var action = actions.FirstOrDefault(s => typeof(IRootOptionsAdapter).IsAssignableFrom(s.Adapter.GetType()));

            // With no options adapter on the stack the value is dropped silently.
            if (action == null)
                return;

            var adapter = action.Adapter as IRootOptionsAdapter;

            adapter.Options[key] = value;
        }
    }
}
