// Stand-in for the maker's licence server, which cannot be had here: it answers every request,
// confirmation or activation alike, with 403 and the refusal as text. Nothing is ever confirmed.
//   LicenseServer http://localhost:8731/
using System;
using System.Net;
using System.Text;
using System.Threading;

public static class LicenseServer
{
    public const string Refusal = "The licence server refuses the request.";

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: LicenseServer <prefix, such as http://localhost:8731/>");
            return 2;
        }
        Start(args[0]);
        Console.WriteLine("Refusing every request at " + args[0]);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(Refusal);
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // stopped, or the caller went away
                }
            }
        }) { IsBackground = true }.Start();
        return listener;
    }
}
