using System.Reflection;
using VelvivelDevice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviLia.Tests;

/// <summary>One stand-in reader for all the tests (there is one VELVIVEL_CTS file).</summary>
public sealed class ReaderFixture : IDisposable
{
    public string Port { get; } = Path.Combine(Path.GetTempPath(), $"velvivel-{Environment.ProcessId}");
    public Device Device { get; }

    public ReaderFixture()
    {
        Device = new Device(Port);
    }

    /// <summary>
    /// Does by reflection what VelvivelWrapper.Start does after its licence check: attaches the
    /// wrapper's three handlers to its communicator, starts the communicator and raises the
    /// state change.
    /// </summary>
    public static void StartBehindLicence(VelvivelWrapper wrapper)
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
        var type = typeof(VelvivelWrapper);
        var communicator = type.GetField("communicator", flags)!.GetValue(wrapper)!;
        foreach (var (name, field) in new[] { ("Connected", "eventConnected"), ("Disconnected", "eventDisconnected"), ("DataReceived", "eventDataReceived") })
        {
            communicator.GetType().GetEvent(name)!.AddEventHandler(communicator, (Delegate)type.GetField(field, flags)!.GetValue(wrapper)!);
        }
        communicator.GetType().GetMethod("Start")!.Invoke(communicator, new object[] { wrapper.PortName });
        type.GetMethod("causeStateChanged", flags)!.Invoke(wrapper, null);
    }

    public VelvivelWrapper Start()
    {
        Device.Attach();
        var wrapper = new VelvivelWrapper { PortName = Port };
        StartBehindLicence(wrapper);
        Assert.True(WaitFor(() => wrapper.IsConnected));
        return wrapper;
    }

    public static bool WaitFor(Func<bool> condition, int milliseconds = 3000)
    {
        return SpinWait.SpinUntil(condition, milliseconds);
    }

    public void Dispose()
    {
        Device.Dispose();
    }
}

[CollectionDefinition("reader")]
public class ReaderCollection : ICollectionFixture<ReaderFixture>
{
}
