// Stand-in for the ZalneRex licence server, which cannot be had here. It listens on 127.0.0.1
// and answers every call (POST /api/devices/redeem and /api/devices/validate) with a refusal:
// 403 and a JSON message. No code, token or setting makes it accept.
using System.Net;
using System.Text;

namespace ZalneRex.Stubs;

public static class LicenseServer
{
    public const string Refusal = "The ZalneRex licence stand-in accepts no pairing code and no device licence.";

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using HttpListener listener = Start(port);
        Console.WriteLine($"Licence stand-in refusing every call on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                byte[] body = Encoding.UTF8.GetBytes($"{{\"Message\":\"{Refusal}\"}}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }
}
