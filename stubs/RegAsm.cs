// Stand-in for the .NET Framework's RegAsm.exe, as the program starts it: RegAsm.exe "<dll>" /c
// to register and RegAsm.exe "<dll>" /u to unregister. COM registration is not rebuilt here: a
// missing file gives an error line and exit code 1; otherwise it says what was done.
using System;
using System.IO;
using System.Linq;

static class RegAsm
{
    static int Main(string[] args)
    {
        string assemblyFile = args.Length > 0 ? args[0] : "";
        if (!File.Exists(assemblyFile))
        {
            Console.WriteLine("RegAsm: error: cannot find the assembly '" + assemblyFile + "'");
            return 1;
        }
        bool unregister = args.Skip(1).Any(option => option.Equals("/u", StringComparison.OrdinalIgnoreCase));
        Console.WriteLine("Types " + (unregister ? "un-registered" : "registered") + " (stand-in): " + assemblyFile);
        return 0;
    }
}
