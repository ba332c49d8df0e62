// Stand-in for the Selvodor licence server (TORDAVAN_LICENSE_URL), which cannot be had here.
// It refuses everything: every activation, refresh, deactivation and key request gets HTTP 404
// {"code":"unknown_key","message":"..."}, so no licence is ever granted and the runway never starts.
// Usage: dotnet run --project stubs/LicenseServer -- http://127.0.0.1:5171/
using System.Net;
using System.Text;

if (args.Length != 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out var address)
    || address.Scheme != Uri.UriSchemeHttp || !IsLoopback(address.Host))
{
    Console.Error.WriteLine("usage: LicenseServer http://127.0.0.1:<port>/  (a loopback address)");
    return 2;
}

using var listener = new HttpListener();
listener.Prefixes.Add(address.GetLeftPart(UriPartial.Authority) + "/");
listener.Start();
Console.WriteLine($"Stand-in licence server on {address}: refusing every request. Ctrl+C ends it.");
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };

var body = Encoding.UTF8.GetBytes(
    """{"code":"unknown_key","message":"This stand-in licence server knows no licence key."}""");
while (listener.IsListening)
{
    HttpListenerContext context;
    try
    {
        context = await listener.GetContextAsync();
    }
    catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
    {
        break;
    }

    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.PathAndQuery} -> 404 unknown_key");
    context.Response.StatusCode = 404;
    context.Response.ContentType = "application/json";
    context.Response.ContentLength64 = body.Length;
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}

return 0;

static bool IsLoopback(string host) =>
    host == "localhost" || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));
