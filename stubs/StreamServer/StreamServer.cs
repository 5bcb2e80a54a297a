// Stand-in for the HTTP-FLV live stream server that FLVParseDownloader records from.
// It listens on 127.0.0.1, answers any request (any method) with 200 and the bytes of one
// FLV file, paced by the tags' timestamps (or all at once), then closes the connection.
// Command line: mono StreamServer.exe PORT FILE [--all-at-once]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class StreamServer : IDisposable
{
    private readonly byte[] body;
    private readonly bool paced;
    private readonly TcpListener listener;
    private volatile bool stopped;

    public StreamServer(string flvPath, bool paced, int port = 0) : this(File.ReadAllBytes(flvPath), paced, port) { }

    public StreamServer(byte[] body, bool paced, int port = 0)
    {
        this.body = body;
        this.paced = paced;
        this.listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port { get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; } }

    public string Url { get { return "http://127.0.0.1:" + this.Port + "/live.flv"; } }

    public int Requests { get; private set; }

    public void Start()
    {
        this.listener.Start();
        new Thread(this.AcceptLoop) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        this.stopped = true;
        this.listener.Stop();
    }

    private void AcceptLoop()
    {
        while (!this.stopped)
        {
            TcpClient client;
            try { client = this.listener.AcceptTcpClient(); }
            catch { return; }
            this.Requests++;
            new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                ReadRequestHead(stream);
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: video/x-flv\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                if (!this.paced)
                {
                    stream.Write(this.body, 0, this.body.Length);
                    return;
                }
                this.WritePaced(stream);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private static void ReadRequestHead(Stream stream)
    {
        // Reads up to the blank line that ends the request head; the method and headers are not checked.
        int matched = 0;
        while (matched < 4)
        {
            int b = stream.ReadByte();
            if (b < 0) return;
            matched = (b == (matched % 2 == 0 ? '\r' : '\n')) ? matched + 1 : (b == '\r' ? 1 : 0);
        }
    }

    private void WritePaced(Stream stream)
    {
        // Sends the file header, then each tag (with the PreviousTagSize before it) when its
        // timestamp is due, counted from the first tag's timestamp.
        int position = Math.Min(9, this.body.Length);
        stream.Write(this.body, 0, position);
        DateTime start = DateTime.UtcNow;
        long first = -1;
        while (position < this.body.Length && !this.stopped)
        {
            int tagStart = position + 4;
            int next = this.body.Length;
            if (tagStart + 11 <= this.body.Length)
            {
                int dataSize = (this.body[tagStart + 1] << 16) | (this.body[tagStart + 2] << 8) | this.body[tagStart + 3];
                long timestamp = (this.body[tagStart + 4] << 16) | (this.body[tagStart + 5] << 8) | this.body[tagStart + 6] | (this.body[tagStart + 7] << 24);
                if (first < 0) first = timestamp;
                int wait = (int)(timestamp - first - (DateTime.UtcNow - start).TotalMilliseconds);
                if (wait > 0) Thread.Sleep(Math.Min(wait, 1000));
                next = Math.Min(this.body.Length, tagStart + 11 + dataSize);
            }
            stream.Write(this.body, position, next - position);
            stream.Flush();
            position = next;
        }
    }

    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: StreamServer.exe PORT FILE [--all-at-once]");
            Environment.Exit(2);
        }
        bool allAtOnce = args.Length > 2 && args[2] == "--all-at-once";
        using (var server = new StreamServer(args[1], !allAtOnce, int.Parse(args[0])))
        {
            server.Start();
            Console.WriteLine("serving " + args[1] + " at " + server.Url + " (Enter stops)");
            Console.ReadLine();
        }
    }
}
