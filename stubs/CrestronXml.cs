// Stand-in for the processor SDK's Crestron.SimplSharp.CrestronXml: a thin wrapper over .NET's
// System.Xml.XmlTextWriter with only the members this project calls.
using System;
using System.Text;

namespace Crestron.SimplSharp.CrestronXml
{
    public enum Formatting
    {
        None,
        Indented
    }

    public class XmlTextWriter : IDisposable
    {
        private readonly System.Xml.XmlTextWriter writer;

        public XmlTextWriter(System.IO.Stream stream, Encoding encoding)
        {
            writer = new System.Xml.XmlTextWriter(stream, encoding);
        }

        public Formatting Formatting
        {
            set
            {
                writer.Formatting = value == Formatting.Indented ? System.Xml.Formatting.Indented : System.Xml.Formatting.None;
            }
        }

        public void WriteStartDocument()
        {
            writer.WriteStartDocument();
        }

        public void WriteStartElement(string localName)
        {
            writer.WriteStartElement(localName);
        }

        public void WriteStartElement(string prefix, string localName, string ns)
        {
            writer.WriteStartElement(prefix, localName, ns);
        }

        public void WriteAttributeString(string localName, string value)
        {
            writer.WriteAttributeString(localName, value);
        }

        public void WriteAttributeString(string prefix, string localName, string ns, string value)
        {
            writer.WriteAttributeString(prefix, localName, ns, value);
        }

        public void WriteString(string text)
        {
            writer.WriteString(text);
        }

        public void WriteEndElement()
        {
            writer.WriteEndElement();
        }

        public void Flush()
        {
            writer.Flush();
        }

        public void Dispose()
        {
            writer.Close();
        }
    }
}
