// Stand-in for the ticket service at BasicAuthenticatedHttpClient.URLs.AutoTicketSubmit, which can't be
// reached from here. Listens on the prefix given as its argument, prints each POST with its path, ApiKey
// header and body, and answers 401 when the ApiKey header is missing or empty, else 200.
using System;
using System.IO;
using System.Net;

class TicketService
{
    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("Ticket service stand-in listening on " + args[0]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string apiKey = context.Request.Headers["ApiKey"];
            if (context.Request.HttpMethod == "POST")
                Console.WriteLine(context.Request.Url.AbsolutePath + " ApiKey=" + apiKey + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
            context.Response.StatusCode = string.IsNullOrEmpty(apiKey) ? 401 : 200;
            context.Response.Close();
        }
    }
}
