using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class CoreHostTests
{
    private static readonly string Self = Environment.ProcessId.ToString();

    /// <summary>Starts the built CoreHost in the given folder, as a user would, and waits for it.</summary>
    private static int Run(string folder, params string[] args)
    {
        Process host = Start(folder, args);
        Assert.True(host.WaitForExit(120000));
        return host.ExitCode;
    }

    private static Process Start(string folder, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CoreHost.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.WorkingDirectory = folder;
        return Process.Start(start);
    }

    [Fact]
    public void BadCallsGetTheirOwnExitCodes()
    {
        Assert.Equal(2, Run(".", Self, "dotnet"));
        Assert.Equal(7, Run(".", "2147483647", "dotnet", "Debug"));
    }
}
