// Stand-in for the publisher's activation service, which can't be had here. It listens on
// the loopback address that activationEndpoint names in src/licence.config.json and refuses
// every activation with 403 and a French error message. It never issues a licence.
using System.Net;
using System.Text.Json;

var configPath = args.Length > 0 ? args[0] : Path.Combine("src", "licence.config.json");
using var config = JsonDocument.Parse(File.ReadAllText(configPath));
var endpoint = new Uri(config.RootElement.GetProperty("activationEndpoint").GetString()!);
var refusal = JsonSerializer.SerializeToUtf8Bytes(new { error = "Ce service d’activation de remplacement n’active aucune licence." });
using var listener = new HttpListener();
listener.Prefixes.Add(endpoint.GetLeftPart(UriPartial.Authority) + "/");
listener.Start();
Console.WriteLine($"Service d’activation de remplacement sur {endpoint} : toute activation est refusée.");
while (true)
{
    var context = await listener.GetContextAsync();
    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
    context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.OutputStream.WriteAsync(refusal);
    context.Response.Close();
}
