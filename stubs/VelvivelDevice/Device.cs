// Stand-in for the Velvivel RFID reader/writer, the device that SolviLia drives. It is not the
// device's firmware: it answers the library's request frames with plain stored values, on the
// far end of a pseudo-terminal pair made with socat, so that a host program can open PORT as
// the reader's serial port.
using System.Diagnostics;

namespace VelvivelDevice;

/// <summary>One request frame as the stand-in received it.</summary>
public record Request(byte Command, byte Sequence, byte[] Parameters);

/// <summary>
/// The stand-in reader. Its end of the line is PORT + "-device"; CTS is high while the file
/// CtsPath exists (read by the LD_PRELOAD shim in stubs/cts).
/// </summary>
public sealed class Device : IDisposable
{
    const byte StatusOK = 0x00;
    const byte StatusNotSupported = 0x01;
    const byte StatusBadParameter = 0x02;
    const byte TagStatusError = 0x10;
    const byte UnableReadSpecifiedBlock = 0x10;
    const int BlockSize = 4;

    // Keys of the settings, as SolviLia's Behaviors names them.
    const byte ReadArea = 0x11, ReadIndex = 0x12, ReadBlockSize = 0x13, ReadMethod = 0x14;
    const byte AreaData = 0x02, MethodSingle = 0x01;

    static readonly Dictionary<byte, byte> Factory = new()
    {
        [0x10] = 5, [ReadArea] = 0x01, [ReadIndex] = 0, [ReadBlockSize] = 1, [ReadMethod] = 0x02,
    };

    readonly Process socat;
    readonly string[] links;
    readonly FileStream line;
    readonly FileStream hostEndHold;
    readonly Thread reader;
    readonly object sync = new();
    readonly Dictionary<byte, byte> settings = new(Factory);
    volatile bool attached;
    volatile bool disposed;

    public string Name { get; set; } = "VELVIVEL-RW";
    public byte[] Address { get; set; } = { 0x00, 0x1B, 0xDC, 0x00, 0x00, 0x01 };
    public string Firmware { get; set; } = "1.0.0";
    /// <summary>1 = High, 2 = Low.</summary>
    public byte Battery { get; set; } = 1;
    public byte DipSwitches { get; set; } = 0x00;
    public string CtsPath { get; }
    public bool IsRfOn { get; private set; }

    /// <summary>Raised for every request frame, attached or not.</summary>
    public event Action<Request> RequestReceived;

    public Device(string port)
    {
        CtsPath = Environment.GetEnvironmentVariable("VELVIVEL_CTS") ?? port + ".cts";
        var devicePort = port + "-device";
        links = new[] { port, devicePort };
        Array.ForEach(links, File.Delete);
        socat = Process.Start("socat", $"pty,rawer,link={port} pty,rawer,link={devicePort}");
        for (int i = 0; i < 100 && !(File.Exists(port) && File.Exists(devicePort)); i++)
        {
            Thread.Sleep(50);
        }
        line = new FileStream(devicePort, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        // Holding the host's end open keeps socat running while the host closes and reopens it.
        hostEndHold = new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        reader = new Thread(ReadLoop) { IsBackground = true };
        reader.Start();
        Attach();
    }

    /// <summary>Plugs the reader in: CTS goes high and requests are answered.</summary>
    public void Attach()
    {
        File.WriteAllBytes(CtsPath, Array.Empty<byte>());
        attached = true;
    }

    /// <summary>Pulls the reader out: CTS goes low and nothing is answered.</summary>
    public void Detach()
    {
        attached = false;
        File.Delete(CtsPath);
    }

    /// <summary>Places tags, each "UID[:DATA]" in hex; while RF is on they are read.</summary>
    public void Place(params string[] tagSpecs)
    {
        lock (sync)
        {
            var tags = tagSpecs.Select(spec => spec.Split(':'))
                .Select(p => (Convert.FromHexString(p[0]), p.Length > 1 ? Convert.FromHexString(p[1]) : Array.Empty<byte>()))
                .ToList();
            if (IsRfOn)
            {
                ReadTags(tags);
            }
        }
    }

    /// <summary>Writes bytes onto the line as they are.</summary>
    public void WriteRaw(byte[] bytes)
    {
        lock (line)
        {
            line.Write(bytes);
            line.Flush();
        }
    }

    void ReadLoop()
    {
        var buffer = new List<byte>();
        var chunk = new byte[256];
        while (!disposed)
        {
            int n;
            try
            {
                n = line.Read(chunk, 0, chunk.Length);
            }
            catch (IOException)
            {
                break;
            }
            if (n <= 0)
            {
                break;
            }
            buffer.AddRange(chunk.Take(n));
            while (buffer.Count >= 3)
            {
                int length = (buffer[1] << 8) | buffer[2];
                if (buffer[0] != 0x01 || length < 7)
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                if (buffer.Count < length)
                {
                    break;
                }
                var frame = buffer.GetRange(0, length).ToArray();
                buffer.RemoveRange(0, length);
                var request = new Request(frame[3], frame[4], frame[5..^2]);
                RequestReceived?.Invoke(request);
                if (attached)
                {
                    lock (sync)
                    {
                        Answer(request);
                    }
                }
            }
        }
    }

    void Answer(Request request)
    {
        var p = request.Parameters;
        byte status = StatusOK;
        byte[] data = Array.Empty<byte>();
        switch (request.Command)
        {
            case 0x20:
                for (int i = 0; i + 1 < p.Length; i += 2)
                {
                    settings[p[i]] = p[i + 1];
                }
                break;
            case 0x21:
                data = settings.OrderBy(s => s.Key).SelectMany(s => new[] { s.Key, s.Value }).ToArray();
                break;
            case 0x22:
                byte[] info = p.Length == 0 ? null : p[0] switch
                {
                    0x01 => System.Text.Encoding.UTF8.GetBytes(Name.PadRight(16, '\0')),
                    0x02 => Address,
                    0x03 => System.Text.Encoding.UTF8.GetBytes(Firmware),
                    _ => null,
                };
                if (info == null)
                {
                    status = StatusBadParameter;
                }
                else
                {
                    data = new[] { p[0] }.Concat(info).ToArray();
                }
                break;
            case 0x23:
                settings.Clear();
                foreach (var s in Factory)
                {
                    settings[s.Key] = s.Value;
                }
                break;
            case 0x24:
                data = new[] { DipSwitches };
                break;
            case 0x25:
                data = new[] { Battery };
                break;
            case 0x26:
                status = p.Length == 1 && p[0] == 0x01 ? StatusOK : StatusBadParameter;
                break;
            case 0x40:
                status = p.Length == 4 ? StatusOK : StatusBadParameter;
                break;
            case 0x41:
                if (p.Length == 1 && p[0] <= 1)
                {
                    IsRfOn = p[0] == 1;
                }
                else
                {
                    status = StatusBadParameter;
                }
                break;
            default:
                status = StatusNotSupported;
                break;
        }
        // Response: SOF, length, command, sequence, status, data, two trailing bytes.
        WriteFrame(new[] { request.Command, request.Sequence, status }.Concat(data).ToArray());
    }

    /// <summary>Reads the placed tags by the stored settings and sends one tag frame.</summary>
    void ReadTags(List<(byte[] Uid, byte[] Data)> tags)
    {
        bool isData = settings.GetValueOrDefault(ReadArea) == AreaData;
        var read = settings.GetValueOrDefault(ReadMethod) == MethodSingle ? tags.Take(1) : tags;
        var entries = new List<byte>();
        foreach (var (uid, memory) in read)
        {
            var bytes = uid;
            if (isData)
            {
                int start = settings.GetValueOrDefault(ReadIndex) * BlockSize;
                int length = settings.GetValueOrDefault(ReadBlockSize, (byte)1) * BlockSize;
                if (start + length > memory.Length)
                {
                    WriteFrame(new byte[] { 0x61, TagStatusError, UnableReadSpecifiedBlock });
                    return;
                }
                bytes = memory[start..(start + length)];
            }
            entries.Add((byte)(bytes.Length >> 8));
            entries.Add((byte)bytes.Length);
            entries.AddRange(bytes);
        }
        // Tag frame: SOF, length, code (0x60 UID, 0x61 DATA), status, entries, two trailing bytes.
        WriteFrame(new byte[] { (byte)(isData ? 0x61 : 0x60), StatusOK }.Concat(entries).ToArray());
    }

    void WriteFrame(byte[] body)
    {
        int length = body.Length + 5;
        WriteRaw(new byte[] { 0x01, (byte)(length >> 8), (byte)length }.Concat(body).Concat(new byte[2]).ToArray());
    }

    public void Dispose()
    {
        disposed = true;
        File.Delete(CtsPath);
        if (!socat.HasExited)
        {
            socat.Kill();
        }
        socat.WaitForExit();
        Array.ForEach(links, File.Delete);
        hostEndHold.Dispose();
        line.Dispose();
    }
}
