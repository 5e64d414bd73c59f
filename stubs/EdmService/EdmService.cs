// Stand-in for the EDM e-invoice (e-Arşiv) service: an HttpListener on 127.0.0.1:PORT that accepts a POSTed
// invoice, prints it, and answers 200 with a new document number; an empty or malformed one gets 400.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace EdmService
{
    public class EdmService
    {
        readonly HttpListener listener = new HttpListener();
        int number;
        public TextWriter Printed = Console.Out;

        public static void Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            new EdmService().Start(int.Parse(args[0]));
            Console.WriteLine($"EdmService listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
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
                    string answer;
                    try
                    {
                        var invoice = XElement.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                        answer = $"EAR{DateTime.Now.Year}{++number:D9}";
                        Printed.WriteLine($"e-Archive invoice {answer}:{Environment.NewLine}{invoice}");
                        Printed.Flush();
                    }
                    catch (XmlException e)
                    {
                        context.Response.StatusCode = 400;
                        answer = e.Message;
                    }
                    var body = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();
    }
}
