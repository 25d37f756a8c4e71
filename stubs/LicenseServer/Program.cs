// Stand-in for the licence server that LicenseClient calls, for runs and tests on this machine.
// It always refuses, as the server answers an unknown key: no licence (activate, validate, deactivate),
// no update offer (updates/check); a trial ping is acknowledged and grants nothing. It makes no key and
// signs nothing. Usage: LicenseServer <port>   (listens on http://127.0.0.1:<port>/)
using System.Net;
using System.Text;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5077;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Licence server stand-in (always refuses) on http://127.0.0.1:{port}/");

// The error envelope LicenseClient reads: { "error": code, "message": text }.
byte[] unknownKey = Encoding.UTF8.GetBytes("""{"error":"invalid_key","message":"Unknown licence key."}""");
while (true)
{
    var context = await listener.GetContextAsync();
    context.Request.InputStream.CopyTo(Stream.Null);
    var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
    var response = context.Response;
    if (context.Request.HttpMethod != "POST")
        response.StatusCode = 405;
    else if (path == "/api/v1/trials/ping")
        response.StatusCode = 204;
    else if (path is "/api/v1/licenses/activate" or "/api/v1/licenses/validate" or "/api/v1/licenses/deactivate"
             or "/api/v1/updates/check")
    {
        response.StatusCode = 404;
        response.ContentType = "application/json";
        response.OutputStream.Write(unknownKey);
    }
    else
        response.StatusCode = 404;
    response.Close();
}
