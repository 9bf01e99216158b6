/*
 * Runs a command as a child process inside a Windows job object and keeps it alive only while a
 * given parent process is alive. Main checks the arguments, opens the parent, creates the job,
 * sets its extended limit structure and starts the child. It then assigns the child to the job and
 * polls until the child exits or the parent dies. The return value is a small error code, or the
 * child's own exit code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

internal class CoreHost
{
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, EntryPoint="CreateJobObject")]
    private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

    [DllImport("kernel32.dll", EntryPoint="SetInformationJobObject")]
    private static extern bool SetInformationJobObject(IntPtr job, int infoClass, IntPtr info, uint length);

    [DllImport("kernel32.dll", EntryPoint="AssignProcessToJobObject")]
    private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    [DllImport("kernel32.dll", EntryPoint="CloseHandle")]
    private static extern bool CloseHandle(IntPtr handle);

    private static int Main(string[] args)
    {
        // Expects exactly three arguments: the parent's process id, the executable to start, and
        // the text passed after "run -c".
        if (args.Length != 3)
        {
            return 2;
        }

        IntPtr job = IntPtr.Zero;
        IntPtr infoPtr = IntPtr.Zero;
        Process child = null;

        try
        {
            // A missing or unparsable process id throws here, so it ends in the catch and returns
            // 7.
            Process parent = Process.GetProcessById(int.Parse(args[0]));
            if (parent.HasExited)
            {
                return 3;
            }

            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero)
            {
                return 4;
            }

            ExtendedLimit limit = new ExtendedLimit();
            limit.Basic.Flags = 0x00002000;
            // The struct is copied into unmanaged memory, and its marshalled size is passed as the
            // buffer length; the buffer is freed in finally.
            int size = Marshal.SizeOf(typeof(ExtendedLimit));
            infoPtr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(limit, infoPtr, false);
            if (!SetInformationJobObject(job, 9, infoPtr, (uint)size))
            {
                return 5;
            }

            // The script text is quoted as one argument, so spaces and quotes inside it reach the
            // child intact.
            ProcessStartInfo start = new ProcessStartInfo(args[1], "run -c " + QuoteArgument(args[2]));
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            child = Process.Start(start);
            // If the child cannot be put in the job, it is killed on a best-effort basis and 6 is
            // returned.
            if (!AssignProcessToJobObject(job, child.Handle))
            {
                try
                {
                    child.Kill();
                }
                catch
                {
                }
                return 6;
            }

            // Both redirected pipes are read asynchronously so the child cannot block on a full
            // pipe buffer; no handlers are attached, so the lines are discarded.
            child.BeginOutputReadLine();
            child.BeginErrorReadLine();

            // Polls every 200 ms; if the parent has exited, the child is killed and the loop
            // stops.
            while (!child.WaitForExit(200))
            {
                if (parent.HasExited)
                {
                    child.Kill();
                    break;
                }
            }

            // The unbounded wait lets the asynchronous readers finish before ExitCode is read.
            child.WaitForExit();
            return child.ExitCode;
        }
        catch
        {
            return 7;
        }
        finally
        {
            // This runs on every return path, including the early error codes.
            if (infoPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(infoPtr);
            }
            if (job != IntPtr.Zero)
            {
                CloseHandle(job);
            }
        }
    }

    /// <summary>
    /// Applies Windows command-line quoting: backslashes before a quote are doubled and one more is
    /// added, other backslashes stay as they are, and null becomes "". For example, a\"b becomes
    /// "a\\\"b".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        StringBuilder builder = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value ?? string.Empty)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }
            if (ch == '"')
            {
                builder.Append('\\', backslashes * 2 + 1);
                builder.Append('"');
            }
            else
            {
                builder.Append('\\', backslashes);
                builder.Append(ch);
            }
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote: dir\ becomes
        // "dir\\".
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// Field order and widths must match the native layout, because the struct is marshalled
    /// sequentially into the job API.
    /// </summary>
    private struct BasicLimit
    {
        public long ProcessTime;
        public long JobTime;
        public uint Flags;
        public UIntPtr Minimum;
        public UIntPtr Maximum;
        public uint Active;
        public UIntPtr Affinity;
        public uint Priority;
        public uint Scheduling;
    }

    private struct ExtendedLimit
    {
        public BasicLimit Basic;
        public IoCounters Io;
        public UIntPtr ProcessMemory;
        public UIntPtr JobMemory;
        public UIntPtr PeakProcessMemory;
        public UIntPtr PeakJobMemory;
    }

    private struct IoCounters
    {
        public ulong ReadOperations;
        public ulong WriteOperations;
        public ulong OtherOperations;
        public ulong ReadBytes;
        public ulong WriteBytes;
        public ulong OtherBytes;
    }
}
