/*
 * Unit tests for the adapter engine, which turns objects into DataObject trees and back, with JSON
 * as the wire form. Json reflects an object into a fresh DObject and serializes it. Change
 * deserializes JSON text and reflects it back onto an existing object, so each test states an edit
 * as the JSON a client would post and then checks the live object. The small types below give the
 * engine members of unusual shapes: a struct, a byte flags enum, arrays, read-only collections,
 * row lists, nested settings lists and ports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using OpenTap;
using OpenTap.RfConnection;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Adapters;
using Tap.Plugins.ObjectModel.Serializers;
using Xunit;

namespace RestApi.Tests
{
    /// <summary>
    /// A value type: a change to X seen through Holder.Pair only sticks if the engine writes the
    /// modified copy back to the property.
    /// </summary>
    public struct Pair { public int X { get; set; } }
    public class Row { public int A { get; set; } public int B { get; set; } }
    [Flags] public enum SmallFlags : byte { None = 0, One = 1, Two = 2 }
    /// <summary>
    /// Sits between DerivedList and ComponentSettingsList, so DerivedList reaches the settings list
    /// base only two levels up.
    /// </summary>
    public class MiddleList : ComponentSettingsList<MiddleList, IInstrument> { }
    public class DerivedList : MiddleList { }
    public class PortInstrument : Instrument { public Port Out { get; } public PortInstrument() => Out = new Port(this, "Out"); }
    public class TestConnection : Connection { public Port Port1 { get; set; } }

    public class Holder
    {
        public List<CableLossPoint> Loss { get; set; }
        public SmallFlags Flags { get; set; }
        public Pair Pair { get; set; }
        public string[] Names { get; set; }
        public ReadOnlyCollection<int> Numbers { get; set; } = new ReadOnlyCollection<int>(new List<int> { 5 });
        public List<Row> Rows { get; set; } = new List<Row> { new Row { A = 1, B = 1 } };
        public double Level { get; set; } = 1;
        public List<double> Levels { get; set; } = new List<double> { 1 };
    }

    public class ObjectModelTests
    {
        static string Json(object obj)
        {
            DataObject data = new DObject();
            AdapterEngine.Reflect(ref data, obj);
            return new JsonSerializer().Serialize(data);
        }

        static void Change(object obj, string json) => AdapterEngine.ReflectBack(new JsonSerializer().Deserialize(json), ref obj);

        [Fact]
        public void UnsetAndUnusualMembersAreReflected()
        {
            var json = Json(new Holder());
            // Loss is null on a new Holder, yet it still appears as an empty Value array.
            Assert.Contains("\"Loss\":{\"Value\":[]", json);
            Assert.Contains("\"Values\":{\"0\":\"None\",\"1\":\"One\",\"2\":\"Two\"}", json);
            Assert.StartsWith("{\"Value\":{\"0\":", Json(new DerivedList { new TestInstrument() }));
        }

        [Fact]
        public void ChangesReachTheMemberAndFailedRowsLeaveIt()
        {
            var holder = new Holder();
            Change(holder, "{\"Properties\":{\"Pair\":{\"Properties\":{\"X\":{\"Value\":\"3\"}}}}}");
            Assert.Equal(3, holder.Pair.X);
            Change(holder, "{\"Properties\":{\"Names\":{\"Value\":{}}}}");
            Assert.Empty(holder.Names);
            holder.Names = null;
            Change(holder, "{\"Properties\":{\"Names\":{\"Value\":{\"0\":\"a\",\"1\":\"b\"}}}}");
            Assert.Equal(new[] { "a", "b" }, holder.Names);
            Change(holder, "{\"Properties\":{\"Numbers\":{\"Value\":{\"0\":\"1\",\"1\":\"2\"}}}}");
            Assert.Equal(new[] { 1, 2 }, holder.Numbers);
            var row = holder.Rows[0];
            // Row 0 sets A to a valid 5 but B to x, which does not parse as an int; the whole row
            // is dropped, so the same Row object stays and A keeps 1.
            Change(holder, "{\"Properties\":{\"Rows\":{\"Value\":{\"0\":{\"0\":{\"Display\":{\"Name\":\"A\"},\"Value\":\"5\"},\"1\":{\"Display\":{\"Name\":\"B\"},\"Value\":\"x\"}}}}}}");
            Assert.Same(row, holder.Rows[0]);
            Assert.Equal(1, row.A);
        }

        [Fact]
        public void NumbersAreReadInvariantOnACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as decimal separator, so a culture-bound parse of 2.5 would give
            // 25.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var holder = new Holder();
                Change(holder, "{\"Properties\":{\"Level\":{\"Value\":\"2.5\"},\"Levels\":{\"Value\":{\"0\":\"2.5\"}}}}");
                Assert.Equal(2.5, holder.Level);
                Assert.Equal(new[] { 2.5 }, holder.Levels);
                // One list entry holding comma-separated numbers becomes two elements, so here the
                // comma separates values and is not read as a decimal mark.
                Change(holder, "{\"Properties\":{\"Levels\":{\"Value\":{\"0\":\"1.5, 3.5\"}}}}");
                Assert.Equal(new[] { 1.5, 3.5 }, holder.Levels);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ConnectionPortIsChosenByIndexAndAnIndexOutsideIsIgnored()
        {
            var instrument = new PortInstrument { Name = "Source" };
            // The instrument goes into the shared InstrumentSettings.Current, which offers the
            // connection its port choices; finally removes it so later tests see an empty bench.
            InstrumentSettings.Current.Add(instrument);
            try
            {
                var connection = new TestConnection();
                Assert.Contains("\"FullName\":\"Source.Out\"", Json(connection));
                // Source.Out is the only port offered, so index 1 lies outside the list and Port1
                // stays null, while index 0 picks it.
                Change(connection, "{\"Properties\":{\"Port1\":{\"Value\":\"1\"}}}");
                Assert.Null(connection.Port1);
                Change(connection, "{\"Properties\":{\"Port1\":{\"Value\":\"0\"}}}");
                Assert.Same(instrument.Out, connection.Port1);
            }
            finally
            {
                InstrumentSettings.Current.Remove(instrument);
            }
        }

        /// <summary> The README's example. </summary>
        [Fact]
        public void PlanRoundTripsThroughJson()
        {
            var plan = new TestPlan();
            plan.ChildTestSteps.Add(new DelayStep { Name = "Step 1" });

            DataObject data = new DObject();
            AdapterEngine.Reflect(ref data, new TestPlanWrapper(new string[0], plan));
            string json = new JsonSerializer().Serialize(data);
            Assert.Contains("\"Name\":\"Step 1\"", json);

            var edited = new JsonSerializer().Deserialize(json.Replace("\"Step 1\"", "\"Renamed\""));
            // A fresh wrapper around the same plan receives the edit, showing that ReflectBack
            // writes through to the plan itself.
            var wrapper = new TestPlanWrapper(new string[0], plan);
            AdapterEngine.ReflectBack(edited, ref wrapper);
            Assert.Equal("Renamed", plan.ChildTestSteps[0].Name);
        }
    }
}
