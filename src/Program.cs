/*
 * Runs one session for the device id given as the only argument, printing status lines and state
 * as JSON.
 */
using System.Text.Json;
using AmazingKeyboard.Companion;
using AmazingKeyboard.Companion.Core;

if (args.Length != 1) {
    Console.Error.WriteLine("Usage: AmazingKeyboard.Companion <paired-device-id>");
    return 2;
}
BluetoothSession session = new();
ControlService controls = new();
session.Status += Console.WriteLine;
session.State += state => Console.WriteLine(JsonSerializer.Serialize(state, Protocol.Json));
Console.CancelKeyPress += (_, eventArgs) => {
    // Stops Ctrl+C from killing the process at once and disposes the session instead.
    eventArgs.Cancel = true;
    session.Dispose();
};
await session.RunAsync(args[0], controls);
return 0;
