using System;
using Xunit;
using Xunit.Abstractions;
namespace AIDesktopTools.Tests
{
    public class ServiceJobTests
    {
        readonly ITestOutputHelper o; public ServiceJobTests(ITestOutputHelper o) { this.o = o; }
        [Fact] public void Probe()
        {
            try { AIDesktopTools.Utils.SysUtils.RunOnMain(() => o.WriteLine("ran")); } catch (Exception e) { o.WriteLine("RunOnMain: " + e.GetType() + " " + e.Message); }
            try { AIDesktopTools.Extends.MsgBroadcaster.UpdateChatStream("x"); o.WriteLine("chat ok"); } catch (Exception e) { o.WriteLine("Raise: " + e.GetType() + " " + e.Message); }
            try { AIDesktopTools.Extends.MsgBroadcaster.UpdateGeningStatus(); o.WriteLine("gening ok"); } catch (Exception e) { o.WriteLine("Gening: " + e.GetType() + " " + e.Message); }
            var t = Type.GetType("System.Windows.Threading.Dispatcher, WindowsBase");
            foreach (var m in t.GetMethods()) if (m.Name == "Invoke" || m.Name=="Run") o.WriteLine(m.ToString());
        }
    }
}
