using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the built programs beside the tests under Mono, each in a scratch folder of its own.</summary>
static class Mono
{
    public static string Scratch()
    {
        string dir = Path.Combine(Path.GetTempPath(), "peltavel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "tmp"));
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        return dir;
    }

    /// <summary>HOME, the registry, the temporary folder and the first folder of PATH are in scratch;
    /// env holds NAME=value pairs that override them.</summary>
    public static (int Code, string Output) Run(string scratch, string input, string program, string args, params string[] env)
    {
        var psi = new ProcessStartInfo("mono", program + " " + args)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
        };
        psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        psi.EnvironmentVariables["HOME"] = scratch;
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(scratch, "registry");
        psi.EnvironmentVariables["TMPDIR"] = Path.Combine(scratch, "tmp");
        psi.EnvironmentVariables["PATH"] = Path.Combine(scratch, "bin") + ":" + psi.EnvironmentVariables["PATH"];
        foreach (string e in env)
            psi.EnvironmentVariables[e.Substring(0, e.IndexOf('='))] = e.Substring(e.IndexOf('=') + 1);
        using (Process p = Process.Start(psi))
        {
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    /// <summary>The stand-in host with the plug-in at pluginArgs; the messages the page received, and the rest of the output.</summary>
    public static (string[] Page, string CommandLine) Host(string scratch, string pluginArgs, params string[] lines)
    {
        string output = Run(scratch, string.Join("\n", lines) + "\n", "AutoCAD.exe", pluginArgs).Output;
        string[] all = output.Split('\n');
        return (all.Where(l => l.StartsWith("page <- ")).Select(l => l.Substring(8)).ToArray(),
                string.Join("\n", all.Where(l => !l.StartsWith("page <- "))));
    }
}
