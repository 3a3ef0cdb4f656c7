/*
 * Exposes a SweepLoop's SweepParameters table to the REST data model and writes edited tables
 * back. Reflect stores an array of rows under "Value". Each row is an object keyed by column
 * position ("0", "1", …) that holds the serialized cell. ReflectChanges deserializes an incoming
 * array of such rows into the existing rows by position, appending or trimming rows to match and
 * keeping at least one. It then calls Reflect so the returned object shows the table as it now
 * stands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tap.Plugins.ObjectModel;
using OpenTap;
using OpenTap.Plugins.BasicSteps;
using OpenTap.Plugins.ObjectModel;

namespace Keysight.Tap.Plugins.RestApi.Adapters.BasicSteps
{
    [TapMemberInfo(Group = "Generic", Order = -100)]
    public class SweepLoopParameterAdapter : ITapMemberInfoAdapter
    {
        /// <summary>
        /// Rejects the member first when its declaring TypeData is a type other than SweepLoop,
        /// then accepts only the SweepParameters name.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            // Identify this adapter to target the SweepParameters
            if (memberInfo.DeclaringType is TypeData declaringType && declaringType.Type != typeof(SweepLoop)) return false;

            return memberInfo.Name == nameof(SweepLoop.SweepParameters);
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
                    var member = members.Members.FirstOrDefault(x => x.Get<IMemberAnnotation>()?.Member.Name == nameof(SweepLoop.SweepParameters));
                    
                    HandleSweepParameters(member, dObj);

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
        private void HandleSweepParameters(AnnotationCollection member, DObject dObj)
        {
            DArray array = new DArray();
            foreach (var row in member.Get<ICollectionAnnotation>().AnnotatedElements)
            {
                DObject dRow = new DObject();
                
                var cols = row.Get<IMembersAnnotation>();
                // Column keys follow the enumeration order of the row's members, and HandleRow
                // relies on that same order to put each cell back in its column.
                int i = 0;
                foreach (var col in cols.Members)
                {
                    var serialized = AnnotationSerializer.Serialize(col);
                    dRow[i.ToString()] = serialized;
                    i++;
                }
                
                array.Add(dRow);
            }

            dObj["Value"] = array;
        }

        /// <summary>
        /// Shared log source that HandleRow uses to report cells that fail to deserialize.
        /// </summary>
        static readonly TraceSource RestLog  = Log.CreateSource(Helpers.StandardLogSourceName);
        
        /// <summary>
        /// Handles a change from <paramref name="dObj"/> to <paramref name="sweepParameters"/>.
        /// </summary>
        /// <param name="sweepParameters">Object is only written to.</param>
        /// <param name="dObj"></param>
        private void HandleSweepParametersBack(AnnotationCollection sweepParameters, DObject dObj)
        {
            var collection = sweepParameters.Get<ICollectionAnnotation>();
            
            if (dObj.ContainsKey("Value"))
            {
                if (dObj["Value"] is DArray dArray)
                {
                    HandleCount(dArray, collection);
                    sweepParameters.Write();
                }
            }
        }
        

        /// <summary>
        /// Deserializes 1 row x number of columns.
        /// </summary>
        /// <param name="dArray"></param>
        /// <param name="collection"></param>
        private static void HandleCount(DArray dArray, ICollectionAnnotation collection)
        {
            // count is the number of rows consumed so far. Only DObject items advance it, so other
            // entries are skipped without taking a row position.
            int count = 0;
            foreach (DataObject item in dArray)
            {
                
                if (item is DObject dRow)
                {
                    AnnotationCollection[] cells;
                    // Existing rows are reused in order and missing ones are appended. With 3 rows
                    // and 4 incoming, rows 0–2 are overwritten and a fourth is added; with 2
                    // incoming, row 2 is cut off by the trim below.
                    if (collection.AnnotatedElements.Count() > count)
                    {
                        cells =collection.AnnotatedElements.ElementAt(count).Get<IMembersAnnotation>().Members.ToArray();
                    }
                    else
                    {
                        // Add a new row.
                        var newRow = collection.NewElement();
                        cells = newRow.Get<IMembersAnnotation>().Members.ToArray();
                        collection.AnnotatedElements = collection.AnnotatedElements.Concat(new[] { newRow }).ToArray();
                    }

                    HandleRow(dRow, cells);
                    // The element at position count is the row just filled, whether reused or
                    // appended, so this commits its cells.
                    collection.AnnotatedElements.ElementAt(count).Write();
                    
                    count++;
                }
            }

            // Remove extra rows.
            collection.AnnotatedElements = collection.AnnotatedElements.ToArray().Take(count);

            // Ensure there is always 1 row at least.
            if (count == 0)
            {
                // magically create a new row.
                var newRow = collection.NewElement();
                // An empty or all-skipped array leaves no rows after the trim, so one fresh
                // element is appended to keep the table from being empty.
                collection.AnnotatedElements = collection.AnnotatedElements.ToArray().Concat(new[] { newRow }).ToArray();
            }
        }

        /// <summary>
        /// Columns with no matching key, or with a value that is not a DObject, keep their current
        /// content. Keys beyond the column count are never read.
        /// </summary>
        private static void HandleRow(DObject dRow, AnnotationCollection[] columns)
        {
            for(int i = 0; i < columns.Length; i++)
            {
                // Each column has its own try, so a failing cell is logged and the remaining
                // columns are still applied.
                try
                {
                    if (dRow.ContainsKey(i.ToString()))
                    {
                        var col = dRow[i.ToString()];

                        if(col is DObject colD)
                        {
                            AnnotationSerializer.Deserialize(columns[i], colD);
                            columns[i].Write();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(RestLog, e);
                }
            }
        }
        
        /// <summary>
        /// Writes the incoming table to the step, then lets Reflect replace changes with the table
        /// as it now stands. If obj is not a SweepLoop or changes is not a DObject, changes passes
        /// through unchanged.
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
                    var member = members.Members.FirstOrDefault(x => x.Get<IMemberAnnotation>()?.Member.Name == nameof(SweepLoop.SweepParameters));
                    
                    HandleSweepParametersBack(member, dObj);

                    // Commits the SweepParameters annotation again after HandleSweepParametersBack
                    // has already written the collection.
                    member.Write();
                }
            }

            Reflect(ref changes, memberInfo, obj, actions);
            
            return changes;
        }

        
        
    }
}
