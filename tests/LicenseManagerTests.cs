/*
 * Calls LicenseManager's static helpers directly: JSON escaping and extraction, RSA signature
 * checks, hardware IDs, raw HTTP and the saved session file. FreePort is shared with the form
 * tests to find a port where nothing listens.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using InputEnhancer;
using Xunit;

public class LicenseManagerTests
{
    [Fact]
    public void JsonStringsRoundTripAndAMissingKeyIsNull()
    {
        // Covers a quote, a backslash, a newline and non-ASCII letters, each of which EscapeJson
        // must encode so that ExtractJsonString gives it back.
        string text = "a \"quoted\" C:\\path\nnext line, ação";
        string json = "{\"msg\":\"" + LicenseManager.EscapeJson(text) + "\"}";
        Assert.Equal(text, LicenseManager.ExtractJsonString(json, "msg"));
        // A missing key, an empty string and null all give null rather than throwing.
        Assert.Null(LicenseManager.ExtractJsonString(json, "error"));
        Assert.Null(LicenseManager.ExtractJsonString("", "msg"));
        Assert.Null(LicenseManager.ExtractJsonString(null, "msg"));
    }

    [Fact]
    public void SignaturesThatAreNotTheServersAreRefused()
    {
        string hwid = LicenseManager.GetHardwareId();
        // The fixed seed 7 makes the forged bytes the same on every run. At 256 bytes, the data
        // has the length of a 2048-bit RSA signature.
        byte[] forged = new byte[256];
        new Random(7).NextBytes(forged);
        Assert.False(LicenseManager.VerifyRsaSignature("ana", hwid, ""));
        Assert.False(LicenseManager.VerifyRsaSignature("ana", hwid, null));
        Assert.False(LicenseManager.VerifyRsaSignature("ana", hwid, "not base64!"));
        Assert.False(LicenseManager.VerifyRsaSignature("ana", hwid, Convert.ToBase64String(forged)));
    }

    [Fact]
    public void HardwareIdIsStableAndTheShortFormComesFromIt()
    {
        string id = LicenseManager.GetHardwareId();
        Assert.Equal(id, LicenseManager.GetHardwareId());
        Assert.StartsWith(LicenseManager.GetShortHwid(), id);
        Assert.True(LicenseManager.GetShortHwid().Length < id.Length);
    }

    [Fact]
    public void NoReplyGivesCodeZero()
    {
        int code;
        // With nothing listening, the result is null and the status code comes back as 0.
        Assert.Null(LicenseManager.HttpRequest("POST", "http://localhost:" + FreePort() + "/api/auth/login", "{}", 2000, out code));
        Assert.Equal(0, code);
    }

    [Fact]
    public void SavedSessionHoldsTheThreeValues()
    {
        // Mono takes the application-data folder from XDG_CONFIG_HOME.
        string appData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        // The quote in the hwid checks that the saved file escapes its values.
        LicenseManager.SaveLocalSession("ana", "HW\"ID", "c2ln");
        string saved = File.ReadAllText(Path.Combine(appData, "InputEnhancer", "session.json"));
        Assert.Equal("ana", LicenseManager.ExtractJsonString(saved, "username"));
        Assert.Equal("HW\"ID", LicenseManager.ExtractJsonString(saved, "hwid"));
        Assert.Equal("c2ln", LicenseManager.ExtractJsonString(saved, "signature"));
    }

    /// <summary>
    /// Binding port 0 lets the OS pick an unused loopback port, which is read and then released.
    /// </summary>
    internal static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
