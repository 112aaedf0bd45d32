/*
 * Tests that settings survive Config's save and load, and that ServerAPI, StableFast3DAPI and
 * NanoBananaText2ImageAPI send requests to a local HttpListener that AIDT_SERVICE_BASE points at.
 * Each HTTP test starts a TinyServer on a free loopback port and uses ServiceBase to swap the
 * environment variable for the length of the test. Wait turns each callback-style API call into a
 * blocking result. TinyServer records each request's token header, content type and body in the
 * order they arrive, so the asserts index Requests by call order.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AIDesktopTools.Tests
{
    /// <summary>
    /// Settings persistence through Config, and HttpUtils' request, upload, download and error paths through the
    /// first-commit callers (ServerAPI, StableFast3DAPI, NanoBananaText2ImageAPI) against a server on 127.0.0.1 reached via AIDT_SERVICE_BASE.
    /// Config and the environment variable are process-wide, so these tests share one collection.
    /// </summary>
    [Collection("Config and AIDT_SERVICE_BASE")]
    public class ConfigAndHttpTests
    {
        /// <summary>
        /// Config writes this file beside the test binaries; the first test reads it as raw text
        /// and deletes it at the end.
        /// </summary>
        static readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        [Fact]
        public void SettingsSurviveSaveAndLoadAndDamagedFileGivesDefaults()
        {
            try
            {
                // Config.get returns the cached instance, while load builds a new one and caches
                // it, which the NotSame and Same asserts after the reload check.
                ConfigData cfg = Config.get();
                cfg.Theme = "Dark";
                cfg.MatLibLayout = 4;
                cfg.UserBaseInfo.Token = "tok-42";
                cfg.UserBaseInfo.Password = "plain-secret";
                cfg.AgentConfig.ActiveProviderId = "deepseek";
                // The provider count is taken before saving, so the reload is compared with
                // whatever default list the config starts with.
                int providers = cfg.AgentConfig.Providers.Count;
                Config.save();

                ConfigData loaded = Config.load();
                Assert.NotSame(cfg, loaded);
                Assert.Same(loaded, Config.get());
                Assert.Equal("Dark", loaded.Theme);
                Assert.Equal(4, loaded.MatLibLayout);
                Assert.Equal("tok-42", loaded.UserBaseInfo.Token);
                Assert.Equal("deepseek", loaded.AgentConfig.ActiveProviderId);
                Assert.Equal(providers, loaded.AgentConfig.Providers.Count);
                // The password is set but comes back empty, and its text is absent from the saved
                // file.
                Assert.Equal("", loaded.UserBaseInfo.Password);
                Assert.DoesNotContain("plain-secret", File.ReadAllText(ConfigFile));

                // A file that is not valid JSON makes load fall back to defaults, whose Theme is
                // "Light".
                File.WriteAllText(ConfigFile, "{ damaged");
                Assert.Equal("Light", Config.load().Theme);
            }
            finally
            {
                // Reloading after the delete resets the cached Config for the other tests in this
                // collection.
                File.Delete(ConfigFile);
                Config.load();
            }
        }

        [Fact]
        public void ServerCallsPostUploadAndDownloadThroughTheServiceBase()
        {
            byte[] model = Encoding.UTF8.GetBytes("glb-bytes-123");
            string dir = Path.Combine(Path.GetTempPath(), "aidt_http_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string img = Path.Combine(dir, "room.png");
            File.WriteAllBytes(img, new byte[] { 1, 2, 3, 4 });
            // The server answers by path alone. The download is expected to arrive here as
            // /m/model.glb even though its URL names another host, and any other path gets 404.
            using (var server = new TinyServer(path =>
                path == "/api/exehandler/login" ? (200, "{\"code\":1,\"msg\":{\"token\":\"t-9\"}}") :
                path == "/api/stablefast3d/stable_fast_3d" ? (200, "{\"code\":1,\"msg\":{\"glb_url\":\"https://cdn.example/m/model.glb\"}}") :
                path == "/m/model.glb" ? (200, Encoding.UTF8.GetString(model)) : (404, "{}")))
            using (new ServiceBase(server.Base))
            {
                // A token set before the calls lets the test check that it reaches the API host in
                // the token header.
                Config.get().UserBaseInfo.Token = "tok-h";
                try
                {
                    var login = Wait(cb => new ServerAPI().login(new Dictionary<string, string> { { "account", "13800000000" }, { "password", "pw1" } }, cb));
                    Assert.False(login.isError, login.ErrorInfo);
                    Assert.Equal("t-9", login.GetString("msg.token"));
                    // Requests are indexed in call order: login, then upload, then download.
                    var req = server.Requests[0];
                    Assert.Equal("tok-h", req.Token);
                    Assert.StartsWith("application/x-www-form-urlencoded", req.ContentType);
                    Assert.Contains("account=13800000000", req.Body);

                    var up = Wait(cb => new StableFast3DAPI().stable_fast_3d(img, cb));
                    Assert.False(up.isError, up.ErrorInfo);
                    Assert.Equal("https://cdn.example/m/model.glb", up.RawData);
                    req = server.Requests[1];
                    Assert.StartsWith("multipart/form-data", req.ContentType);
                    Assert.Contains("name=\"img\"", req.Body);
                    Assert.Contains("room.png", req.Body);

                    string save = Path.Combine(dir, "out", "model.glb");
                    var dl = Wait(cb => new ServerAPI().download(up.RawData, save, cb));
                    Assert.False(dl.isError, dl.ErrorInfo);
                    Assert.Equal(save, dl.RawData);
                    Assert.Equal(model, File.ReadAllBytes(save));
                    Assert.Null(server.Requests[2].Token); // the login token goes only to the API's own host

                    // A 404 must come back as an error and must leave no file at the save path.
                    var missing = Wait(cb => new ServerAPI().download("https://cdn.example/none.glb", save + ".2", cb));
                    Assert.True(missing.isError);
                    Assert.Contains("404", missing.ErrorInfo);
                    Assert.False(File.Exists(save + ".2"));
                }
                finally
                {
                    Config.get().UserBaseInfo.Token = "";
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void TextToImageSendsTheResolutionPickedOnScreen()
        {
            // Every path gets the same success reply, because only the sent form matters here.
            using (var server = new TinyServer(path => (200, "{\"code\":1,\"msg\":{\"id\":\"t1\"}}")))
            using (new ServiceBase(server.Base))
            {
                // the form as MD_Top_Text2Image.doGen builds it, with 4K picked
                var form = new Dictionary<string, object> { { "prompt", "客厅" }, { "resolution", "4K" }, { "aspect_ratio", "1:1" }, { "num_images", 1 } };
                var resp = Wait(cb => new NanoBananaText2ImageAPI().text2image(form, cb));
                Assert.False(resp.isError, resp.ErrorInfo);
                // The pattern accepts the part name quoted or unquoted and requires the value 4K
                // alone on the following line.
                Assert.Matches("name=\"?resolution\"?\\s+4K\\r\\n", server.Requests[0].Body);
            }
        }

        [Fact]
        public void UnreachableServiceGivesAnErrorResponse()
        {
            // The port was free a moment before and nothing listens there, so the connection is
            // refused.
            using (new ServiceBase("http://127.0.0.1:" + FreePort()))
            {
                var resp = Wait(cb => new ServerAPI().register(new Dictionary<string, string> { { "account", "a@b.cn" } }, cb));
                Assert.True(resp.isError);
                Assert.False(string.IsNullOrEmpty(resp.ErrorInfo));

                // an upload that fails without a reply body still answers, with the network error
                string img = Path.GetTempFileName();
                try
                {
                    var up = Wait(cb => new StableFast3DAPI().stable_fast_3d(img, cb));
                    Assert.True(up.isError);
                    Assert.False(string.IsNullOrEmpty(up.ErrorInfo));
                }
                finally
                {
                    File.Delete(img);
                }
            }
        }

        /// <summary>
        /// Blocks until the callback fires and fails after 20 seconds; TrySetResult ignores any
        /// second callback.
        /// </summary>
        static ResponseData Wait(Action<HttpUtils.ResponseEvent> call)
        {
            var tcs = new TaskCompletionSource<ResponseData>();
            call(resp => tcs.TrySetResult(resp));
            Assert.True(tcs.Task.Wait(20000), "no response");
            return tcs.Task.Result;
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. The port is released before use, so
        /// another process could take it in between.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        sealed class ServiceBase : IDisposable
        {
            /// <summary>
            /// Read at construction, so Dispose restores the previous value; a null value removes
            /// the variable again.
            /// </summary>
            readonly string old = Environment.GetEnvironmentVariable("AIDT_SERVICE_BASE");
            public ServiceBase(string url) { Environment.SetEnvironmentVariable("AIDT_SERVICE_BASE", url); }
            public void Dispose() { Environment.SetEnvironmentVariable("AIDT_SERVICE_BASE", old); }
        }

        /// <summary>Answers each request from answer(path) and records path-independent facts of it.</summary>
        sealed class TinyServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            /// <summary>
            /// Base is set before the constructor body runs, so the listener prefix uses the same
            /// port.
            /// </summary>
            public readonly string Base = "http://127.0.0.1:" + FreePort();
            public readonly List<(string Token, string ContentType, string Body)> Requests = new List<(string, string, string)>();

            public TinyServer(Func<string, (int Code, string Body)> answer)
            {
                listener.Prefixes.Add(Base + "/");
                listener.Start();
                // Serves requests one at a time until the listener closes; GetContextAsync
                // throwing after Close ends the loop.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = await listener.GetContextAsync(); } catch { return; }
                        // The body is decoded as UTF-8 so that multipart and form text can be
                        // matched with string asserts.
                        string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        // Token is null when the request has no token header, as the download
                        // assert expects.
                        lock (Requests) Requests.Add((c.Request.Headers["token"], c.Request.ContentType, body));
                        var (code, text) = answer(c.Request.Url.AbsolutePath);
                        byte[] bytes = Encoding.UTF8.GetBytes(text);
                        c.Response.StatusCode = code;
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Closing the listener makes the pending GetContextAsync throw, which ends the serving
            /// loop.
            /// </summary>
            public void Dispose() { listener.Close(); }
        }
    }
}
