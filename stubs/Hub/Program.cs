// Stand-in for the Azure Event Hubs and IoT Hub services, which can't be had here. It listens on the
// prefix given as its argument and prints each event that arrives, its path and body, answering 201.
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine($"Hub listening on {args[0]}");
while (true)
{
    var context = listener.GetContext();
    Console.WriteLine($"{context.Request.Url.AbsolutePath} {new StreamReader(context.Request.InputStream).ReadToEnd()}");
    context.Response.StatusCode = 201;
    context.Response.Close();
}
