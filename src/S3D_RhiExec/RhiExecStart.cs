/*
 * Runs rhiexec.exe from the folder that holds the given version's Rhino executable and waits for
 * it to exit. Each argument is wrapped in double quotes. A non-zero exit code becomes an exception
 * that names the executable and the code.
 */
using Norviren.net.Installer.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace S3D_RhiExec
{
    /// <summary>
    /// Runs Rhino's package installer, rhiexec.exe beside Rhino.exe
    /// </summary>
    public class RhiExecStart
    {
        public void RhinoInstall(int rhinoVersion, string[] args)
        {
            string rhiexec = Path.Combine(Path.GetDirectoryName(RhinoPathHelper.GetRhinoExePath(rhinoVersion)), "rhiexec.exe");
            // Example: args { "/silent", "C:\p\a b.rhi" } gives the command line "/silent" "C:\p\a
            // b.rhi", so a path with spaces stays one argument.
            var startInfo = new ProcessStartInfo(rhiexec, string.Join(" ", args.Select(a => $"\"{a}\"")))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception($"{rhiexec} exited with code {process.ExitCode}");
            }
        }
    }
}
