// A plain stand-in for the card-payment REST API server, which can't be had here. It is not that
// server: it keeps each transaction posted to it under its invoice so that a lookup or a void can
// find it, and answers only from what arrived. It listens on 127.0.0.1 only: http on the port
// (first argument, default 8500) and https on the port + 1 with a self-signed certificate made at
// start. A second argument holds every POST reply that many seconds after the transaction is kept,
// so that a caller sees a lost response and looks the invoice up.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

var port = args.Length > 0 ? int.Parse(args[0]) : 8500;
var delay = TimeSpan.FromSeconds(args.Length > 1 ? double.Parse(args[1]) : 0);
var kept = new ConcurrentDictionary<string, JsonNode>();

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, port);
    kestrel.Listen(IPAddress.Loopback, port + 1, listen => listen.UseHttps(SelfSignedCertificate()));
});
var app = builder.Build();

app.MapPost("/api/rest/v1/transactions/{kind}", async (string kind, HttpRequest request) =>
{
    if (kind != "sale" && kind != "authorization" && kind != "refund")
    {
        return Error(404, "no transaction type " + kind);
    }
    var body = await JsonNode.ParseAsync(request.Body);
    var invoice = body?["transaction"]?["invoice"]?.ToString();
    if (string.IsNullOrEmpty(invoice))
    {
        return Error(400, "transaction.invoice is missing");
    }
    kept[invoice] = body;
    await Task.Delay(delay);
    return Result(body);
});

app.MapGet("/api/rest/v1/transactions/invoice", (HttpRequest request) =>
{
    var invoice = request.Headers["Invoice"].ToString();
    return kept.TryGetValue(invoice, out var transaction) ? Result(transaction) : Error(404, "invoice " + invoice + " not found");
});

app.MapDelete("/api/rest/v1/transactions/invoice", (HttpRequest request) =>
{
    var invoice = request.Headers["Invoice"].ToString();
    return kept.TryRemove(invoice, out var transaction) ? Result(transaction) : Error(404, "invoice " + invoice + " not found");
});

app.Run();

// The answer's shape: the result array the library reads as result[0].
static IResult Result(JsonNode transaction) =>
    Results.Text(new JsonObject { ["result"] = new JsonArray(transaction.DeepClone()) }.ToJsonString(), "application/json");

// An error result. Its primary code is not one of the codes that make the library look the invoice up.
static IResult Error(int status, string why) =>
    Results.Text(new JsonObject { ["result"] = new JsonArray(new JsonObject { ["error"] = new JsonObject { ["primaryCode"] = 1500, ["longText"] = why } }) }.ToJsonString(), "application/json", statusCode: status);

static X509Certificate2 SelfSignedCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
}
