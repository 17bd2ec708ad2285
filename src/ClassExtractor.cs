/*
 * Reflects once, in the constructor, over the service object's public instance methods, inherited
 * ones included, and keeps only those that carry WebMethodAttribute. Each kept method becomes a
 * MethodRep holding its name, message name, parallel arrays of argument names and types, return
 * type name and MethodInfo. Every argument and return type is also entered by short name into one
 * table, so simple types and Void land there as well as classes. The getters only hand out what
 * the constructor built.
 */
using System.Collections;
using System.Collections.Generic;
using Crestron.SimplSharp.Reflection;
using SoapAttributes;

namespace SoapModule
{
    /// <summary>
    /// Lists the web methods of a service object and the types they use.
    /// </summary>
    public class ClassExtractor
    {
        public enum ClassType
        {
            normal,
            array
        }

        public class MethodRep
        {
            public string name;
            /// <summary>
            /// Empty when the attribute names none, as WebMethodAttribute defaults it to an empty
            /// string.
            /// </summary>
            public string messageName;
            public string[] argNames;
            public string[] argTypes;
            public CType[] argActualType;
            public string returnType;
            public MethodInfo methodObject;
        }

        private readonly MethodRep[] webMethods;
        private readonly Hashtable complexTypesCol;
        private readonly string webServiceName;

        public ClassExtractor(object anObject)
        {
            CType classType = new CType(anObject.GetType());
            CType attributeType = new CType(typeof(WebMethodAttribute));
            List<MethodRep> methods = new List<MethodRep>();
            complexTypesCol = new Hashtable();
            webServiceName = classType.Name;

            foreach (MethodInfo method in classType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                object[] attributes = method.GetCustomAttributes(attributeType, true);
                if (attributes.Length == 0)
                {
                    continue;
                }

                MethodRep rep = new MethodRep();
                rep.name = method.Name;
                // Only the first attribute is read, and WebMethodAttribute does not allow more
                // than one on a method.
                rep.messageName = ((WebMethodAttribute)attributes[0]).MessageName;
                rep.methodObject = method;

                ParameterInfo[] parameters = method.GetParameters();
                rep.argNames = new string[parameters.Length];
                rep.argTypes = new string[parameters.Length];
                rep.argActualType = new CType[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    rep.argNames[i] = parameters[i].Name;
                    rep.argTypes[i] = parameters[i].ParameterType.Name;
                    rep.argActualType[i] = parameters[i].ParameterType;
                    // Keys are short type names, and the indexer replaces an existing key. A type
                    // used by several methods is therefore kept once, and of two types with one
                    // name from different namespaces only the later stays. For Calculator the
                    // table ends with Int32, Double, String, Point, Point[] and Void.
                    complexTypesCol[rep.argTypes[i]] = rep.argActualType[i];
                }

                rep.returnType = method.ReturnType.Name;
                complexTypesCol[rep.returnType] = method.ReturnType;
                methods.Add(rep);
            }

            webMethods = methods.ToArray();
        }

        public MethodRep[] getWebMethods()
        {
            return webMethods;
        }

        /// <summary>
        /// Every argument and return type name of the web methods, mapped to its type.
        /// </summary>
        public Hashtable ComplexTypesCol
        {
            get
            {
                return complexTypesCol;
            }
        }

        public string WebServiceName
        {
            get
            {
                return webServiceName;
            }
        }
    }
}
