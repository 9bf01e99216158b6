/*
 * Runs the CoreHost.dll built beside the tests as a separate dotnet process, passing a parent
 * process ID, a runner and a configuration or argument, then checks its exit code and what it
 * leaves behind. Runners are small sh scripts in fresh temp folders that write their output next
 * to themselves. The liveness checks read /proc, so these tests need Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class CoreHostTests
{
    private static readonly string Self = Environment.ProcessId.ToString();

    private static int Run(string folder, params string[] args)
    {
        Process host = Start(folder, args);
        // Project builds can be slow, so two minutes are allowed, and a timeout fails the test
        // instead of hanging it.
        Assert.True(host.WaitForExit(120000));
        return host.ExitCode;
    }

    private static Process Start(string folder, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet");
        // ArgumentList quotes each entry on its own, so an argument with spaces reaches the host
        // as one argument.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CoreHost.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.WorkingDirectory = folder;
        return Process.Start(start);
    }

    private static string Runner(string body)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "runner");
        // The script refers to itself as $0, so a file it writes to "$0.pids" or "$0.out" lands at
        // this path plus that suffix.
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static bool Alive(int pid)
    {
        try
        {
            string stat = File.ReadAllText("/proc/" + pid + "/stat");
            // The state letter comes after the last ')' and a space, because the command name in
            // parentheses may contain its own parentheses. A zombie counts as dead.
            return stat[stat.LastIndexOf(')') + 2] != 'Z';
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static bool Within(int milliseconds, Func<bool> condition)
    {
        // The condition is checked before each 100 ms sleep, so a true condition returns at once
        // and false comes back after about milliseconds plus 100.
        for (int waited = 0; !condition(); waited += 100)
        {
            if (waited > milliseconds)
            {
                return false;
            }
            System.Threading.Thread.Sleep(100);
        }
        return true;
    }

    [Fact]
    public void RunsTheProjectForTheWholeConfigurationAndReturnsItsExitCode()
    {
        string project = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(project, "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        File.WriteAllText(Path.Combine(project, "Program.cs"), "return 42;");
        // A configuration containing a space must stay one argument all the way to the output
        // folder name.
        Assert.Equal(42, Run(project, Self, "dotnet", "Two Words"));
        Assert.True(Directory.Exists(Path.Combine(project, "bin", "Two Words")));
    }

    [Fact]
    public void EndsTheChildWhenTheParentExits()
    {
        Process parent = Process.Start("sleep", "1");
        Process host = Start(".", parent.Id.ToString(), Runner("exec sleep 60"), "Debug");
        parent.WaitForExit();
        Assert.True(host.WaitForExit(5000));
        Assert.Equal(137, host.ExitCode);
    }

    [Fact]
    public void EndsTheChildAndItsChildrenWhenCoreHostDies()
    {
        // The newline that echo writes after both IDs shows the file is complete.
        string runner = Runner("sleep 1; sleep 60 & echo $$ $! > \"$0.pids\"; wait");
        Process host = Start(".", Self, runner, "Debug");
        Assert.True(Within(10000, () => File.Exists(runner + ".pids") && File.ReadAllText(runner + ".pids").EndsWith("\n")));
        host.Kill();
        // The last item keeps its newline, which int.Parse accepts as trailing white space.
        foreach (string pid in File.ReadAllText(runner + ".pids").Split(' '))
        {
            Assert.True(Within(5000, () => !Alive(int.Parse(pid))));
        }
    }

    [Fact]
    public void PassesTheArgumentWhole()
    {
        string argument = @"a ""b c"" d\e\\""f\ g\\";
        // printf %s writes the third positional argument with no escape handling and no added
        // newline.
        string runner = Runner("printf %s \"$3\" > \"$0.out\"");
        Assert.Equal(0, Run(".", Self, runner, argument));
        Assert.Equal(argument, File.ReadAllText(runner + ".out"));
    }

    [Fact]
    public void BadCallsGetTheirOwnExitCodes()
    {
        Assert.Equal(2, Run(".", Self, "dotnet"));
        // 2147483647 is above any Linux process ID, so this parent does not exist.
        Assert.Equal(7, Run(".", "2147483647", "dotnet", "Debug"));
        Assert.Equal(7, Run(".", Self, "/no/such/runner", "Debug"));
    }
}
