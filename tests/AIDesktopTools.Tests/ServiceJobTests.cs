using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using ServiceStandIn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ResponseEvent = AIDesktopTools.Utils.HttpUtils.ResponseEvent;

namespace AIDesktopTools.Tests
{
    /// <summary>
    /// Each cloud and back-end job run against the service stand-in: the Server API class called with the arguments its screen
    /// passes, and the fields the screen reads checked. Polls run faster than the screens' timers. Where a class hands
    /// its result to SysUtils.RunOnMain (WPF's Dispatcher, which Mono lacks) the test sends that class's own query
    /// request through HttpUtils and applies the class's rule instead (PollLike).
    /// </summary>
    [Collection("Config and AIDT_SERVICE_BASE")]
    public class ServiceJobTests : IClassFixture<ServiceJobTests.StandIn>
    {
        /// <summary>
        /// Default password for every account made through NewUser.
        /// </summary>
        const string Pw = "pw-123456";
        readonly StandIn F;
        /// <summary>
        /// Use runs before each test because an earlier test may have switched the Config token to
        /// another account.
        /// </summary>
        public ServiceJobTests(StandIn f) { F = f; f.Use(); }

        /// <summary>The stand-in on a free port, AIDT_SERVICE_BASE pointing at it, one registered and logged-in account, input images.</summary>
        public sealed class StandIn : IDisposable
        {
            /// <summary>
            /// Started in the fixture constructor and stopped in Dispose.
            /// </summary>
            public readonly StandInServer S = new StandInServer();
            /// <summary>
            /// A unique temp folder per fixture run, so inputs and downloads never collide with
            /// other runs.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "aidt_svc_" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Img (64×48) and Img2 (40×40) are the inputs. Most jobs are expected to return Img's
            /// exact bytes.
            /// </summary>
            public readonly string Img, Img2;
            public string Account, Token;
            public StandIn()
            {
                S.Start();
                Directory.CreateDirectory(Dir);
                Img = Write("room.png", Media.TextImage("room", 64, 48));
                Img2 = Write("sofa.png", Media.TextImage("sofa", 40, 40));
                // At this point Token is still null, so Use installs an empty token for the
                // registration calls. The second Use installs the new token.
                Use();
                Token = NewUser(out Account);
                Use();
            }
            public string Write(string name, byte[] data) { string p = Path.Combine(Dir, name); File.WriteAllBytes(p, data); return p; }
            /// <summary>
            /// A null argument falls back to the fixture token and then to "", so Config never
            /// holds null.
            /// </summary>
            public void Use(string token = null)
            {
                Environment.SetEnvironmentVariable("AIDT_SERVICE_BASE", S.BaseUrl);
                Config.get().UserBaseInfo.Token = token ?? Token ?? "";
            }
            /// <summary>Registers as Login_Register does (code from the stand-in's outbox) and logs in as Login_Account does.</summary>
            public string NewUser(out string account, string pw = Pw)
            {
                // A random address keeps registrations from different runs and tests from
                // clashing.
                string acct = account = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.cn";
                var api = new ServerAPI();
                // For these calls a response counts as failed when its code is 0.
                var sent = Call(cb => api.sendVerifyCode(acct, "toolbox_register", cb));
                Assert.False(sent.IsError(r => r.GetInt("code") == 0), sent.GetErrorInfo());
                var reg = Call(cb => api.register(Form("account", acct, "password", pw, "captcha", S.LastCode(acct)), cb));
                Assert.False(reg.IsError(r => r.GetInt("code") == 0), reg.GetErrorInfo());
                return Login(acct, pw);
            }
            public string Login(string account, string pw)
            {
                var ok = Call(cb => new ServerAPI().login(Form("password", pw, "account", account), cb));
                Assert.False(ok.IsError(r => r.GetInt("code") == 0), ok.GetErrorInfo());
                return ok.GetString("msg.token");
            }
            public void Dispose()
            {
                // The folder delete is last and its errors are swallowed, so an open file cannot
                // mask a test result.
                S.Stop();
                Environment.SetEnvironmentVariable("AIDT_SERVICE_BASE", null);
                Config.get().UserBaseInfo.Token = "";
                try { Directory.Delete(Dir, true); } catch { }
            }
        }

        // ---- helpers ----
        static ResponseData Call(Action<ResponseEvent> call, int seconds = 30)
        {
            // TrySetResult ignores any second callback, for example an error action that fires
            // after the first answer. Asynchronous continuations keep waiting code off the
            // callback's thread.
            var tcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
            call(r => tcs.TrySetResult(r));
            // A timeout fails the test here, so the Result below never blocks.
            Assert.True(tcs.Task.Wait(TimeSpan.FromSeconds(seconds)), $"no answer within {seconds} s");
            return tcs.Task.Result;
        }
        static ResponseData Until(Action<ResponseEvent> query, Func<ResponseData, bool> final)
        {
            // Up to 40 queries with 250 ms sleeps in between, about 10 s of waiting plus request
            // time. The sleep is in the increment, so it only follows a non-final answer.
            for (int i = 0; i < 40; i++, Thread.Sleep(250)) { var r = Call(query); if (final(r)) return r; }
            throw new Xunit.Sdk.XunitException("the task never reached a final state");
        }
        /// <summary>
        /// Case-insensitive: "COMPLETED" and "succeeded" are final, "processing" is not. A null
        /// status becomes "" and is not final.
        /// </summary>
        static bool Final(string status) => Regex.IsMatch(status ?? "", "^(succeeded|completed|failed|canceled|cancelled|error)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Returns the first non-empty value, for example msg.request_id when msg.id is empty, or
        /// "" when all are empty.
        /// </summary>
        static string First(ResponseData r, params string[] paths) => paths.Select(r.GetString).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
        /// <summary>
        /// Pairs alternate key and value. An odd trailing item is dropped by the integer division,
        /// and a repeated key throws.
        /// </summary>
        static Dictionary<string, string> Form(params string[] kv) => Enumerable.Range(0, kv.Length / 2).ToDictionary(i => kv[2 * i], i => kv[2 * i + 1]);
        /// <summary>
        /// Like Form, but values may be objects: nested Data under "_FILE_" names the files to
        /// upload, and numbers can be passed as they are.
        /// </summary>
        static Dictionary<string, object> Data(params object[] kv) => Enumerable.Range(0, kv.Length / 2).ToDictionary(i => (string)kv[2 * i], i => kv[2 * i + 1]);
        /// <summary>
        /// Posts id and token as a form to apiBase + path and stops on a final msg.status.
        /// </summary>
        ResponseData PollLike(string apiBase, string path, string id) =>
            Until(cb => new HttpUtils(apiBase).Post(path, Form("id", id, "token", F.Token), cb), r => Final(r.GetString("msg.status")));
        /// <summary>Downloads through the given call (the screen's download) into the test folder.</summary>
        string Save(Action<string, string, ResponseEvent> download, string url, string ext = ".png")
        {
            // Only absolute http(s) URLs are accepted, so an empty or relative result fails before
            // the download.
            Assert.StartsWith("http", url);
            string path = Path.Combine(F.Dir, Guid.NewGuid().ToString("N") + ext);
            var r = Call(cb => download(url, path, cb));
            Assert.False(r.isError, r.ErrorInfo);
            return path;
        }
        /// <summary>Downloads with WebClient, as MD_MoreDetail, MD_SoftDecoration and MD_Img2Video do.</summary>
        string Fetch(string url, string ext)
        {
            string path = Path.Combine(F.Dir, Guid.NewGuid().ToString("N") + ext);
            // WebClient throws on an HTTP error status, so a failed download surfaces as an
            // exception.
            using (var wc = new WebClient()) wc.DownloadFile(url, path);
            return path;
        }

        // ---- accounts and back end ----
        [Fact]
        public void LogInAndAWrongPasswordIsRefused()
        {
            var api = new ServerAPI();
            var bad = Call(cb => api.login(Form("password", "wrong-pw", "account", F.Account), cb));
            Assert.True(bad.IsError(r => r.GetInt("code") == 0));
            Assert.NotEmpty(bad.GetString("msg"));
            var ok = Call(cb => api.login(Form("password", Pw, "account", F.Account), cb));
            Assert.False(ok.IsError(r => r.GetInt("code") == 0), ok.GetErrorInfo());
            Assert.NotEmpty(ok.GetString("msg.token"));
            Assert.NotEmpty(ok.GetString("msg.nickname"));
            Assert.StartsWith(F.S.BaseUrl, ok.GetString("msg.avatar"));
            Assert.True(ok.GetInt("msg.score") >= 0);
            // The token from this login is installed so get_score runs as that user.
            F.Use(ok.GetString("msg.token"));
            Assert.False(Call(cb => api.get_score(cb)).IsError(r => r.GetInt("code") == 0));
        }

        [Fact]
        public void RegisterWithACode()
        {
            var api = new ServerAPI();
            // "13" plus a 9-digit number gives an 11-digit phone-style account, for example
            // 13123456789.
            string acct = "13" + new Random().Next(100000000, 999999999);
            Assert.False(Call(cb => api.sendVerifyCode(acct, "toolbox_register", cb)).IsError(r => r.GetInt("code") == 0));
            string code = F.S.LastCode(acct);
            Assert.Matches(@"^\d{6}$", code);
            // Prefixing "x" guarantees a wrong code, which must be refused.
            var wrong = Call(cb => api.register(Form("account", acct, "password", "pw-654321", "captcha", "x" + code), cb));
            Assert.True(wrong.IsError(r => r.GetInt("code") == 0));
            var reg = Call(cb => api.register(Form("account", acct, "password", "pw-654321", "captcha", code), cb));
            Assert.False(reg.IsError(r => r.GetInt("code") == 0), reg.GetErrorInfo());
            Assert.NotEmpty(F.Login(acct, "pw-654321"));
            // Once the account exists, a new registration code for it must be refused.
            Assert.True(Call(cb => api.sendVerifyCode(acct, "toolbox_register", cb)).IsError(r => r.GetInt("code") == 0));
        }

        [Fact]
        public void ResetThePassword()
        {
            var api = new ServerAPI();
            F.NewUser(out string acct, "old-pw-1");
            Assert.False(Call(cb => api.sendVerifyCode(acct, "toolbox_resetpwd", cb)).IsError(r => r.GetInt("code") == 0));
            var reset = Call(cb => api.resetpwd(Form("account", acct, "password", "new-pw-2", "captcha", F.S.LastCode(acct)), cb));
            Assert.False(reset.IsError(r => r.GetInt("code") == 0), reset.GetErrorInfo());
            // After the reset, the old password must fail and the new one must log in.
            Assert.True(Call(cb => api.login(Form("password", "old-pw-1", "account", acct), cb)).IsError(r => r.GetInt("code") == 0));
            Assert.NotEmpty(F.Login(acct, "new-pw-2"));
        }

        [Fact]
        public void BaseInfoUserInfoAndScoreAfterLogIn()
        {
            var api = new ServerAPI();
            // The second argument is the error path. It reports through the same callback as an
            // error, so Call ends either way.
            var bi = Call(cb => api.get_base_info(cb, () => cb(new ResponseData { isError = true, ErrorInfo = "onError" })));
            Assert.False(bi.IsError(null), bi.GetErrorInfo());
            Assert.NotNull(JArray.Parse(bi.GetString("msg.aichat_models")));
            // parseAPICost fills the static APICost fields that the next assertions read.
            APICost.parseAPICost(bi.GetString("msg.api_cost"));   // MainWindow.init_base_info
            Assert.NotEqual("0", APICost.RemoveBgAPI);
            Assert.Matches(@"^\d+-\d+$", APICost.Replicate_Img2VideoAPI.getScoreRange());
            Assert.Equal("6-8", APICost.RunpodComfyAPI_SuRender.getScore());

            var ui = Call(cb => api.get_uinfo(F.Token, cb));   // MainWindow.initUserInfo
            Assert.NotEmpty(ui.GetString("msg.nickname"));
            Assert.StartsWith(F.S.BaseUrl, ui.GetString("msg.avatar"));
            var signs = new JSONParser(ui.GetString("msg.sign_scores"));   // UserCenter.initSignList
            // Days 1 to 7 must each have a positive score and an is_signed flag.
            Assert.All(Enumerable.Range(1, 7), i => Assert.True(signs.GetInt($"{i}.score") > 0 && signs.GetInt($"{i}.is_signed") >= 0));
            Assert.True(ui.GetInt("msg.con_sign_days") >= 0);
            var score = Call(cb => api.get_score(cb));   // MainWindow.update_score
            Assert.False(score.IsError(r => r.GetInt("code") == 0));
            // The score in the user info must equal the score get_score reports.
            Assert.Equal(ui.GetInt("msg.score"), score.GetInt("msg.score"));
            string avatar = Save((u, p, cb) => api.download(u, p, cb), ui.GetString("msg.avatar"));
            Assert.Equal(".png", Media.ImageExt(File.ReadAllBytes(avatar)));
        }

        [Fact]
        public void SignInAddsTheDaysScore()
        {
            var api = new ServerAPI();
            // A fresh account guarantees that day 1 is still unsigned.
            F.Use(F.NewUser(out _));
            var before = Call(cb => api.get_uinfo(cb));
            var day1 = new JSONParser(before.GetString("msg.sign_scores"));
            Assert.Equal(0, day1.GetInt("1.is_signed"));
            var sign = Call(cb => api.sign_score(cb));   // UserCenter.G_SignItem_MouseLeftButtonDown
            // Here success is code 1, so the error predicate tests code != 1.
            Assert.False(sign.IsError(r => r.GetInt("code") != 1), sign.GetErrorInfo());
            // The new score must be the old score plus day 1's score, for example 10 + 5 = 15.
            Assert.Equal(before.GetInt("msg.score") + day1.GetInt("1.score"), sign.GetInt("msg.score"));
            Assert.NotEmpty(sign.GetString("msg.msg"));
            // Signing twice on the same day must be refused with a message.
            var again = Call(cb => api.sign_score(cb));
            Assert.True(again.IsError(r => r.GetInt("code") != 1));
            Assert.NotEmpty(again.GetErrorInfo());
            var after = Call(cb => api.get_uinfo(cb));
            Assert.Equal(1, new JSONParser(after.GetString("msg.sign_scores")).GetInt("1.is_signed"));
            Assert.Equal(1, after.GetInt("msg.con_sign_days"));
            Assert.Equal(sign.GetInt("msg.score"), after.GetInt("msg.score"));
        }

        [Fact]
        public void SaveWebAiRecordsTheResult()
        {
            var api = new ServerAPI();
            // A unique URL lets the record be picked out among the shared account's other logs.
            string url = F.S.BaseUrl + "/files/" + Guid.NewGuid().ToString("N") + ".png";
            var saved = Call(cb => api.save_webai(Form("img_url", url, "task_id", "t-1", "gen_type", "RemoveWatermarkAPI", "prompt", "去水印"), cb));
            Assert.False(saved.IsError(r => r.GetInt("code") != 1), saved.GetErrorInfo());
            // First throws if the record is missing, which fails the test.
            var item = Call(cb => api.get_sync_logs(1, cb)).GetArray("msg").First(j => (string)j["img_url"] == url);
            Assert.Equal("RemoveWatermarkAPI", (string)item["gen_type"]);
            Assert.Equal("去水印", (string)item["prompt"]);
        }

        [Fact]
        public void HistorySyncListPagesNewestFirst()
        {
            var api = new ServerAPI();
            F.Use(F.NewUser(out _));
            // 31 records with a page size of 30: page 1 holds h31 down to h2, and page 2 holds
            // only t1.
            for (int i = 1; i <= 31; i++)
                Call(cb => api.save_webai(Form("img_url", $"{F.S.BaseUrl}/files/h{i}.png", "task_id", "t" + i, "gen_type", "NanoBananaProAPI", "prompt", "p" + i), cb));
            var page1 = Call(cb => api.get_sync_logs(1, cb));   // SaveImages.LoadCloudHistory
            Assert.False(page1.isError);
            Assert.Equal(1, page1.GetInt("code"));
            var items = page1.GetArray("msg");
            Assert.Equal(30, items.Count);   // a full page: the screen asks for the next one
            Assert.Equal(F.S.BaseUrl + "/files/h31.png", items[0]["img_url"]?.ToString());
            Assert.All(items, j => Assert.True(j["add_time"].ToObject<long>() > 0 && j["task_id"] != null));
            var page2 = Call(cb => api.get_sync_logs(2, cb));
            Assert.Equal("t1", (string)page2.GetArray("msg").Single()["task_id"]);
            F.Use("not-a-token");
            // An invalid token gives code 401.
            Assert.Equal(401, Call(cb => api.get_sync_logs(1, cb)).GetInt("code"));   // the screen asks to log in again
        }

        [Fact]
        public void MaterialLibraryPage()
        {
            string tag = "t" + Guid.NewGuid().ToString("N").Substring(0, 6);
            byte[] oak = Media.TextImage("oak", 32, 32);
            F.S.AddMaterial("橡木地板", tag, "oak.png", oak);
            F.S.AddMaterial("Sofa script", tag, "sofa.gh", Encoding.UTF8.GetBytes("gh-definition"), 1);
            var api = new ServerAPI();
            var page = Call(cb => api.get_matlibs(Form("page", "1", "tag", tag), cb));   // MatLibs.get_matlibs
            // This endpoint reports its failure code under msg.code, not at the top level.
            Assert.False(page.IsError(r => r.GetInt("msg.code") == 0), page.GetErrorInfo());
            Assert.False(page.GetBool("msg.has_more"));
            var data = page.GetArray("msg.data");
            // Materials come back in the order they were added.
            Assert.Equal(new[] { "橡木地板", "Sofa script" }, data.Select(j => j["title"].ToString()));
            Assert.All(data, j => { Assert.Equal(tag, j["tag"].ToString()); int.Parse(j["sort"].ToString()); Assert.StartsWith("http", j["thumb"].ToString() + j["desc_url"]); });
            // The last AddMaterial argument appears as gh_action on the second item.
            Assert.Equal(1, int.Parse(data[1]["gh_action"].ToString()));
            string res = Save((u, p, cb) => api.download(u, p, cb), data[0]["res_url"].ToString());
            Assert.Equal(oak, File.ReadAllBytes(res));
            // The keyword "sofa" must find only "Sofa script".
            var found = Call(cb => api.get_matlibs(Form("page", "1", "tag", tag, "keyword", "sofa"), cb)).GetArray("msg.data");
            Assert.Equal("Sofa script", (string)found.Single()["title"]);
        }

        [Fact]
        public void PayOrderStaysUnpaid()
        {
            var api = new ServerAPI();
            int before = Call(cb => api.get_score(cb)).GetInt("msg.score");
            var order = Call(cb => api.payqrcode(100, "wechat", cb));   // PayCenterWindow.update_option_data
            Assert.False(order.IsError(), order.GetErrorInfo());
            // The order fields may sit under data or under msg, so both are tried.
            string codeUrl = First(order, "data.code_url", "msg.code_url"), orderNo = First(order, "data.order_no", "msg.order_no");
            Assert.StartsWith("http", codeUrl);
            Assert.NotEmpty(orderNo);
            // An unpaid order must keep reporting as not paid, and the score must stay unchanged.
            for (int i = 0; i < 3; i++)
                Assert.True(Call(cb => api.query_pay_result(orderNo, cb)).IsError(r => r.GetInt("code") == 0));
            Assert.Equal(before, Call(cb => api.get_score(cb)).GetInt("msg.score"));
            Assert.True(F.S.MarkOrderPaid(orderNo));   // only the test can pay
            Assert.False(Call(cb => api.query_pay_result(orderNo, cb)).IsError(r => r.GetInt("code") == 0));
            Assert.Equal(before + 100, Call(cb => api.get_score(cb)).GetInt("msg.score"));
        }

        // ---- cloud render ----
        [Fact]
        public void CloudWindowRenderSubmitPollDownload()
        {
            var api = new WinLocalWindowRenderAPI();   // WindowRender.SubmitCloudWindowRenderTask
            // The width and height (64, 48) match Img. Img2 goes along as the extra image.
            var sub = Call(cb => api.Render(F.Img, "现代客厅，暖色灯光", "su-render-fast", 64, 48, cb, F.Img2));
            Assert.False(sub.IsError(null), sub.GetErrorInfo());
            string id = First(sub, "msg.id", "msg.request_id");
            var done = Until(cb => api.Query(id, cb), r => !r.IsError(null) && Final(r.GetString("msg.status")));
            // Both status spellings count as success.
            Assert.Contains(done.GetString("msg.status"), new[] { "succeeded", "COMPLETED" });
            string img = Save(api.DownloadImg, First(done, "msg.output", "msg.oss_url", "msg.fal_output"));
            Assert.Equal(File.ReadAllBytes(F.Img), File.ReadAllBytes(img));
        }

        public static TheoryData<string> EditJobs => new TheoryData<string> { "RemoveBackground", "ObjectReplace", "FurnitureRemoval", "WatermarkRemoval", "Redraw", "MultiAngle", "NanoBananaPro", "NanoBananaV1", "GptImage2", "StyleTransfer", "ImageToVideo", "SoftDecoration", "LayoutGeneration", "LayoutRender", "DetailEnhance" };

        /// <summary>Each image-edit service: submit, poll, download; the stand-in's result is the sent image.</summary>
        [Theory, MemberData(nameof(EditJobs))]
        public void ImageEditService(string job)
        {
            // Each helper submits its job, waits for the result, and returns the local path of the
            // download.
            string result = job switch
            {
                "RemoveBackground" => RemoveBackground(),
                "ObjectReplace" => ObjectReplace(),
                "FurnitureRemoval" => AIRedraw("RoomFurnRemoveAPI", "移除房间里的家具"),
                "Redraw" => AIRedraw("ReplicateAIRedrawAPI", "把墙面换成浅灰色"),
                "WatermarkRemoval" => WatermarkRemoval(),
                "MultiAngle" => MultiAngle(),
                "NanoBananaPro" => NanoBanana(false),
                "NanoBananaV1" => NanoBanana(true),
                "GptImage2" => GptImage2(),
                "StyleTransfer" => StyleTransfer(),
                "ImageToVideo" => ImageToVideo(),
                "SoftDecoration" => SolveLia(cb => new SolveLiaEditAPI().SoftDecorationDiagram(F.Img, "furniture_list", cb), r => !r.IsError()),
                "DetailEnhance" => SolveLia(cb => new SolveLiaEditAPI().ImageUpscale(F.Img, "2k", cb), r => !r.IsError(x => x.GetInt("code") != 1 && x.GetString("msg.id").Length == 0)),
                "LayoutGeneration" => LayoutGeneration(),
                "LayoutRender" => LayoutRender(),
                _ => throw new ArgumentException(job)
            };
            byte[] sent = File.ReadAllBytes(F.Img), got = File.ReadAllBytes(result);
            if (job == "ImageToVideo")
            {
                Assert.Equal("ftyp", Encoding.ASCII.GetString(got, 4, 4));
                Assert.Equal(sent, got.Skip(got.Length - sent.Length).ToArray());
            }
            else Assert.Equal(sent, got);
        }

        string RemoveBackground()   // MD_RemoveBg.doGen: the class polls and downloads itself
        {
            var api = new RemoveBgAPI();
            var sub = Call(cb => api.predictions(F.Img, cb));
            // The submission is accepted only when its status is "starting" and its code is not 0.
            Assert.False(sub.IsError(r => !r.GetString("msg.status").Equals("starting") || r.GetInt("code") == 0), sub.RawData);
            // RemoveBgAPI's query downloads by itself: RawData is the local file and RawDataObj is
            // the remote URL.
            var done = Call(cb => api.query(sub.GetString("msg.id"), cb));
            Assert.False(done.IsError(), done.GetErrorInfo());
            Assert.StartsWith(F.S.BaseUrl, (string)done.RawDataObj);
            string path = Path.Combine(F.Dir, "removebg.png");
            File.Move(done.RawData, path);
            return path;
        }

        string ObjectReplace()   // MD_Top_ReplaceBg.doGen: framed image + object image
        {
            var api = new SolveLiaEditAPI();
            var sub = Call(cb => api.ObjectReplace(F.Img, F.Img2, "", "f2", "1K", cb));
            Assert.False(sub.IsError(), sub.GetErrorInfo());
            var done = Until(cb => api.Query(sub.GetString("msg.id"), cb), r => !r.IsError() && Final(r.GetString("msg.status")));
            Assert.Equal("succeeded", done.GetString("msg.status"));
            // HttpUtils with an empty base is used because the output URL is already absolute.
            return Save((u, p, cb) => new HttpUtils("").DownloadFile(u, p, cb), done.GetString("msg.output"), ".jpg");
        }

        string AIRedraw(string apiModel, string prompt)   // MD_RoomFurnRemove / MD_Top_ReplicateAIRedraw
        {
            var api = new ReplicateAIRedrawAPI();
            // "_FILE_" names the file fields to upload; the other pairs are plain form fields.
            var sub = Call(cb => api.predictions(Data("_FILE_", Data("input_image", F.Img), "prompt", prompt, "api_model", apiModel), cb));
            Assert.False(sub.IsError(), sub.GetErrorInfo());
            // This class would pass its result to RunOnMain, so its own query request is polled
            // directly instead.
            var done = PollLike("https://aiservice.example/api/replicateairedraw", "/query", sub.GetString("msg.id"));
            Assert.False(done.IsError(r => !r.GetString("msg.status").Equals("succeeded")), done.RawData);
            return Save(api.downloadImg, done.GetString("msg.output"));
        }

        string WatermarkRemoval()   // MD_RemoveWatermark.doGen
        {
            var api = new RemoveWatermarkAPI();
            api.ResetQueryCount();
            var sub = Call(cb => api.Predictions(Data("_FILE_", Data("input_image", F.Img), "prompt", "去除水印"), cb));
            Assert.False(sub.IsError(), sub.GetErrorInfo());
            var done = Call(cb => api.Query(sub.GetString("msg.id"), cb));
            Assert.False(done.IsError(), done.GetErrorInfo());
            return Save(api.DownloadImg, done.GetString("msg.output"));
        }

        string MultiAngle()   // MD_Top_AIMultiAngle.doGen
        {
            var api = new AIMultiAngleGenAPI();
            // The angles and zoom are sent as strings.
            var sub = Call(cb => api.predictions(Data("_FILE_", Data("input_image", F.Img), "horizontal_angle", "45.0", "vertical_angle", "15.0", "zoom", "1.0", "num_images", "1"), cb));
            Assert.False(sub.IsError(), sub.GetErrorInfo());
            Assert.Equal(1, sub.GetInt("code"));
            string id = First(sub, "msg.request_id", "msg.id");
            // Status and output may sit under msg or under data, so both are read.
            var done = Until(cb => api.query(id, cb), r => !r.IsError() && Final(First(r, "msg.status", "data.status")));
            Assert.Contains(First(done, "msg.status", "data.status").ToLower(), new[] { "succeeded", "completed" });
            return Save(api.downloadImg, First(done, "msg.oss_url", "msg.output", "data.oss_url", "data.output"));
        }

        string NanoBanana(bool v1)   // MD_NanoBananaPro.doGen, V1 and Pro
        {
            // V1 derives from the Pro class, so one code path serves both.
            NanoBananaProAPI api = v1 ? new NanoBananaV1API() : new NanoBananaProAPI("/predictions", null);
            api.resetQueryCount();
            var sub = Call(cb => api.predictions(Data("_FILE_", Data("input_image[0]", F.Img), "prompt", "换成北欧风格", "resolution", "1K", "aspect_ratio", "auto", "safety_filter_level", "block_only_high", "mode", v1 ? "banana1" : "banana2"), cb));
            Assert.False(sub.IsError(null), sub.GetErrorInfo());
            var done = Call(cb => api.query(First(sub, "msg.id", "msg.request_id"), cb));
            Assert.False(done.IsError(null), done.GetErrorInfo());
            Assert.True(F.S.Hits(v1 ? "/api/winfalnano/banana1_t2i" : "/api/winfalnano/predictions") > 0);
            return Save(api.downloadImg, done.GetString("msg.output"), ".jpg");
        }

        string GptImage2()   // MD_GptImage2.doGen
        {
            var api = new GptImage2API("/predictions", null);
            api.resetQueryCount();
            var sub = Call(cb => api.predictions(Data("_FILE_", Data("images[0]", F.Img), "prompt", "加一盏落地灯", "resolution_tier", "1K", "resolution", "auto", "quality", "medium", "num_images", 1, "aspect_ratio", "auto"), cb));
            Assert.False(sub.IsError(), sub.GetErrorInfo());
            var done = Call(cb => api.query(First(sub, "msg.id", "msg.request_id"), cb));
            Assert.False(done.IsError(), done.GetErrorInfo());
            string url = First(done, "msg.output");
            // If msg.output is empty, the first entry of msg.outputs is used, and then the first
            // of msg.all_images.
            if (url == "") url = done.GetArray("msg.outputs")?.FirstOrDefault()?.ToString() ?? done.GetArray("msg.all_images")?.FirstOrDefault()?.ToString();
            return Save(api.downloadImg, url);
        }

        string StyleTransfer()   // MD_Top_ArchFacadeTransfer / MD_Top_InteriorStyleTransfer: source + reference
        {
            var api = new ArchFacadeTransferAPI();
            var sub = Call(cb => api.facadeTransfer(Data("_FILE_", Data("input_image", F.Img, "reference_image", F.Img2), "mode", "accurate", "token", F.Token, "prompt", "变成一张真实的照片", "async", "true"), cb));
            Assert.False(sub.IsError(null), sub.GetErrorInfo());
            Assert.NotEqual(0, sub.GetInt("code"));
            // Any error field marks the job failed, whatever its status says.
            Func<ResponseData, string> status = r => r.IsPathExists("msg.error") || r.IsPathExists("error") ? "failed" : First(r, "msg.status", "status");
            var done = Until(cb => api.Query(sub.GetString("msg.id"), cb), r => !r.IsError(null) && Regex.IsMatch(status(r), "^(failed|FAILED|succeeded|COMPLETED)$"));
            Assert.Contains(status(done), new[] { "succeeded", "COMPLETED" });
            return Save(api.downloadImg, First(done, "msg.output", "output"));
        }

        string ImageToVideo()   // MD_Img2Video.doGen; durations and resolutions come from the price table (MD_MidRight_Img2Video.init)
        {
            var bi = Call(cb => new ServerAPI().get_base_info(cb));
            APICost.parseAPICost(bi.GetString("msg.api_cost"));
            // Duration and mode come from the price table row for 480.
            var row = APICost.Replicate_Img2VideoAPI.getValues().First(v => v["resolution"] == "480");
            var api = new ReplicateImg2VideoAPI();
            var sub = Call(cb => api.img2video(Data("prompt", "镜头缓慢推进", "duration", row["duration"], "mode", row["resolution"], "_TIMEOUT_", 300000, "_FILE_", Data("img", F.Img)), cb));
            Assert.False(sub.IsError(r => r.GetInt("code") == 0), sub.GetErrorInfo());
            Assert.Equal(-999999, sub.GetInt("msg.status"));
            var done = Call(cb => api.query(sub.GetString("msg.id"), cb));
            Assert.False(done.IsError(), done.GetErrorInfo());
            return Fetch(done.GetString("msg.output"), ".mp4");
        }

        /// <summary>
        /// Submits through the given call, then polls until a top-level status of 0, a transport
        /// error, or a final msg.status. The first two fail the test.
        /// </summary>
        string SolveLia(Action<ResponseEvent> submit, Func<ResponseData, bool> accepted)   // MD_MoreDetail (upscale) and MD_SoftDecoration
        {
            var sub = Call(submit);
            Assert.True(accepted(sub), sub.GetErrorInfo());
            string id = First(sub, "msg.id", "msg.request_id");
            var api = new SolveLiaEditAPI();
            var done = Until(cb => api.Query(id, cb), r => r.GetInt("status") == 0 || r.isError || Final(r.GetString("msg.status")));
            Assert.False(done.GetInt("status") == 0 || done.isError, done.GetErrorInfo());
            Assert.Contains(done.GetString("msg.status").ToLower(), new[] { "succeeded", "completed" });
            return Fetch(done.GetString("msg.output"), ".png");
        }

        string LayoutGeneration()   // MD_Top_LayoutGeneration.doGen
        {
            var api = new LayoutGenerationAPI();
            api.resetQueryCount();
            var sub = Call(cb => api.predictions(Data("_FILE_", Data("input_image", F.Img), "prompt", "三室两厅", "layout_style", "Line Drawing"), cb));
            Assert.False(sub.IsError(null), sub.GetErrorInfo());
            Assert.Equal(1, sub.GetInt("code"));
            var done = PollLike("https://render-service.example/api/web8planfinder", "/layout_gen_query", sub.GetString("msg.id"));
            Assert.Equal("succeeded", done.GetString("msg.status"));
            return Save(api.downloadImg, done.GetString("msg.output"), ".jpg");
        }

        string LayoutRender()   // MD_Top_LayoutRender.doGen: plan + rooms drawn on it
        {
            var api = new LayoutRenderAPI();
            api.resetQueryCount();
            // One room polygon covering the top-left quarter of the 64×48 image, with corners from
            // (0,0) to (32,24).
            string rooms = "[{\"name\":\"客厅\",\"points\":[[0,0],[32,0],[32,24],[0,24]]}]";
            var sub = Call(cb => api.predictions(Data("_FILE_", Data("input_image", F.Img), "room_coords", rooms, "prompt", "奶油风客厅"), cb));
            Assert.False(sub.IsError(), sub.GetErrorInfo());
            Assert.Equal(1, sub.GetInt("code"));
            var done = PollLike("https://service.example/api/web8planfinder", "/query", sub.GetString("msg.id"));
            Assert.Equal("succeeded", done.GetString("msg.status"));
            string outputs = done.GetString("msg.outputs");
            // The first URL in the msg.outputs JSON array is preferred, with msg.output as the
            // fallback.
            string url = outputs != "" ? JArray.Parse(outputs).First().ToString() : done.GetString("msg.output");
            return Save(api.downloadImg, url, ".jpg");
        }

        // ---- 3D ----
        /// <summary>Each 3D service; the GLB the stand-in builds carries the sent image as its texture.</summary>
        [Theory, InlineData("Trellis"), InlineData("HunyuanTurbo"), InlineData("MultiImage"), InlineData("Body"), InlineData("ObjectSixViews"), InlineData("MultiObject")]
        public void ThreeDService(string job)
        {
            // All four clients are built for every case, although each case uses only the ones it
            // names.
            var trellis = new FalTrellisAPI();
            var hunyuan = new FalHunyuanTurboAPI();
            var body = new FalSamBodyAPI();
            var multi = new MultiObjectsAPI();
            // Two boxes lying inside the 64×48 image. The image size is passed along with them.
            string boxes = "[{\"x_min\":4,\"y_min\":4,\"x_max\":30,\"y_max\":40,\"object_id\":\"1\"},{\"x_min\":34,\"y_min\":10,\"x_max\":60,\"y_max\":44,\"object_id\":\"2\"}]";
            string result = job switch
            {
                "Trellis" => Fal(cb => trellis.run(F.Img, cb), trellis.query, trellis.downloadModel),
                "HunyuanTurbo" => Fal(cb => hunyuan.run(F.Img, cb), hunyuan.query, hunyuan.downloadModel),
                "MultiImage" => Fal(cb => trellis.runMulti(new List<string> { F.Img, F.Img2 }, cb), trellis.queryMulti, trellis.downloadModel),
                "Body" => Fal(cb => body.run(F.Img, cb), body.query, body.downloadModel),
                "MultiObject" => Fal(cb => multi.run(F.Img, boxes, 64, 48, cb), multi.query, multi.downloadModel, r =>
                {
                    // There must be one GLB and one metadata entry per box. The second GLB is
                    // downloaded to prove it can be fetched.
                    var parts = r.GetJObject("multi_objects");   // TDM_MultiObjects: one GLB and one pose per box
                    Assert.Equal(2, ((JArray)parts["individual_glbs"]).Count);
                    Assert.Equal(2, ((JArray)parts["metadata"]).Count);
                    Save(multi.downloadModel, parts["individual_glbs"][1]["url"].ToString(), ".glb");
                }),
                "ObjectSixViews" => ObjectSixViews(),
                _ => throw new ArgumentException(job)
            };
            byte[] sent = File.ReadAllBytes(F.Img), got = File.ReadAllBytes(result);
            if (job == "ObjectSixViews") { Assert.Equal(sent, got); return; }
            // A binary glTF file starts with the ASCII magic "glTF".
            Assert.Equal("glTF", Encoding.ASCII.GetString(got, 0, 4));
            // The offset must be above 0 because the GLB header comes before the embedded texture.
            Assert.True(IndexOf(got, sent) > 0, "the model carries the sent image");
        }

        /// <summary>
        /// A plain byte search: at each start where the needle still fits, it compares forward and
        /// returns the first offset, or -1. An empty needle returns 0.
        /// </summary>
        static int IndexOf(byte[] hay, byte[] needle)
        {
            for (int i = 0, j; i + needle.Length <= hay.Length; i++)
            {
                for (j = 0; j < needle.Length && hay[i + j] == needle[j]; j++) { }
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>The TDM_* screens: run, poll while pending/processing, then glb_url downloaded and its names made unique.</summary>
        string Fal(Action<ResponseEvent> run, Action<string, ResponseEvent> query, Action<string, string, ResponseEvent> download, Action<ResponseData> check = null)
        {
            // These 3D responses carry id, status and glb_url at the top level, not under msg.
            var sub = Call(run);
            Assert.False(sub.IsError(), sub.GetErrorInfo());
            string id = sub.GetString("id");
            // Polling stops on an error or on any status other than pending or processing.
            // Anything but succeeded then fails.
            var done = Until(cb => query(id, cb), r => r.IsError() || !Regex.IsMatch(r.GetString("status"), "^(pending|processing)$"));
            Assert.False(done.IsError(), done.GetErrorInfo());
            Assert.Equal("succeeded", done.GetString("status"));
            check?.Invoke(done);
            string glb = Save(download, done.GetString("glb_url"), ".glb");
            // The downloaded GLB must report true from MakeInternalNamesUnique.
            Assert.True(GlbUtils.MakeInternalNamesUnique(glb));
            return glb;
        }

        string ObjectSixViews()   // TDM_ObjMultiView.doGen: HttpUtils straight to /obj_multiview
        {
            const string Base = "https://service.example/api/winfaleditfunctions";
            // Posts the token and the image as a form straight to the endpoint, without an API
            // class.
            var sub = Call(cb => new HttpUtils(Base).PostForm("/obj_multiview", Data("token", F.Token, "_FILE_", Data("input_image", F.Img)), cb));
            Assert.False(sub.IsError(), sub.GetErrorInfo());
            var done = PollLike(Base, "/query", sub.GetString("msg.id"));
            Assert.Equal("succeeded", done.GetString("msg.status"));
            return Save((u, p, cb) => new HttpUtils("").DownloadFile(u, p, cb), done.GetString("msg.output"), ".jpg");
        }

        // ---- describe, text to image, failures ----
        [Fact]
        public void ImageToDescriptionStreamed()
        {
            // Img2Desc's direct request (triggerQwenVlFallback) gives the whole text under msg.output.
            var one = Call(cb => new QwenVLImg2PromptAPI().predictions(F.Img, cb, false, false));
            Assert.False(one.IsError(r => r.GetInt("code") != 1), one.GetErrorInfo());
            string text = one.GetString("msg.output");
            Assert.Contains("64 x 48", text);
            // The streamed request (stream=1) hands each line to MsgBroadcaster.HttpStreamEvent, whose RaiseOnUI needs
            // WPF's Application, which Mono lacks; so the same upload is read here the way HttpUtils.UploadFileStream
            // reads it (non-empty lines up to the "event: done" end flag) and parsed like Img2Desc.HandleQwenVLStream.
            var streamed = new StringBuilder();
            using (var http = new HttpClient())
            using (var form = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(F.Img)), "img", "room.png" } })
            {
                var req = new HttpRequestMessage(HttpMethod.Post, F.S.BaseUrl + "/api/winimage2prompt/predictions?provider=qwen_vl&stream=1") { Content = form };
                req.Headers.Add("token", F.Token);
                // ResponseHeadersRead lets reading start before the whole body has arrived.
                using (var res = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).Result)
                using (var reader = new StreamReader(res.Content.ReadAsStreamAsync().Result))
                    for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("event: done");)
                    {
                        // The "data:" prefix is removed. Lines without it are parsed as they
                        // stand.
                        string payload = line.StartsWith("data:") ? line.Substring(5).Trim() : line;
                        if (line.Length == 0 || payload == "[DONE]") continue;
                        // Each delta's content is an array of parts. A missing path gives an empty
                        // array, so that line adds nothing. The joined text must equal the
                        // one-shot output.
                        foreach (var part in JObject.Parse(payload)["choices"]?[0]?["delta"]?["content"] ?? new JArray()) streamed.Append(part["text"]);
                    }
            }
            Assert.Equal(text, streamed.ToString());
        }

        [Fact]
        public void TextToImage()
        {
            var api = new Text2ImageAPI();   // WindowRender.SubmitText2ImageTask
            // msg.output may be an array of URLs or a single URL string.
            Func<ResponseData, string> output = r => r.GetArray("msg.output")?.FirstOrDefault()?.ToString() ?? r.GetString("msg.output");   // ExtractOutputUrl
            var z = Call(cb => api.ZImageTurbo("现代简约客厅", "", 1024, 1024, 1, "16:9", cb));
            Assert.False(z.IsError(null), z.GetErrorInfo());
            var w = Call(cb => api.WanImage("森林里的木屋", 1024, 1024, 1, "1:1", cb));
            Assert.False(w.IsError(null), w.GetErrorInfo());
            var b = Call(cb => api.BananaProText2Image("城市夜景", "2K", "3:4", cb));
            Assert.False(b.IsError(null), b.GetErrorInfo());
            // Only the Banana Pro request is asynchronous. The other two answer with their output
            // at once.
            var bd = Until(cb => api.QueryBananaPro(First(b, "msg.id", "msg.request_id"), cb), r => Final(r.GetString("msg.status")));
            Assert.Equal("succeeded", bd.GetString("msg.status"));
            var sizes = new[] { output(z), output(w), output(bd) }.Select(u => Media.Size(File.ReadAllBytes(Save(api.DownloadImg, u)))).ToArray();
            // Each size keeps the requested aspect ratio with a long side of 256: 16:9 gives
            // 256×144, 1:1 gives 256×256, and 3:4 gives 192×256.
            Assert.Equal(new[] { (256, 144), (256, 256), (192, 256) }, sizes);
        }

        public static TheoryData<string> FailingJobs => new TheoryData<string> { "ImageTo3D", "CloudWindowRender", "DetailEnhance" };

        /// <summary>A task whose input asks the stand-in to fail ends in the error the screen shows.</summary>
        [Theory, MemberData(nameof(FailingJobs))]
        public void FailedTaskIsReportedAsAnError(string job)
        {
            string failing = F.Write("fail_room.png", File.ReadAllBytes(F.Img));
            string error;
            if (job == "ImageTo3D")   // TDM_FalTrellis: status failed, "error" shown
            {
                var api = new FalTrellisAPI();
                var sub = Call(cb => api.run(failing, cb));
                Assert.False(sub.IsError(), sub.GetErrorInfo());
                // Polling stops on any status other than pending or processing, so a failure is
                // caught too.
                var done = Until(cb => api.query(sub.GetString("id"), cb), r => !Regex.IsMatch(r.GetString("status"), "^(pending|processing)$"));
                Assert.Equal("failed", done.GetString("status"));
                error = done.GetString("error");
            }
            else if (job == "CloudWindowRender")   // WindowRender.CloudWRExecuteQuery: failed, msg.error shown
            {
                var api = new WinLocalWindowRenderAPI();
                var sub = Call(cb => api.Render(F.Img, "fail on purpose", "su-render-fast", 64, 48, cb));
                var done = Until(cb => api.Query(First(sub, "msg.id", "msg.request_id"), cb), r => Final(r.GetString("msg.status")));
                Assert.Equal("failed", done.GetString("msg.status"));
                error = done.GetString("msg.error");
            }
            else   // MD_MoreDetail.PollUpscaleTask: failed, msg.error shown
            {
                var api = new SolveLiaEditAPI();
                var sub = Call(cb => api.ImageUpscale(failing, "2k", cb));
                var done = Until(cb => api.Query(sub.GetString("msg.id"), cb), r => Final(r.GetString("msg.status")));
                Assert.Equal("failed", done.GetString("msg.status"));
                error = done.GetString("msg.error");
            }
            // Whichever job ran, the reported error text must mention the failure.
            Assert.Contains("fail", error);
        }
    }
}
