// Stand-in for CS-Script's CSScriptLibrary, which the registry does not serve: only the members that
// Script.cs calls. LoadCode compiles for real through the framework's CodeDom C# provider (mcs under Mono).
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;

namespace CSScriptLibrary
{
    public class Settings
    {
        /// <summary>Path of an alternative compiler provider; null for the default one.</summary>
        public string UseAlternativeCompiler { get; set; }

        /// <summary>Folder of the Roslyn compilers; null when there is none.</summary>
        public string RoslynDir { get; set; }
    }

    public static class CSScript
    {
        public static Settings GlobalSettings { get; } = new Settings();

        /// <summary>
        /// Compiles the code, referencing the assemblies loaded in this process and the ones given.
        /// </summary>
        public static Assembly LoadCode(string code, params string[] references)
        {
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "").Select(a => a.Location);
            foreach (var file in loaded.Concat(references))
                files[System.IO.Path.GetFileName(file)] = file;

            var parameters = new CompilerParameters(files.Values.ToArray()) { GenerateInMemory = true };
            using (var provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, code);
                if (results.Errors.HasErrors)
                    throw new Exception("Script compilation failed:" + Environment.NewLine +
                        string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));
                return results.CompiledAssembly;
            }
        }

        public static object CreateObject(this Assembly assembly, string typeName)
        {
            return assembly.CreateInstance(typeName);
        }
    }
}
