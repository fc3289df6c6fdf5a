// Stand-in for the Windows radio API (Windows.Devices.Radios), compiled only into the net10.0 build:
// the radios are named in the environment variable RADIOS, comma separated, and each starts On.
namespace Windows.Devices.Radios;

public enum RadioState { Unknown, On, Off, Disabled }

public enum RadioAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }

public sealed class Radio
{
    private static readonly IReadOnlyList<Radio> Radios = (Environment.GetEnvironmentVariable("RADIOS") ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(name => new Radio { Name = name })
        .ToList();

    public string Name { get; private init; } = "";
    public RadioState State { get; private set; } = RadioState.On;

    public static Task<IReadOnlyList<Radio>> GetRadiosAsync() => Task.FromResult(Radios);

    public Task<RadioAccessStatus> SetStateAsync(RadioState state) {
        State = state;
        // Always Allowed here, whereas Windows can deny it.
        return Task.FromResult(RadioAccessStatus.Allowed);
    }
}
