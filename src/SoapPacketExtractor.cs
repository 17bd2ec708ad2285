using System;

namespace SoapModule
{
    public class SoapPacketExtractor
    {
        /// <summary>
        /// Reads the method from the first child of a SOAP 1.2 Body, and its parameters from that
        /// child's children. Throws when the message is no SOAP 1.2 envelope or has no Body.
        /// </summary>
        public void ProcessSoapPacket(string package, out string method, out string[] parameterNames, out string[] parameterValues)
        {
            SoapParser parser = new SoapParser();
            SoapElement envelope = new SoapElement();

            if (!parser.parseMessage(package, ref envelope))
            {
                throw new ArgumentException("The message is no SOAP 1.2 envelope");
            }

            SoapElement body = parser.GetPacketBody(envelope, envelope.NamespaceName);
            if (body == null)
            {
                throw new ArgumentException("The envelope has no Body");
            }

            SoapElement call = body.GetAllChildElement()[0];
            SoapElement[] parameters = call.GetAllChildElement();

            method = call.AccessorName;
            parameterNames = new string[parameters.Length];
            parameterValues = new string[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                parameterNames[i] = parameters[i].AccessorName;
                parameterValues[i] = parameters[i].ElementValue;
            }
        }
    }
}
