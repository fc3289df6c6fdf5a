/*
 * Drives a session against a loopback TCP listener that acts as the phone, checking the reply to
 * each request and the status reported when the connection ends or cannot start.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace AmazingKeyboard.Companion.Tests;

public class SessionTests
{
    /// <summary>
    /// This is the state after the a1 request: the first Wi-Fi is switched off and its duplicate is
    /// hidden.
    /// </summary>
    private const string State = """{"Wi-Fi":{"on":false},"Bluetooth":{"on":true}}""";
    private readonly BluetoothSession session = new();
    private readonly List<string> statuses = [];

    private Task RunAsync(string deviceId) {
        session.Status += statuses.Add;
        return session.RunAsync(deviceId, new ControlService());
    }

    [Fact]
    public async Task SwitchesRadiosForThePhoneUntilItCloses() {
        Environment.SetEnvironmentVariable("RADIOS", "Wi-Fi,Bluetooth,Wi-Fi");
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick a free port, and the stub reads the device id as host:port.
        Task run = RunAsync($"localhost:{((IPEndPoint)listener.LocalEndpoint).Port}");
        TcpClient phone = await listener.AcceptTcpClientAsync();
        StreamReader reader = new(phone.GetStream());
        StreamWriter writer = new(phone.GetStream()) { AutoFlush = true };
        // Skips pushed state lines and returns the first other line, which is the reply.
        async Task<string?> Ask(string request) {
            await writer.WriteLineAsync(request);
            string? reply;
            do reply = await reader.ReadLineAsync();
            while (reply!.StartsWith("""{"type":"state","""));
            return reply;
        }

        Assert.Equal("""{"type":"state","state":{"Wi-Fi":{"on":true},"Bluetooth":{"on":true}}}""", await reader.ReadLineAsync());
        Assert.Equal($$"""{"id":"a1","ok":true,"state":{{State}},"error":null}""", await Ask("""{"id":"a1","control":"Wi-Fi","on":false}"""));
        Assert.Equal($$"""{"id":null,"ok":false,"state":{{State}},"error":"Invalid JSON request."}""", await Ask("not json"));
        // A missing on fails deserialization, yet the reply still carries the id b2.
        Assert.Equal($$"""{"id":"b2","ok":false,"state":{{State}},"error":"Invalid JSON request."}""", await Ask("""{"id":"b2","control":"Wi-Fi"}"""));
        Assert.Equal($$"""{"id":"c3","ok":false,"state":{{State}},"error":"Unknown control: NFC."}""", await Ask("""{"id":"c3","control":"NFC","on":true}"""));
        // Closing the phone's end ends the run with a disconnect status.
        phone.Dispose();
        await run;
        Assert.Equal("Disconnected. Reconnect when the Android companion is ready.", statuses[^1]);
    }

    [Fact]
    public async Task EndsWhenWindowsCannotAccessTheDevice() {
        // An id with no colon makes the stub find no device.
        await RunAsync("no-port");
        Assert.Equal("Connection ended: Windows could not access this paired Bluetooth device.", statuses[^1]);
    }
}
