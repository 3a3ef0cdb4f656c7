/*
 * Reflects an OpenTap.Diagnostic.Event log entry into four DValue fields: EventType, Source,
 * Timestamp and Message. Events are read-only, so any change request throws NotSupportedException.
 */
using OpenTap;
using OpenTap.Diagnostic;
using System;
using System.Collections.Generic;

namespace Tap.Plugins.ObjectModel.Adapters
{
    class EventAdapter : TapObjectAdapter
    {
        public override void Reflect(ref DataObject value, object obj, Stack<AdapterAction> actions)
        {
            // The direct cast requires obj to be an Event, and the following lines require value
            // to be a DObject.
            var logEvent = (OpenTap.Diagnostic.Event)obj;
            var dObject = value as DObject;
            dObject["EventType"] = new DValue(logEvent.EventType);
            dObject["Source"] = new DValue(logEvent.Source);
            dObject["Timestamp"] = new DValue(logEvent.Timestamp);
            dObject["Message"] = new DValue(logEvent.Message);
        }

        public override DataObject ReflectChanges(DataObject changes, ref object obj, Stack<AdapterAction> actions)
        {
            throw new NotSupportedException("Log events cannot be changed.");
        }
    }
}
