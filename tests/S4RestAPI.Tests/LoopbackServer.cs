using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace S4RestAPI.Tests;

/// <summary>
///     What arrived at the server in one request.
/// </summary>
internal sealed record Received(string Method, string Path, Dictionary<string, string> Headers, string Body);

/// <summary>
///     A server on 127.0.0.1 for one test: it answers each path with the status, body and delay
///     that the test set (404 for any other path) and records what arrived.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly WebApplication _app;
    private readonly Dictionary<string, (int Status, string Body, int Delay)> _answers = new();

    /// <summary>
    ///     Every request that arrived, in order.
    /// </summary>
    public readonly List<Received> Arrived = new();

    /// <summary>
    ///     Scheme and address, as the Host config takes them.
    /// </summary>
    public readonly string Host;

    /// <summary>
    ///     The port the server got.
    /// </summary>
    public readonly string Port;

    /// <summary>
    ///     Starts the server, over https with a self-signed certificate when asked.
    /// </summary>
    public LoopbackServer(bool https = false)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
        {
            if (https)
            {
                using var key = RSA.Create(2048);
                using var certificate = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                listen.UseHttps(X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null));
            }
        }));
        _app = builder.Build();
        _app.Run(async context =>
        {
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            var headers = context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase);
            lock (Arrived)
            {
                Arrived.Add(new Received(context.Request.Method, context.Request.Path, headers, body));
            }
            var answer = _answers.GetValueOrDefault(context.Request.Path, (Status: 404, Body: "{}", Delay: 0));
            await Task.Delay(answer.Delay, context.RequestAborted);
            context.Response.StatusCode = answer.Status;
            await context.Response.WriteAsync(answer.Body);
        });
        _app.StartAsync().GetAwaiter().GetResult();
        var address = new Uri(_app.Urls.First());
        Host = address.Scheme + "://127.0.0.1";
        Port = address.Port.ToString();
    }

    /// <summary>
    ///     Sets what the server answers on a path: status, body and a delay in milliseconds.
    /// </summary>
    public void Answer(string path, int status, string body, int delay = 0)
    {
        _answers["/" + path] = (status, body, delay);
    }

    /// <summary>
    ///     A request configured for this server as a caller would, with a short timeout, no wait
    ///     before an invoice lookup, and its log in the temp folder.
    /// </summary>
    public S4Request NewRequest(string path, S4Method method, string logPath = null)
    {
        var request = new S4Request();
        request.SetConfig("LogPath", logPath ?? TempLog());
        request.SetConfig("Host", Host);
        request.SetConfig("Port", Port);
        request.SetConfig("URLPath", path);
        request.SetConfig("Mode", S4Mode.COM_ENG);
        request.SetConfig("Method", method);
        request.SetConfig("Timeout", "1");
        request.SetConfig("InvoiceLookupWaitTime", "0");
        return request;
    }

    /// <summary>
    ///     A new log path in the temp folder.
    /// </summary>
    public static string TempLog()
    {
        return Path.Combine(Path.GetTempPath(), "S4RestAPI.Tests." + Guid.NewGuid().ToString("N") + ".log");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
