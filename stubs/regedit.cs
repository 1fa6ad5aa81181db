// Stand-in for Windows' regedit.exe, as the program starts it: regedit.exe /s "<file.reg>".
// A small working replacement: it imports the file into the registry through
// Microsoft.Win32.Registry (under Mono, the store that the program reads). Each
// [HKEY_LOCAL_MACHINE\...] header creates that key, and the "name"="text", @="text" and
// "name"=dword:xxxxxxxx lines under it set its values. It prints nothing when all went in, and an
// error line when the file can't be read.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

static class RegEdit
{
    const string Hive = "[HKEY_LOCAL_MACHINE\\";
    static readonly Regex ValueLine = new Regex(
        "^(?:@|\"(?<name>(?:[^\"\\\\]|\\\\.)*)\")=(?:\"(?<text>(?:[^\"\\\\]|\\\\.)*)\"|dword:(?<dword>[0-9a-fA-F]{1,8}))$");

    static int Main(string[] args)
    {
        string regFile = args.Length > 0 ? args[args.Length - 1] : "";
        string[] lines;
        try
        {
            lines = File.ReadAllLines(regFile);
        }
        catch (Exception exception)
        {
            Console.WriteLine("regedit: cannot import " + regFile + ": " + exception.Message);
            return 1;
        }

        RegistryKey key = null;
        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();
            if (line.StartsWith(Hive, StringComparison.OrdinalIgnoreCase) && line.EndsWith("]"))
            {
                if (key != null)
                    key.Close();
                key = Registry.LocalMachine.CreateSubKey(line.Substring(Hive.Length, line.Length - Hive.Length - 1).Trim('\\'));
                continue;
            }
            Match value = ValueLine.Match(line);
            if (key == null || !value.Success)
                continue;
            string name = Unescape(value.Groups["name"].Value);
            if (value.Groups["dword"].Success)
                key.SetValue(name, unchecked((int)Convert.ToUInt32(value.Groups["dword"].Value, 16)), RegistryValueKind.DWord);
            else
                key.SetValue(name, Unescape(value.Groups["text"].Value));
        }
        if (key != null)
            key.Close();
        return 0;
    }

    // .reg strings escape a backslash or a quote with a backslash.
    static string Unescape(string text)
    {
        return Regex.Replace(text, @"\\(.)", "$1");
    }
}
