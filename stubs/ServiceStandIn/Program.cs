// Stand-in for the back end and cloud services of AIDesktopTools, run by hand:
//   mono ServiceStandIn.exe [port] [sdUiPort] [sdApiPort]   (defaults 5055, 7860, 9136; 0 picks a free one)
// then start the program with AIDT_SERVICE_BASE=http://127.0.0.1:<port>; the SD WebUI address is 127.0.0.1:<sdUiPort>.
using System;
using System.Threading;

namespace ServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new StandInServer();
            int Arg(int i, int def) => args.Length > i && int.TryParse(args[i], out var v) ? v : def;
            server.Start(Arg(0, 5055));
            var sd = server.StartSdWebUi(Arg(1, 7860), Arg(2, 9136));
            Console.WriteLine($"ServiceStandIn listening on {server.BaseUrl}, SD WebUI on 127.0.0.1:{sd.Ui} (bridge ws://127.0.0.1:{sd.Api}/ws) (Ctrl+C to stop)");
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            done.WaitOne();
            server.Stop();
        }
    }
}
