/*
 * Connects to a paired Bluetooth device over RFCOMM with a fixed service UUID and exchanges
 * newline-delimited JSON with it. RunAsync finds the device and its single matching service, opens
 * an encrypted socket and sends an initial state snapshot. It then runs a request reader and a
 * three-second state reporter side by side until either one ends. Both loops write through
 * WriteAsync, whose semaphore keeps whole messages from interleaving on the shared output stream.
 * The Status and State events report progress and each state that is sent. RunAsync finishes by
 * calling Dispose, which cancels the shared token and releases the Windows objects.
 */
using System.Text;
using System.Text.Json;
using AmazingKeyboard.Companion.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;

namespace AmazingKeyboard.Companion;

internal sealed class BluetoothSession : IDisposable
{
    public static readonly Guid ServiceUuid = new("784bcfa1-50d6-4dd6-88cf-54d23fe76973");
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Single-slot gate so that replies from the reader and pushes from the reporter never write to
    /// the stream at the same time.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    private StreamSocket? socket;
    private BluetoothDevice? device;
    private RfcommDeviceService? service;
    private Stream? input;
    private Stream? output;

    public event Action<string>? Status;
    public event Action<IReadOnlyDictionary<string, ControlState>>? State;

    public async Task RunAsync(string deviceId, ControlService controls) {
        CancellationToken cancellation = lifetime.Token;
        try {
            Status?.Invoke("Connecting to the paired Android device…");
            device = await BluetoothDevice.FromIdAsync(deviceId).AsTask(cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (device is null)
                throw new InvalidOperationException("Windows could not access this paired Bluetooth device.");
            if (!device.DeviceInformation.Pairing.IsPaired)
                throw new InvalidOperationException("This device is no longer paired. Pair it in Windows first.");
            // The lookup is uncached, so the query goes to the device itself instead of using
            // stored service records.
            RfcommDeviceServicesResult result = await device
                .GetRfcommServicesForIdAsync(RfcommServiceId.FromUuid(ServiceUuid), BluetoothCacheMode.Uncached)
                .AsTask(cancellation);
            cancellation.ThrowIfCancellationRequested();
            // Both zero and several matching services count as failure, because the code only
            // connects when there is exactly one.
            if (result.Error != BluetoothError.Success || result.Services.Count != 1)
                throw new InvalidOperationException("Open Amazing Keyboard on Android, connect this PC by Bluetooth HID, and enable the companion connection. Then try again.");
            service = result.Services[0];
            socket = new StreamSocket();
            // ConnectAsync takes no token, so cancelling disposes the socket to abort a pending
            // connect. The registration is released as soon as the connection succeeds.
            using (CancellationTokenRegistration cancellationRegistration = cancellation.Register(() => socket?.Dispose())) {
                await socket.ConnectAsync(service.ConnectionHostName, service.ConnectionServiceName,
                    SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
            }
            cancellation.ThrowIfCancellationRequested();
            input = socket.InputStream.AsStreamForRead();
            output = socket.OutputStream.AsStreamForWrite();
            Status?.Invoke($"Connected to {device.Name} over encrypted Bluetooth.");
            IReadOnlyDictionary<string, ControlState> initial = await controls.RefreshAsync(cancellation);
            await PushStateAsync(initial, cancellation);
            Task reads = ReadRequestsAsync(controls, cancellation);
            Task updates = ReportStateAsync(controls, cancellation);
            // Whichever loop ends first ends the session. Cancelling the token and disposing the
            // socket then unblock the other loop's pending read, write or delay.
            await Task.WhenAny(reads, updates);
            lifetime.Cancel();
            socket?.Dispose();
            // Cancellation exceptions from the stopped loops are expected here. Any other
            // exception falls through to the general catch and is reported as the connection
            // ending.
            try { await Task.WhenAll(reads, updates); } catch (OperationCanceledException) { }
            Status?.Invoke("Disconnected. Reconnect when the Android companion is ready.");
        }
        catch (OperationCanceledException) {
            Status?.Invoke("Disconnected.");
        }
        catch (Exception exception) {
            Status?.Invoke($"Connection ended: {exception.Message}");
        }
        finally {
            Dispose();
        }
    }

    private async Task ReadRequestsAsync(ControlService controls, CancellationToken cancellation) {
        BoundedLines lines = new(input!);
        while (!cancellation.IsCancellationRequested) {
            string? line = await lines.ReadAsync(cancellation);
            // A null line means the input has ended; returning lets the WhenAny in RunAsync end
            // the session.
            if (line is null) return;
            Reply reply;
            try {
                Request request = Protocol.Parse(line);
                reply = await controls.ExecuteAsync(request, cancellation);
            }
            catch (OperationCanceledException) {
                // Rethrown so that cancellation stops the loop instead of turning into an error
                // reply.
                throw;
            }
            catch (Exception exception) {
                // A failed request still gets a reply carrying the current snapshot, with the id
                // taken from SafeId when it is usable. JSON errors get a fixed message instead of
                // the parser's details.
                reply = new Reply(SafeId(line), false, controls.Snapshot(), exception is JsonException ? "Invalid JSON request." : exception.Message);
            }
            await WriteAsync(reply, cancellation);
            State?.Invoke(reply.State);
        }
    }

    private async Task ReportStateAsync(ControlService controls, CancellationToken cancellation) {
        while (!cancellation.IsCancellationRequested) {
            // Task.Delay throws when the token is cancelled, which stops this loop between
            // refreshes.
            await Task.Delay(3000, cancellation);
            IReadOnlyDictionary<string, ControlState> state = await controls.RefreshAsync(cancellation);
            await PushStateAsync(state, cancellation);
        }
    }

    private async Task PushStateAsync(IReadOnlyDictionary<string, ControlState> state, CancellationToken cancellation) {
        await WriteAsync(new { type = "state", state }, cancellation);
        State?.Invoke(state);
    }

    private async Task WriteAsync(object value, CancellationToken cancellation) {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Protocol.Json) + "\n");
        // Checked before taking the lock. The exception ends whichever loop called this method,
        // and with it the session.
        if (bytes.Length > 64 * 1024) throw new InvalidDataException("Response exceeds 64 KiB.");
        await writes.WaitAsync(cancellation);
        try {
            await output!.WriteAsync(bytes, cancellation);
            await output.FlushAsync(cancellation);
        }
        finally {
            writes.Release();
        }
    }

    /// <summary>
    /// Returns the id only if it is a string of 1 to 80 ASCII letters, digits, '-', '.' or '_'. For
    /// example, "a.b-1" is kept, while "a b" or an 81-character id gives null. Any parse failure,
    /// including nesting deeper than 8, also gives null.
    /// </summary>
    private static string? SafeId(string line) {
        try {
            using JsonDocument document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.TryGetProperty("id", out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: > 0 and <= 80 } id
                && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) {
                return id;
            }
        }
        catch {
        }
        return null;
    }

    public void Dispose() {
        if (!lifetime.IsCancellationRequested) lifetime.Cancel();
        input?.Dispose();
        output?.Dispose();
        socket?.Dispose();
        service?.Dispose();
        device?.Dispose();
        // The fields are cleared so that a second call finds nothing left to dispose.
        input = null;
        output = null;
        socket = null;
        service = null;
        device = null;
    }
}
