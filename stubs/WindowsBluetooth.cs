// Stand-in for the Windows Bluetooth and socket APIs, compiled only into the net10.0 build: a device id is host:port,
// where a TCP listener on this machine plays the paired Android phone. Tasks stand in for WinRT's async operations.
using System.Net.Sockets;
using Windows.Devices.Bluetooth.Rfcomm;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Unlike WinRT's AsTask, cancellation here only stops the wait and does not cancel the
        /// operation itself.
        /// </summary>
        public static Task<T> AsTask<T>(this Task<T> operation, CancellationToken cancellation) => operation.WaitAsync(cancellation);
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this Stream stream) => stream;
        public static Stream AsStreamForWrite(this Stream stream) => stream;
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError { Success }

    public enum BluetoothCacheMode { Uncached }

    public sealed record DeviceInformationPairing(bool IsPaired);

    public sealed record DeviceInformation(DeviceInformationPairing Pairing);

    public sealed class BluetoothDevice : IDisposable
    {
        public string Name { get; private init; } = "";
        public DeviceInformation DeviceInformation { get; } = new(new DeviceInformationPairing(true));

        public static Task<BluetoothDevice?> FromIdAsync(string deviceId) =>
            Task.FromResult(deviceId.Contains(':') ? new BluetoothDevice { Name = deviceId } : null);

        /// <summary>
        /// The service id and cache mode are ignored, and every call succeeds with one service
        /// built from the host:port name, where Windows queries the device.
        /// </summary>
        public Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode) {
            int colon = Name.LastIndexOf(':');
            RfcommDeviceService service = new(Name[..colon], Name[(colon + 1)..]);
            return Task.FromResult(new RfcommDeviceServicesResult(BluetoothError.Success, [service]));
        }

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed record RfcommServiceId(Guid Uuid)
    {
        public static RfcommServiceId FromUuid(Guid uuid) => new(uuid);
    }

    public sealed record RfcommDeviceServicesResult(BluetoothError Error, IReadOnlyList<RfcommDeviceService> Services);

    public sealed record RfcommDeviceService(string ConnectionHostName, string ConnectionServiceName) : IDisposable
    {
        public void Dispose() { }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel { BluetoothEncryptionAllowNullAuthentication }

    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient client = new();

        public Stream InputStream => client.GetStream();
        public Stream OutputStream => client.GetStream();

        public Task ConnectAsync(string hostName, string serviceName, SocketProtectionLevel protectionLevel) =>
            client.ConnectAsync(hostName, int.Parse(serviceName));

        public void Dispose() => client.Dispose();
    }
}
