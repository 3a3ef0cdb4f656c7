/*
 * Exposes a SweepLoop's SweepMembers selection to the REST data model as a list of choices, and
 * applies selections sent back. Reflect annotates the step, finds the SweepMembers annotation and
 * has HandleSweepMembers write each available value under "Values", keyed by its position as a
 * string, and the positions of the selected values under "Value". ReflectChanges maps incoming
 * positions back to available values, adds a SweepParameters row when the selection changed and
 * the table is empty, then calls Reflect so the returned object holds the refreshed state. A
 * position only means the same value while the available values keep their order between the two
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tap.Plugins.ObjectModel;
using OpenTap;
using OpenTap.Plugins.BasicSteps;

namespace Keysight.Tap.Plugins.RestApi.Adapters.BasicSteps
{
    [TapMemberInfo(Group = "Generic", Order = -1000)]
    public class SweepLoopMemberAdapter : ITapMemberInfoAdapter
    {
        /// <summary>
        /// Rejects the member first when its declaring TypeData is a type other than SweepLoop; a
        /// declaring type that is not a TypeData falls through to the name check alone.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            // Identify this adapter to target the SweepMembers
            if (memberInfo.DeclaringType is TypeData declaringType && declaringType.Type != typeof(SweepLoop)) return false;

            return memberInfo.Name == nameof(SweepLoop.SweepMembers);
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            if (obj is SweepLoop s)
            {
                if (value is DObject dObj)
                {
                    // conversion
                    AnnotationCollection annotations = AnnotationCollection.Annotate(obj);

                    var members = annotations.OfType<IMembersAnnotation>().FirstOrDefault();
                    // Null when no annotated member has the SweepMembers name.
                    var member = members.Members.FirstOrDefault(x => x.Get<IMemberAnnotation>()?.Member.Name == nameof(SweepLoop.SweepMembers));
                    
                    HandleSweepMembers(member, dObj);

                    // HandleSweepMembers only fills dObj, so this Write then Read pushes the
                    // annotation state to the step and reloads it from there.
                    annotations.Write();
                    annotations.Read();
                }
            }
        }

        /// <summary>
        /// Handles a conversion from <paramref name="member"/> to <paramref name="dObj"/>.
        /// </summary>
        /// <param name="member"></param>
        /// <param name="dObj"></param>
        private void HandleSweepMembers(AnnotationCollection member, DObject dObj)
        {
            // default value from selected value
            var selected = member.Get<IMultiSelect>();
            var availableValues = member.Get<IAvailableValuesAnnotation>();
            if (availableValues != null)
            {
                var values = new DObject();
                var value = new DArray();
                // id is the position in AvailableValues and serves both as the key in "Values" and
                // as the entry in "Value". With A, B and C available and only B selected, the
                // result is Values {"0","1","2"} and Value ["1"].
                int id = 0;
                foreach (var anno in availableValues.AvailableValues)
                {
                    // == on object compares references, so a value counts as selected only if that
                    // same instance is in Selected.
                    if (selected.Selected is IEnumerable<object> sel && sel.Any(s => s == anno))
                    {
                        value.Add(new DValue(id.ToString()));
                    }
                    
                    var entry = new DObject();
                    var text = GetName(anno);
                    entry["Text"] = new DValue(text);
                    // For member data the type reported is the type of the member it describes;
                    // any other value reports its own runtime type.
                    if (anno is IMemberData annoMemberInfo)
                        entry["Type"] = new DValue(Helpers.GetRealTypeName((annoMemberInfo.TypeDescriptor as TypeData).Type));
                    else
                        entry["Type"] = new DValue(Helpers.GetRealTypeName(anno.GetType()));

                    values[id.ToString()] = entry;
                    id++;
                }

                dObj["Values"] = values;
                dObj["Value"] = value;
            }
        }

        /// <summary>
        /// Order of lookup for a collection: for read-only members, the read-only string; otherwise
        /// the editable string, falling back to the read-only one. Failing both, it uses the object
        /// value's ToString, which may be null, and then an empty string.
        /// </summary>
        string GetName(object annotation)
        {
            if (annotation is IMemberData annoMember) return annoMember.Name;
            if (!(annotation is AnnotationCollection col)) return annotation.ToString(); // We don't know what this is.
            
            IStringReadOnlyValueAnnotation text = null;
            if (col.Get<ReadOnlyMemberAnnotation>() != null)
            {
                text = col.Get<IStringReadOnlyValueAnnotation>();
            }
            else
            {
                text = col.Get<IStringValueAnnotation>();
                text ??= col.Get<IStringReadOnlyValueAnnotation>();
            }

            if(text != null)
                return text.Value;

            var refAnno = col.Get<IObjectValueAnnotation>();
            if (refAnno != null)
                return refAnno.Value?.ToString();
            return "";
        }

        /// <summary>
        /// Handles a change from <paramref name="dObj"/> to <paramref name="sweepMembers"/>.
        /// If there's a change returns true.
        /// </summary>
        /// <param name="sweepMembers">Object is written to.</param>
        /// <param name="dObj"></param>
        /// <returns>If there was a change detected or not.</returns>
        private bool HandleSweepMembersChanged(AnnotationCollection sweepMembers, DObject dObj)
        {
            bool change = false;
            
            if (dObj.ContainsKey("Value"))
            {
                if (dObj["Value"] is DArray dArray)
                {
                    List<int> selectedIndices = new List<int>();
                    foreach (DataObject obj in dArray)
                    {
                        // this value is selected
                        if (obj is DValue objValue)
                        {
                            // Entries that are not DValues or do not parse as integers are dropped
                            // without notice.
                            if(int.TryParse(objValue.Value.ToString(), out int index))
                                selectedIndices.Add(index);
                        }
                    }
                    
                    // first step, set the value in the normal "Value"
                    var selected = sweepMembers.Get<IMultiSelect>();
                    var availableValues = sweepMembers.Get<IAvailableValuesAnnotation>();
                    // set the value on the underlying object.
                    if (availableValues != null)
                    {
                        if (selected.Selected is IEnumerable<object> selectedValues)
                        {
                            List<object> selection = new List<object>();
                            int counter = 0;
                            foreach (var v in availableValues.AvailableValues)
                            {
                                // Indices outside the available range never match a counter and
                                // are ignored. Duplicates collapse because only Contains is
                                // tested, and the new selection follows AvailableValues order, not
                                // the order that was sent.
                                if (selectedIndices.Contains(counter))
                                {
                                    if (!selectedValues.Contains(v))
                                        change = true;

                                    // add selected
                                    selection.Add(v);
                                }

                                counter++;
                            }

                            // also look for anything that was removed
                            if (selectedValues.Any(s => !selection.Contains(s)))
                                change = true;
                            
                            // Example: with B selected before and "Value" set to ["0","1"], the
                            // selection becomes A, B and change is true because A is new. Sending
                            // ["1"] leaves change false, yet the selection is still reassigned and
                            // written.
                            selected.Selected = selection;
                            sweepMembers.Write();
                        }
                    }
                }
            }

            return change;
        }
        
        /// <summary>
        /// Applies changes to the step, then lets Reflect overwrite changes with the resulting
        /// state, which is what gets returned. For an obj that is not a SweepLoop, Reflect does
        /// nothing and changes comes back as received.
        /// </summary>
        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (obj is SweepLoop s)
            {
                // this retrieves the value for some reason.
                var _ = memberInfo.GetValue(obj);
                if (changes is DObject dObj)
                {
                    // conversion
                    AnnotationCollection annotations = AnnotationCollection.Annotate(obj);

                    var members = annotations.OfType<IMembersAnnotation>().FirstOrDefault();
                    var sweepMemberAnnotation = members.Members.FirstOrDefault(x => x.Get<IMemberAnnotation>()?.Member.Name == nameof(SweepLoop.SweepMembers));
                    
                    if (HandleSweepMembersChanged(sweepMemberAnnotation, dObj))
                    {
                        var sweepParameters = members.Members.FirstOrDefault(x => x.Get<IMemberAnnotation>()?.Member.Name == nameof(SweepLoop.SweepParameters));

                        // If there's no rows, then make one.
                        var collection = sweepParameters.Get<ICollectionAnnotation>();

                        // The table is only checked when the member selection actually changed. An
                        // empty table gets one new element, and Write commits the enlarged
                        // collection to the step.
                        if (collection.AnnotatedElements.Count() < 1)
                        {
                            // fake one.
                            var newRow = collection.NewElement();
                            collection.AnnotatedElements = collection.AnnotatedElements.Concat(new[] { newRow }).ToArray();
                            sweepParameters.Write();
                        }
                    }
                    annotations.Write();
                }
            }

            Reflect(ref changes, memberInfo, obj, actions);
            
            return changes;
        }
    }
}
