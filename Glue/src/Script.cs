using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CSScriptLibrary;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace WelviRex
{
    public class Script : IZalneriaNodeConfiguration
    {
        public const string LOG_TAG = "Script";
        
        private static readonly string[] sProperties = {nameof(ZalneriaName), nameof(ZalneriaType), nameof(ZalneriaDescription)};

        private dynamic mScript;

        private readonly Dictionary<string, string> mProperties = new Dictionary<string, string>();

        public string ZalneriaName => AutoGetter();
        public string ZalneriaType => AutoGetter();
        public string ZalneriaDescription => AutoGetter();

        public Script(string script)
        {
            var referenceAssemblyPathAndFileName = Path.Combine(
                Path.GetDirectoryName(
                    WebUtility.UrlDecode(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path)),
                "Newtonsoft.Json.dll");
            CSScript.GlobalSettings.UseAlternativeCompiler = CSScriptNativeApi.CodeDom_Roslyn.LocateRoslynCSSProvider();
            CSScript.GlobalSettings.RoslynDir = CSScriptNativeApi.CodeDom_Roslyn.LocateRoslynCompilers();
            var assembly = CSScript.LoadCode(script, referenceAssemblyPathAndFileName);
            mScript = assembly.CreateObject("Custom.Script");
            Type scriptType = mScript.GetType();
            foreach (var scriptPropertyName in sProperties)
            {
                PropertyInfo propertyInfo = scriptType.GetProperty(scriptPropertyName, BindingFlags.Public | BindingFlags.Instance);
                mProperties[scriptPropertyName] = propertyInfo?.GetValue(mScript)?.ToString() ?? "Glue";
            }
        }

        public void Main(string[] args = null)
        {
            Type scriptType = mScript.GetType();
            var method = scriptType.GetMethod("Main", new[] {typeof(string[])});
            var parameters = new object[0];
            string name;
            if (method != null)
            {
                name = "Main(String[]);";
                parameters = new object[] {args};
            }
            else
            {
                name = "Main();";
                method = scriptType.GetMethod("Main", new Type[0]);
            }

            Logger.Log(LogLevel.Debug, LOG_TAG, $"Invoking script: {name}");
            dynamic result = method?.Invoke(mScript, parameters);
            if (result is Task)
            {
                Logger.Log(LogLevel.Debug, LOG_TAG, $"Waiting for asynchronous script to get fully invoked: {name}");
                ((Task) result).Wait();
            }
            Logger.Log(LogLevel.Debug, LOG_TAG, $"Invoked script: {name}");
        }
        
        protected string AutoGetter([CallerMemberName] string propertyName = null)
        {
            return mProperties[propertyName];
        }
    }
}
