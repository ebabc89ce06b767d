using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ProgramTests
{
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    private static int Run(string exe, string arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Here, exe), arguments) { UseShellExecute = false };
        using (Process process = Process.Start(start))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void OtherArgumentsExitTwo()
    {
        Assert.Equal(2, Run("LandaNex-Aluminyum-Cizim-Kurulum.exe", "x y z"));
        Assert.Equal(2, Run("LandaNex-Aluminyum-Cizim.exe", "x"));
    }
}
