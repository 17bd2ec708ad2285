// Stand-in for the processor SDK's Crestron.SimplSharp.Reflection: only the members this project
// calls, each handed on to .NET's System.Reflection. The processor writes paths with backslashes;
// Assembly.LoadFrom maps them onto this machine's separator.
using System;

namespace Crestron.SimplSharp.Reflection
{
    [Flags]
    public enum BindingFlags
    {
        DeclaredOnly = System.Reflection.BindingFlags.DeclaredOnly,
        Instance = System.Reflection.BindingFlags.Instance,
        Public = System.Reflection.BindingFlags.Public
    }

    public class CType
    {
        private readonly Type type;

        public CType(Type type)
        {
            this.type = type;
        }

        internal Type Type
        {
            get
            {
                return type;
            }
        }

        public string Name
        {
            get
            {
                return type.Name;
            }
        }

        public bool IsArray
        {
            get
            {
                return type.IsArray;
            }
        }

        public FieldInfo[] GetFields(BindingFlags flags)
        {
            return Array.ConvertAll(type.GetFields((System.Reflection.BindingFlags)flags), f => new FieldInfo(f));
        }

        public MethodInfo[] GetMethods(BindingFlags flags)
        {
            return Array.ConvertAll(type.GetMethods((System.Reflection.BindingFlags)flags), m => new MethodInfo(m));
        }
    }

    public class FieldInfo
    {
        private readonly System.Reflection.FieldInfo fieldInfo;

        internal FieldInfo(System.Reflection.FieldInfo field)
        {
            this.fieldInfo = field;
        }

        public string Name
        {
            get
            {
                return fieldInfo.Name;
            }
        }

        public CType FieldType
        {
            get
            {
                return new CType(fieldInfo.FieldType);
            }
        }

        public object GetValue(object obj)
        {
            return fieldInfo.GetValue(obj);
        }
    }

    public class ParameterInfo
    {
        private readonly System.Reflection.ParameterInfo parameter;

        internal ParameterInfo(System.Reflection.ParameterInfo parameter)
        {
            this.parameter = parameter;
        }

        public string Name
        {
            get
            {
                return parameter.Name;
            }
        }

        public CType ParameterType
        {
            get
            {
                return new CType(parameter.ParameterType);
            }
        }
    }

    public class MethodInfo
    {
        private readonly System.Reflection.MethodInfo method;

        internal MethodInfo(System.Reflection.MethodInfo method)
        {
            this.method = method;
        }

        public string Name
        {
            get
            {
                return method.Name;
            }
        }

        public CType ReturnType
        {
            get
            {
                return new CType(method.ReturnType);
            }
        }

        public ParameterInfo[] GetParameters()
        {
            return Array.ConvertAll(method.GetParameters(), p => new ParameterInfo(p));
        }

        public object[] GetCustomAttributes(CType attributeType, bool inherit)
        {
            return method.GetCustomAttributes(attributeType.Type, inherit);
        }

        public object Invoke(object obj, object[] parameters)
        {
            return method.Invoke(obj, parameters);
        }
    }

    public class Assembly
    {
        private readonly System.Reflection.Assembly assembly;

        private Assembly(System.Reflection.Assembly assembly)
        {
            this.assembly = assembly;
        }

        public static Assembly LoadFrom(string assemblyFile)
        {
            return new Assembly(System.Reflection.Assembly.LoadFrom(assemblyFile.Replace('\\', System.IO.Path.DirectorySeparatorChar)));
        }

        public CType GetType(string name, bool throwOnError)
        {
            return new CType(assembly.GetType(name, throwOnError));
        }
    }

    public static class Activator
    {
        public static object CreateInstance(CType type)
        {
            return System.Activator.CreateInstance(type.Type);
        }
    }
}
