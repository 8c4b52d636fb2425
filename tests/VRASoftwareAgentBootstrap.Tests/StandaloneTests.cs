/*
 * Launches the built bootstrap executable as a separate process with /standalone, through mono
 * when the test runs on Mono. It checks that the exit code is 0 and that the worker-finished line
 * comes after the service start line.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EvteTo.Darwin.BootstrapWin.Tests
{
public class StandaloneTests
{
    [Fact]
    public void StandaloneRunLogsTheWorkerFromStartToFinish()
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VRASoftwareAgentBootstrap.exe");
        bool mono = Type.GetType("Mono.Runtime") != null;
        ProcessStartInfo startInfo = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "/standalone");
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;

        using (Process process = Process.Start(startInfo))
        {
            // Reads all output before waiting, so a full redirected pipe cannot stall the child
            // process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(0, process.ExitCode);
            int started = output.IndexOf("Starting service.");
            Assert.True(started >= 0, output);
            Assert.True(output.IndexOf("Worker has finished.", started) > started, output);
        }
    }
}
}
