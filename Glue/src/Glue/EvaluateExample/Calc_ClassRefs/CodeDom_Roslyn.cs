using System.IO;
using System.Reflection;

namespace CSScriptNativeApi
{
    public class CodeDom_Roslyn
    {
        /// <summary>
        /// Gets the path of CSSRoslynProvider.dll beside the running assembly, null when it is not there.
        /// </summary>
        public static string LocateRoslynCSSProvider()
        {
            string path = Path.Combine(AssemblyDirectory(), "CSSRoslynProvider.dll");
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// Gets the folder roslyn beside the running assembly, null when it is not there.
        /// </summary>
        public static string LocateRoslynCompilers()
        {
            string path = Path.Combine(AssemblyDirectory(), "roslyn");
            return Directory.Exists(path) ? path : null;
        }

        static string AssemblyDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
