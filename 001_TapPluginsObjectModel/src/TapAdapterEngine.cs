/*
 * Chooses and runs chains of adapters that turn objects and their members into DataObject trees,
 * and applies edits to those trees back onto the objects. A static constructor builds two rule
 * lists, adds discovered plugin adapters and sorts both by Order once. Reflect runs each matching
 * adapter in ascending Order, and each may replace the DataObject in turn; ReflectBack runs the
 * same rules in reverse to write changes back. A shared stack of AdapterAction entries is pushed
 * and popped around every adapter call, so nested calls can reach enclosing adapters such as the
 * one holding options.
 */
using OpenTap;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Reflection;

namespace Tap.Plugins.ObjectModel
{
    /// <summary>
    /// Pairs an object adapter with the conditions under which FindRule tries it: a type the value
    /// must be assignable to or attribute types, plus its sort Order and exclusive Group.
    /// </summary>
    class ObjectRule
    {
        public double Order { get; set; }
        public ITapObjectAdapter Adapter { get; set; }
        /// <summary>
        /// Defaults to object, so a rule that sets neither this nor Attributes matches every
        /// non-null value by type and relies on HandlesObject alone.
        /// </summary>
        public Type ObjectType { get; set; } = typeof(object);
        /// <summary>
        /// Attribute types that also qualify a value, checked against the attributes on its runtime
        /// type; null means type matching only.
        /// </summary>
        public Type[] Attributes { get; set; }
        /// <summary>
        /// Within one non-null Group only the first accepting rule in Order runs; a null Group
        /// never blocks other rules.
        /// </summary>
        public string Group { get; set; }

        public ObjectRule() { }

        public ObjectRule(TapObjectAttribute objectAttribute, ITapObjectAdapter adapter)
        {
            this.Adapter = adapter;
            this.Order = objectAttribute.Order;
            this.ObjectType = objectAttribute.ObjectType;
            this.Group = objectAttribute.Group;
            this.Attributes = objectAttribute.Attributes;
        }

        public override string ToString()
        {
            return this.Adapter.ToString() + " Rule";
        }
    }

    /// <summary>
    /// Member-level counterpart of ObjectRule; it has no type filter, so matching rests wholly on
    /// the adapter's HandleProperty.
    /// </summary>
    class MemberInfoRule
    {
        public double Order { get; set; }
        public ITapMemberInfoAdapter Adapter { get; set; }
        public string Group { get; set; }

        public MemberInfoRule() { }
        public MemberInfoRule(TapMemberInfoAttribute memberAttribute, ITapMemberInfoAdapter adapterInstance)
        {
            this.Adapter = adapterInstance;
            this.Order = memberAttribute.Order;
            Group = memberAttribute.Group;
        }

        public override string ToString()
        {
            return this.Adapter.ToString() + " Rule";
        }
    }

    public static class AdapterEngine
    {
        /// <summary>
        /// Built once in the static constructor and sorted by Order there; nothing else in this
        /// class changes it.
        /// </summary>
        static List<ObjectRule> ObjectAdapterRules;
        static List<MemberInfoRule> MemberInfoAdapters;

        static AdapterEngine()
        {
            // Built-in object rules; where no Order is given it is 0, and where no ObjectType is
            // given the rule matches every type.
            ObjectAdapterRules = new List<ObjectRule>
            {
                new ObjectRule { Adapter = new Adapters.SimpleAdapter(), Group = "Generic" },
                new ObjectRule { Adapter = new Adapters.TestStepListAdapter(), Group = "Generic", ObjectType = typeof(OpenTap.TestStepList) },
                new ObjectRule { Adapter = new Adapters.ListAdapter(), Group = "Generic", ObjectType = typeof(System.Collections.IList), Order = -10},
                new ObjectRule { Adapter = new Adapters.ObjectAdapter(), Group = "Generic", Order = 10000 },
                new ObjectRule { Adapter = new Adapters.DisplayAttributeAdapter(), Group = null, Attributes = new[]{typeof(DisplayAttribute)}, Order = 100},
                new ObjectRule { Adapter = new Adapters.EnumAdapter(), Group = "Generic", Order = -20, ObjectType = typeof(Enum) },
                new ObjectRule { Adapter = new Adapters.TypeNameAdapter(), Group = null},
                new ObjectRule { Adapter = new Adapters.TestStepWrapAdapter(), Group = "Generic", ObjectType = typeof(Adapters.TestStepWrapper), Order = -20},
                new ObjectRule { Adapter = new Adapters.TestPlanWrapAdapter(), Group = "Generic", ObjectType = typeof(Adapters.TestPlanWrapper), Order = -50},
                new ObjectRule { Adapter = new Adapters.TypeAdapter(), Group = "Generic", ObjectType = typeof(Type), Order = -10},
                new ObjectRule { Adapter = new Adapters.DisplayAttributeAdapter(), Group = "Generic", ObjectType = typeof(DisplayAttribute), Order = -50},
                new ObjectRule { Adapter = new Adapters.GuidAdapter(), Group = "Generic", ObjectType = typeof(Guid)},
                new ObjectRule { Adapter = new Adapters.MacroStringAdapter(), Group = "Generic", Order = -100, ObjectType = typeof(MacroString)},
                new ObjectRule { Adapter = new Adapters.TestStepInfoAdapter(), ObjectType = typeof(ITestStep)},
                new ObjectRule { Adapter = new Adapters.EventAdapter() , ObjectType = typeof(OpenTap.Diagnostic.Event) , Group = "Generic", Order = -100, },
                new ObjectRule { Adapter = new Adapters.SettingsAdapter(), Group = "Generic", Order = -100, ObjectType = typeof(Tap.Plugins.ObjectModel.Adapters.SettingsWrapper)},
                new ObjectRule { Adapter = new Adapters.ComponentSettingsListAdapter(), Group = "Generic", Order = -100},
                new ObjectRule { Adapter = new Adapters.ComponentSettingsListTypesAdapter()},
                new ObjectRule { Adapter = new Adapters.ResourceAdapter(), ObjectType = typeof(IResource)},
                new ObjectRule { Adapter = new Adapters.ResultTableAdapter(), ObjectType = typeof(ResultTable), Group = "Generic"},
                new ObjectRule { Adapter = new Adapters.ResultColumnAdapter(), ObjectType = typeof(ResultColumn), Group = "Generic"},

            };

            // Built-in member rules; the discovery step below skips any plugin type already listed
            // here.
            MemberInfoAdapters = new List<MemberInfoRule>
            {
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.DisplayAttributeAdapter(), Group = null },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.UnitAttributeAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.SimpleAdapter(), Group = "Generic" },

                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.FlagsEnumAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.ReadOnlyAdapter(), Group = null },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.ListAdapter(), Group = "Generic", Order = 1100 },

                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.TypeNameAdapter(), Group = null},
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.EnumValuesAdapter(), Group = "Generic", Order = -50 },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.AvailableValuesAdapter(), Group = "Generic", Order = -50 },
                
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.ObjectAdapter(), Group = "Generic", Order = 10000 },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.InputAdapter(), Group = "Generic", Order = -1000 },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.ResourceAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.ITestStepAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.ExternalParameterOnStepAdapter(), Order = 1000},

                new MemberInfoRule { Adapter = new Tap.Plugins.ObjectModel.Adapters.CharValueAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter = new Tap.Plugins.ObjectModel.Adapters.DateTimeAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter= new Tap.Plugins.ObjectModel.Adapters.TimeSpanAdapter.TimeSpanAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter = new Tap.Plugins.ObjectModel.Adapters.PortAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter = new Tap.Plugins.ObjectModel.Adapters.CableLossAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter= new Tap.Plugins.ObjectModel.Adapters.ViaPointAdapter(), Group = "Generic", Order = -100 },

                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.TimeSpanAdapter.TimeSpanAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.InvokeButtonAdapter(), Group = "Generic", Order = -100 },
                new MemberInfoRule { Adapter=new Tap.Plugins.ObjectModel.Adapters.VisaAddressAttributeAdapter(), Group = null },
                new MemberInfoRule { Adapter = new Adapters.EnabledAdapter(), Group = "Generic", Order = -100},
                new MemberInfoRule { Adapter = new Adapters.SecureStringAdapter(), Group = "Generic", Order = -100 }
            };

            //Discover adapters
            var objectAdapterTypes = ObjectAdapterRules.Select(p => p.Adapter.GetType()).ToList();
            // Adds each plugin type implementing ITapObjectAdapter that carries TapObjectAttribute
            // and is not already one of the built-in adapter types.
            foreach (var objAdapter in PluginManager.GetPlugins<ITapObjectAdapter>().Where(o => o.GetCustomAttribute<TapObjectAttribute>() != null && !objectAdapterTypes.Contains(o)).ToList())
            {
                AddObjectAdapter(objAdapter);
            }


            var memberInfoAdapterTypes = MemberInfoAdapters.Select(p => p.Adapter.GetType()).ToList();
            foreach (var memberAdapter in PluginManager.GetPlugins<ITapMemberInfoAdapter>().Where(o => o.GetCustomAttribute<TapMemberInfoAttribute>() != null && !memberInfoAdapterTypes.Contains(o)).ToList())
            {
                AddMemberInfoAdapter(memberAdapter);
            }

            // Sorting after discovery places plugin rules among the built-ins. OrderBy is stable,
            // so rules with equal Order keep list order, built-ins first. Example:
            // MacroStringAdapter (-100) comes before ListAdapter (-10), which comes before
            // SimpleAdapter (0).
            ObjectAdapterRules = ObjectAdapterRules.OrderBy(s => s.Order).ToList();
            MemberInfoAdapters = MemberInfoAdapters.OrderBy(s => s.Order).ToList();
        }

        /// <summary>
        /// Creates the adapter with its parameterless constructor and takes Order and Group from
        /// its attribute; a type without the attribute is skipped.
        /// </summary>
        static void AddMemberInfoAdapter(Type memberAdapter)
        {
            if (memberAdapter.GetCustomAttribute<TapMemberInfoAttribute>() == null)
                return;

            var attr = memberAdapter.GetCustomAttribute<TapMemberInfoAttribute>();
            var adapterInstance = Activator.CreateInstance(memberAdapter) as ITapMemberInfoAdapter;

            MemberInfoAdapters.Add(new MemberInfoRule(attr, adapterInstance));
        }

        /// <summary>
        /// Object-adapter counterpart of AddMemberInfoAdapter; ObjectType and Attributes also come
        /// from the attribute.
        /// </summary>
        static void AddObjectAdapter(Type adapter)
        {
            if (adapter.GetCustomAttribute<TapObjectAttribute>() == null)
                return;

            var attr = adapter.GetCustomAttribute<TapObjectAttribute>();
            var adapterInstance = Activator.CreateInstance(adapter) as ITapObjectAdapter;
            ObjectAdapterRules.Add(new ObjectRule(attr, adapterInstance));
        }

      
        /// <summary>
        /// Returns the object rules to run, in ascending Order. A rule applies when the runtime
        /// type is assignable to its ObjectType, or the type carries an attribute whose type is a
        /// listed type or a base of one, and the adapter's HandlesObject then accepts the value.
        /// Example: if a Generic rule at -100 accepts, the Generic ObjectAdapter at 10000 is
        /// skipped, while null-group rules such as TypeNameAdapter are still tried.
        /// </summary>
        static List<ObjectRule> FindRule(object obj)
        {
            // A null object gets only a fresh NullAdapter rule; no other rule is consulted.
            if (obj == null)
                return new List<ObjectRule>
                {
                    new ObjectRule
                    {
                        Adapter = new Tap.Plugins.ObjectModel.Adapters.NullAdapter(),
                         ObjectType = typeof(object)
                    }
                };

            var type = obj.GetType();
            var attr = obj.GetType().GetCustomAttributes();

            var output = new List<ObjectRule>();

            var handledGroups = new HashSet<string>();
            for (int i = 0; i < ObjectAdapterRules.Count; i++)
            {
                var rule = ObjectAdapterRules[i];

                // The group check comes before matching, so once a group is claimed its later
                // rules are neither matched nor asked HandlesObject.
                if (rule.Group != null && handledGroups.Contains(rule.Group))
                    continue;

                bool matchesRule = rule.ObjectType != null && rule.ObjectType.IsAssignableFrom(type);
                bool matchesAttr = rule.Attributes != null && rule.Attributes.Any(mustHave => attr.Any(at => at.GetType().IsAssignableFrom(mustHave)));

                if (!(matchesRule || matchesAttr))
                    continue;

                if (rule.Adapter.HandlesObject(obj))
                {
                    output.Add(rule);
                    // Also records a null Group, which has no effect because the check above
                    // ignores null groups.
                    handledGroups.Add(rule.Group);
                }

            }

            return output;
        }

        /// <summary>
        /// Go through data given rules in the order of Modified Data
        /// </summary>
        public static void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions = null)
        {
            // Top-level callers may omit the stack; adapters that recurse into the engine pass
            // theirs on so GetOption and SetOption can see enclosing adapters.
            if (actions == null)
                actions = new Stack<AdapterAction>();

            var rules = FindRule(obj);
            foreach (var rule in rules)
            {
                actions.Push(new AdapterAction(rule.Adapter, obj, value));
                // value is passed by ref, so each adapter may replace the DataObject and the next
                // rule receives the replacement; the pushed action keeps the value as it was
                // before this adapter ran.
                rule.Adapter.Reflect(ref value, obj, actions);
                // Popping after each adapter returns the stack to its state on entry, so sibling
                // adapters don't see each other's entries.
                actions.Pop();
            }
        }

        /// <summary>
        /// Member counterpart of the object FindRule: walks the sorted member rules with the same
        /// group exclusivity, testing only HandleProperty.
        /// </summary>
        static List<MemberInfoRule> FindRule(IMemberData memberInfo)
        {
            var output = new List<MemberInfoRule>();

            var handledGroups = new HashSet<string>();
            for (int i = 0; i < MemberInfoAdapters.Count; i++)
            {
                var rule = MemberInfoAdapters[i];

                if (rule.Group != null && handledGroups.Contains(rule.Group))
                    continue;

                if (rule.Adapter.HandleProperty(memberInfo))
                {
                    output.Add(rule);
                    handledGroups.Add(rule.Group);
                }
            }

            return output;
        }

        /// <summary>
        /// Go through data given rules in the order of Modified Data
        /// </summary>
        public static void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions = null)
        {
            if (actions == null)
                actions = new Stack<AdapterAction>();

            var rules = FindRule(memberInfo);
            foreach (var rule in rules)
            {
                actions.Push(new AdapterAction(rule.Adapter, memberInfo, obj, value));
                rule.Adapter.Reflect(ref value, memberInfo, obj, actions);
                actions.Pop();
            }
        }

        /// <summary>
        /// Use Changes to the DataObject to manipulate the ObjectModel
        /// </summary>
        public static DataObject ReflectBack<T>(DataObject fromObj, IMemberData memberInfo, ref T obj, Stack<AdapterAction> actions = null)
        {
            if (actions == null)
                actions = new Stack<AdapterAction>();

            var rules = FindRule(memberInfo);
            
            object o = obj;

            // Reverse runs the highest Order first, the opposite of Reflect. Each adapter gets the
            // DataObject returned by the one before it, and all share o, so a replaced object
            // carries forward to later adapters.
            foreach (var r in rules.Reverse<MemberInfoRule>())
            {
                actions.Push(new AdapterAction(r.Adapter, memberInfo, obj, fromObj));

                try
                {
                    fromObj = r.Adapter.ReflectChanges(fromObj, memberInfo, ref o, actions);
                }
                catch (Exception ex)
                {
                    // Only a DObject is turned into an error result; any other DataObject lets the
                    // exception propagate after finally pops the action.
                    if (fromObj is DObject)
                    {
                        // Returns early: later adapters are skipped and obj is not reassigned,
                        // though o may already hold changes made by earlier adapters.
                        return ChangesErrored(ref fromObj, o, ex, actions, memberInfo);
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    actions.Pop();
                }
            }


            // Adapters must leave o castable to T; otherwise this cast throws.
            obj = (T)o;

            return fromObj;
        }


        /// <summary>
        /// Builds a fresh DObject from the object's current state, using the member or the object
        /// Reflect depending on memberInfo, then attaches the error text. It runs while the failing
        /// adapter's action is still on the stack, because finally pops it only after this returns.
        /// </summary>
        static DataObject ChangesErrored(ref DataObject fromObj, object obj, Exception ex, Stack<AdapterAction> actions, IMemberData memberInfo = null)
        {
            DataObject errorObject = new DObject();
            if (memberInfo == null)
            {
                Reflect(ref errorObject, obj, actions);
            }
            else
            {
                Reflect(ref errorObject, memberInfo, obj, actions);

            }
            string exceptionMessage = GenerateError(ex);
            (errorObject as DObject).AddError(exceptionMessage);
            fromObj = errorObject;
            return errorObject;
        }

        /// <summary>
        /// Joins the message of the exception and of each inner exception, outermost first;
        /// example: outer "A" wrapping "B" gives "A\n B".
        /// </summary>
        static string GenerateError(Exception ex)
        {            
            string exceptionMessage = ex.Message;
            while (ex.InnerException != null)
            {
                exceptionMessage += "\n " + ex.InnerException.Message;
                ex = ex.InnerException;
            }
            return exceptionMessage;
        }

        /// <summary>
        /// Use Changes to the DataObject to manipulate the ObjectModel
        /// </summary>
        public static DataObject ReflectBack<T>(DataObject fromObj, ref T obj, Stack<AdapterAction> actions = null)
        {
            if (actions == null)
                actions = new Stack<AdapterAction>();

            var rules = FindRule(obj);


            object o = obj;
            // Same reverse-order flow as the member overload, but rules come from the object's
            // runtime type and errors are rebuilt with the object Reflect.
            foreach (var rule in rules.Reverse<ObjectRule>())
            {
                actions.Push(new AdapterAction(rule.Adapter, obj, fromObj));

                try
                {
                    fromObj = rule.Adapter.ReflectChanges(fromObj, ref o, actions);
                }
                catch (Exception ex)
                {
                    if (fromObj is DObject)
                    {
                        return ChangesErrored(ref fromObj, o, ex, actions);
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    actions.Pop();
                }
            }

            // As in the member overload, o must still be castable to T here.
            obj = (T)o;

            return fromObj;
        }
    }
}
