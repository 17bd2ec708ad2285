/*
 * Turns a call's sent parameters into method arguments in two steps. DissectParameters orders the
 * sent values by the method's argument names, and Translator.ConvertType parses each text value by
 * the type name at the same position. ConvertType reads argTypes by value index, so its values
 * must already be in argument order, as DissectParameters leaves them.
 */
using System;
using System.Globalization;
using Crestron.SimplSharp.Reflection;

namespace SoapModule
{
    public static class ParameterOrganizer
    {
        /// <summary>
        /// Puts the client's values into the method's argument order, matched by name. An argument
        /// the client did not send stays null.
        /// </summary>
        public static SoapDetails.RequestedParam DissectParameters(string[] names, object[] values, string[] argNames, CType[] argActualType)
        {
            SoapDetails.RequestedParam organized = new SoapDetails.RequestedParam();
            // The argument names array itself is kept, not copied.
            organized.paramName = argNames;
            organized.paramValue = new object[argNames.Length];

            for (int arg = 0; arg < argNames.Length; arg++)
            {
                // The match is exact and case-sensitive. A name sent twice uses its first value,
                // and sent names the method lacks are dropped. Names {b, a} with values {2, 1}
                // against arguments {a, b} give {1, 2}.
                int sent = Array.IndexOf(names, argNames[arg]);
                if (sent >= 0)
                {
                    organized.paramValue[arg] = values[sent];
                }
            }

            return organized;
        }
    }

    public static class Translator
    {
        /// <summary>
        /// Converts each text value to its declared simple type; numbers are read in the invariant
        /// format, whatever the processor's culture.
        /// </summary>
        public static object[] ConvertType(string[] argTypes, CType[] argActualType, object[] values)
        {
            object[] converted = new object[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                // Each value must be a string or null, and any other object fails this cast.
                string text = (string)values[i];
                if (text == null)
                {
                    continue;
                }

                // Matched on the short type name, so any other type, Boolean or an array among
                // them, throws.
                switch (argTypes[i])
                {
                    case "String":
                        converted[i] = text;
                        break;
                    case "Int16":
                        // A leading sign and surrounding white space are accepted. Text that is no
                        // number throws FormatException, and a value out of range throws
                        // OverflowException, such as 40000 for Int16.
                        converted[i] = Int16.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    case "Int32":
                        converted[i] = Int32.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    case "Int64":
                        converted[i] = Int64.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    case "Single":
                        converted[i] = Single.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    case "Double":
                        converted[i] = Double.Parse(text, CultureInfo.InvariantCulture);
                        break;
                    default:
                        throw new NotSupportedException(String.Format("Parameter type {0} is not supported", argTypes[i]));
                }
            }

            return converted;
        }
    }
}
