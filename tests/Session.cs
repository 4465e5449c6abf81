/*
 * Runs each script in a separate example process; the assembly attribute makes the tests run one
 * at a time.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the example as a user does: commands on standard input, its output back.</summary>
internal static class Session
{
    internal static string Run(string script, string plugin = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "Example.dll"));
        if (plugin != null) start.ArgumentList.Add(plugin);
        using Process p = Process.Start(start);
        p.StandardInput.Write(script);
        // Closing standard input ends the script for the example, and the output is read in full
        // before WaitForExit.
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }
}
