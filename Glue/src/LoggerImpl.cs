/*
 * Console log handler that prints the message and, below it, the calling method's full signature
 * and source location when known.
 */
using System;

using System.Diagnostics;

namespace WelviRex
{
    public class LoggerImpl
    {
        /// <summary>
        /// Builds for example "NS.Type.Method(System.Int32 count, System.String name)"; a method
        /// without declaring type starts with a dot.
        /// </summary>
        public static string GetFullName(System.Reflection.MethodBase method)
        {
            string name = method.DeclaringType?.FullName + "." + method.Name;
            name += "(";
            bool first = true;
            foreach (var param in method.GetParameters())
            {
                if (first)
                    first = false;
                else
                    name += ", ";
                name += param.ParameterType.ToString();
                name += " ";
                name += param.Name;
            }
            name += ")";
            return name;
        }

        /// <summary>
        /// Level and tag are not printed.
        /// </summary>
        public static void Log(LogLevel lvl, string tag, string message)
        {
            // Skips this method's own frame. Without debug symbols the location reads ":0:0" and
            // is left out.
            StackTrace st = new StackTrace(1, true);
            StackFrame sf = st.GetFrame(0);
            var mb = sf.GetMethod();
            var fmb = GetFullName(mb);

            string path = sf.GetFileName();
            int line = sf.GetFileLineNumber();
            int col = sf.GetFileColumnNumber();
            string pl = path + ":" + line + ":" + col;
            if (pl == ":0:0")
                pl = "";
            else
                pl = " @ " + pl;
            Console.WriteLine(message);
            Console.WriteLine("\t" + fmb + pl);
        }
    }
}
