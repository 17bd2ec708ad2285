/*
 * Builds a WSDL document, returned as a string, for the web methods that ClassExtractor finds on a
 * service object, with the service address taken from the incoming HTTP request. PrepareData turns
 * each extracted method into two WebMethodDetails entries, one for the input and one for the
 * response. While doing so it collects every argument and return type it needs into
 * tempComplexCol. GenerateWSDLContents then writes a definitions root whose children come in a
 * fixed order: types, message, portType, binding and service. The last four are each repeated for
 * the three transports Soap, HttpGet and HttpPost. Names built in one section, such as "AddSoapIn"
 * or "CalcSoap", are referenced by later sections, so the naming patterns must stay in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.CrestronXml;
using Crestron.SimplSharp.Reflection;
using CompactListener;
using BindingFlags = Crestron.SimplSharp.Reflection.BindingFlags;

namespace SoapModule {
    public class WSDLGenerator {
        #region Global variables

        /// <summary>
        /// Maps type names to their CType, as supplied by the extractor's ComplexTypesCol;
        /// GenerateComplexTypes reads field lists from it.
        /// </summary>
        private readonly Hashtable availComplexType;
        /// <summary>
        /// Complex types collected for the schema, keyed by the type name as given (for example
        /// "Point[]"), holding ComplexTypesDetails values; the key check keeps each type from being
        /// added twice.
        /// </summary>
        private readonly Hashtable tempComplexCol;
        private readonly ClassExtractor.MethodRep[] methodRepCol;
        /// <summary>
        /// Given the prefixes "xsd" and "tns", which match the xmlns prefixes declared in
        /// FormNamespaceDeclarations; it supplies the prefixes, names and occurrence bounds used
        /// when writing the schema.
        /// </summary>
        private readonly WSDLNSLookup wsdlLookup;
        private readonly String webServiceName;
        private readonly String requestPath;
        /// <summary>
        /// Not readonly because PrepareData fills it after construction; it holds input and
        /// response entries in pairs, so it is twice the length of methodRepCol.
        /// </summary>
        private WebMethodDetails[] webMethodCol;
        private readonly String webServiceNamespace;

        #endregion

        public WSDLGenerator(Object anObject, HttpProcessorWebRequest HttpReq) {
            var extractor = new ClassExtractor(anObject);
            methodRepCol = extractor.getWebMethods();
            wsdlLookup = new WSDLNSLookup("xsd", "tns");
            tempComplexCol = new Hashtable();
            availComplexType = extractor.ComplexTypesCol;
            webServiceName = extractor.WebServiceName;
            webServiceNamespace = String.Format("http://{0}/wsdl/{1}.wsdl", HttpReq.RequestUri.Host, webServiceName);
            requestPath = "http://" + HttpReq.RequestUri.Host + "/";
            if (!HttpReq.RequestUri.Dir.Equals("")) {
                requestPath = requestPath + HttpReq.RequestUri.Dir + "/";
            }
            requestPath += HttpReq.RequestUri.File;
        }

        /// <summary>
        /// Must run before anything that reads webMethodCol, because PrepareFormTypes and the
        /// sections it writes use that array. For a method named "Add" with a blank messageName,
        /// both entries get methodName "Add". The input entry lists the argument names and types,
        /// and the response entry has a single element "AddResult" typed with the return type.
        /// </summary>
        public String PrepareData() {
            var webMethodList = new ArrayList();
            for (int loopy = 0; loopy < methodRepCol.Length; loopy++) {
                WebMethodDetails webMethodDetailsInput = default(WebMethodDetails);
                // A non-blank messageName acts as an alias; the raw name is still kept in the name
                // field, and later sections compare the two to decide whether to write alias
                // names.
                webMethodDetailsInput.methodName = (methodRepCol[loopy].messageName.Trim().Length > 0) ? methodRepCol[loopy].messageName : methodRepCol[loopy].name;
                webMethodDetailsInput.name = methodRepCol[loopy].name;
                webMethodDetailsInput.type = ElementType.input;
                ComplexTypesDetails webMethodCtdInput = default(ComplexTypesDetails);
                webMethodCtdInput.elementName = methodRepCol[loopy].argNames;
                webMethodCtdInput.elementType = methodRepCol[loopy].argTypes;
                webMethodDetailsInput.ctd = webMethodCtdInput;
                // Collects the argument types before the return type, so each one referenced in
                // the schema has a ComplexTypesDetails entry available.
                GenerateComplexTypes(methodRepCol[loopy].argTypes);
                WebMethodDetails webMethodDetailsOutput = default(WebMethodDetails);
                webMethodDetailsOutput.methodName = webMethodDetailsInput.methodName;
                webMethodDetailsOutput.name = methodRepCol[loopy].name;
                webMethodDetailsOutput.type = ElementType.response;
                ComplexTypesDetails webMethodCtdOutput = default(ComplexTypesDetails);
                webMethodCtdOutput.elementName = new[] { webMethodDetailsOutput.methodName + "Result" };
                webMethodCtdOutput.elementType = new[] { methodRepCol[loopy].returnType };
                webMethodDetailsOutput.ctd = webMethodCtdOutput;
                GenerateComplexTypes(methodRepCol[loopy].returnType);
                // Input is added before response, which keeps each pair adjacent in webMethodCol;
                // the message section writes them in this order.
                webMethodList.Add(webMethodDetailsInput);
                webMethodList.Add(webMethodDetailsOutput);
            }
            webMethodCol = new WebMethodDetails[webMethodList.Count];
            webMethodList.CopyTo(webMethodCol, 0);
            return GenerateWSDLContents();
        }

        private void GenerateComplexTypes(String name) {
            GenerateComplexTypes(new[] { name });
        }

        /// <summary>
        /// For each name, looks up its CType and records its public instance fields declared on
        /// that type itself, leaving out inherited ones, as parallel name and type-name arrays.
        /// Field types are recorded only by Name and are not themselves collected here.
        /// </summary>
        private void GenerateComplexTypes(String[] names) {
            foreach (String acName in names) {
                ComplexTypesDetails ctd = default(ComplexTypesDetails);
                ctd.ctName = acName;
                var clsType = (CType)availComplexType[acName];
                if (clsType.IsArray) {
                    // For an array type, keeps the name up to the first '[', e.g. "Point[]" gives
                    // "Point"; a name without '[' would make IndexOf return -1 and Substring throw.
                    ctd.actualCtName = clsType.Name.Substring(0, clsType.Name.IndexOf("["));
                    ctd.contentType = ClassExtractor.ClassType.array;
                }
                else {
                    ctd.actualCtName = ctd.ctName;
                    ctd.contentType = ClassExtractor.ClassType.normal;
                }

                var ctdField = clsType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                ctd.elementName = new String[ctdField.Length];
                ctd.elementType = new String[ctdField.Length];
                for (int attIndex = 0; attIndex < ctdField.Length; attIndex++) {
                    ctd.elementName[attIndex] = ctdField[attIndex].Name;
                    ctd.elementType[attIndex] = ctdField[attIndex].FieldType.Name;
                }
                // Adds the entry only when its key is not present yet. A normal type is added only
                // when wsdlLookup.CheckContains does not report its name; an array type is added
                // whatever that check would say.
                if ((!tempComplexCol.Contains(acName)
                    && ctd.contentType == ClassExtractor.ClassType.normal
                    && !wsdlLookup.CheckContains(ctd.actualCtName))
                    || (!tempComplexCol.Contains(acName)
                    && ctd.contentType == ClassExtractor.ClassType.array)) {
                    tempComplexCol.Add(acName, ctd);
                }
            }
        }

        /// <summary>
        /// The writer must be flushed before the stream is rewound to position 0, or the reader may
        /// see only part of the XML. The namespace attributes are written right after the root
        /// start tag, because attributes can only be written before the first child element.
        /// </summary>
        private String GenerateWSDLContents() {
            using (var msStream = new MemoryStream()) {
                using (var wsdlWriter = new XmlTextWriter(msStream, System.Text.Encoding.UTF8) { Formatting = Formatting.Indented }) {
                    wsdlWriter.WriteStartDocument();
                    wsdlWriter.WriteStartElement("definitions");
                    FormNamespaceDeclarations(wsdlWriter);
                    PrepareFormTypes(wsdlWriter);
                    wsdlWriter.WriteEndElement();
                    wsdlWriter.Flush();
                    msStream.Position = 0;
                    using (var srStream = new StreamReader(msStream)) {
                        return srStream.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the namespace declarations as attributes on the currently open element, so it
        /// needs a writer whose last call was WriteStartElement. Both tns and targetNamespace are
        /// bound to webServiceNamespace, so "tns:" references resolve to this service's own
        /// definitions.
        /// </summary>
        public void FormNamespaceDeclarations(XmlTextWriter wsdlWriter) {
            wsdlWriter.WriteAttributeString("xmlns", "http", null, "http://schemas.xmlsoap.org/wsdl/http/");
            wsdlWriter.WriteAttributeString("xmlns", "soap12", null, "http://schemas.xmlsoap.org/wsdl/soap12/");
            wsdlWriter.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
            wsdlWriter.WriteAttributeString("xmlns", "tns", null, webServiceNamespace);
            wsdlWriter.WriteAttributeString("xmlns", "soapenc", null, "http://schemas.xmlsoap.org/soap/encoding/");
            wsdlWriter.WriteAttributeString("xmlns", "mime", null, "http://schemas.xmlsoap.org/wsdl/mime/");
            wsdlWriter.WriteAttributeString("targetNamespace", webServiceNamespace);
            // A null prefix with local name "xmlns" writes the default namespace, which puts the
            // unprefixed WSDL elements such as message and portType in the WSDL namespace.
            wsdlWriter.WriteAttributeString("xmlns", null, null, "http://schemas.xmlsoap.org/wsdl/");
            wsdlWriter.WriteAttributeString("xmlns", "s1", null, "http://tempuri.org/AbstractTypes");
        }

        private void GenerateNamespace() {
            var lhValue = new Hashtable();
            var lhKey = new Hashtable();
            lhValue.Add("http", "http://schemas.xmlsoap.org/wsdl/http/");
            lhValue.Add("soap12", "http://schemas.xmlsoap.org/wsdl/soap12/");
            lhValue.Add("xsd", "http://www.w3.org/2001/XMLSchema");
            lhValue.Add("soapenc", "http://schemas.xmlsoap.org/soap/encoding/");
            lhValue.Add("mime", "http://schemas.xmlsoap.org/wsdl/mime/");
            lhValue.Add("xmlns", "http://schemas.xmlsoap.org/wsdl/");
            lhKey.Add("targetNamespace", webServiceNamespace);
            lhKey.Add("s0", webServiceNamespace);
            lhKey.Add("s1", "http://tempuri.org/AbstractTypes");
        }

        /// <summary>
        /// The order of the calls sets the order of the sections in the output: types, messages,
        /// portTypes, bindings, then the service. The same transport array goes to the last three,
        /// so each transport gets its own portType, binding and port.
        /// </summary>
        public void PrepareFormTypes(XmlTextWriter wsdlWriter) {
            FormTypesDeclarations(wsdlWriter, webMethodCol, null);
            GenerateMessageDeclaration(wsdlWriter, webMethodCol);
            String[] transportTypes = { "Soap", "HttpGet", "HttpPost" };
            FormPortTypeDeclarations(wsdlWriter, webServiceName, webMethodCol, transportTypes);
            FormBindingDeclarations(wsdlWriter, webServiceName, webMethodCol, transportTypes);
            FormServiceDeclarations(wsdlWriter, webServiceName, transportTypes, requestPath);
        }

        /// <summary>
        /// Writes one xsd:element per webMethodCol entry, each with an anonymous complexType. Input
        /// entries are named after the method and response entries get a "Response" suffix, for
        /// example "Add" and "AddResponse". Each collected complex type follows as a named
        /// complexType, in the enumeration order of the Hashtable.
        /// </summary>
        private void FormTypesDeclarations(XmlTextWriter wsdlWriter, WebMethodDetails[] wbMethodCol, ComplexTypesDetails[] ctDetails) {
            wsdlWriter.WriteStartElement("types");
            wsdlWriter.WriteStartElement("xsd", "schema", null);
            wsdlWriter.WriteAttributeString("elementFormDefault", "qualified");
            wsdlWriter.WriteAttributeString("targetNamespace", webServiceNamespace);
            try {
                for (int loopy = 0; loopy < wbMethodCol.Length; loopy++) {
                    wsdlWriter.WriteStartElement("xsd", "element", null);
                    if (wbMethodCol[loopy].type == ElementType.response) {
                        wsdlWriter.WriteAttributeString("name", wbMethodCol[loopy].methodName + "Response");
                    }
                    else {
                        wsdlWriter.WriteAttributeString("name", wbMethodCol[loopy].methodName);
                    }
                    FormComplexTypesDeclarations(wsdlWriter, wbMethodCol[loopy].ctd, false);
                    wsdlWriter.WriteEndElement();
                }
                var complexTypes = tempComplexCol.GetEnumerator();
                while (complexTypes.MoveNext()) {
                    FormComplexTypesDeclarations(wsdlWriter, (ComplexTypesDetails)complexTypes.Value, true);
                }
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
            }
            wsdlWriter.WriteEndElement();
            wsdlWriter.WriteEndElement();
        }

        private void FormComplexTypesDeclarations(XmlTextWriter wsdlWriter, ComplexTypesDetails[] ctd, bool standAlone) {
            foreach (ComplexTypesDetails aCtd in ctd) {
                FormComplexTypesDeclarations(wsdlWriter, aCtd, standAlone);
            }
        }

        /// <summary>
        /// standAlone is true only for collected types, which are the ones that get a name
        /// attribute. The per-method ctd values never set actualCtName, so they always take the
        /// field branch. A method with no arguments yields an empty complexType with no sequence.
        /// </summary>
        private void FormComplexTypesDeclarations(XmlTextWriter wsdlWriter, ComplexTypesDetails ctd, bool standAlone) {
            wsdlWriter.WriteStartElement("xsd", "complexType", null);
            if (standAlone) {
                wsdlWriter.WriteAttributeString("name", ctd.ctName);
            }
            // An array type is written as a sequence holding a single element named and typed
            // after the element type. For example, "Point[]" gives one element named "Point" of
            // type Point, with its occurrence bounds taken from the lookup's "array" entry.
            if ((ctd.elementName.Length > 0 && ctd.elementType.Length > 0) || (ctd.actualCtName != null && ctd.contentType == ClassExtractor.ClassType.array)) {
                wsdlWriter.WriteStartElement("xsd", "sequence", null);
                if (ctd.actualCtName != null && ctd.contentType == ClassExtractor.ClassType.array) {
                    FormElementTypesDeclaration(wsdlWriter, new[] { ctd.actualCtName }, new[] { ctd.actualCtName }, true);
                }
                else {
                    FormElementTypesDeclaration(wsdlWriter, ctd.elementName, ctd.elementType, false);
                }
                wsdlWriter.WriteEndElement();
            }
            wsdlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the attributes in the order minOccurs, maxOccurs, name, type. The type attribute
        /// is the lookup's prefix for the type name, a colon, and the lookup's actual name for it.
        /// </summary>
        private void FormElementTypesDeclaration(XmlTextWriter wsdlWriter, String[] elementNames, String[] elementTypes, bool isArray) {
            for (int loopy = 0; loopy < elementNames.Length; loopy++) {
                wsdlWriter.WriteStartElement("xsd", "element", null);
                if (isArray) {
                    wsdlWriter.WriteAttributeString("minOccurs", wsdlLookup.GetMinOccurs("array"));
                    wsdlWriter.WriteAttributeString("maxOccurs", wsdlLookup.GetMaxOccurs("array"));
                }
                else {
                    // A field whose type is itself a collected array type gets minOccurs "0"
                    // directly, rather than the value the lookup would give.
                    if (tempComplexCol.Contains(elementTypes[loopy])
                        && ((ComplexTypesDetails)tempComplexCol[elementTypes[loopy]]).contentType == ClassExtractor.ClassType.array) {
                        wsdlWriter.WriteAttributeString("minOccurs", "0");
                    }
                    else {
                        wsdlWriter.WriteAttributeString("minOccurs", wsdlLookup.GetMinOccurs(elementTypes[loopy]));
                    }
                    wsdlWriter.WriteAttributeString("maxOccurs", wsdlLookup.GetMaxOccurs(elementTypes[loopy]));
                }
                wsdlWriter.WriteAttributeString("name", elementNames[loopy]);
                wsdlWriter.WriteAttributeString("type", wsdlLookup.GetNSType(elementTypes[loopy]) + ":" + wsdlLookup.GetActualName(elementTypes[loopy]));
                wsdlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Builds the messages grouped by transport: all Soap messages first, then HttpGet, then
        /// HttpPost. For example, one method "Add" gives six messages: AddSoapIn, AddSoapOut,
        /// AddHttpGetIn, AddHttpGetOut, AddHttpPostIn and AddHttpPostOut.
        /// </summary>
        private void GenerateMessageDeclaration(XmlTextWriter wsdlWriter, WebMethodDetails[] methods) {
            // One message per method entry for each transport, filled in the order of
            // transportTypes, so index never exceeds the array's length.
            String[] transportTypes = { "Soap", "HttpGet", "HttpPost" };
            var messageOperation = new MessageOperation[methods.Length * transportTypes.Length];
            int index = 0;
            for (int loop = 0; loop < transportTypes.Length; loop++) {
                foreach (WebMethodDetails wbM in methods) {
                    MessageOperation mo = default(MessageOperation);
                    if (wbM.type == ElementType.input) mo.messageName = wbM.methodName + transportTypes[loop] + "In";
                    else mo.messageName = wbM.methodName + transportTypes[loop] + "Out";
                    switch (transportTypes[loop]) {
                        // A Soap message has a single "parameters" part whose element refers to
                        // the schema element written in FormTypesDeclarations, "Add" for input or
                        // "AddResponse" for output.
                        case "Soap":
                            mo.partName = new String[1];
                            mo.partAttType = new String[1];
                            mo.partContent = new String[1];
                            mo.prefix = new String[1];
                            mo.partName[0] = "parameters";
                            mo.partAttType[0] = "element";
                            if (wbM.type == ElementType.input) mo.partContent[0] = wbM.methodName;
                            else mo.partContent[0] = wbM.methodName + "Response";
                            mo.prefix[0] = wsdlLookup.GetNSType(wbM.methodName);
                            break;
                        case "HttpPost":
                        // An HTTP message gets one part per ctd element. Input parts use the
                        // argument names with a type attribute. Output parts are named "Body" with
                        // an element attribute, matching the part="Body" that the HTTP bindings
                        // point at; a response ctd holds exactly one element, so it yields one
                        // Body part.
                        case "HttpGet":
                            String[] elementTypes = wbM.ctd.elementType;
                            String[] elementNames = wbM.ctd.elementName;
                            mo.partName = new String[elementTypes.Length];
                            mo.partAttType = new String[elementTypes.Length];
                            mo.partContent = new String[elementTypes.Length];
                            mo.prefix = new String[elementTypes.Length];
                            if (elementTypes.Length != elementNames.Length) {
                                break;
                            }
                            for (int loop1 = 0; loop1 < elementTypes.Length; loop1++) {
                                mo.prefix[loop1] = wsdlLookup.GetNSType(elementTypes[loop1]);
                                mo.partContent[loop1] = wsdlLookup.GetActualName(elementTypes[loop1]);
                                if (wbM.type == ElementType.input) {
                                    mo.partName[loop1] = elementNames[loop1];
                                    mo.partAttType[loop1] = "type";
                                }
                                else {
                                    mo.partName[loop1] = "Body";
                                    mo.partAttType[loop1] = "element";
                                }
                            }
                            break;
                    }
                    messageOperation[index++] = mo;
                }
            }
            FormMessageDeclaration(wsdlWriter, messageOperation);
        }

        /// <summary>
        /// Writes each message with its parts; partAttType chooses the attribute name, either
        /// "element" or "type", and its value is prefix, colon, content. For example:
        /// element="tns:Add", if the lookup gives "tns" for that name.
        /// </summary>
        private void FormMessageDeclaration(XmlTextWriter wsdlWriter, IEnumerable<MessageOperation> messages) {
            foreach (MessageOperation mo in messages) {
                wsdlWriter.WriteStartElement("message");
                wsdlWriter.WriteAttributeString("name", mo.messageName);
                for (int loop = 0; loop < mo.partName.Length; loop++) {
                    wsdlWriter.WriteStartElement("part");
                    wsdlWriter.WriteAttributeString("name", mo.partName[loop]);
                    wsdlWriter.WriteAttributeString(mo.partAttType[loop], mo.prefix[loop] + ":" + mo.partContent[loop]);
                    wsdlWriter.WriteEndElement();
                }
                wsdlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one portType per transport, named serviceName plus transport, for example
        /// "CalcSoap"; the binding's type attribute refers to this name. Only input entries are
        /// visited, because each input has a response partner with the same methodName, so one
        /// operation covers the pair.
        /// </summary>
        private void FormPortTypeDeclarations(XmlTextWriter wsdlWriter, String serviceName, WebMethodDetails[] methods, IEnumerable<String> types) {
            String tns = wsdlLookup.GetDefaultNS();
            foreach (String aType in types) {
                wsdlWriter.WriteStartElement("portType");
                wsdlWriter.WriteAttributeString("name", serviceName + aType);
                for (int loop = 0; loop < methods.Length; loop++) {
                    if (methods[loop].type != ElementType.input) {
                        continue;
                    }
                    // When an alias is in use, the operation keeps the raw name and the input and
                    // output carry the alias as their name. Under WSDL 1.1, these names tell apart
                    // operations that share a name.
                    var methodAlias = methods[loop].name != methods[loop].methodName;
                    wsdlWriter.WriteStartElement("operation");
                    wsdlWriter.WriteAttributeString("name", methods[loop].name);
                    wsdlWriter.WriteStartElement("input");
                    if (methodAlias) {
                        wsdlWriter.WriteAttributeString("name", methods[loop].methodName);
                    }
                    // Message names here must match those built in GenerateMessageDeclaration:
                    // method name, transport name, then "In" or "Out".
                    wsdlWriter.WriteAttributeString("message", tns + ":" + methods[loop].methodName + aType + "In");
                    wsdlWriter.WriteEndElement();
                    wsdlWriter.WriteStartElement("output");
                    if (methodAlias) {
                        wsdlWriter.WriteAttributeString("name", methods[loop].methodName);
                    }
                    wsdlWriter.WriteAttributeString("message", tns + ":" + methods[loop].methodName + aType + "Out");
                    wsdlWriter.WriteEndElement();
                    wsdlWriter.WriteEndElement();
                }
                wsdlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one binding per transport, with the same name as the matching portType and a type
        /// attribute that points to it through tns. customTnsBinding picks the extension prefix,
        /// soap12 for Soap and http for the other two, and that prefix is reused for every
        /// operation inside this binding.
        /// </summary>
        private void FormBindingDeclarations(XmlTextWriter wsdlWriter, String serviceName, WebMethodDetails[] methods, IEnumerable<String> types) {
            String tns = wsdlLookup.GetDefaultNS();
            foreach (String aType in types) {
                String customTnsBinding = "";
                wsdlWriter.WriteStartElement("binding");
                wsdlWriter.WriteAttributeString("name", serviceName + aType);
                wsdlWriter.WriteAttributeString("type", tns + ":" + serviceName + aType);

                // The transport names are compared in lower case, so the cases here must be
                // written in lower case to match "Soap", "HttpGet" and "HttpPost".
                switch (aType.ToLower()) {
                    case "soap":
                        customTnsBinding = "soap12";
                        break;
                    case "httppost":
                    case "httpget":
                        customTnsBinding = "http";
                        break;
                }
                wsdlWriter.WriteStartElement(customTnsBinding, "binding", null);

                switch (aType.ToLower()) {
                    case "soap":
                        wsdlWriter.WriteAttributeString("transport", "http://schemas.xmlsoap.org/soap/http");
                        wsdlWriter.WriteAttributeString("style", "document");
                        break;
                    case "httpget":
                        wsdlWriter.WriteAttributeString("verb", "GET");
                        break;
                    case "httppost":
                        wsdlWriter.WriteAttributeString("verb", "POST");
                        break;
                }
                wsdlWriter.WriteEndElement();
                for (int loop = 0; loop < methods.Length; loop++) {
                    if (methods[loop].type != ElementType.input) {
                        continue;
                    }
                    wsdlWriter.WriteStartElement("operation");
                    wsdlWriter.WriteAttributeString("name", methods[loop].name);
                    wsdlWriter.WriteStartElement(customTnsBinding, "operation", null);
                    switch (aType.ToLower()) {
                        case "soap":
                            wsdlWriter.WriteAttributeString("soapAction", webServiceNamespace + "/" + methods[loop].methodName);
                            wsdlWriter.WriteAttributeString("style", "document");
                            break;
                        case "httpget":
                        case "httppost":
                            // The HTTP operation location is relative, for example "/Add"; the
                            // port address written in FormServiceDeclarations supplies the base it
                            // is resolved against.
                            wsdlWriter.WriteAttributeString("location", "/" + methods[loop].methodName);
                            break;
                    }
                    wsdlWriter.WriteEndElement();
                    wsdlWriter.WriteStartElement("input");
                    if (methods[loop].name != methods[loop].methodName) {
                        wsdlWriter.WriteAttributeString("name", methods[loop].methodName);
                    }
                    // The input encoding depends on the transport: Soap uses a literal body, GET
                    // uses URL encoding, and POST uses a form-urlencoded MIME content element.
                    switch (aType.ToLower()) {
                        case "soap":
                            wsdlWriter.WriteStartElement(customTnsBinding, "body", null);
                            wsdlWriter.WriteAttributeString("use", "literal");
                            break;
                        case "httpget":
                            wsdlWriter.WriteStartElement(customTnsBinding, "urlEncoded", null);
                            break;
                        case "httppost":
                            wsdlWriter.WriteStartElement("mime", "content", null);
                            wsdlWriter.WriteAttributeString("type", "application/x-www-form-urlencoded");
                            break;
                    }
                    wsdlWriter.WriteEndElement();                                           // body or urlEncoded End
                    wsdlWriter.WriteEndElement();                                           // Input End

                    wsdlWriter.WriteStartElement("output");
                    if (methods[loop].name != methods[loop].methodName) {
                        wsdlWriter.WriteAttributeString("name", methods[loop].methodName);
                    }
                    // Both HTTP transports return XML through the part named "Body", which is the
                    // part name given to HTTP output messages in GenerateMessageDeclaration.
                    switch (aType.ToLower()) {
                        case "soap":
                            wsdlWriter.WriteStartElement(customTnsBinding, "body", null);
                            wsdlWriter.WriteAttributeString("use", "literal");
                            break;
                        case "httppost":
                        case "httpget":
                            wsdlWriter.WriteStartElement("mime", "mimeXml", null);
                            wsdlWriter.WriteAttributeString("part", "Body");
                            break;
                    }
                    wsdlWriter.WriteEndElement();                                           // body End
                    wsdlWriter.WriteEndElement();                                           // Output End
                    wsdlWriter.WriteEndElement();                                           // Operation End
                }
                wsdlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one service with one port per transport. Each port refers to the binding of the
        /// same name and uses the extension prefix that matches its binding, and every port gets
        /// the same request path as its address location.
        /// </summary>
        private void FormServiceDeclarations(XmlTextWriter wsdlWriter, String serviceName, IEnumerable<String> types, String serviceLoc) {
            String tns = wsdlLookup.GetDefaultNS();
            wsdlWriter.WriteStartElement("service");
            wsdlWriter.WriteAttributeString("name", serviceName);
            foreach (String aType in types) {
                String customTnsBinding = "";
                wsdlWriter.WriteStartElement("port");
                wsdlWriter.WriteAttributeString("name", serviceName + aType);
                wsdlWriter.WriteAttributeString("binding", tns + ":" + serviceName + aType);
                switch (aType.ToLower()) {
                    case "soap":
                        customTnsBinding = "soap12";
                        break;
                    case "httppost":
                    case "httpget":
                        customTnsBinding = "http";
                        break;
                }
                wsdlWriter.WriteStartElement(customTnsBinding, "address", null);
                wsdlWriter.WriteAttributeString("location", serviceLoc);

                wsdlWriter.WriteEndElement();                       // address end
                wsdlWriter.WriteEndElement();                       // port end
            }
            wsdlWriter.WriteEndElement();                           // service end
        }

        #region Nested type: ComplexTypesDetails

        /// <summary>
        /// Describes either a collected complex type or a method's argument or result list.
        /// elementName and elementType are parallel arrays of equal length. ctName is the lookup
        /// key as given, while actualCtName has array brackets removed, for example "Point[]" and
        /// "Point".
        /// </summary>
        private struct ComplexTypesDetails {
            public String ctName;
            public ClassExtractor.ClassType contentType;
            public String actualCtName;
            public String[] elementName;
            public String[] elementType;
        }

        #endregion

        #region Nested type: ElementType

        private enum ElementType {
            input,
            response
        }

        #endregion

        #region Nested type: MessageOperation

        /// <summary>
        /// Holds one WSDL message. The four arrays are parallel and indexed per part, so entry i of
        /// each describes part i.
        /// </summary>
        private struct MessageOperation {
            public String messageName;
            public String[] partName;
            public String[] partContent;
            public String[] partAttType;
            public String[] prefix;
        }

        #endregion

        #region Nested type: WebMethodDetails

        /// <summary>
        /// One half of a method pair. name is the method's own name, methodName is the alias or
        /// that same name and is used to build message and element names, and ctd holds the
        /// arguments for input or the single result for response.
        /// </summary>
        private struct WebMethodDetails {
            public String name;
            public String methodName;
            public ElementType type;
            public ComplexTypesDetails ctd;
        }

        #endregion
    }
}
