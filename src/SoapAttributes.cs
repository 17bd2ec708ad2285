using System;

namespace SoapAttributes
{
    /// <summary>
    /// Marks a public method of a service class as a web method. A MessageName replaces the method
    /// name in the WSDL and is the name an overload is called by.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class WebMethodAttribute : Attribute
    {
        public string MessageName = "";
    }
}
