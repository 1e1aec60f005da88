// Stand-in for rhiexec.exe, Rhino's package installer, which belongs to the host program and is
// not rebuilt. It checks that the package named last exists, logs its arguments as one line to
// rhiexec.log beside itself, and exits 0 (1 when the package is missing).
using System;
using System.IO;

namespace RhiExec
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0 || !File.Exists(args[args.Length - 1]))
                return 1;
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rhiexec.log");
            File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
            return 0;
        }
    }
}
