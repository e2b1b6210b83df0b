// Stand-in for the controlling server on port 5555 that commands the displays: it talks to the newest
// display that connects, prints what it sends, keeps the link with ALIVE every second and sends each
// line typed on standard input as a 20-byte command; "UCIM=<letter> <file>" and "UCVI=<letter> <file>" upload a file.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public class controller
{
    private static Socket display;
    private static object sending = new object();

    private static byte[] Command(string cmd)
    {
        return Encoding.ASCII.GetBytes(cmd.PadRight(20));
    }

    private static void Send(byte[] header, byte[] data)
    {
        lock (sending)
        {
            try
            {
                display.Send(header);
                if (data != null) display.Send(data);
            }
            catch (Exception e)
            {
                Console.WriteLine("not sent: " + e.Message);
            }
        }
    }

    private static void Read(Socket link)
    {
        byte[] buffer = new byte[4096];
        try
        {
            int n;
            while ((n = link.Receive(buffer)) > 0) Console.WriteLine(Encoding.ASCII.GetString(buffer, 0, n));
        }
        catch (Exception) { }
        Console.WriteLine("link closed");
    }

    public static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 5555);
        listener.Start();
        Thread accept = new Thread(() =>
        {
            while (true)
            {
                Socket link = listener.AcceptSocket();
                lock (sending) display = link;
                new Thread(() => Read(link)) { IsBackground = true }.Start();
            }
        });
        accept.IsBackground = true;
        accept.Start();
        Timer alive = new Timer(_ => { if (display != null) Send(Command("ALIVE"), null); }, null, 1000, 1000);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (display == null)
            {
                Console.WriteLine("no display connected");
            }
            else if ((line.StartsWith("UCIM=") || line.StartsWith("UCVI=")) && line.Length > 7)
            {
                byte[] data = File.ReadAllBytes(line.Substring(7));
                Send(Command(line.Substring(0, 6) + data.Length.ToString("D10")), data);
            }
            else
            {
                Send(Command(line), null);
            }
        }
        alive.Dispose();
    }
}
