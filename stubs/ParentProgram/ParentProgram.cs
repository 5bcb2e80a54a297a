// Stand-in for the parent program that starts FLVParseDownloader and talks to it through Tracer.
// It starts the program (beside this .exe) under mono with "--compress --worker-count <own pid> --debug"
// and the given options, prints and answers each notice (the text the program sends), sends a stop request on Enter or after
// --stop-after SECONDS (--short-stop sends the short-wait one), and prints the program's exit code.
// Command line: mono ParentProgram.exe [--stop-after SECONDS] [--short-stop] PROGRAM-OPTIONS...
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

internal static class ParentProgram
{
    private static int Main(string[] args)
    {
        int stopAfter = 0;
        bool shortStop = false;
        List<string> options = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--stop-after" && i + 1 < args.Length) stopAfter = int.Parse(args[++i]);
            else if (args[i] == "--short-stop") shortStop = true;
            else options.Add(args[i].IndexOf(' ') >= 0 ? "\"" + args[i] + "\"" : args[i]);
        }

        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FLVParseDownloader.exe");
        string arguments = "\"" + exe + "\" --compress --worker-count " + Process.GetCurrentProcess().Id + " --debug " + string.Join(" ", options);
        Console.WriteLine("parent: mono " + arguments);
        Tracer.IsEnabled();
        Process child = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false });

        Tracer.Receive(child.Id, delegate(string notice)
        {
            Console.WriteLine("parent: notice from {0}: {1}", child.Id, notice);
            return "ok";
        });

        Thread stopper = new Thread(delegate()
        {
            if (stopAfter > 0) Thread.Sleep(stopAfter * 1000);
            else if (Console.ReadLine() == null) return;
            string stop = StopRequest(shortStop ? -1150863381 : -1150863395);
            Console.WriteLine("parent: sending stop request " + stop);
            string reply;
            Tracer.TrySend(child.Id, stop, out reply);
        });
        stopper.IsBackground = true;
        stopper.Start();

        child.WaitForExit();
        Console.WriteLine("parent: exit code " + child.ExitCode);
        return child.ExitCode;
    }

    // A stop request as the program parses a message: "pid$thread$name", the name being the
    // program's own stop request name.
    internal static string StopRequest(int nameId)
    {
        return Process.GetCurrentProcess().Id + "$" + Thread.CurrentThread.ManagedThreadId + "$" + ResourceStrings.GetString(nameId);
    }
}
