using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace S4RestAPI.Tests;

/// <summary>
///     Sending requests, the configuration they rest on, HTTP errors, invoice lookups and modes.
/// </summary>
public class RequestTests
{
    private const string SalePath = "api/rest/v1/transactions/sale";
    private const string InvoicePath = "api/rest/v1/transactions/invoice";
    private const string Sale = "{\"transaction\":{\"invoice\":\"INV1\"}}";
    private const string Kept = "{\"result\":[{\"transaction\":{\"invoice\":\"INV1\"}}]}";

    /// <summary>
    ///     Job 1: a POST sends its JSON body and headers, and the caller reads the answer.
    /// </summary>
    [Fact]
    public void PostSendsBodyAndHeadersAndReadsTheAnswer()
    {
        using var server = new LoopbackServer();
        server.Answer(SalePath, 200, Kept);
        var request = server.NewRequest(SalePath, S4Method.POST);
        request.SetHeader("AccessToken", "token-1");
        dynamic sale = new S4DynamicObject();
        sale.transaction = new S4DynamicObject();
        sale.transaction.invoice = "INV1";
        request.SetRequest(sale);

        var response = request.Process();

        Assert.Equal(200, response.GetHttpStatusCode());
        Assert.Equal("INV1", (string)response.GetResponse().result[0].transaction.invoice);
        Assert.Equal("Kestrel", (string)response.GetHeaders().Server);
        var arrived = Assert.Single(server.Arrived);
        Assert.Equal("POST", arrived.Method);
        Assert.Equal("INV1", (string)JObject.Parse(arrived.Body)["transaction"]["invoice"]);
        Assert.Equal("token-1", arrived.Headers["AccessToken"]);
        Assert.StartsWith("S4RestAPI .Net ", arrived.Headers["S4SDK"]);
    }

    /// <summary>
    ///     Job 2: GET and DELETE send no body.
    /// </summary>
    [Theory]
    [InlineData(S4Method.GET)]
    [InlineData(S4Method.DELETE)]
    public void GetAndDeleteSendNoBody(S4Method method)
    {
        using var server = new LoopbackServer();
        server.Answer(InvoicePath, 200, Kept);
        var request = server.NewRequest(InvoicePath, method);
        request.SetHeader("Invoice", "INV1");

        var response = request.Process();

        Assert.Equal("INV1", (string)response.GetResponse().result[0].transaction.invoice);
        var arrived = Assert.Single(server.Arrived);
        Assert.Equal(method.ToString(), arrived.Method);
        Assert.Equal("", arrived.Body);
        Assert.Equal("INV1", arrived.Headers["Invoice"]);
    }

    /// <summary>
    ///     Job 3: a missing setting gives an empty response with status 0 and an error in the log.
    /// </summary>
    [Theory]
    [InlineData("Host")]
    [InlineData("URLPath")]
    [InlineData("Method")]
    [InlineData("Mode")]
    public void MissingConfigGivesAnEmptyResponse(string missing)
    {
        var log = LoopbackServer.TempLog();
        var request = new S4Request();
        request.SetConfig("LogPath", log);
        if (missing != "Host") request.SetConfig("Host", "http://127.0.0.1");
        if (missing != "URLPath") request.SetConfig("URLPath", SalePath);
        if (missing != "Method") request.SetConfig("Method", S4Method.POST);
        if (missing != "Mode") request.SetConfig("Mode", S4Mode.COM_ENG);

        var response = request.Process();

        Assert.Equal(0, response.GetHttpStatusCode());
        Assert.Equal("", response.GetHttpError());
        Assert.Contains("[Error]S4Request: Process() - Error: Missing " + missing + " config", File.ReadAllText(log));
    }

    /// <summary>
    ///     An unknown config name is logged as a warning.
    /// </summary>
    [Fact]
    public void UnknownConfigNameLogsAWarning()
    {
        var log = LoopbackServer.TempLog();
        var request = new S4Request();
        request.SetConfig("LogPath", log);

        request.SetConfig("Colour", "blue");

        Assert.Contains("[Warning]S4Request: SetConfig() - Error: Invalid configuration name", File.ReadAllText(log));
    }

    /// <summary>
    ///     Job 4: a non-2xx answer keeps its status, reason phrase and body.
    /// </summary>
    [Fact]
    public void ErrorStatusKeepsReasonAndBody()
    {
        using var server = new LoopbackServer();
        server.Answer(InvoicePath, 404, "{\"result\":[{\"error\":{\"primaryCode\":1500}}]}");

        var response = server.NewRequest(InvoicePath, S4Method.GET).Process();

        Assert.Equal(404, response.GetHttpStatusCode());
        Assert.Equal("Not Found", response.GetHttpError());
        Assert.Equal(1500, (int)response.GetResponse().result[0].error.primaryCode);
    }

    /// <summary>
    ///     A server that refuses the connection gives status 0 and the exception text.
    /// </summary>
    [Fact]
    public void UnreachableServerGivesStatusZeroAndTheExceptionText()
    {
        // A port that is bound but never listens refuses every connection.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        using var server = new LoopbackServer();
        var request = server.NewRequest(InvoicePath, S4Method.GET);
        request.SetConfig("Port", ((IPEndPoint)socket.LocalEndPoint).Port.ToString());

        var response = request.Process();

        Assert.Equal(0, response.GetHttpStatusCode());
        Assert.NotEmpty(response.GetHttpError());
    }

    /// <summary>
    ///     Job 5: a sale answered 504, with a body that is not JSON, is looked up by its invoice, and the lookup's answer returned.
    /// </summary>
    [Fact]
    public void GatewayTimeoutOnASaleLooksTheInvoiceUp()
    {
        using var server = new LoopbackServer();
        server.Answer(SalePath, 504, "Gateway Timeout");
        server.Answer(InvoicePath, 200, Kept);
        var request = server.NewRequest(SalePath, S4Method.POST);
        request.SetRequest(Sale);

        var response = request.Process();

        Assert.Equal(200, response.GetHttpStatusCode());
        Assert.Equal("INV1", (string)response.GetResponse().result[0].transaction.invoice);
        Assert.False(response.GetRequiresAudit());
        Assert.Equal(2, server.Arrived.Count);
        Assert.Equal("GET", server.Arrived[1].Method);
        Assert.Equal("/" + InvoicePath, server.Arrived[1].Path);
        Assert.Equal("INV1", server.Arrived[1].Headers["Invoice"]);
    }

    /// <summary>
    ///     A listed error code on a refund is looked up; another code, or another path, is not.
    /// </summary>
    [Theory]
    [InlineData("api/rest/v1/transactions/refund", 200, "{\"result\":[{\"error\":{\"primaryCode\":9012}}]}", true)]
    [InlineData(SalePath, 400, "{\"result\":[{\"error\":{\"primaryCode\":1500}}]}", false)]
    [InlineData("api/rest/v1/transactions/void", 504, "{}", false)]
    public void OnlyCommunicationErrorsOnTransactionPathsAreLookedUp(string path, int status, string body, bool lookup)
    {
        using var server = new LoopbackServer();
        server.Answer(path, status, body);
        server.Answer(InvoicePath, 200, Kept);
        var request = server.NewRequest(path, S4Method.POST);
        request.SetRequest(Sale);

        request.Process();

        Assert.Equal(lookup ? 2 : 1, server.Arrived.Count);
    }

    /// <summary>
    ///     A timed-out sale is looked up at once: Timeout 1 and wait 0 stay when set to text.
    /// </summary>
    [Fact]
    public void TimeoutIsLookedUpAndNonIntegerSettingsKeepTheirValue()
    {
        using var server = new LoopbackServer();
        server.Answer(SalePath, 200, "{}", 3000);
        server.Answer(InvoicePath, 200, Kept);
        var request = server.NewRequest(SalePath, S4Method.POST);
        request.SetConfig("Timeout", "one");
        request.SetConfig("InvoiceLookupWaitTime", "three");
        request.SetRequest(Sale);
        var watch = Stopwatch.StartNew();

        var response = request.Process();

        Assert.InRange(watch.Elapsed.TotalSeconds, 0, 2.5);
        Assert.Equal("INV1", (string)response.GetResponse().result[0].transaction.invoice);
        Assert.Equal("/" + InvoicePath, server.Arrived[1].Path);
    }

    /// <summary>
    ///     A lookup that fails the same way flags the response for audit.
    /// </summary>
    [Fact]
    public void LookupThatFailsTooRequiresAudit()
    {
        using var server = new LoopbackServer();
        server.Answer(SalePath, 504, "{}");
        server.Answer(InvoicePath, 504, "{}");
        var request = server.NewRequest(SalePath, S4Method.POST);
        request.SetRequest(Sale);

        var response = request.Process();

        Assert.Equal(504, response.GetHttpStatusCode());
        Assert.True(response.GetRequiresAudit());
    }

    /// <summary>
    ///     Job 6: COM_ENG accepts a self-signed certificate, the other modes refuse it.
    /// </summary>
    [Theory]
    [InlineData(S4Mode.COM_ENG, 200)]
    [InlineData(S4Mode.HOST_DIRECT, 0)]
    public void OnlyComEngAcceptsASelfSignedCertificate(S4Mode mode, int status)
    {
        using var server = new LoopbackServer(https: true);
        server.Answer(InvoicePath, 200, Kept);
        var request = server.NewRequest(InvoicePath, S4Method.GET);
        request.SetConfig("Mode", mode);

        Assert.Equal(status, request.Process().GetHttpStatusCode());
    }
}
