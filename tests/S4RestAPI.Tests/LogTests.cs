using System;
using System.IO;
using Xunit;

namespace S4RestAPI.Tests;

/// <summary>
///     The log file: request and response lines, masking, verbosity, LogEnabled and the daily roll.
/// </summary>
public class LogTests
{
    private const string SalePath = "api/rest/v1/transactions/sale";

    /// <summary>
    ///     Job 8: the request and response are logged with sensitive fields, the token, card numbers
    ///     and track data masked.
    /// </summary>
    [Fact]
    public void RequestAndResponseAreLoggedMasked()
    {
        using var server = new LoopbackServer();
        server.Answer(SalePath, 200, "{\"result\":[{\"customer\":{\"lastName\":\"Lovelace\"}}]}");
        var log = LoopbackServer.TempLog();
        var request = server.NewRequest(SalePath, S4Method.POST, log);
        request.SetHeader("AccessToken", "ABCDEFGHsecrijklmnopqrst");
        request.SetRequest("{\"customer\":{\"lastName\":\"Lovelace\"}," +
            "\"note\":\"4111111111111111 %B4111111111111111^DOE/JOHN^2512101? ;4111111111111111=2512101?\"}");

        request.Process();

        var text = File.ReadAllText(log);
        Assert.Contains("[Info]SimpleHttpClient: Request:", text);
        Assert.Contains("[Info]SimpleHttpClient: Response:", text);
        Assert.Contains("AccessToken: ABCDEFGHxxxxijklmnopqrst", text);
        Assert.DoesNotContain("Lovelace", text);
        Assert.Contains("\"note\": \"xxxxxxxxxxxxxxxx xxx", text);
        Assert.DoesNotContain("4111", text);
        Assert.DoesNotContain("DOE/JOHN", text);
        Assert.DoesNotContain("2512101", text);
    }

    /// <summary>
    ///     Lines below LogVerbosity are not written.
    /// </summary>
    [Fact]
    public void LogVerbosityDropsLowerLevels()
    {
        var log = LoopbackServer.TempLog();
        var request = new S4Request();
        request.SetConfig("LogPath", log);
        request.SetConfig("LogVerbosity", S4LogVerbosity.Error);

        request.SetConfig("Colour", "blue");
        request.Process();

        var text = File.ReadAllText(log);
        Assert.Contains("Missing Host config", text);
        Assert.DoesNotContain("Invalid configuration name", text);
    }

    /// <summary>
    ///     LogEnabled N writes no log file.
    /// </summary>
    [Fact]
    public void LogEnabledNWritesNoLog()
    {
        var log = LoopbackServer.TempLog();
        var request = new S4Request();
        request.SetConfig("LogPath", log);
        request.SetConfig("LogEnabled", "N");

        request.Process();

        Assert.False(File.Exists(log));
    }

    /// <summary>
    ///     A log whose .dat day is not today is moved to LogPath.day and a new one begun.
    /// </summary>
    [Fact]
    public void LogOfAnotherDayIsRolled()
    {
        var log = LoopbackServer.TempLog();
        File.WriteAllText(log, "yesterday\n");
        File.WriteAllText(log + ".dat", "0");
        var request = new S4Request();
        request.SetConfig("LogPath", log);

        request.Process();

        Assert.Contains("yesterday", File.ReadAllText(log + "." + DateTime.Today.Day));
        Assert.DoesNotContain("yesterday", File.ReadAllText(log));
        Assert.Contains("Missing Host config", File.ReadAllText(log));
    }
}
