/*
 * Converts a member of type List<CableLossPoint> to and from the front-end data tree. Reflect
 * writes a DArray under "Value", with one DObject per point holding a "Frequency" and a "Loss"
 * entry, each reflected through AdapterEngine from the matching member of the point.
 * ReflectChanges builds a new list from the submitted array and stores it on the owner through
 * Utilities.SetValue, passing the action stack. It then reflects again, so the returned changes
 * show what was actually stored.
 */
using OpenTap;
using OpenTap.RfConnection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tap.Plugins.ObjectModel.Adapters
{
    [TapMemberInfo]
    class CableLossAdapter : ITapMemberInfoAdapter
    {
        /// <summary>
        /// These strings serve both as member names looked up on CableLossPoint and as keys in each
        /// point's DObject, so both directions depend on them matching the member names.
        /// </summary>
        readonly string Frequency = "Frequency";
        readonly string Loss = "Loss";

        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData type)
            {
                // The check is an exact type match, so a subclass of the list or any other
                // collection of points is not handled here.
                return type.Type == typeof(List<CableLossPoint>);
            }
            return false;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            if (value is DObject dataobject)
            {
                List<CableLossPoint> points = memberInfo.GetValue(obj) as List<CableLossPoint>;
                DArray reflection = GenerateJsonFromCableLossPoints(points);
                dataobject["Value"] = reflection;
            }
        }

        private DArray GenerateJsonFromCableLossPoints(List<CableLossPoint> points)
        {
            DArray nestedList = new DArray();
            // A member that was never set gives an empty array.
            if (points == null || points.Count < 1)
            {
                return nestedList;
            }
            else
            {
                foreach (CableLossPoint point in points)
                {
                    DObject nestedPoint = new DObject();
                    DataObject freq = new DObject();
                    DataObject loss = new DObject();

                    // Each field goes through AdapterEngine, so whatever member adapters handle
                    // that field's type shape its entry, in the same way as for any other member.
                    AdapterEngine.Reflect(ref freq, TypeData.FromType(point.GetType()).GetMember(Frequency), point);
                    AdapterEngine.Reflect(ref loss, TypeData.FromType(point.GetType()).GetMember(Loss), point);
                    nestedPoint[Frequency] = freq;
                    nestedPoint[Loss] = loss;
                    nestedList.Add(nestedPoint);
                }
                return nestedList;
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dataobject && dataobject.ContainsKey("Value"))
            {
                if (dataobject["Value"] is DArray nestedList)
                {
                    var cableLossPoints = new List<CableLossPoint>();
                    foreach (DataObject item in nestedList)
                    {
                        // Array items that are not DObject are skipped, so the stored list can be
                        // shorter than the submitted array.
                        if (item is DObject pointChanges)
                        {
                            // Typed as object because ReflectBack takes the target by ref. Fields
                            // that are missing or not a DObject in the submitted entry keep the
                            // CableLossPoint defaults.
                            object point = new CableLossPoint();

                            if(pointChanges.ContainsKey(Frequency))
                            {
                                if (pointChanges[Frequency] is DObject freq)
                                {
                                    AdapterEngine.ReflectBack<object>(freq, TypeData.FromType(point.GetType()).GetMember(Frequency), ref point, actions);
                                }
                            }

                            if (pointChanges.ContainsKey(Loss))
                            {
                                if (pointChanges[Loss] is DObject loss)
                                {
                                    AdapterEngine.ReflectBack<object>(loss, TypeData.FromType(point.GetType()).GetMember(Loss), ref point, actions);
                                }
                            }

                            cableLossPoints.Add(point as CableLossPoint);
                        }
                    }
                    // The whole list is replaced rather than merged: submitting two points where
                    // three were stored leaves exactly two.
                    Utilities.SetValue(memberInfo, obj, cableLossPoints, actions);
                }
            }
            // This also runs when no usable "Value" array was sent, so "Value" is always rewritten
            // from the member's current list.
            Reflect(ref changes, memberInfo, obj, actions);
            return changes;
        }
    }
}
