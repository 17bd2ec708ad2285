/*
 * Checks the WSDL description that the server writes for the Calc.asmx page. DescribesTheService
 * reads the description through ?WSDL and checks several parts of it. The target namespace and the
 * port addresses carry the host and page path of the request. The test also checks the schema
 * elements and complex types for parameters and results, the message names, and the three port
 * types and bindings for SOAP, HTTP GET and HTTP POST. The second test checks that a 404 for a
 * missing page's description leaves the next GET and SOAP call working.
 */
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("Server")]
    public class WsdlTests
    {
        private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";
        private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";
        private static readonly XNamespace Soap12 = "http://schemas.xmlsoap.org/wsdl/soap12/";

        private readonly ServerFixture server;

        public WsdlTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Gives the name attribute of each descendant with the given element name, in document
        /// order, and null for any element without that attribute.
        /// </summary>
        private static string[] Names(XDocument wsdl, XName element)
        {
            return wsdl.Descendants(element).Select(e => (string)e.Attribute("name")).ToArray();
        }

        [Fact]
        public void DescribesTheService()
        {
            XDocument wsdl = XDocument.Parse(ServerFixture.Body(server.Get("/Calc.asmx?WSDL")));

            Assert.Equal("http://" + server.Host + "/wsdl/Calculator.wsdl", (string)wsdl.Root.Attribute("targetNamespace"));
            // Assert.Subset passes when each listed name is among the schema's element names; more
            // names may be present.
            Assert.Subset(Names(wsdl, Xsd + "element").ToHashSet(), new[] { "Add", "AddResponse", "AddDouble", "AddDoubleResponse", "MakePointResponse" }.ToHashSet());
            XElement point = wsdl.Descendants(Xsd + "complexType").Single(e => (string)e.Attribute("name") == "Point");
            Assert.Equal(new[] { "X", "Y" }, Names(new XDocument(point), Xsd + "element"));
            // The array type is named Point[] and holds a single element whose maxOccurs is
            // unbounded.
            XElement line = wsdl.Descendants(Xsd + "complexType").Single(e => (string)e.Attribute("name") == "Point[]");
            Assert.Equal("unbounded", (string)line.Descendants(Xsd + "element").Single().Attribute("maxOccurs"));
            // Message names join the method, the binding and In or Out, as in AddHttpPostOut.
            Assert.Subset(Names(wsdl, Wsdl + "message").ToHashSet(), new[] { "AddSoapIn", "AddDoubleHttpGetIn", "AddHttpPostOut" }.ToHashSet());
            Assert.Equal(new[] { "CalculatorSoap", "CalculatorHttpGet", "CalculatorHttpPost" }, Names(wsdl, Wsdl + "portType"));
            Assert.Equal(new[] { "CalculatorSoap", "CalculatorHttpGet", "CalculatorHttpPost" }, Names(wsdl, Wsdl + "binding"));
            XElement service = wsdl.Root.Element(Wsdl + "service");
            Assert.Equal("Calculator", (string)service.Attribute("name"));
            Assert.All(service.Elements(Wsdl + "port"), port => Assert.Equal("http://" + server.Host + "/Calc.asmx", (string)port.Elements().Single().Attribute("location")));

            // The bare page URL, and a page in a folder, answer the description too.
            Assert.Equal(ServerFixture.Body(server.Get("/Calc.asmx?WSDL")), ServerFixture.Body(server.Get("/Calc.asmx")));
            XDocument inFolder = XDocument.Parse(ServerFixture.Body(server.Get("/Svc/Calc.asmx?WSDL")));
            // The address follows the requested path, so the copy under Svc is described at
            // /Svc/Calc.asmx.
            Assert.Equal("http://" + server.Host + "/Svc/Calc.asmx", (string)inFolder.Descendants(Soap12 + "address").Single().Attribute("location"));
        }

        [Fact]
        public void FailedWsdlRequestDoesNotSpoilTheNextCall()
        {
            Assert.Equal(HttpStatusCode.NotFound, server.Get("/Nope.asmx?WSDL").StatusCode);
            // Splits at the end of the XML declaration; item 1 must be exactly <int>5</int>, with
            // nothing after it.
            Assert.Equal("<int>5</int>", ServerFixture.Body(server.Get("/Calc.asmx/Add?a=2&b=3")).Split("?>")[1]);

            Assert.Equal(HttpStatusCode.NotFound, server.Get("/Nope.asmx?WSDL").StatusCode);
            string answer = ServerFixture.Body(server.Post("/Calc.asmx", "application/soap+xml", SoapTests.Envelope("<Add><a>2</a><b>3</b></Add>")));
            Assert.Contains("<AddResult>5</AddResult>", answer);
        }
    }
}
