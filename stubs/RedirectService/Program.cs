// Plain stand-in for the redirect service that the plug-in posts its context to: for each POST it
// reads the store, patient and script ids of the posted context and answers {"url": ...}, an
// address on the portal given as its second argument, built from those ids.
// Usage: RedirectService [prefix, default http://127.0.0.1:8787/] [portal, default https://admin.pharmacy-portal.example]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8787/";
string portal = args.Length > 1 ? args[1] : "https://admin.pharmacy-portal.example";

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"redirect service: listening on {prefix}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
    JsonNode posted = JsonNode.Parse(reader.ReadToEnd());
    string store = posted?["Store"]?["Id"]?.ToString();
    string patient = posted?["Patient"]?["Id"]?.ToString();
    string script = posted?["Script"]?["ScriptNumber"]?.ToString();

    string url = $"{portal}/stores/{store}/patients/{patient}/scripts/{script}";
    Console.WriteLine($"redirect service: {context.Request.HttpMethod} store {store}, patient {patient}, script {script} -> {url}");

    byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { url }));
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}
