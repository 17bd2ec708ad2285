/*
 * Checks SOAP calls posted to Calc.asmx, and the SoapModule parsing classes on their own. A SOAP
 * 1.2 request sent as application/soap+xml gets a SOAP 1.2 envelope whose Body holds a
 * MethodResponse with a MethodResult child, both without a namespace. A request sent as text/xml
 * gets a SOAP 1.1 VersionMismatch fault instead. A fault for an unknown method comes back inside
 * the envelope. A call that fails with too few parameters answers status 500, and the server keeps
 * serving. The last test drives SoapPacketExtractor and SoapParser directly, without the server.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using SoapModule;
using Xunit;

namespace Backend.Tests
{
    [Collection("Server")]
    public class SoapTests
    {
        private static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly ServerFixture server;

        public SoapTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Wraps a call element in a SOAP 1.2 Envelope and Body, with no Header and no XML
        /// declaration; it is public so WsdlTests can send the same requests.
        /// </summary>
        public static string Envelope(string call)
        {
            return "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" + call + "</soap:Body></soap:Envelope>";
        }

        /// <summary>
        /// Returns the SOAP 1.2 Body of the response, or null when the answer uses another envelope
        /// namespace, which makes the chained Element calls throw.
        /// </summary>
        private XElement Body(HttpResponseMessage response)
        {
            return XDocument.Parse(ServerFixture.Body(response)).Root.Element(Soap12 + "Body");
        }

        [Fact]
        public void Soap12CallAnswersEnvelope()
        {
            HttpResponseMessage response = server.Post("/Calc.asmx", "application/soap+xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Envelope("<Add><a>2</a><b>3</b></Add>"));

            // MediaType is the type without parameters, so a charset on the answer does not
            // matter.
            Assert.Equal("application/soap+xml", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("5", (string)Body(response).Element("AddResponse").Element("AddResult"));

            // Empty elements: the Header before the Body, and a parameter.
            string empty = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Header/><soap:Body><Greet><name/></Greet></soap:Body></soap:Envelope>";
            // The empty name element is read as an empty string, which gives "Hello, " with
            // nothing after it.
            Assert.Equal("Hello, ", (string)Body(server.Post("/Calc.asmx", "application/soap+xml", empty)).Element("GreetResponse").Element("GreetResult"));
        }

        [Fact]
        public void OtherContentTypeGetsSoap11VersionMismatch()
        {
            string soap11 = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><Add><a>2</a><b>3</b></Add></soap:Body></soap:Envelope>";
            HttpResponseMessage response = server.Post("/Calc.asmx", "text/xml; charset=utf-8", soap11);

            Assert.Equal("text/xml", response.Content.Headers.ContentType.MediaType);
            // Unlike in the SOAP 1.2 fault, the faultcode and faultstring children here carry no
            // namespace.
            XElement fault = XDocument.Parse(ServerFixture.Body(response)).Root.Element(Soap11 + "Body").Element(Soap11 + "Fault");
            Assert.Equal("soap:Client", (string)fault.Element("faultcode"));
            Assert.Equal("VersionMismatch", (string)fault.Element("faultstring"));
        }

        [Fact]
        public void CallsByMessageNameUnknownMethodAndFailure()
        {
            // Sent without XML declaration.
            HttpResponseMessage response = server.Post("/Calc.asmx", "application/soap+xml", Envelope("<AddDouble><a>1.5</a><b>2</b></AddDouble>"));
            Assert.Equal("3.5", (string)Body(response).Element("AddDoubleResponse").Element("AddDoubleResult"));

            XElement fault = Body(server.Post("/Calc.asmx", "application/soap+xml", Envelope("<Nope><a>1</a></Nope>"))).Element(Soap12 + "Fault");
            // In the SOAP 1.2 fault, every child down to Value and Text is in the envelope
            // namespace.
            Assert.Equal("soap:Sender", (string)fault.Element(Soap12 + "Code").Element(Soap12 + "Value"));
            Assert.Contains("in class Calc.Calculator", (string)fault.Element(Soap12 + "Reason").Element(Soap12 + "Text"));

            // A failed call answers 500 once, and the server goes on.
            Assert.Equal(HttpStatusCode.InternalServerError, server.Post("/Calc.asmx", "application/soap+xml", Envelope("<Add><a>2</a></Add>")).StatusCode);
            Assert.Equal("5", (string)Body(server.Post("/Calc.asmx", "application/soap+xml", Envelope("<Add><a>2</a><b>3</b></Add>"))).Element("AddResponse").Element("AddResult"));
        }

        [Fact]
        public void ExtractorReadsIndentedEnvelopeAndRefusesOthers()
        {
            string method;
            string[] names;
            string[] values;
            SoapPacketExtractor extractor = new SoapPacketExtractor();

            // The env prefix differs from the soap prefix used elsewhere, and whitespace text lies
            // between every element; the method, names and values come out in document order.
            extractor.ProcessSoapPacket("<env:Envelope xmlns:env=\"http://www.w3.org/2003/05/soap-envelope\">\n    <env:Body>\n        <Add>\n            <a>2</a>\n            <b>3</b>\n        </Add>\n    </env:Body>\n</env:Envelope>", out method, out names, out values);
            Assert.Equal("Add", method);
            Assert.Equal(new[] { "a", "b" }, names);
            Assert.Equal(new[] { "2", "3" }, values);

            // One parser reads message after message, with or without XML declaration.
            SoapParser parser = new SoapParser();
            SoapElement first = new SoapElement();
            SoapElement second = new SoapElement();
            // Each message is read into its own SoapElement, passed by ref, and both calls must
            // return true.
            Assert.True(parser.parseMessage("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Envelope("<Reset />"), ref first));
            Assert.True(parser.parseMessage(Envelope("<Reset />"), ref second));

            // An envelope in the SOAP 1.1 namespace is refused with an exception, of any type.
            Assert.ThrowsAny<Exception>(() => extractor.ProcessSoapPacket("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><Add /></soap:Body></soap:Envelope>", out method, out names, out values));
            // An envelope that has a Header but no Body is refused the same way.
            Assert.ThrowsAny<Exception>(() => extractor.ProcessSoapPacket("<env:Envelope xmlns:env=\"http://www.w3.org/2003/05/soap-envelope\"><env:Header /></env:Envelope>", out method, out names, out values));
        }
    }
}
