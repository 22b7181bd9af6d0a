/*
 * Runs VelvivelWrapper against the Device that ReaderFixture supplies, in the "reader" collection.
 * xUnit runs that collection's tests one at a time, so they share the device safely in turn. Each
 * test gets an already started wrapper and records every request the device receives. A test can
 * detach the device, change its settings or feed it a handmade reply through answerWith. Dispose
 * undoes all of this so the next test finds a started wrapper and an attached reader.
 */
using VelvivelDevice;
using Xunit;

namespace SolviLia.Tests;

[Collection("reader")]
public sealed class VelvivelWrapperTests : IDisposable
{
    private readonly ReaderFixture fixture;
    private readonly Device device;
    private readonly VelvivelWrapper wrapper;
    private readonly List<Request> requests = new();
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe it. When no test set it, removing a null handler
    /// does nothing.
    /// </summary>
    private Action<Request> answer;

    public VelvivelWrapperTests(ReaderFixture fixture)
    {
        this.fixture = fixture;
        device = fixture.Device;
        wrapper = fixture.Start();
        // Subscribed per test and removed in Dispose, so requests holds only this test's traffic.
        device.RequestReceived += record;
    }

    public void Dispose()
    {
        // Order matters: handlers go first, then the wrapper stops, and Attach restores the device
        // for the next test.
        device.RequestReceived -= record;
        device.RequestReceived -= answer;
        wrapper.Stop();
        device.Attach();
    }

    private void record(Request request)
    {
        // Adds are serialized under a lock on the list itself.
        lock (requests)
        {
            requests.Add(request);
        }
    }

    [Theory]
    [InlineData("YOUR_LICENSE_KEY")]
    [InlineData(null)]
    public void StartRefusesAnInvalidLicence(string key)
    {
        // A new wrapper built here, so the fixture's licensed one is untouched.
        var unlicensed = new VelvivelWrapper { PortName = fixture.Port, LicenseKey = key };

        var e = Assert.Throws<VelvivelException>(unlicensed.Start);

        // An unknown key and no key fail the same way, and the wrapper stays stopped.
        Assert.Equal("License Key is invalid.", e.Message);
        Assert.False(unlicensed.IsStarted);
    }

    /// <summary>
    /// Records IsStarted and IsConnected at every StateChanged; the start's own events may still
    /// be on their way when a test subscribes, so tests look for a state after a given index.
    /// </summary>
    private List<(bool Started, bool Connected)> recordStates()
    {
        var states = new List<(bool, bool)>();
        // The flags are read when the event fires, not taken from the event argument.
        wrapper.StateChanged += _ => { lock (states) states.Add((wrapper.IsStarted, wrapper.IsConnected)); };
        return states;
    }

    private static bool seen(List<(bool, bool)> states, (bool, bool) state, int after = -1)
    {
        // Waits through ReaderFixture.WaitFor until the last occurrence of state lies past index
        // after; the default -1 accepts any occurrence.
        return ReaderFixture.WaitFor(() => { lock (states) return states.LastIndexOf(state) > after; });
    }

    [Fact]
    public void ConnectionFollowsTheReadersCtsLine()
    {
        var states = recordStates();
        Assert.True(wrapper.IsStarted);

        device.Detach();
        Assert.True(seen(states, (true, false)));
        Assert.False(wrapper.IsConnected);
        device.Attach();
        // Passing the index of the last disconnected state means only a reconnection after the
        // detach counts, not the (true, true) left from the start.
        Assert.True(seen(states, (true, true), states.LastIndexOf((true, false))));
        Assert.True(wrapper.IsConnected);
    }

    [Fact]
    public void StopThenStartAgain()
    {
        var states = recordStates();

        wrapper.Stop();
        Assert.False(wrapper.IsStarted);
        Assert.False(wrapper.IsConnected);
        Assert.True(seen(states, (false, false)));

        ReaderFixture.StartBehindLicence(wrapper);
        Assert.True(seen(states, (true, true), states.LastIndexOf((false, false))));
        // A call after the restart proves the reader answers again, with the device's default High
        // battery.
        Assert.Equal(BatteryPowers.High, wrapper.GetBatteryPower());
    }

    [Fact]
    public void SetBehaviorThenGetBehavior()
    {
        wrapper.InitBehavior();
        wrapper.SetBehavior(new Behavior { ReadInterval = 20, ReadArea = BehaviorReadAreas.UserData, VibrateSpan = 0 });

        var behavior = wrapper.GetBehavior();

        Assert.Equal((byte)20, behavior.ReadInterval);
        Assert.Equal(BehaviorReadAreas.UserData, behavior.ReadArea);
        Assert.Equal((byte)0, behavior.VibrateSpan);
        // Multi was not sent by SetBehavior, so it must remain from InitBehavior; likewise
        // TagUnreadSpan stays null.
        Assert.Equal(BehaviorReadMethod.Multi, behavior.ReadMethod);
        Assert.Null(behavior.TagUnreadSpan);
        // Three fields were set, so the parameters hold three key-value pairs in field order; the
        // unset fields are left out.
        Assert.Equal(new byte[] { 0x10, 20, 0x11, 0x02, 0x20, 0 }, requests.Last(r => r.Command == 0x20).Parameters);
    }

    /// <summary>
    /// Pulls the stand-in out and answers the next request for command with a reply made here
    /// (SOF, length, command, sequence, status 0, data, two trailing bytes), written in two
    /// pieces split at splitAt, 200 ms apart.
    /// </summary>
    private void answerWith(byte command, byte[] data, int splitAt)
    {
        device.Detach();
        answer = request =>
        {
            if (request.Command == command)
            {
                // The length byte counts the whole frame: 6 leading bytes plus the data plus 2
                // trailing bytes. One data byte gives 9.
                var frame = new byte[] { 0x01, 0x00, (byte)(8 + data.Length), command, request.Sequence, 0x00 }.Concat(data).Concat(new byte[2]).ToArray();
                // With splitAt 0 the first piece is empty, so the whole reply arrives after the
                // pause.
                device.WriteRaw(frame[..splitAt]);
                Thread.Sleep(200);
                device.WriteRaw(frame[splitAt..]);
            }
        };
        device.RequestReceived += answer;
    }

    [Fact]
    public void GetBehaviorTakesARepeatedKeyAndALoneLastByte()
    {
        // ReadInterval 7 then 9, ReadArea UserData, and a ReadIndex key with no value.
        answerWith(0x21, new byte[] { 0x10, 7, 0x11, 0x02, 0x10, 9, 0x12 }, 0);

        // Expects the later ReadInterval value to win and the lone trailing key to leave ReadIndex
        // null.
        var behavior = wrapper.GetBehavior();

        Assert.Equal((byte)9, behavior.ReadInterval);
        Assert.Equal(BehaviorReadAreas.UserData, behavior.ReadArea);
        Assert.Null(behavior.ReadIndex);
    }

    [Fact]
    public void InitBehaviorRestoresTheFactorySettings()
    {
        wrapper.SetBehavior(new Behavior { ReadInterval = 9, TagUnreadSpan = 4 });

        wrapper.InitBehavior();
        var behavior = wrapper.GetBehavior();

        // After InitBehavior the test expects ReadInterval 5 and TagUnreadSpan cleared.
        Assert.Equal((byte)5, behavior.ReadInterval);
        Assert.Null(behavior.TagUnreadSpan);
    }

    [Fact]
    public void BehaviorRangeRulesThrowInvalidParameters()
    {
        var behavior = new Behavior();
        var cases = new Action[]
        {
            () => behavior.ReadInterval = 0,
            () => behavior.ReadInterval = 21,
            () => behavior.ReadBlockSize = 0,
            () => behavior.ReadBlockSize = 29,
            () => behavior.VibrateSpan = 11,
            () => behavior.TagUnreadSpan = 11,
        };

        foreach (var setter in cases)
        {
            // Behavior's own setters reject these values with the wrapper's exception, before
            // anything reaches the reader.
            Assert.Equal("Invalid parameters.", Assert.Throws<VelvivelException>(setter).Message);
        }
        // 20 and 28 are the accepted upper bounds, and null clears a field again.
        behavior.ReadInterval = 20;
        behavior.ReadBlockSize = 28;
        behavior.ReadInterval = null;
        Assert.Null(behavior.ReadInterval);
    }

    [Fact]
    public void HardwareInfo()
    {
        Assert.Equal("VELVIVEL-RW", wrapper.GetHardwareName());
        Assert.Equal(new byte[] { 0x00, 0x1B, 0xDC, 0x00, 0x00, 0x01 }, wrapper.GetDeviceAddress());
        Assert.Equal("1.0.0", wrapper.GetFirmwareVersion());
    }

    [Fact]
    public void BatteryPowerAndDipSwitches()
    {
        // The device is shared, so finally restores battery 1 and DIP switches 0 even when an
        // assertion fails.
        try
        {
            Assert.Equal(BatteryPowers.High, wrapper.GetBatteryPower());
            device.Battery = 2;
            Assert.Equal(BatteryPowers.Low, wrapper.GetBatteryPower());

            device.DipSwitches = 0x09;
            // 0x09 has bits 0 and 3 set, so dip_0 and dip_3 are expected.
            Assert.Equal(Dipswitches.dip_0 | Dipswitches.dip_3, wrapper.GetDipSwitchState());
        }
        finally
        {
            device.Battery = 1;
            device.DipSwitches = 0;
        }
    }

    [Fact]
    public void ReplySplitAfterItsFirstLengthByteIsRead()
    {
        // Splitting at 2 delivers the first two bytes alone, so the wrapper must wait out the 200
        // ms gap for the rest of the length and the reply.
        answerWith(0x25, new byte[] { 0x02 }, 2);

        Assert.Equal(BatteryPowers.Low, wrapper.GetBatteryPower());
    }

    [Fact]
    public void SetProtocolAndTheReadersRefusal()
    {
        wrapper.SetProtocol(Protocols.ISO15693);

        var e = Assert.Throws<VelvivelException>(() => wrapper.SetProtocol((Protocols)0x05));

        // The reader's refusal surfaces as an exception carrying the status byte, and the refused
        // code is still sent as the only parameter.
        Assert.Equal("The reader returned an error. (Status: 2)", e.Message);
        Assert.Equal(new byte[] { 0x05 }, requests.Last().Parameters);
    }

    [Fact]
    public void RunDeviceReachesTheReader()
    {
        wrapper.RunDevice(Devices.Vibrator | Devices.LED, 10, 1, 5);

        var request = requests.Last();
        Assert.Equal(0x40, request.Command);
        // The combined flags come first, followed by runTime, waitTime and loopCount in call
        // order.
        Assert.Equal(new byte[] { 0x03, 10, 1, 5 }, request.Parameters);
    }

    [Theory]
    [InlineData(Devices.Nothing, 1, 1, 1)]
    [InlineData((Devices)4, 1, 1, 1)]
    [InlineData(Devices.LED, 1, 1, 6)]
    public void RunDeviceRefusesInvalidParameters(Devices devices, byte runTime, byte waitTime, byte loopCount)
    {
        var e = Assert.Throws<VelvivelException>(() => wrapper.RunDevice(devices, runTime, waitTime, loopCount));

        Assert.Equal("Invalid parameters.", e.Message);
        // All three rows are refused before any request is sent: no device, an undefined flag, and
        // a loop count of 6 where 5 was accepted above.
        Assert.Empty(requests);
    }

    [Fact]
    public void RfOnAndOff()
    {
        wrapper.EnableRF();
        Assert.True(device.IsRfOn);

        wrapper.DisableRF();
        Assert.False(device.IsRfOn);
    }

    [Fact]
    public async Task UidReadRaisesTagDataRecieved()
    {
        // LastTagData starts empty, before any tag has been read.
        Assert.Empty(wrapper.LastTagData);
        wrapper.InitBehavior();
        wrapper.EnableRF();
        var changed = new List<string>();
        wrapper.PropertyChanged += (_, e) => { lock (changed) changed.Add(e.PropertyName); };
        var received = new TaskCompletionSource<(List<byte[]> Tags, bool IsUID)>();
        wrapper.TagDataRecieved += (_, tags, isUID) => received.TrySetResult((tags, isUID));

        // Both UIDs arrive in one TagDataRecieved event, in the order placed, and LastTagData and
        // LastTagIsUID change to match.
        device.Place("E0040100AABBCCDD", "E004010011223344");

        var result = await received.Task.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.True(result.IsUID);
        Assert.Equal(new[] { Convert.FromHexString("E0040100AABBCCDD"), Convert.FromHexString("E004010011223344") }, result.Tags);
        Assert.Equal(result.Tags, wrapper.LastTagData);
        Assert.True(wrapper.LastTagIsUID);
        Assert.Contains("LastTagData", changed);
        Assert.Contains("LastTagIsUID", changed);
    }

    [Fact]
    public async Task DataReadRaisesTagDataRecieved()
    {
        wrapper.InitBehavior();
        wrapper.SetBehavior(new Behavior { ReadArea = BehaviorReadAreas.UserData, ReadIndex = 1, ReadBlockSize = 2 });
        wrapper.EnableRF();
        var received = new TaskCompletionSource<(List<byte[]> Tags, bool IsUID)>();
        wrapper.TagDataRecieved += (_, tags, isUID) => received.TrySetResult((tags, isUID));

        device.Place("E0040100AABBCCDD:000000004142434445464748FFFFFFFF");

        var result = await received.Task.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.False(result.IsUID);
        // The tag data is four 4-byte blocks; ReadIndex 1 with 2 blocks returns bytes 4 to 11
        // only.
        Assert.Equal(Convert.FromHexString("4142434445464748"), Assert.Single(result.Tags));
        Assert.False(wrapper.LastTagIsUID);
    }

    [Theory]
    [InlineData(null, TagErrorCodes.UnableReadSpecifiedBlock, false)]
    [InlineData("01000A61050000000000", (TagErrorCodes)0x1005, false)]
    [InlineData("01000B600000050000000000", TagErrorCodes.UnknownError, true)]
    public async Task TagErrorsRaiseTagErrorRecieved(string rawFrame, TagErrorCodes expected, bool isUID)
    {
        var received = new TaskCompletionSource<(TagErrorCodes? Code, bool IsUID)>();
        wrapper.TagErrorRecieved += (_, code, uid) => received.TrySetResult((code, uid));

        // The null row reads past the tag's memory; the other rows write a raw frame from the
        // device with no request and check the code and UID flag the wrapper reports.
        if (rawFrame == null)
        {
            // Blocks past the tag's memory.
            wrapper.InitBehavior();
            wrapper.SetBehavior(new Behavior { ReadArea = BehaviorReadAreas.UserData, ReadIndex = 2, ReadBlockSize = 1 });
            wrapper.EnableRF();
            // Only two blocks are placed (indexes 0 and 1), so block 2 lies past the tag's memory.
            device.Place("E0040100AABBCCDD:0000000011111111");
        }
        else
        {
            device.WriteRaw(Convert.FromHexString(rawFrame));
        }

        var result = await received.Task.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.Equal(expected, result.Code);
        Assert.Equal(isUID, result.IsUID);
    }

    [Fact]
    public void DetachedReaderGivesNoResponse()
    {
        device.Detach();

        var e = Assert.Throws<VelvivelException>(() => wrapper.GetBatteryPower());

        // With the device detached, the call ends in this message instead of waiting forever.
        Assert.Equal("No response from the reader.", e.Message);
    }
}
