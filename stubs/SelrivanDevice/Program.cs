// Stand-in for the boost-controller module's firmware: speaks ../shared/PROTOCOL.md on a serial
// port (a pty of a socat pair, or a virtual COM port) so the console and the library can run
// without a module. Not the project's own code.
//
//   dotnet run --project stubs/SelrivanDevice -- <port> [--product hellcat|nr|mech] [--blank] [--fault N]

namespace SelrivanDevice;

public static class Program
{
    public static int Main(string[] args)
    {
        ModuleOptions options;
        try { options = ModuleOptions.Parse(args); }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine("usage: SelrivanDevice <port> [--product hellcat|nr|mech] [--blank] [--fault N]");
            return 2;
        }

        using var module = new Module(options);
        module.Log += Console.WriteLine;
        module.Open(options.PortName);
        Console.WriteLine($"Module stand-in ({options.Product}) on {options.PortName}; Ctrl+C stops it.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}

public enum StandInProduct { Hellcat, Nr, Mech }

public sealed record ModuleOptions(string PortName, StandInProduct Product = StandInProduct.Hellcat,
                                   bool Blank = false, int Fault = 0)
{
    public static ModuleOptions Parse(string[] args)
    {
        if (args.Length == 0 || args[0].StartsWith("--")) throw new ArgumentException("No port given.");
        var o = new ModuleOptions(args[0]);
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--blank": o = o with { Blank = true }; break;
                case "--product" when i + 1 < args.Length:
                    o = o with
                    {
                        Product = args[++i].ToLowerInvariant() switch
                        {
                            "hellcat" => StandInProduct.Hellcat,
                            "nr" => StandInProduct.Nr,
                            "mech" => StandInProduct.Mech,
                            var p => throw new ArgumentException("Unknown product " + p),
                        }
                    };
                    break;
                case "--fault" when i + 1 < args.Length && int.TryParse(args[i + 1], out var f):
                    o = o with { Fault = f }; i++; break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        return o;
    }
}
