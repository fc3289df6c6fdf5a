/*
 * Keeps the radios from the last refresh and a name-to-on map of them; RefreshAsync must run
 * first, since ExecuteAsync finds radios only in that stored list.
 */
using AmazingKeyboard.Companion.Core;
using Windows.Devices.Radios;

namespace AmazingKeyboard.Companion;

internal sealed class ControlService
{
    private IReadOnlyList<Radio> radios = [];
    private IReadOnlyDictionary<string, ControlState> state = new Dictionary<string, ControlState>();

    public async Task<IReadOnlyDictionary<string, ControlState>> RefreshAsync(CancellationToken cancellation) {
        radios = await Radio.GetRadiosAsync().AsTask(cancellation);
        // Radios that share a name collapse to the first one, as in the lookup below: with
        // Wi-Fi,Bluetooth,Wi-Fi, only the first Wi-Fi is shown or switched.
        state = radios.DistinctBy(radio => radio.Name).ToDictionary(radio => radio.Name, radio => new ControlState(radio.State == RadioState.On));
        return state;
    }

    public IReadOnlyDictionary<string, ControlState> Snapshot() => state;

    public async Task<Reply> ExecuteAsync(Request request, CancellationToken cancellation) {
        Radio radio = radios.FirstOrDefault(candidate => candidate.Name == request.Control)
            ?? throw new InvalidOperationException($"Unknown control: {request.Control}.");
        RadioAccessStatus status = await radio.SetStateAsync(request.On ? RadioState.On : RadioState.Off).AsTask(cancellation);
        // Refreshes even when Windows refuses the switch, so the reply shows what Windows really
        // left on.
        IReadOnlyDictionary<string, ControlState> refreshed = await RefreshAsync(cancellation);
        bool ok = status == RadioAccessStatus.Allowed;
        return new Reply(request.Id, ok, refreshed, ok ? null : $"Windows did not switch {radio.Name}: {status}.");
    }
}
