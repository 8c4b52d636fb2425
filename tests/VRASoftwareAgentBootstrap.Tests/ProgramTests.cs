/*
 * Runs the program's entry point in-process with argument sets that give no account, only a
 * username, both account choices, or /start with /localsystem, and checks that it returns 1 and
 * prints the /install usage line.
 */
using System;
using System.IO;
using Xunit;

namespace EvteTo.Darwin.BootstrapWin.Tests
{
public class ProgramTests
{
    [Theory]
    [InlineData(new object[] { new[] { "/install" } })]
    [InlineData(new object[] { new[] { "/install", "/username=admin" } })]
    [InlineData(new object[] { new[] { "/install", "/localsystem", "/username=admin", "/password=secret" } })]
    [InlineData(new object[] { new[] { "/start", "/localsystem" } })]
    public void InstallWithoutOneAccountPrintsUsageAndFails(string[] args)
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        object exitCode;
        try
        {
            // The entry point is static, so the target is null; args is wrapped so the whole array
            // is passed as one parameter.
            exitCode = typeof(ProjectInstaller).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            // Restores the real console even if the entry point throws, so later tests still write
            // to it.
            Console.SetOut(console);
        }

        Assert.Equal(1, exitCode);
        Assert.Contains("/install requires [ /username=username /password=password | /localsystem ]" + Environment.NewLine, output.ToString());
    }
}
}
