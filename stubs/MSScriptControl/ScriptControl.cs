/*
 * Stand-in for the Windows script control's interop types (MSScriptControl), which do not exist
 * off Windows. It holds only what check.cs calls. Run evaluates the one function form that
 * check.cs adds, "function F()\r\n F = OBJ.PROP\r\n end function", by reading the property PROP
 * of the object added under the name OBJ.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MSScriptControl
{
    public interface ScriptControl
    {
        string Language { get; set; }
        void AddObject(string Name, object Object, bool AddMembers);
        void AddCode(string Code);
        object Run(string ProcedureName, ref object[] Parameters);
    }

    public class ScriptControlClass : ScriptControl
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string[]> functions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public string Language { get; set; }

        public void AddObject(string Name, object Object, bool AddMembers)
        {
            objects[Name] = Object;
        }

        public void AddCode(string Code)
        {
            foreach (Match m in Regex.Matches(Code, @"function\s+(\w+)\s*\(\s*\)\s*\1\s*=\s*(\w+)\.(\w+)\s*end\s+function", RegexOptions.IgnoreCase))
            {
                functions[m.Groups[1].Value] = new string[] { m.Groups[2].Value, m.Groups[3].Value };
            }
        }

        public object Run(string ProcedureName, ref object[] Parameters)
        {
            string[] f = functions[ProcedureName];
            object target = objects[f[0]];
            return target.GetType().GetProperty(f[1]).GetValue(target, null);
        }
    }
}
