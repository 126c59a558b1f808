// Stand-in for the .NET Framework's regasm, which Mono doesn't have. It writes no type library and
// no COM class keys of its own: it calls each [ComRegisterFunction] method of the assembly's public
// types with that type (with /u, each [ComUnregisterFunction] method), as regasm does.
//
//   mono RegAsm.exe [/u] ASSEMBLY.dll
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RegAsmStandIn
{
    public static class RegAsm
    {
        public static int Main(string[] args)
        {
            Func<string, bool> isUnregister = a => a.Equals("/u", StringComparison.OrdinalIgnoreCase)
                || a.Equals("/unregister", StringComparison.OrdinalIgnoreCase);
            bool unregister = args.Any(isUnregister);
            string path = args.LastOrDefault(a => !isUnregister(a));
            if (path == null)
            {
                Console.Error.WriteLine("usage: RegAsm.exe [/u] ASSEMBLY.dll");
                return 2;
            }
            Type attribute = unregister ? typeof(ComUnregisterFunctionAttribute) : typeof(ComRegisterFunctionAttribute);
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            foreach (Type type in assembly.GetExportedTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.IsDefined(attribute, false))
                        method.Invoke(null, new object[] { type });
            Console.WriteLine((unregister ? "Types unregistered: " : "Types registered: ") + path);
            return 0;
        }
    }
}
