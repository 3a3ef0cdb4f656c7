/*
 * Lets a front end show and edit TimeSpan members as text. The adapter writes the formatted value
 * into the "Value" entry of a DObject. On changes it parses that entry's text back, stores the
 * result through Utilities.SetValue and records a failed parse as an error before re-reflecting.
 * NumberUnitSplitter breaks text such as "2h 30m" into number and unit pairs.
 * TimeSpanEditorAttribute carries flags for none and negative values plus a verbosity level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OpenTap;

namespace Tap.Plugins.ObjectModel.Adapters.TimeSpanAdapter
{
    internal class TimeSpanEditorAttribute : Attribute
    {
        public bool AllowNone { get; private set; }
        public bool AllowNegative { get; private set; }
        public FormatVerbosities Verbosity { get; private set; }

        /// <summary>
        /// With no arguments, none and negative values are disallowed and verbosity is Normal.
        /// </summary>
        public TimeSpanEditorAttribute(bool allowNone = false, bool allowNegative = false, FormatVerbosities verbosity = FormatVerbosities.Normal)
        {
            this.AllowNone = allowNone;
            this.AllowNegative = allowNegative;
            this.Verbosity = verbosity;
        }
    }

    // Parse out the numbers and units from a string.
    // This assumes the string is some numbers followed by (optional whitespace) text in a unit
    // and repeated until you reach the end of the string.
    // Numbers can be float point, exponential, or just integers
    // Units are interpetted as anything that is not a number.

    internal static class NumberUnitSplitter
    {
        /// <summary>
        /// Tracing "2h 30m": the first pass reads "2" and unit "h", leaving " 30m"; the second
        /// reads " 30" and unit "m", giving [(2,"h"),(30,"m")]. Null or whitespace-only text yields
        /// an empty list.
        /// </summary>
        public static List<Tuple<double, String>> Split(String text,
            NumberStyles numberParseStyles = NumberStyles.Any,
            CultureInfo numberParseCulture = null)
        {
            List<Tuple<double, String>> list = new List<Tuple<double, String>>();
            while (!string.IsNullOrWhiteSpace(text))
            {
                String firstNum = GetLeadingDigits(text, numberParseStyles);

                // Whitespace alone also counts as missing, so text like " h" with no digits throws
                // a FormatException.
                if (String.IsNullOrWhiteSpace(firstNum))
                    throw new FormatException("Missing number");

                // GetLeadingDigits only returns a prefix of text, so its length is where the
                // number ends.
                int idx = firstNum.Length;

                // Skip over the whitespace
                for (; idx < text.Length && Char.IsWhiteSpace(text[idx]); idx++)
                {
                }

                // Collect the letters
                int unitStart = idx;
                // Unit characters are ASCII letters or any char code of 128 and above; a number
                // with no unit gets an empty unit string.
                for (; idx < text.Length && ((text[idx] >= 'A' && text[idx] <= 'Z') || (text[idx] >= 'a' && text[idx] <= 'z') || text[idx] >= 128); idx++)
                {
                }

                String unit = "";

                if (idx != unitStart)
                    unit = text.Substring(unitStart, idx - unitStart);

                // A null culture falls back to DefaultThreadCurrentCulture, and double.Parse uses
                // the current culture when that is also null.
                list.Add(new Tuple<double, String>(double.Parse(firstNum, numberParseStyles, numberParseCulture ?? CultureInfo.DefaultThreadCurrentCulture), unit));

                if (idx >= text.Length)
                    break;

                // The rest starts at a character that is neither whitespace nor a unit letter,
                // such as "%" or a digit. The next pass must therefore find a number there, or it
                // throws.
                text = text.Substring(idx);
            }
            
            return list;
        }

        private static String GetLeadingDigits(String text,
            NumberStyles numberParseStyles = NumberStyles.Any,
            bool includeLeadingWhiteSpace = true)
        {
            // AllowThousands also enables the '.' and ',' check, so "1,5" is collected whole and
            // double.Parse decides its meaning by culture.
            bool allowDecimalPoint = (numberParseStyles & (NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands)) > 0;
            bool allowSign = (numberParseStyles & NumberStyles.AllowLeadingSign) > 0;
            bool allowExponent = (numberParseStyles & NumberStyles.AllowExponent) > 0;

            String number = String.Empty;
            // A sign is accepted only before the first digit or right after an exponent marker, so
            // "-1e-3" is collected whole.
            Boolean checkForSign = true;

            foreach (char c in text)
            {
                Boolean accepted = false;
                if (c >= '0' && c <= '9')
                {
                    accepted = true;
                    checkForSign = false;
                }
                else if (checkForSign)
                {
                    if (c == '+' || c == '-')
                    if (allowSign)
                        accepted = true;
                }
                if (c == '.' || c == ',')
                {
                    if (allowDecimalPoint)
                        accepted = true;
                }
                else if (c == 'e' || c == 'E')
                {
                    if (allowExponent)
                    {
                        accepted = true;
                        checkForSign = true;
                    }
                }
                else if (Char.IsWhiteSpace(c))
                {
                    // Whitespace is kept only while nothing but whitespace has been collected, so
                    // "5 sec" stops after "5".
                    if (includeLeadingWhiteSpace && string.IsNullOrWhiteSpace(number))
                        accepted = true;
                }

                if (!accepted)
                    break;
                else
                    number += c;
            }

            return number;

        }
    }

    /// <summary>
    ///  This adapter exposes a more user friendly way of setting a TimeSpan property.
    /// </summary>
    internal class TimeSpanAdapter : ITapMemberInfoAdapter
    {
        /// <summary>
        /// Only the exact TimeSpan type matches; a nullable TimeSpan member has a different type
        /// and is not claimed.
        /// </summary>
        public bool HandleProperty(IMemberData memberInfo)
        {
            if (memberInfo.TypeDescriptor is TypeData type)
                return type.Type == typeof(TimeSpan);
            return false;
        }

        public void Reflect(ref DataObject value, IMemberData memberInfo, object obj, Stack<AdapterAction> actions)
        {
            var timeSpan = memberInfo.GetValue(obj);

            // Anything other than a DObject is left untouched.
            if (value is DObject dObj)
            {
                dObj["Value"] = new DValue(TimeSpanFormatter.Format((TimeSpan)timeSpan));
            }
        }

        public DataObject ReflectChanges(DataObject changes, IMemberData memberInfo, ref object obj, Stack<AdapterAction> actions)
        {
            if (changes is DObject dObj && dObj.ContainsKey("Value"))
            {
                if (dObj["Value"] is DValue val)
                {
                    // On failure the member keeps its old value. The Reflect call below then
                    // overwrites "Value" with that stored value, so the rejected text is not
                    // echoed back.
                    if (NewValueSet(memberInfo, obj, val.Value.ToString() ,actions) == false)
                        dObj.AddError($"Value '{val.Value}' could not be parsed as a TimeSpan type");
                }
            }
            Reflect(ref changes, memberInfo, obj, actions);

            return changes;
        }

        /// <summary>
        /// Any exception from parsing or from setting the member is swallowed and reported as
        /// false.
        /// </summary>
        private bool NewValueSet(IMemberData memberData, object obj, string text, Stack<AdapterAction> actions)
        {
            try
            {
                TimeSpan timeSpan = TimeSpanParser.Parse(text);
                Utilities.SetValue(memberData, obj, timeSpan, actions);
             
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
