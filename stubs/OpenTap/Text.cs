// Stand-in for the test engine's value text conversion: numbers with units and engineering
// prefixes, number lists and ranges, and value-to-text for settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OpenTap
{
    /// <summary> A number sequence that can give its elements as another numeric type. </summary>
    public interface ICombinedNumberSequence
    {
        object CastTo(Type elementType);
    }

    public class NumberFormatter
    {
        static readonly (string Prefix, decimal Factor)[] prefixes =
        {
            ("T", 1e12m), ("G", 1e9m), ("M", 1e6m), ("k", 1e3m), ("", 1m),
            ("m", 1e-3m), ("u", 1e-6m), ("n", 1e-9m), ("p", 1e-12m), ("f", 1e-15m)
        };

        readonly CultureInfo culture;
        readonly UnitAttribute unit;

        public NumberFormatter(CultureInfo culture) : this(culture, null) { }

        public NumberFormatter(CultureInfo culture, UnitAttribute unit)
        {
            this.culture = culture ?? CultureInfo.InvariantCulture;
            this.unit = unit;
        }

        string UnitText => unit?.Unit ?? "";

        /// <summary> The number times the unit's prescaling, with an engineering prefix if the unit asks for one, and the unit. </summary>
        public string FormatNumber(object number)
        {
            if (number is string s) number = decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            var value = Convert.ToDecimal(number, CultureInfo.InvariantCulture) * (decimal)(unit?.PreScaling ?? 1.0);
            var prefix = "";
            if (unit?.UseEngineeringPrefix == true && value != 0)
            {
                var abs = Math.Abs(value);
                var (p, factor) = prefixes.FirstOrDefault(x => abs >= x.Factor);
                if (p == null) (p, factor) = prefixes.Last();
                prefix = p;
                value /= factor;
            }
            var format = string.IsNullOrEmpty(unit?.StringFormat) ? "G" : unit.StringFormat;
            var text = (value / 1.000000000000000000000000000000000m).ToString(format, culture);
            var suffix = prefix + UnitText;
            return suffix.Length == 0 ? text : $"{text} {suffix}";
        }

        /// <summary> Reads text written by FormatNumber (the prefix and unit may be left out) as a number of the given type. </summary>
        public object ParseNumber(string text, Type type)
        {
            var t = text.Trim();
            if (UnitText.Length > 0 && t.EndsWith(UnitText, StringComparison.Ordinal)) t = t.Substring(0, t.Length - UnitText.Length).TrimEnd();
            decimal factor = 1m;
            if (t.Length > 1 && char.IsLetter(t[t.Length - 1]))
            {
                var match = prefixes.FirstOrDefault(x => x.Prefix == t.Substring(t.Length - 1));
                if (match.Prefix == null) throw new FormatException($"Unknown prefix or unit in '{text}'.");
                factor = match.Factor;
                t = t.Substring(0, t.Length - 1).TrimEnd();
            }
            var value = decimal.Parse(t, NumberStyles.Float, culture) * factor / (decimal)(unit?.PreScaling ?? 1.0);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary> The numbers of a list such as "1, 2, 5", where an item may be a range "start:stop" or "start:step:stop". </summary>
        public IEnumerable Parse(string text)
        {
            var result = new List<decimal>();
            foreach (var item in text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                var parts = item.Split(':').Select(p => (decimal)ParseNumber(p, typeof(decimal))).ToArray();
                if (parts.Length == 1)
                    result.Add(parts[0]);
                else
                {
                    decimal start = parts[0], stop = parts[parts.Length - 1], step = parts.Length == 3 ? parts[1] : 1m;
                    if (step == 0 || Math.Sign(stop - start) * Math.Sign(step) < 0) throw new FormatException($"Invalid range '{item}'.");
                    for (var v = start; step > 0 ? v <= stop : v >= stop; v += step) result.Add(v);
                }
            }
            return result;
        }
    }

    public static class StringConvertProvider
    {
        /// <summary> The text of a value, or null when the value has none that can be read back. </summary>
        public static string GetString(object value, CultureInfo culture = null)
        {
            culture ??= CultureInfo.InvariantCulture;
            switch (value)
            {
                case null: return null;
                case string s: return s;
                case Enum e: return e.ToString();
                case MacroString m: return m.Text;
                case IResource r: return r.Name;
                case TimeSpan or DateTime or Guid: return ObjectXml.ToText(value);
                case IFormattable f: return f.ToString(null, culture);
                case IConvertible c: return c.ToString(culture);
                case IEnumerable list:
                    var items = list.Cast<object>().Select(x => GetString(x, culture)).ToList();
                    return items.Any(x => x == null) ? null : string.Join(", ", items);
                default: return null;
            }
        }

        /// <summary> Reads text as a value of the given type; resources are found by name in their settings list. </summary>
        public static bool TryFromString(string text, ITypeData type, object contextObject, out object result)
        {
            result = null;
            if (text == null || !(type is TypeData td)) return false;
            var t = td.Type;
            try
            {
                if (t == typeof(MacroString)) result = new MacroString { Text = text };
                else if (typeof(IResource).IsAssignableFrom(t))
                    result = ComponentSettingsList.GetContainer(t)?.Cast<IResource>().FirstOrDefault(r => r.Name == text && t.IsInstanceOfType(r));
                else if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    var itemType = Helpers.ElementType(t);
                    var items = text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Select(x => ObjectXml.FromText(x, itemType)).ToList();
                    var list = t.IsArray ? Array.CreateInstance(itemType, items.Count) : (IList)Activator.CreateInstance(t);
                    for (int i = 0; i < items.Count; i++)
                        if (t.IsArray) list[i] = items[i]; else list.Add(items[i]);
                    result = list;
                }
                else result = ObjectXml.FromText(text, t);
            }
            catch (Exception)
            {
                result = null;
            }
            return result != null;
        }
    }
}
