using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Loopback-only HTTP server for the app page and its icon; it serves from a background thread while
/// the WinForms message loop runs, and asks the licence check again on every request.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly byte[] html;
    private readonly byte[] icon;
    private readonly Func<bool> active;

    /// <summary>
    /// Binds 127.0.0.1 only; a port that is already taken throws SocketException from here.
    /// </summary>
    internal LocalServer(int port, byte[] html, byte[] icon, Func<bool> active)
    {
        this.html = html; this.icon = icon; this.active = active;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Url = "http://127.0.0.1:" + port + "/";
        new Thread(Accept) { IsBackground = true }.Start();
    }

    internal string Url { get; }

    private void Accept()
    {
        while (true)
        {
            TcpClient client;
            // Dispose stops the listener, which ends a pending accept with an exception.
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(state => Serve(client));
        }
    }

    /// <summary>
    /// Answers one request and closes the connection: GET / the page, GET /favicon.ico the icon,
    /// anything else 404, and 403 for everything while the licence is not active.
    /// </summary>
    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 10000;
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                // The headers are read to the blank line so that closing does not reset the
                // connection before the browser has read the answer.
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                string path = request.Length == 3 && request[0] == "GET" ? request[1] : null;
                if (!active()) { Answer(stream, "403 Forbidden", "text/plain", new byte[0]); }
                else if (path == "/") { Answer(stream, "200 OK", "text/html; charset=utf-8", html); }
                else if (path == "/favicon.ico") { Answer(stream, "200 OK", "image/x-icon", icon); }
                else { Answer(stream, "404 Not Found", "text/plain", new byte[0]); }
            }
            catch (IOException) { }
        }
    }

    private static void Answer(Stream stream, string status, string type, byte[] body)
    {
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
    }

    public void Dispose()
    {
        listener.Stop();
    }
}
