// A stand-in for AutoCAD, which cannot run here: not AutoCAD's code, only the members that PelteNia
// and its plug-in call. AcadApplicationClass takes the place of AutoCAD started over COM; its
// document's SendCommand does the host's part for the two LISP calls the program sends:
// (command "NETLOAD" "<path>") loads that .NET assembly, and (NAME "<arg>" ...) calls the method that
// a loaded assembly marks with [LispFunction("NAME")], handing it the string arguments in a
// ResultBuffer. Drawings are read by Drawing.cs beside this file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Interop.Common;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Interop.Common
{
    /// <summary>
    /// Loaded assemblies are kept per document, and a function is found by case-insensitive name,
    /// taking the first match in load order.
    /// </summary>
    public enum AcWindowState
    {
        acMin = 2
    }
}

namespace Autodesk.AutoCAD.Interop
{
    public interface AcadApplication
    {
        AcWindowState WindowState { get; set; }
        bool Visible { get; set; }
        AcadDocument ActiveDocument { get; }
        void Quit();
    }

    public class AcadApplicationClass : AcadApplication
    {
        readonly AcadDocument activeDocument = new AcadDocument();

        public AcWindowState WindowState { get; set; }
        public bool Visible { get; set; }
        public AcadDocument ActiveDocument { get { return activeDocument; } }
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where Quit closes the application.
        /// </summary>
        public void Quit() { }
    }

    public class AcadDocument
    {
        const short LispText = 5005;
        static readonly Regex LispCall = new Regex(@"^\s*\(\s*([^\s()""]+)((?:\s*""(?:[^""\\]|\\.)*"")*)\s*\)\s*$");
        static readonly Regex LispString = new Regex(@"""((?:[^""\\]|\\.)*)""");

        readonly List<Assembly> loaded = new List<Assembly>();

        /// <summary>
        /// Rejects any text that is not a LISP call, unlike AutoCAD, which passes any command text
        /// to its command line.
        /// </summary>
        public void SendCommand(string Command)
        {
            Match call = LispCall.Match(Command);
            if (!call.Success)
                throw new ArgumentException("Not a LISP call: " + Command);
            string name = call.Groups[1].Value;
            List<string> args = LispString.Matches(call.Groups[2].Value).Cast<Match>()
                .Select(m => Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1")).ToList();

            if (name.Equals("command", StringComparison.OrdinalIgnoreCase) && args.Count == 2 && args[0].Equals("NETLOAD", StringComparison.OrdinalIgnoreCase))
            {
                loaded.Add(Assembly.LoadFrom(args[1]));
                return;
            }

            MethodInfo function = loaded.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                .FirstOrDefault(m => m.GetCustomAttributes<LispFunctionAttribute>().Any(f => f.GlobalName.Equals(name, StringComparison.OrdinalIgnoreCase)));
            if (function == null)
                throw new InvalidOperationException("no function definition: " + name);

            object target = function.IsStatic ? null : Activator.CreateInstance(function.DeclaringType);
            var buffer = new ResultBuffer(args.Select(a => new TypedValue(LispText, a)).ToArray());
            try
            {
                function.Invoke(target, new object[] { buffer });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, which closes the document.
        /// </summary>
        public void Close(object SaveChanges, object FileName) { }
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; private set; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; private set; }
        public object Value { get; private set; }
    }

    public class ResultBuffer
    {
        readonly TypedValue[] values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.values = values;
        }

        public TypedValue[] AsArray()
        {
            return (TypedValue[])values.Clone();
        }
    }
}
