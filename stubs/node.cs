/*
 * Stand-in for the bundled Windows node.exe, built into app.zip off Windows: it replaces itself with
 * the machine's node and the same arguments, so the server's output, exit code and a kill reach
 * the real Node.js. It returns only when node can't be started.
 */
using System;
using System.Runtime.InteropServices;

class Node
{
    [DllImport("libc", SetLastError = true)]
    static extern int execvp(string file, string[] argv);

    static int Main(string[] args)
    {
        string[] argv = new string[args.Length + 2];
        argv[0] = "node";
        args.CopyTo(argv, 1);
        execvp("node", argv);
        Console.Error.WriteLine("node: " + Marshal.GetLastWin32Error());
        return 127;
    }
}
