// Stand-in for the test engine's annotation system, as far as the plug-ins reach it.
using System;
using System.Collections;
using System.Collections.Generic;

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

    public class ReadOnlyMemberAnnotation { }

    public class AnnotationCollection : IEnumerable
    {
        public static AnnotationCollection Annotate(object obj) => throw new NotImplementedException();
        public T Get<T>() => throw new NotImplementedException();
        public void Read() => throw new NotImplementedException();
        public void Write() => throw new NotImplementedException();
        IEnumerator IEnumerable.GetEnumerator() => throw new NotImplementedException();
    }
}
