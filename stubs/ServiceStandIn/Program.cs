// Stand-in for the back end and cloud services of AIDesktopTools, run by hand:
//   mono ServiceStandIn.exe [port]      (default port 5055; 0 picks a free one)
// then start the program with AIDT_SERVICE_BASE=http://127.0.0.1:<port>.
using System;
using System.Threading;

namespace ServiceStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new StandInServer();
            server.Start(args.Length > 0 && int.TryParse(args[0], out var port) ? port : 5055);
            Console.WriteLine("ServiceStandIn listening on " + server.BaseUrl + " (Ctrl+C to stop)");
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            done.WaitOne();
            server.Stop();
        }
    }
}
