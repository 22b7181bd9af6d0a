// Stand-in for the Velvivel reader as a program: dotnet run --project stubs/VelvivelDevice -- PORT
// Reads commands from standard input and prints every request that the host program sends.
using VelvivelDevice;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: VelvivelDevice PORT [--name NAME] [--address HEX] [--firmware VERSION] [--battery high|low] [--dip HEX]");
    return 2;
}

using var device = new Device(args[0]);
for (int i = 1; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--name": device.Name = args[i + 1]; break;
        case "--address": device.Address = Convert.FromHexString(args[i + 1]); break;
        case "--firmware": device.Firmware = args[i + 1]; break;
        case "--battery": device.Battery = (byte)(args[i + 1] == "low" ? 2 : 1); break;
        case "--dip": device.DipSwitches = Convert.ToByte(args[i + 1], 16); break;
    }
}
device.RequestReceived += r => Console.WriteLine(
    $"request: command 0x{r.Command:X2} sequence 0x{r.Sequence:X2} parameters {BitConverter.ToString(r.Parameters)}");
Console.WriteLine($"ready: open {args[0]} with LD_PRELOAD=stubs/cts/libcts.so VELVIVEL_CTS={device.CtsPath}");
Console.WriteLine("commands: tag UID[:DATA] ... | raw HEX | detach | attach | quit");

string input;
while ((input = Console.ReadLine()) != null)
{
    var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    try
    {
        switch (words[0])
        {
            case "tag": device.Place(words[1..]); break;
            case "raw": device.WriteRaw(Convert.FromHexString(string.Concat(words[1..]))); break;
            case "detach": device.Detach(); break;
            case "attach": device.Attach(); break;
            case "quit": return 0;
            default: Console.WriteLine($"unknown command: {words[0]}"); break;
        }
    }
    catch (FormatException e)
    {
        Console.WriteLine(e.Message);
    }
}
return 0;
