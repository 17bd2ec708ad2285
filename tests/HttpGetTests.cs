/*
 * Checks the HTTP GET form of calls on the Calc.asmx page. A request to /Calc.asmx/Method?query
 * answers one XML element that is named after the result's type and holds the value. Every test
 * goes through the shared ServerFixture. Call reduces each answer to its root element, so results
 * compare as exact strings. The tests cover how numbers, strings, objects and arrays are written,
 * that parameters are matched by name, that a missing or unconvertible parameter gets 400, and
 * that an unmatched method answers a Fault document naming the class.
 */
using System.IO;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("Server")]
    public class HttpGetTests
    {
        private readonly ServerFixture server;

        public HttpGetTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Parses the body and writes back only the root element without indentation, so neither
        /// the XML declaration nor whitespace reaches the comparison; a body that is not XML throws
        /// here.
        /// </summary>
        private string Call(string methodAndQuery)
        {
            string answer = ServerFixture.Body(server.Get("/Calc.asmx/" + methodAndQuery));
            return XDocument.Parse(answer).Root.ToString(SaveOptions.DisableFormatting);
        }

        [Fact]
        public void AddAnswersItsResult()
        {
            // The server runs in this process, so on Linux its open handles are listed under
            // /proc/self/fd; the last check looks for any link there still ending in Calc.asmx
            // after a call.
            Assert.Equal("<int>5</int>", Call("Add?a=2&b=3"));

            // The page is closed once its class name is read.
            Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => (new FileInfo(fd).LinkTarget ?? "").EndsWith("Calc.asmx"));
        }

        [Fact]
        public void ResultsAreWrittenByTheirType()
        {
            Assert.Equal("<string>Hello, Ann</string>", Call("Greet?name=Ann"));
            Assert.Equal("<Point><X>1</X><Y>2</Y></Point>", Call("MakePoint?x=1&y=2"));
            Assert.Equal("<ArrayOfPoint><Point><X>0</X><Y>0</Y></Point><Point><X>1</X><Y>1</Y></Point></ArrayOfPoint>", Call("MakeLine?length=2"));
        }

        [Fact]
        public void ParametersAreMatchedByNameAndMustConvert()
        {
            // The same query with b before a still gives 5, so the order in the query does not
            // matter.
            Assert.Equal("<int>5</int>", Call("Add?b=3&a=2"));
            Assert.Equal(HttpStatusCode.BadRequest, server.Get("/Calc.asmx/Add?a=2").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, server.Get("/Calc.asmx/Add?a=x&b=1").StatusCode);
        }

        [Fact]
        public void MethodIsFoundByMessageNameElseFault()
        {
            // The "." of 1.5 and the "/" of a/b are in the query, not in the path.
            Assert.Equal("<double>3.5</double>", Call("AddDouble?a=1.5&b=2"));
            Assert.Equal("<string>Hello, a/b</string>", Call("Greet?name=a/b"));
            Assert.DoesNotContain("Fault", Call("Reset"));
            // An unknown method name still answers a parseable document whose root is Fault, and
            // its Reason names the class that was searched.
            XElement fault = XDocument.Parse(Call("Nope?x=1")).Root;
            Assert.Equal("Fault", fault.Name.LocalName);
            Assert.Contains("in class Calc.Calculator", (string)fault.Element("Reason"));
        }
    }
}
