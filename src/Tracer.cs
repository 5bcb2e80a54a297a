using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

// The link between a parent program and the processes it starts. Each process has a mailbox folder
// <temp>/tracer/<pid>. A message is one file "<sender pid>.<id>.msg" in the receiver's mailbox
// (written whole, then renamed); the receiver answers with "<sender pid>.<id>.reply" beside it.
internal static class Tracer
{
    // How long TrySend waits for the reply.
    private const int ReplyWaitMilliseconds = 5000;
    private const int PollMilliseconds = 50;

    private static string GetRoot()
    {
        return Path.Combine(Path.GetTempPath(), "tracer");
    }

    private static string GetMailbox(int pid)
    {
        return Path.Combine(GetRoot(), pid.ToString(CultureInfo.InvariantCulture));
    }

    internal static bool IsEnabled()
    {
        try
        {
            Directory.CreateDirectory(GetRoot());
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Sends message to pid's mailbox and waits for its reply; false when pid has no mailbox or no
    // reply comes in time.
    internal static bool TrySendMessage(int pid, ProcessIdentity message, out string reply)
    {
        return TrySend(pid, message.Serialize(), out reply);
    }

    // Sends one text as a message file to pid's mailbox and waits for the reply beside it.
    internal static bool TrySend(int pid, string text, out string reply)
    {
        reply = null;
        string mailbox = GetMailbox(pid);
        if (!Directory.Exists(mailbox)) return false;

        string basePath = Path.Combine(mailbox, Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "." + Guid.NewGuid().ToString("N"));
        WriteWhole(basePath + ".msg", text);
        string replyPath = basePath + ".reply";
        for (int waited = 0; waited < ReplyWaitMilliseconds; waited += PollMilliseconds)
        {
            if (File.Exists(replyPath))
            {
                reply = ReadText(replyPath);
                File.Delete(replyPath);
                return true;
            }
            Thread.Sleep(PollMilliseconds);
        }

        // Nobody took the message: it is withdrawn.
        try { File.Delete(basePath + ".msg"); }
        catch { }
        return false;
    }

    // Makes the own mailbox and passes each message from pid to handler on a background thread; the
    // handler's return is the reply. Messages from other processes are left alone.
    internal static void ReceiveMessages(int pid, Func<ProcessIdentity, string> handler)
    {
        Receive(pid, text => handler(new ProcessIdentity(text)));
    }

    // The same for the message texts as they were sent.
    internal static void Receive(int pid, Func<string, string> handler)
    {
        string mailbox = GetMailbox(Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(mailbox);
        string pattern = pid.ToString(CultureInfo.InvariantCulture) + ".*.msg";

        Thread watcher = new Thread(delegate()
        {
            while (true)
            {
                try
                {
                    foreach (string path in Directory.GetFiles(mailbox, pattern))
                    {
                        string basePath = path.Substring(0, path.Length - 4);
                        string workPath = basePath + ".work";
                        try { File.Move(path, workPath); }
                        catch { continue; }

                        string text = ReadText(workPath);
                        string reply = null;
                        try { reply = handler(text); }
                        catch { }
                        WriteWhole(basePath + ".reply", reply);
                        File.Delete(workPath);
                    }
                }
                catch { }
                Thread.Sleep(PollMilliseconds);
            }
        });
        watcher.IsBackground = true;
        watcher.Start();
    }

    private static void WriteWhole(string path, string text)
    {
        string temporaryPath = path + ".tmp";
        using (ResourceHandle handle = new ResourceHandle(temporaryPath, "w"))
        {
            handle.Open();
            handle.WriteText(text);
        }
        File.Move(temporaryPath, path);
    }

    private static string ReadText(string path)
    {
        using (ResourceHandle handle = new ResourceHandle(path))
        {
            return handle.TryOpen() ? handle.ReadText() : null;
        }
    }
}
