// Stand-in for the test engine's annotation system, as far as the plug-ins reach it: an object is
// annotated with its members, each member with its value, display, access and text; annotations
// read from and write to the object. Values are written back only where they were changed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace OpenTap
{
    public interface IMemberAnnotation { IMemberData Member { get; } }
    public interface IMembersAnnotation { IEnumerable<AnnotationCollection> Members { get; } }
    public interface IAccessAnnotation { bool IsReadOnly { get; } }
    public interface IObjectValueAnnotation { object Value { get; set; } }
    public interface IStringReadOnlyValueAnnotation { string Value { get; } }
    public interface IStringValueAnnotation : IStringReadOnlyValueAnnotation { new string Value { get; set; } }
    public interface ICollectionAnnotation
    {
        IEnumerable<AnnotationCollection> AnnotatedElements { get; set; }
        AnnotationCollection NewElement();
    }
    public interface IAvailableValuesAnnotation { IEnumerable AvailableValues { get; } }
    public interface IAvailableValuesAnnotationProxy
    {
        IEnumerable<AnnotationCollection> AvailableValues { get; }
        AnnotationCollection SelectedValue { get; set; }
    }
    public interface IMultiSelect { IEnumerable Selected { get; set; } }
    public interface IMultiSelectAnnotationProxy { IEnumerable<AnnotationCollection> SelectedValues { get; set; } }

    /// <summary> Marks a member that can be read but not written. </summary>
    public class ReadOnlyMemberAnnotation { }

    /// <summary> An annotation that keeps a copy of part of the object. </summary>
    internal interface IAnnotationSync
    {
        void Read();
        void Write();
    }

    /// <summary> Lets an object add annotations of its own to one of its members. </summary>
    internal interface IMemberAnnotator
    {
        void Annotate(AnnotationCollection member, MemberValueAnnotation value);
    }

    public class AnnotationCollection : IEnumerable
    {
        readonly List<object> annotations = new List<object>();

        internal void Add(object annotation) => annotations.Add(annotation);

        /// <summary> Annotates an object: its value, its display and its members. </summary>
        public static AnnotationCollection Annotate(object obj)
        {
            var root = new AnnotationCollection();
            root.Add(new ObjectValue { Value = obj });
            root.Add(TypeData.GetTypeData(obj).GetDisplayAttribute());
            root.Add(new MembersAnnotation(TypeData.GetTypeData(obj).GetMembers()
                .Where(m => m.Readable && m.GetAttribute<XmlIgnoreAttribute>() == null && m.GetAttribute<BrowsableAttribute>()?.Browsable != false)
                .Select(m => AnnotateMember(obj, m)).ToList()));
            return root;
        }

        internal static AnnotationCollection AnnotateMember(object owner, IMemberData member)
        {
            var collection = new AnnotationCollection();
            var value = new MemberValueAnnotation(owner, member);
            collection.Add(value);
            collection.Add(member.GetAttribute<DisplayAttribute>() ?? new DisplayAttribute(member.Name));
            if (!member.Writable) collection.Add(new ReadOnlyMemberAnnotation());
            if (member.TypeDescriptor is TypeData t && ObjectXml.IsText(t.Type)) collection.Add(new StringValue(value, member.TypeDescriptor));
            (owner as IMemberAnnotator)?.Annotate(collection, value);
            return collection;
        }

        public T Get<T>() => annotations.OfType<T>().FirstOrDefault();

        /// <summary> Reads every value again from the object. </summary>
        public void Read()
        {
            foreach (var a in annotations.OfType<IAnnotationSync>()) a.Read();
        }

        /// <summary> Writes the changed values to the object. </summary>
        public void Write()
        {
            foreach (var a in annotations.OfType<IAnnotationSync>()) a.Write();
        }

        IEnumerator IEnumerable.GetEnumerator() => annotations.GetEnumerator();
    }

    internal class ObjectValue : IObjectValueAnnotation
    {
        public object Value { get; set; }
    }

    internal class MembersAnnotation : IMembersAnnotation, IAnnotationSync
    {
        readonly List<AnnotationCollection> members;
        public MembersAnnotation(List<AnnotationCollection> members) => this.members = members;
        public IEnumerable<AnnotationCollection> Members => members;
        public void Read() => members.ForEach(m => m.Read());
        public void Write() => members.ForEach(m => m.Write());
    }

    /// <summary> The value of one member of an object. </summary>
    internal class MemberValueAnnotation : IMemberAnnotation, IObjectValueAnnotation, IAccessAnnotation, IAnnotationSync
    {
        readonly object owner;
        object value;
        bool changed;

        public MemberValueAnnotation(object owner, IMemberData member)
        {
            this.owner = owner;
            Member = member;
            Read();
        }

        public IMemberData Member { get; }
        public bool IsReadOnly => !Member.Writable;

        public object Value
        {
            get => value;
            set
            {
                this.value = value;
                changed = true;
            }
        }

        public void Read()
        {
            value = Member.GetValue(owner);
            changed = false;
        }

        public void Write()
        {
            if (changed && Member.Writable) Member.SetValue(owner, value);
            changed = false;
        }
    }

    /// <summary> A value as text. Setting text that does not convert to the type throws. </summary>
    internal class StringValue : IStringValueAnnotation
    {
        readonly IObjectValueAnnotation value;
        readonly ITypeData type;

        public StringValue(IObjectValueAnnotation value, ITypeData type)
        {
            this.value = value;
            this.type = type;
        }

        public string Value
        {
            get => StringConvertProvider.GetString(value.Value);
            set
            {
                if (!StringConvertProvider.TryFromString(value, type, null, out var result))
                    throw new FormatException($"'{value}' is not a valid {type.Name}.");
                this.value.Value = result;
            }
        }
    }
}
