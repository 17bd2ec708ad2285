/*
 * Builds XML answers as strings: a bare result or fault for HTTP GET, a SOAP 1.2 result or fault,
 * and a SOAP 1.1 fault. Each builder hands a writing step to WriteDocument, which owns the stream
 * and writer, starts the document and reads the text back. Envelopes add their Envelope and Body
 * through WriteEnvelope. Results are written by WriteValue, which recurses through arrays and
 * public fields and writes as text any type whose name wsdlLookup.CheckContains accepts.
 */
using System;
using System.Globalization;
using System.Text;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.CrestronXml;
using Crestron.SimplSharp.Reflection;

namespace SoapModule
{
    /// <summary>
    /// Writes the answers to web method calls: plain XML for HTTP GET, envelopes for SOAP.
    /// </summary>
    public static class SoapResponse
    {
        private const string Soap12Namespace = "http://www.w3.org/2003/05/soap-envelope";
        private const string Soap11Namespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private static readonly WSDLNSLookup wsdlLookup = new WSDLNSLookup("xsd", "tns");

        public static string GenerateHttpWebServiceResponse(object result)
        {
            return WriteDocument(writer =>
            {
                // The root is named as the WSDL's HttpGet output names the type, but for an array,
                // whose type name is no XML name.
                CType type = new CType(result.GetType());
                // A null result throws above, so a method returning void cannot be answered this
                // way. For an Int32[] result the root is ArrayOfInt32.
                writer.WriteStartElement(type.IsArray ? "ArrayOf" + ItemName(type) : wsdlLookup.GetActualName(type.Name));
                WriteValue(writer, result);
                writer.WriteEndElement();
            });
        }

        public static string GenerateHttpWebServiceFaultResponse(string code, string format, string methodName, ClassDetails classname)
        {
            return WriteDocument(writer =>
            {
                writer.WriteStartElement("Fault");
                WriteTextElement(writer, "Code", code);
                // The format may use {0} for the method name and {1} for the class details, and
                // any higher index throws FormatException.
                WriteTextElement(writer, "Reason", String.Format(format, methodName, classname.Details()));
                writer.WriteEndElement();
            });
        }

        public static string GenerateSoapWebServiceResponse(object result, string methodName)
        {
            return WriteEnvelope(Soap12Namespace, writer =>
            {
                // For methodName Add the body holds AddResponse containing AddResult.
                writer.WriteStartElement(methodName + "Response");
                writer.WriteStartElement(methodName + "Result");
                // A null result, as from a void method, leaves the result element empty.
                WriteValue(writer, result);
                writer.WriteEndElement();
                writer.WriteEndElement();
            });
        }

        public static string GenerateSoapWebServiceFaultResponse(string code, string format, string methodName, ClassDetails classname)
        {
            return WriteEnvelope(Soap12Namespace, writer =>
            {
                writer.WriteStartElement("soap", "Fault", Soap12Namespace);
                writer.WriteStartElement("soap", "Code", Soap12Namespace);
                writer.WriteStartElement("soap", "Value", Soap12Namespace);
                // The code is passed without prefix, so Sender becomes soap:Sender.
                writer.WriteString("soap:" + code);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("soap", "Reason", Soap12Namespace);
                writer.WriteStartElement("soap", "Text", Soap12Namespace);
                writer.WriteAttributeString("xml", "lang", null, "en");
                writer.WriteString(String.Format(format, methodName, classname.Details()));
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            });
        }

        public static string GenerateSoapWebServiceFaultResponseVersion1(string code, string reason)
        {
            return WriteEnvelope(Soap11Namespace, writer =>
            {
                writer.WriteStartElement("soap", "Fault", Soap11Namespace);
                WriteTextElement(writer, "faultcode", "soap:" + code);
                WriteTextElement(writer, "faultstring", reason);
                writer.WriteEndElement();
            });
        }

        /// <summary>
        /// Writes a simple value as text in the invariant format, an array as one element per item
        /// named after the item type, and any other object as one element per public field, as the
        /// WSDL describes them.
        /// </summary>
        private static void WriteValue(XmlTextWriter writer, object value)
        {
            // Nothing is written for null, so a null field or array item becomes an empty element.
            if (value == null)
            {
                return;
            }

            CType type = new CType(value.GetType());
            if (type.IsArray)
            {
                foreach (object item in (Array)value)
                {
                    // Calculator.MakeLine(2) gives two Point elements, each holding X and Y, 0 and
                    // 0 in the first and 1 and 1 in the second.
                    writer.WriteStartElement(ItemName(type));
                    WriteValue(writer, item);
                    writer.WriteEndElement();
                }
            }
            else if (wsdlLookup.CheckContains(type.Name))
            {
                // The text is invariant, so 1.5 is written as 1.5 under any culture.
                writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else
            {
                // DeclaredOnly leaves out fields inherited from a base class, and properties are
                // never written.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    writer.WriteStartElement(field.Name);
                    WriteValue(writer, field.GetValue(value));
                    writer.WriteEndElement();
                }
            }
        }

        private static string ItemName(CType arrayType)
        {
            // Cuts the name at the first bracket, so Point[] gives Point and Int32[][] gives
            // Int32. A name without a bracket would throw, so only array types may come here.
            return arrayType.Name.Substring(0, arrayType.Name.IndexOf("["));
        }

        private static void WriteTextElement(XmlTextWriter writer, string name, string text)
        {
            writer.WriteStartElement(name);
            writer.WriteString(text);
            writer.WriteEndElement();
        }

        private static string WriteEnvelope(string envelopeNamespace, Action<XmlTextWriter> writeBody)
        {
            return WriteDocument(writer =>
            {
                // Fault elements written later with the same prefix and namespace reuse this
                // declaration instead of declaring it again.
                writer.WriteStartElement("soap", "Envelope", envelopeNamespace);
                writer.WriteStartElement("soap", "Body", envelopeNamespace);
                writeBody(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
            });
        }

        private static string WriteDocument(Action<XmlTextWriter> writeContent)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8))
                {
                    writer.WriteStartDocument();
                    writeContent(writer);
                    // The writer buffers, so without this flush the stream could still be short of
                    // the last elements when read.
                    writer.Flush();
                    // Rewinds to the start, as writing left the position at the end.
                    stream.Position = 0;
                    // The reader skips the UTF-8 byte order mark that Encoding.UTF8 writes, so the
                    // string starts at the XML declaration.
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
    }
}
