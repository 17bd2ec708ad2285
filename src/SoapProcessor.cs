/*
 * Serves web-service calls over HTTP. A GET names the service file and method in its URL and
 * passes arguments in the query string, while a POST must carry an application/soap+xml envelope
 * from which the method and arguments are extracted. Both paths end in SoapDetails.RequestDetails,
 * which reads the Class attribute from the first line of the service file, loads the DLL named
 * after that class's namespace from the same folder, creates the class by reflection, and either
 * builds a WSDL description or invokes the matching web method. The response text is left in
 * SoapDetails for SoapProcessor to send. One SoapDetails instance keeps the WSDL and SOAP flags
 * between calls, so each entry point sets them before RequestDetails runs, and WSDLNSLookup maps
 * simple type names to schema names, namespaces and occurrence bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.Reflection;

using CompactListener;
using SoapAttributes;

using Configuration;

namespace SoapModule
{
    public class SoapProcessor: HttpBaseModule, IHttpModule
    {
        /// <summary>
        /// Created once per processor and reused for every request, so its flags and response text
        /// persist from one request to the next.
        /// </summary>
        private SoapDetails dataDetails;

        public SoapProcessor()
        {
            dataDetails = new SoapDetails();
        }

       


        #region IHttpModule Members

        /// <summary>
        /// Handles a GET such as ".../svc.asmx/Add?a=1&amp;b=2" or ".../svc.asmx?wsdl". A path with
        /// a '..' segment ends as 404 Not Found, and any other exception goes to Error, which
        /// answers 400 Bad Request.
        /// </summary>
        public void ActivateGET(HttpProcessorWebRequest HttpReq)
        {
            try
            {
                // Selects the plain HTTP response builders in RequestDetails rather than the SOAP
                // envelope ones.
                dataDetails.IsSoapPacket = false;
                string location = WebServerConfiguration.GetRelativeAddress(dataDetails.GetWebServicesFileLocation(HttpReq));

                // The method name is read first, as it sets isWSDL for this request, which the
                // parameter reading checks.
                string methodName = dataDetails.GetMethodNameFromStream(HttpReq);
                SoapDetails.RequestedParam requestedParameters = dataDetails.GetParametersFromStream(HttpReq);

                dataDetails.RequestDetails(ref requestedParameters, location, HttpReq, methodName);
                SendBaseResponse(HttpReq, dataDetails.ResponseString);

            }
            catch (FileNotFoundException)
            {
                //Send File Not Found Here
                HttpErrors.Error(ref HttpReq, "File Not Found", SSMono.Net.HttpStatusCode.NotFound);

            }
            catch (Exception )
            {
                Error(HttpReq);
            }


        }



        /// <summary>
        /// Accepts only a request whose MimeType is exactly application/soap+xml; anything else
        /// gets a VersionMismatch fault. Any exception here, including one from extraction, is
        /// answered as 500 Internal Server Error carrying the exception text.
        /// </summary>
        public void ActivatePOST(HttpProcessorWebRequest HttpReq)
        {
            try
            {
                if (HttpReq.MimeType != "application/soap+xml")
                {

                    // MimeType and CharacterSet on the request object are overwritten to text/xml
                    // and utf-8 before the fault is sent.
                    HttpReq.MimeType = "text/xml";
                    HttpReq.CharacterSet = "utf-8";
                    SendBaseResponse(HttpReq, SoapResponse.GenerateSoapWebServiceFaultResponseVersion1("Client", "VersionMismatch"));

                }
                else
                {

                // A WSDL request that failed leaves isWSDL set on the shared SoapDetails.
                dataDetails.IsSoapPacket = true;
                dataDetails.IsWSDL = false;
                SoapPacketExtractor extractor = new SoapPacketExtractor();
                // Drops any leading XML declaration so the extractor starts at the envelope.
                string package = dataDetails.DissectPost(HttpReq.RequestUri.RequestContent);
               

                string method;
				string[] parameterNames;
				string[] parameterValues;
				
                // The extractor fills the method name and the parallel name and value arrays from
                // the envelope.
                extractor.ProcessSoapPacket(package, out method, out parameterNames, out parameterValues);

                // A '..' segment throws FileNotFoundException here too, but in POST it falls to
                // the general catch and answers 500 rather than 404.
                ActivateSOAP(HttpReq, WebServerConfiguration.GetRelativeAddress(dataDetails.GetWebServicesFileLocation(HttpReq)), method, parameterNames, parameterValues);
                }

            }
            catch (Exception ex)
            {
                HttpErrors.InternalServerError(ref HttpReq, string.Format("Exception Occured at Activate POST : {0}", ex.ToString()));
            }

        }


        /// <summary>
        /// Also callable with an already extracted method and arguments. Because RequestDetails
        /// reads both IsSoapPacket and IsWSDL, the caller must have set them first, as ActivatePOST
        /// does.
        /// </summary>
        public void ActivateSOAP(HttpProcessorWebRequest HttpReq, string localAsmx, string method, string[] parameterNames, string[] parameterValues)
        {
            try
            {
                // The answer is sent here, so that a failed call answers its error alone.
                dataDetails.RequestSoapDetails(method, parameterNames, parameterValues, localAsmx, HttpReq);
                SendBaseResponse(HttpReq, dataDetails.ResponseString);
            }
            catch (Exception ex)
            {
                HttpErrors.InternalServerError(ref HttpReq, string.Format("Exception Occured at Activate SOAP : {0}", ex.ToString()));
            }

        }

        #endregion


        /// <summary>
        /// Virtual so a derived module can change the answer ActivateGET gives for unexpected
        /// exceptions.
        /// </summary>
        public virtual void Error(HttpProcessorWebRequest httpReq)
		{
            HttpErrors.Error(ref httpReq, "Bad Request", SSMono.Net.HttpStatusCode.BadRequest);
            
		}

    }


    /// <summary>
    /// Splits a dotted class name at its first dot: "Foo.Bar.Baz" gives namespace "Foo" and class
    /// "Bar.Baz", and Details rejoins them to "Foo.Bar.Baz". The namespace part also names the DLL
    /// built by GetDLLLocationFromStream.
    /// </summary>
    public class ClassDetails
    {
        public string namespaceDetails;
        public string classdetails;

        /// <summary>
        /// A name with no dot makes IndexOf return -1, so Substring(0, -1) throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public ClassDetails(string details)
        {
            namespaceDetails = details.Substring(0, details.IndexOf("."));
            classdetails = details.Substring(details.IndexOf(".") + 1);

        }

        public string Details()
        {
            return namespaceDetails + "." + classdetails;
        }

    }

    /// <summary>
    /// Carries one request's state at a time: isWSDL chooses between describing and invoking,
    /// isSoapPacket chooses SOAP or plain HTTP response formats, and respString holds the last
    /// answer for the caller to send.
    /// </summary>
    public class SoapDetails
    {
        private string respString;
        private bool isWSDL;
        private bool isSoapPacket;

        public SoapDetails()
        {
            respString = "";
            isWSDL = false;
            isSoapPacket = false;

        }

        public bool IsSoapPacket
        {
            get
            {
                return isSoapPacket;
            }
            set
            {
                isSoapPacket = value;
            }

        }

        public bool IsWSDL
        {
            get
            {
                return isWSDL;
            }
            set
            {
                isWSDL = value;
            }
        }

        public string ResponseString
        {
            get
            {
                return respString;
            }
        }


        /// <summary>
        /// Joins Dir and File with a backslash, so Dir "services" and File "svc.asmx" give
        /// "services\svc.asmx"; an empty Dir gives the file name alone. Any '..' segment in either
        /// part throws FileNotFoundException before the path is built.
        /// </summary>
        public string GetWebServicesFileLocation(HttpProcessorWebRequest HttpReq)
        {
            string asmxFileLocation =  "";

            if (HasParentSegment(HttpReq.RequestUri.Dir) || HasParentSegment(HttpReq.RequestUri.File))
            {
                throw new FileNotFoundException();
            }
            
            if (HttpReq.RequestUri.Dir != "")
            {
              asmxFileLocation = asmxFileLocation + HttpReq.RequestUri.Dir + "\\";
            }

            asmxFileLocation = asmxFileLocation + HttpReq.RequestUri.File;

            return asmxFileLocation;
        }

        /// <summary>
        /// Splits on both slash kinds and trims each segment, so "a/ .. \b" counts as holding a
        /// parent segment; null or empty counts as none.
        /// </summary>
        private static bool HasParentSegment(string part)
        {
            if (string.IsNullOrEmpty(part))
            {
                return false;
            }

            foreach (string segment in part.Split('/', '\\'))
            {
                if (segment.Trim() == "..")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the text after a leading XML declaration: "&lt;?xml
        /// version="1.0"?&gt;&lt;Envelope/&gt;" gives "&lt;Envelope/&gt;". A declaration with no
        /// '&gt;' after it yields an empty string.
        /// </summary>
        public string DissectPost(string sentRequest)
        {
           
            // Without a declaration the body is the envelope as it is.
            int loc = sentRequest.IndexOf("<?xml");
            if (loc < 0)
            {
                return sentRequest;
            }
            // The search starts past the five characters of "<?xml" and stops at the first '>'
            // after them, which closes the declaration.
            loc = sentRequest.IndexOf(">", loc + 5);

            if (loc > 0)
            {
                return sentRequest.Substring(loc + 1, sentRequest.Length - (loc + 1));
            }


           
            return "";
        }

        /// <summary>
        /// Loads the assembly and creates the named class by reflection. A missing type makes
        /// GetType throw, and that is logged and turned into null, while a failure in LoadFrom
        /// itself is not caught here.
        /// </summary>
        private object RetrieveObject(string dllLocation, ClassDetails classIdentifier)
        {

            Assembly assembly = Assembly.LoadFrom(dllLocation);
      

                try
                {
                    return Crestron.SimplSharp.Reflection.Activator.CreateInstance(assembly.GetType(classIdentifier.Details(), true));
                }
                catch (Exception ex)
                {
                    RequestListener.AppendLog("Exception occured at SD RetrieveObject: " + ex.ToString());
                }
           
                return null;

        }

        /// <summary>
        /// Wraps the extracted names and values in a RequestedParam so SOAP calls share the GET
        /// path through RequestDetails.
        /// </summary>
        public void RequestSoapDetails(string methodName,
                                            string[] paramNames,
                                            string[] paramValues,
                                            string localAsmx,
                                            HttpProcessorWebRequest HttpReq)
        {
            SoapDetails.RequestedParam parameters = new RequestedParam();
            parameters.paramName = paramNames;
            parameters.paramValue = paramValues;

            RequestDetails(ref parameters, localAsmx, HttpReq, methodName);

        }

        /// <summary>
        /// The class name, DLL path and service instance are resolved anew on every call. A WSDL
        /// request clears isWSDL before building the description, so the flag does not carry into
        /// the next request.
        /// </summary>
        public void RequestDetails(
                                   ref RequestedParam requestedParameters, 
                                   string localAsmx,
                                   HttpProcessorWebRequest HttpReq, string methodName)
        {
            ClassDetails classname = new ClassDetails(GetClassnameFromASMX(localAsmx));
            string dllLocation = GetDLLLocationFromStream(localAsmx, classname);

            object serviceObject = RetrieveObject(dllLocation, classname);

            ClassExtractor ce = new ClassExtractor(serviceObject);

            RequestListener.AppendLog("METHOD NAME : " + methodName);
            if (isWSDL)
            {
                isWSDL = false;
                respString = GetWSDL(ce, HttpReq, dllLocation, classname);
                return;
            }


            object result = InvokeSoapRequest(serviceObject, ce, ref requestedParameters, methodName);

           
            // isSoapPacket picks the SOAP envelope builders; otherwise the plain HTTP builders
            // used for GET apply.
            if (isSoapPacket)
            {

              // A null result means that no web method of that name was found.
              respString = (result!= null) ?    SoapResponse.GenerateSoapWebServiceResponse( result, methodName)
                                            :    SoapResponse.GenerateSoapWebServiceFaultResponse("Sender", "Failed to locate method ({0}) in class {1})", methodName, classname);

                return;
            }
            else
            {
                respString = (result != null) ?
                                        SoapResponse.GenerateHttpWebServiceResponse( result) 
                                        : SoapResponse.GenerateHttpWebServiceFaultResponse("Sender", "Failed to locate method ({0}) in class {1})", methodName, classname);
                return;
            }
           
           
        }

        /// <summary>
        /// Each converted argument is written to the log before invocation. When no method matches,
        /// the argument list is empty and null is returned.
        /// </summary>
        private object InvokeSoapRequest(object serviceObject, ClassExtractor extractedClass, ref RequestedParam clientParameters, string methodName)
        {
            object[] parameters;
            MethodInfo method = RetrieveMethod(serviceObject, extractedClass, clientParameters, out parameters, methodName);
        
            foreach (object argument in parameters)
            {
                RequestListener.AppendLog(argument.ToString());
            }
            if (method != null)
            {

                // A method that returns nothing answers an empty result, so that null stands
                // for a missing method alone.
                return method.Invoke(serviceObject, parameters) ?? "";
            }

            return null;

        }


        /// <summary>
        /// The first web method wins whose messageName equals the requested name, or whose
        /// messageName is blank and whose name equals it. A method with a message name therefore
        /// cannot be reached by its plain name.
        /// </summary>
        private MethodInfo RetrieveMethod(object anObject, ClassExtractor extractedClass, RequestedParam clientParameters, out object[] parameters, string methodName)
        {


            ClassExtractor.MethodRep[] webMethods = extractedClass.getWebMethods();
            // Starts empty so the caller's logging loop still runs when nothing matches.
            parameters = new object[0];
            foreach (ClassExtractor.MethodRep webMethod in webMethods)
            {

                if ((webMethod.messageName.Trim() == "" && webMethod.name == methodName)
                    || (webMethod.messageName == methodName))
                {
                    // clientParameters is not a ref parameter here, so this reassignment stays
                    // local and only feeds the conversion below.
                    clientParameters = ParameterOrganizer.DissectParameters(clientParameters.paramName, clientParameters.paramValue, webMethod.argNames, webMethod.argActualType);
                    // Converts the client's values to the matched method's argument types to form
                    // the invocation arguments.
                    parameters = Translator.ConvertType(webMethod.argTypes, webMethod.argActualType, clientParameters.paramValue);


                    return webMethod.methodObject;

                }

            }


            return null;
        }


        /// <summary>
        /// Takes the last path segment before any '?' as the method name, so ".../svc.asmx/Add?a=1"
        /// gives "Add". When that segment holds a dot, as in ".../svc.asmx?wsdl", the name comes
        /// out as "WSDL". The result, compared without case, also sets isWSDL.
        /// </summary>
        public string GetMethodNameFromStream(HttpProcessorWebRequest HttpReq)
        {
              string request = HttpReq.RequestUri.AbsoluteUri;

            int paramIdx = request.IndexOf("?");

            if (paramIdx == -1)
            {
                paramIdx = request.Length;
            }

            // Only the path is searched, so a "/" or "." in the query does not count.
            int paramLoc = request.LastIndexOf("/", paramIdx - 1) + 1;
            // If the last dot before the query lies after the last slash, the final segment is a
            // file name, not a method.
            int assemblyClassLoc = request.LastIndexOf(".", paramIdx - 1);
            string methodName = "";

            if (paramLoc < assemblyClassLoc)
            {
                if (paramIdx > request.Length)
                {
                    methodName = request.Substring(paramIdx + 1);
                }
                else
                {
                    methodName = "WSDL";
                }
            }
            else
            {
                methodName = request.Substring(paramLoc, paramIdx - paramLoc).Trim();
            }


            if (methodName.ToUpper() == "WSDL")
            {
                isWSDL = true;
            }
            else
            {
                isWSDL = false;
            }

            return methodName;
        }

        /// <summary>
        /// Swaps the service file name for "&lt;namespace&gt;.dll" in the same folder:
        /// "services\svc.asmx" with namespace "Foo" gives "services\Foo.dll". A path without a
        /// backslash gives just "Foo.dll".
        /// </summary>
        public string GetDLLLocationFromStream(string localAsmx, ClassDetails classname)
        {

            return (localAsmx.Substring(0, localAsmx.LastIndexOf("\\")+1)) + classname.namespaceDetails + ".dll";
        }

        /// <summary>
        /// Reads only the first line and returns the double-quoted value after Class=, matched
        /// without case, so a first line holding Class="Foo.Bar" gives "Foo.Bar". The offset 7
        /// skips the six characters of CLASS= and the opening quote, so the value must follow =
        /// directly in double quotes.
        /// </summary>
        public string GetClassnameFromASMX(string asmxFileLocation)
        {
            TextReader tr;
            
            tr = File.OpenText(asmxFileLocation);
            
            string first_line = tr.ReadLine();
            tr.Dispose();
            string upper = first_line.ToUpper();

            return first_line.Substring(upper.IndexOf("CLASS=") + 7, upper.IndexOf("\"", upper.IndexOf("CLASS=") + 7) - (upper.IndexOf("CLASS=") + 7));
        }

        /// <summary>
        /// Splits the query on '&amp;' and sizes the arrays by the non-empty pieces, so
        /// "a=1&amp;&amp;b=2" gives two slots. Values stay as raw strings with no decoding, and a
        /// WSDL request gets empty arrays.
        /// </summary>
        public RequestedParam GetParametersFromStream(HttpProcessorWebRequest HttpReq)
        {

            string request = HttpReq.RequestUri.AbsoluteUri;



            RequestedParam requestedParameters = new RequestedParam();
            if (isWSDL == true)
            {
                return requestedParameters;
            }

            int index = request.IndexOf("?");

            if (index == -1)
            {
                return requestedParameters;
            }

            string queryParams = request.Substring(index + 1);
            if (queryParams != "")
            {

                string[] processedParams = queryParams.Split('&');

                int processedParamCount = processedParams.Count(p => !string.IsNullOrEmpty(p));

                requestedParameters.paramName = new string[processedParamCount];
                requestedParameters.paramValue = new object[processedParamCount];

                int paramSlot = 0;
                for (int i = 0; i < processedParams.Length; i++)
                {
                    if (!string.IsNullOrEmpty(processedParams[i]))
                    {

                        int equalPos = 0;
                        // A piece without '=' or starting with it leaves null name and value in
                        // its slot.
                        if (((equalPos = processedParams[i].IndexOf("=")) > 0))
                        {
                            requestedParameters.paramName[paramSlot] = processedParams[i].Substring(0, equalPos);
                            requestedParameters.paramValue[paramSlot] = processedParams[i].Substring(equalPos + 1);
                        }

                        // Advances even for an unparsed piece, matching the count taken above, so
                        // later pairs keep their order.
                        paramSlot++;
                    }

                }


            }


            return requestedParameters;

        }

        /// <summary>
        /// Builds the description from a second instance created by RetrieveObject, which loads the
        /// assembly again.
        /// </summary>
        private string GetWSDL(ClassExtractor ce, HttpProcessorWebRequest HttpReq, string dllLocation, ClassDetails classIdentifier)
        {
            WSDLGenerator wsdlGen = new WSDLGenerator(RetrieveObject(dllLocation, classIdentifier), HttpReq);


            return wsdlGen.PrepareData();

        }



        /// <summary>
        /// Names and values are parallel arrays indexed alike; both start empty, and paramClassType
        /// is left null.
        /// </summary>
        public class RequestedParam
        {
            public string[] paramName;
            public object[] paramValue;
            public ClassExtractor.ClassType[] paramClassType;
            public RequestedParam()
            {
                paramName = new string[0];
                paramValue = new object[0];
            }
        }

    }


    /// <summary>
    /// Answers schema questions for a type name matched without case. Known simple types map to the
    /// standard namespace with a fixed name and occurrence bounds, while any other name keeps its
    /// own spelling, takes the web-service namespace and defaults to occurring exactly once.
    /// </summary>
    public class WSDLNSLookup
    {
        public struct DataTypes
        {
            public string minOccurs;
            public string maxOccurs;
            public string namespaceVal;
            public string name;
        }

        /// <summary>
        /// Keys must be lowercase and distinct: lookups lowercase the input, and Dictionary.Add
        /// throws on a duplicate. Every key has a case in InitializeData's switch, so no entry
        /// keeps null fields.
        /// </summary>
        private static readonly String[] allDataTypes = { "string", "int32", "int16", "int", "int64", "long", "double", "float", "single", "array" };



        private readonly string stdNamespace;
        private readonly string wsNamespace;

        private readonly Dictionary<string, DataTypes> dataColl;


        public WSDLNSLookup(string stdNamespace, string wsNamespace)
        {
            this.stdNamespace = stdNamespace;
            this.wsNamespace = wsNamespace;

            dataColl = new Dictionary<string, DataTypes>();
            InitializeData();


        }

        private void InitializeData()
        {

            foreach (string key in allDataTypes)
            {

                DataTypes dt = new DataTypes();
                switch (key.ToLower())
                {
                    case "string":
                        {
                            // Among the simple types, only string may be absent, with minOccurs 0.
                            dt.minOccurs = "0";
                            dt.maxOccurs = "1";
                            dt.namespaceVal = stdNamespace;
                            dt.name = "string";
                            break;
                        }
                    // All three widths share the schema name "int", so "Int16" looks up as "int".
                    case "int16":
                    case "int32":
                    case "int":
                        {
                            dt.minOccurs = "1";
                            dt.maxOccurs = "1";
                            dt.namespaceVal = stdNamespace;
                            dt.name = "int";
                            break;
                        }
                    case "int64":
                    case "long":
                        {
                            dt.minOccurs = "1";
                            dt.maxOccurs = "1";
                            dt.namespaceVal = stdNamespace;
                            dt.name = "long";
                            break;
                        }
                    case "single":
                    case "float":
                        {
                            dt.minOccurs = "1";
                            dt.maxOccurs = "1";
                            dt.namespaceVal = stdNamespace;
                            dt.name = "float";
                            break;
                        }
                    case "double":
                        {
                            dt.minOccurs = "1";
                            dt.maxOccurs = "1";
                            dt.namespaceVal = stdNamespace;
                            dt.name = "double";
                            break;
                        }

                    case "array":
                        {
                            dt.minOccurs = "0";
                            // An array may be absent or repeat without limit.
                            dt.maxOccurs = "unbounded";
                            dt.namespaceVal = stdNamespace;
                            // Arrays have no element name of their own.
                            dt.name = "";
                            break;
                        }
                }
                dataColl.Add(key, dt);
            }

        }


        /// <summary>
        /// A name not in the table falls back to the web-service namespace.
        /// </summary>
        public string GetNSType(string type)
        {
            string returnValue = wsNamespace;


            if (dataColl.ContainsKey(type.ToLower()))
            {
                returnValue = dataColl[type.ToLower()].namespaceVal;
            }

            return returnValue;
        }


        public string GetDefaultNS()
        {

            return wsNamespace;
        }

        /// <summary>
        /// For example, "Int64" gives "long", "Array" gives an empty name, and "Widget" comes back
        /// unchanged.
        /// </summary>
        public string GetActualName(string type)
        {
            string returnValue = type;

            if (dataColl.ContainsKey(type.ToLower()))
            {
                returnValue = dataColl[type.ToLower()].name;
            }

            return returnValue;
        }

        /// <summary>
        /// For example, "Single" gives "Float"; unknown names come back exactly as given, without
        /// capitalising.
        /// </summary>
        public string GetCapitalizedActualName(string type)
        {
            string returnValue = type;

            if (dataColl.ContainsKey(type.ToLower()))
            {
                returnValue = dataColl[type.ToLower()].name;
                // Capitalises the first letter, e.g. "int" gives "Int"; the array's empty name stays.
                if (returnValue != "")
                {
                    returnValue = returnValue[0].ToString().ToUpper() + returnValue.Substring(1, returnValue.Length - 1);
                }
            }


            return returnValue;
        }


        /// <summary>
        /// The default of "1" makes an unknown type required; GetMaxOccurs defaults the same way,
        /// so such a type occurs exactly once.
        /// </summary>
        public string GetMinOccurs(string type)
        {
            string returnValue = "1";

            if (dataColl.ContainsKey(type.ToLower()))
            {
                returnValue = dataColl[type.ToLower()].minOccurs;
            }
            return returnValue;
        }

        public string GetMaxOccurs(string type)
        {
            string returnValue = "1";

            if (dataColl.ContainsKey(type.ToLower()))
            {
                returnValue = dataColl[type.ToLower()].maxOccurs;
            }

            return returnValue;
        }



        public bool CheckContains(string type)
        {
            return dataColl.ContainsKey(type.ToLower());
        }

    }


    public struct SoapAttribute
    {
        public string namespaceName;
        public string accessorName;
        public string elementValue;
    }
}
