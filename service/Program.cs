// Starts NavTransferService until Ctrl+C or SIGTERM.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using MongoWebOrders.Data;
using Serilog;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: service <NAV connection string> <MongoDB URL> [interval seconds, 60] [runAtStartup, true]");
    return 2;
}
Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
var stop = new ManualResetEventSlim();
Action<PosixSignalContext> onSignal = context =>
{
    context.Cancel = true;
    stop.Set();
};
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal);

var interval = TimeSpan.FromSeconds(args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 60);
var service = new NavTransferService(args[0], args[1], interval, args.Length < 4 || bool.Parse(args[3]));
service.Start();
stop.Wait();
service.Stop();
service.Dispose();
Log.CloseAndFlush();
return 0;
