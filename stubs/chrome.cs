// Stand-in for Chrome, for running the program on Linux: an executable whose file version is 117,
// so that Program.Browser accepts it, and which replaces itself with Debian's chromium through
// execv, keeping its process id and handing on its arguments.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyFileVersion("117.0.0.0")]
[assembly: AssemblyVersion("117.0.0.0")]

internal static class Chrome
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execv(string path, string[] argv);

    private static int Main(string[] args)
    {
        string[] argv = new string[args.Length + 5];
        argv[0] = "/usr/bin/chromium";
        args.CopyTo(argv, 1);
        // Run as root, without a network: no sandbox, no background connections.
        argv[args.Length + 1] = "--no-sandbox";
        argv[args.Length + 2] = "--disable-background-networking";
        argv[args.Length + 3] = "--disable-component-update";
        execv(argv[0], argv);
        Console.Error.WriteLine("chrome stand-in: cannot start " + argv[0] + " (errno " + Marshal.GetLastWin32Error() + ")");
        return 1;
    }
}
