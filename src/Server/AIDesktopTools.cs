/*
 * Wraps the program's remote services and a local image-generation backend. SD3API, ServerAPI and
 * StableFast3DAPI build HTTP requests through HttpUtils; they lift credentials and path values out
 * of caller data, and they filter or reshape replies before the caller's ResponseEvent runs.
 * SDWebUIAPI stamps each request with increasing ids and hands it, with its callback, to
 * SDWebUIServer. SDWebUIServer keeps the callback in a map keyed by data_inner_id and queues the
 * request. A background thread sends queued requests over a WebSocket and waits for a complete
 * reply frame or a timeout before sending the next; replies are routed back by id and their
 * callbacks run on the WPF dispatcher.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using CefSharp;
using HandyControl.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Each generation call reads the bearer key, and where needed the engine id, out of the
    /// caller's form data and removes them before posting. The caller's JObject therefore no longer
    /// holds those fields after the call.
    /// </summary>
    public class SD3API
    {
        HttpUtils httpUtils;
        const string API_BASE = "https://api.stability.ai";
        public SD3API()
        {
            httpUtils = new HttpUtils(API_BASE);
        }
        public void gen_sd3(JObject formData, HttpUtils.ResponseEvent responseEvent)
        {
            string url = "/v2beta/stable-image/generate/sd3";
            Dictionary<string, string> header = new Dictionary<string, string>();
            // The header is built before the key is removed; reversing these two steps would send
            // a Bearer header with an empty key.
            header["authorization"] = string.Format("Bearer {0}", formData["key"]);
            header["accept"] = "image/*";
            // Removing the key keeps the credential out of the posted form fields, so it travels
            // only in the authorization header.
            formData.Remove("key");
            httpUtils.PostForm(url, formData, responseEvent, header);
        }
        public void text_to_image(JObject formData, HttpUtils.ResponseEvent responseEvent)
        {
            // The engine id becomes a path segment, for example engine_id "abc" gives
            // /v1/generation/abc/text-to-image, and it is then removed so it is not also posted as
            // a form field.
            string url = string.Format("/v1/generation/{0}/text-to-image", formData["engine_id"]);
            formData.Remove("engine_id");

            Dictionary<string, string> header = new Dictionary<string, string>();
            header["authorization"] = string.Format("Bearer {0}", formData["key"]);
            formData.Remove("key");
            httpUtils.PostForm(url, formData, responseEvent, header);
        }
        public void image_to_image(JObject formData, HttpUtils.ResponseEvent responseEvent)
        {
            string url = string.Format("/v1/generation/{0}/image-to-image", formData["engine_id"]);
            formData.Remove("engine_id");
            Dictionary<string, string> header = new Dictionary<string, string>();
            header["authorization"] = string.Format("Bearer {0}", formData["key"]);
            formData.Remove("key");

            httpUtils.PostForm(url, formData, responseEvent, header);
        }
        /// <summary>
        /// Unlike the generation calls, this request carries no authorization header.
        /// </summary>
        public void engins_list(HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Get("/v1/engines/list", responseEvent);
        }
    }
}


namespace AIDesktopTools.Server
{
    /// <summary>
    /// Request builder for the local backend: every call gets fresh ids from func_idx and is passed
    /// to the main window's SDWebUIServer. If the window or its server is null, the request is
    /// silently not queued.
    /// </summary>
    public class SDWebUIAPI : APIBase
    {
        HttpUtils httpUtils;
        MainWindow mainWindow;
        public string API_BASE = string.Concat("http://", SDWebUIServer.server_ip, ":", SDWebUIServer.server_port_api);
        /// <summary>
        /// Counter shared by every builder in this instance; it is incremented before each use, so
        /// no two requests from one instance share a data_inner_id.
        /// </summary>
        int func_idx;
        public SDWebUIAPI(MainWindow mainWindow)
        {
            // Starts from a random number of up to eight digits, which is at most 99,999,999, so
            // many increments fit in an int before overflow.
            func_idx = int.Parse(ComUtils.GenRandNumString(8));
            this.mainWindow = mainWindow;
        }

        /// <summary>
        /// For requests without a payload, data_id and data_inner_id are set to the same fresh
        /// value.
        /// </summary>
        void SendMessage(string api_name, Action<SDWebUIAPIData> action) {
            func_idx++;
            SDWebUIAPIData sdWebUIData = new SDWebUIAPIData();
            sdWebUIData.api_name = api_name;
            sdWebUIData.data_id = func_idx;
            sdWebUIData.data_inner_id = func_idx;
            mainWindow?.sdWebUIServer?.SendMessage(sdWebUIData, action);
        }
        /// <summary>
        /// data_inner_id is always renewed here, because it is the key the server uses to find the
        /// callback. data_id is kept when lock_data_id is set, so a caller can refer to an earlier
        /// job.
        /// </summary>
        void SendMessage(SDWebUIAPIData data, Action<SDWebUIAPIData> action)
        {
            func_idx++;
            if (!data.lock_data_id)
            {
                data.data_id = func_idx;
            }
            data.data_inner_id = func_idx;
            mainWindow?.sdWebUIServer?.SendMessage(data, action);
        }
        public void get_sd_models(Action<SDWebUIAPIData> action)
        {
            SendMessage("get_sd_models", action);
        }
        public void get_loras(Action<SDWebUIAPIData> action)
        {
            SendMessage("get_loras", action);
        }
        public void get_samplers(Action<SDWebUIAPIData> action)
        {
            SendMessage("get_samplers", action);
        }
        public void controlnet_model_list(Action<SDWebUIAPIData> action)
        {
            SendMessage("controlnet_model_list", action);
        }
        public void interrupt(Action<SDWebUIAPIData> action)
        {
            SendMessage("interrupt", action);
        }

        public void controlnet_module_list(Action<SDWebUIAPIData> action)
        {
            SendMessage("controlnet_module_list", action);
        }

        /// <summary>
        /// Same as the plain SendMessage path, but it also carries the extra string with the
        /// request.
        /// </summary>
        public void get_progress(Action<SDWebUIAPIData> action,string extra = "")
        {
            func_idx++;
            SDWebUIAPIData sdWebUIData = new SDWebUIAPIData();
            sdWebUIData.api_name = "get_progress";
            sdWebUIData.data_id = func_idx;
            sdWebUIData.data_inner_id = func_idx;
            sdWebUIData.extra = extra;
            mainWindow?.sdWebUIServer?.SendMessage(sdWebUIData, action);
        }
        /// <summary>
        /// Ids are assigned here and then assigned again when the object is sent through
        /// txt2Img(SDWebUIAPIData). With func_idx at 100, isLock true gives data_id 101 and
        /// data_inner_id 102; isLock false gives 102 for both.
        /// </summary>
        public SDWebUIAPIData buildTxt2ImgData(string data, bool isLock)
        {
            SDWebUIAPIData sdWebUIData = new SDWebUIAPIData()
            {
                data = data,
                api_name = "txt2Img",
                lock_data_id = isLock,
            };
            func_idx++;
            sdWebUIData.data_id = func_idx;
            sdWebUIData.data_inner_id = func_idx;
            return sdWebUIData;
        }
        /// <summary>
        /// Serializes the dictionary to a JSON object string with System.Text.Json and builds the
        /// request from that string.
        /// </summary>
        public SDWebUIAPIData buildTxt2ImgData(Dictionary<string, string> data, bool isLock)
        {
           return buildTxt2ImgData(System.Text.Json.JsonSerializer.Serialize(data),isLock);
        }
        /// <summary>
        /// The callback is optional; a null callback is still stored, so the request is sent, but
        /// nothing is invoked when the reply arrives.
        /// </summary>
        public void txt2Img(SDWebUIAPIData sddata, Action<SDWebUIAPIData> action = null)
        {
            SendMessage(sddata, action);
        }
        public void txt2Img(string data, Action<SDWebUIAPIData> action = null)
        {
            SDWebUIAPIData sdWebUIData = new SDWebUIAPIData();
            sdWebUIData.data = data;
            sdWebUIData.api_name = "txt2Img";
            sdWebUIData.lock_data_id = true;
            SendMessage(sdWebUIData, action);
        }

        /// <summary>
        /// lock_data_id keeps the caller's data_id so the backend can look up that earlier job,
        /// while a new inner id routes the answer to this callback.
        /// </summary>
        public void query_txt2Img(int data_id, Action<SDWebUIAPIData> action = null)
        {
            SDWebUIAPIData sdWebUIData = new SDWebUIAPIData();
            sdWebUIData.api_name = "query_txt2Img";
            sdWebUIData.data_id = data_id;
            sdWebUIData.lock_data_id = true;
            SendMessage(sdWebUIData, action);
        }
    }
}


namespace AIDesktopTools.Server
{
    /// <summary>
    /// Starts the local backend when needed, holds the WebSocket link to it, and runs the send
    /// queue on a dedicated worker thread. The callbacks it stores are invoked on the UI dispatcher
    /// when replies arrive.
    /// </summary>
    public class SDWebUIServer : ServerBase
    {
        /// <summary>
        /// A single id per process run, sent in the WebSocket query string when connecting.
        /// </summary>
        public static string client_id = Guid.NewGuid().ToString();
        public static string server_ip = "127.0.0.1";
        public static string server_url = "";
        public static int server_port = 7860;
        public static int server_port_api = 9136;
        /// <summary>
        /// The path is resolved against the current working directory when the class is first used,
        /// not against the executable's folder.
        /// </summary>
        public static string boot_file_api = string.Concat(Environment.CurrentDirectory, "\\python\\SDWebUIAPI\\main.py");

        private MainWindow mainWindow;
        /// <summary>
        /// Polls every two seconds, once started by tryConnect, until both ports accept
        /// connections.
        /// </summary>
        DispatcherTimer serverRunningTimer;
        private bool isSRTimerWorking;
        private ClientWebSocket webSocket;
        //send
        DispatcherTimer send_que_timer;
        /// <summary>
        /// send_cb_map and send_que are touched from the worker thread, the receive task and the UI
        /// thread, so both are concurrent collections.
        /// </summary>
        private ConcurrentDictionary<int, Action<SDWebUIAPIData>> send_cb_map = new ConcurrentDictionary<int, Action<SDWebUIAPIData>>();
        private ConcurrentQueue<SDWebUIAPIData> send_que = new ConcurrentQueue<SDWebUIAPIData>();
        /// <summary>
        /// The request currently in flight; it is kept so that it can be sent again if it times
        /// out.
        /// </summary>
        private SDWebUIAPIData curQueData;
        /// <summary>
        /// Gate for the worker: a new request is sent only when this is true. It is cleared when a
        /// request is sent and set again when a complete reply frame arrives or the in-flight
        /// request times out.
        /// </summary>
        private bool isQueueFinished = true;
        /// <summary>
        /// Replaced only when tryConnect receives a non-null callback, so later reconnects report
        /// to the last callback that was supplied.
        /// </summary>
        private Action<bool> sdWebUIConnectCallBack;
        public bool isConnected;
        public SDWebUIServer(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            server_url = string.Format("http://{0}:{1}", server_ip, server_port);
            serverRunningTimer = new DispatcherTimer();
            serverRunningTimer.Tick += new EventHandler((ss, ee) =>
            {
                // Guards against a tick running while the previous tick's port checks are still in
                // progress.
                if (isSRTimerWorking){return;}
                isSRTimerWorking = true;
                // Both the web UI port and the API port must be listening before connecting; the
                // WebSocket itself uses the API port.
                if (ProcessUtils.IsPortLisening(SDWebUIServer.server_port)&& 
                    ProcessUtils.IsPortLisening(SDWebUIServer.server_port_api) )
                {
                    serverRunningTimer.Stop();
                    Connect();
                }
                isSRTimerWorking = false;
            });
            serverRunningTimer.Interval = TimeSpan.FromSeconds(2);
            // A new Thread is a foreground thread by default, so this loop keeps the process alive
            // until StopWorker sets the exit flag.
            Thread thread = new Thread(new ThreadStart(() => {
                while (!isExitQueueWorker)
                {
                    try
                    {
                        // Blocks the worker on the async send so that at most one send is in
                        // progress at a time.
                        SendMessage().GetAwaiter().GetResult();
                        // Polls slowly when idle (500 ms) and faster while items are waiting (100
                        // ms); an exception is traced and the loop continues.
                        Thread.Sleep(send_que.Count == 0 ? 500 : 100);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(ex.Message);
                    }
                   
                }
            }));
            thread.Start();
        }
        /// <summary>
        /// Set only by StopWorker and read by the worker loop above.
        /// </summary>
        bool isExitQueueWorker = false;
        public void StopWorker()
        {
            isExitQueueWorker = true;
        }
        /// <summary>
        /// Connects at once if both ports are already listening; otherwise it starts the
        /// port-polling timer and calls StartServer(true). Nothing happens while the app is
        /// closing.
        /// </summary>
        public void tryConnect(Action<bool> callback = null)
        {
            if (mainWindow.isAppClosing) { return; }
            if (callback != null) { this.sdWebUIConnectCallBack = callback; }
            if (ProcessUtils.IsPortLisening(server_port)&& ProcessUtils.IsPortLisening(server_port_api) )
            {
                Connect();
                return;
            }
            serverRunningTimer.Start();
            StartServer(true);
        }
        public  void Connect()
        {
            if (mainWindow.isAppClosing) { return; }
            // Runs the connect and receive loop on the thread pool, so the caller returns before
            // the socket is open.
            Task.Run(() => ConnectAndReceiveMessages());
        }

        /// <summary>
        /// Called repeatedly by the worker. A timed-out request is sent again ahead of the queue;
        /// otherwise the next queued item is taken once the previous reply has arrived. When
        /// nothing is waiting and nothing has timed out, the in-flight record is cleared.
        /// </summary>
        public async Task SendMessage()
        {
            bool isTimeout = false;
            // A timeout forces the gate open so the stuck request can be resent even though no
            // reply arrived.
            if (curQueData != null && curQueData.isTimeout())
            {
                isQueueFinished = true;
                isTimeout = true;
            }
            if((send_que.Count > 0 || isTimeout))
            {
                if (!isQueueFinished) { return; }
                // When the timeout flag is set, curQueData is resent and the queue is left
                // untouched; the resent item's timer is reset first.
                var item = isTimeout ? curQueData : (send_que.TryDequeue(out var queued) ? queued : null);
                item?.resetTime();
                // An item whose callback entry has already been removed, for example after its
                // text reply was handled, is dropped instead of sent.
                if (item != null &&
                    send_cb_map.ContainsKey(item.data_inner_id))
                {
                    isQueueFinished = false;
                    curQueData = item;
                    await SendMessages(item);
                }
            }
            else
            {
                curQueData = null;
            }
        }
        /// <summary>
        /// The callback is stored before the item is queued, so the worker's ContainsKey check
        /// finds it. Reusing an inner id replaces the earlier callback.
        /// </summary>
        public void SendMessage(SDWebUIAPIData data, Action<SDWebUIAPIData> action)
        {
            send_cb_map[data.data_inner_id] = action;
            send_que.Enqueue(data);
        }
        /// <summary>
        /// A fresh ClientWebSocket is created on each call. After a normal close the loop calls
        /// ConnectAsync again on the same instance, which throws, so the catch path then takes
        /// over.
        /// </summary>
        private async Task ConnectAndReceiveMessages()
        {
            webSocket = new ClientWebSocket();
            Uri serverUri = new Uri(string.Format("ws://{0}:{1}/ws?clientId={2}", server_ip, server_port_api, client_id));
            while (true)
            {
                try
                {
                    await webSocket.ConnectAsync(serverUri, CancellationToken.None);
                    System.Diagnostics.Trace.WriteLine("SDWebUI API Server connected successfully.");
                    this.isConnected = true;
                    Application.Current.Dispatcher.Invoke(() => {
                        sdWebUIConnectCallBack?.Invoke(true);
                    });
                    // Returns only when the server sends a close frame; the socket is then closed
                    // from this side.
                    await ReceiveMessages(webSocket);
                    await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure,
                                                "Closing",
                                                CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // While the app is closing, a failure ends the loop without reconnecting or
                    // reporting.
                    if (mainWindow.isAppClosing)
                    {
                        System.Diagnostics.Trace.WriteLine("窗口已经关闭了");
                        break;
                    }
                    else
                    {
                        // Reports the failure, then tryConnect either connects again at once or
                        // starts polling and launches the server; break ends this task because the
                        // new attempt runs separately.
                        sdWebUIConnectCallBack?.Invoke(false);
                        System.Diagnostics.Trace.WriteLine("WebSocket connection error: " + ex.Message);
                        tryConnect();
                        break;
                    }
                }
            }
        
        }
       
        /// <summary>
        /// Sends one request as a single UTF-8 JSON text frame. A send error is shown in a message
        /// box, and the gate stays closed until a reply arrives or the request times out.
        /// </summary>
        private async Task SendMessages(SDWebUIAPIData data)
        {
            if (webSocket != null && webSocket.State == WebSocketState.Open)
            {
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data));
                    await webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    HandyControl.Controls.MessageBox.Error(ex.Message);
                }
            }
            else
            {
                // Without an open socket the item goes back to the end of the queue and a
                // connection attempt starts.
                System.Diagnostics.Trace.WriteLine("webSocket没有连接成功或未初始化，已重新加入队列...");
                send_que.Enqueue(data);
                tryConnect();
            }
            
        }

        /// <summary>
        /// Collects frames in 4 KB pieces into one buffer until EndOfMessage, then dispatches by
        /// message type. The loop ends when a close frame arrives.
        /// </summary>
        private async Task ReceiveMessages(ClientWebSocket webSocket)
        {
            List<byte> buffer = new List<byte>();
            WebSocketReceiveResult result;
            do
            {
                // 读取数据块并追加到buffer中
                byte[] tempBuffer = new byte[1024*4];
                result = await webSocket.ReceiveAsync(new ArraySegment<byte>(tempBuffer), CancellationToken.None);
                // Only the bytes actually received are appended, so a short last chunk adds no
                // trailing zeros.
                buffer.AddRange(tempBuffer.Take(result.Count));

                if (result.EndOfMessage)
                {

                    // 当接收到完整的消息时，将buffer转换为字符串
                    
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        string receivedMessage = Encoding.UTF8.GetString(buffer.ToArray(), 0, buffer.Count);
                        handleMessage(receivedMessage);
                    }
                    else if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        handleBinaryMessage(buffer.ToArray());
                        System.Diagnostics.Trace.WriteLine($"Received binary message...");
                    }
                    // Any complete message reopens the send gate, including a binary image frame,
                    // so the worker may send the next request before a text reply comes back.
                    isQueueFinished = true;
                    // 清空buffer以准备接收下一条消息
                    buffer.Clear();
                }
            } while (!result.CloseStatus.HasValue);


            System.Diagnostics.Trace.WriteLine($"WebSocket closed. Status: {result.CloseStatus}, Description: {result.CloseStatusDescription}");
        }

        /// <summary>
        /// A binary frame is a 4-byte inner id followed by image bytes. The bytes are wrapped as a
        /// show_image message for WindowRender and handed to the matching callback.
        /// </summary>
        void handleBinaryMessage(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer, 0, buffer.Length))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    br.BaseStream.Seek(0, SeekOrigin.Begin); // 重置流的位置
                    // The first four bytes are read and converted by BitUtils; a mismatch with the
                    // sender's byte order would route the frame to the wrong id or to none.
                    int data_inner_id = AIDesktopTools.Utils.BitUtils.BytesToInt32(br.ReadBytes(4));
                    System.Diagnostics.Trace.WriteLine($"binary data inner id = {data_inner_id}");
                    byte[] frameBytes = ms.ToArray();
                    // This stream views the same array from offset 4, so the id prefix is not part
                    // of the image stream.
                    MemoryStream jmpgMemoryStream = new MemoryStream(frameBytes, 4, frameBytes.Length - 4);
                    jmpgMemoryStream.Seek(0, SeekOrigin.Begin);
                    ModelMsgData modelMsgData = new ModelMsgData();
                    modelMsgData.ModelName = typeof(AIDesktopTools.Modules.WindowRender).Name;
                    modelMsgData.MsgType = "show_image";
                    modelMsgData.Msg = jmpgMemoryStream;
                    // The callback entry is not removed here, so several image frames and the
                    // final text reply can all reach the same callback.
                    if (send_cb_map.ContainsKey(data_inner_id))
                    {
                        SDWebUIAPIData sdWebUIData = new SDWebUIAPIData();
                        sdWebUIData.setModelMsgData(modelMsgData);
                        sdWebUIData.data_inner_id = data_inner_id;
                        sdWebUIData.data = "Binary";
                        Application.Current.Dispatcher.Invoke(() => {
                            send_cb_map[data_inner_id]?.Invoke(sdWebUIData);
                        });
                    }
                }
            }

        }

        /// <summary>
        /// Text replies are JSON carrying the inner id. The data field holds Base64-encoded UTF-8,
        /// or the literal Error, which marks the reply as failed instead of being decoded.
        /// </summary>
        void handleMessage(string message)
        {
            SDWebUIAPIData data;
            try
            {
                data = System.Text.Json.JsonSerializer.Deserialize<SDWebUIAPIData>(message);
                if (data != null && send_cb_map.ContainsKey(data.data_inner_id))
                {
                    // For example a data field of "aGk=" becomes "hi" before the callback sees it.
                    if (!data.data.Equals("Error")) {
                        data.data = Encoding.UTF8.GetString(Convert.FromBase64String(data.data));
                    }
                    else {
                        data.SetError(true);
                    }
                    if (send_cb_map[data.data_inner_id] != null) {
                        Application.Current.Dispatcher.Invoke(() => {
                            send_cb_map[data.data_inner_id].Invoke(data);
                        });
                    }
                    // A text reply completes the request: its callback is removed, so later frames
                    // with this id are ignored and a timed-out resend of this item is dropped.
                    send_cb_map.TryRemove(data.data_inner_id, out _);
                }
            }
            catch (Exception ex)
            {
                // Deserialization or Base64 errors are shown to the user and traced; the callback
                // is not invoked.
                HandyControl.Controls.MessageBox.Error(ex.Message);
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
        }
    }
}

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Client for the account, score, payment and content service. Some calls filter replies
    /// through chk_base_resp, while others pass every reply straight to the caller.
    /// </summary>
    public class ServerAPI
    {
        public const string API_GateWay = "https://service-host.example/api";
        public const string AGENT_CHAT_BASE = "https://api.service-host.example";
        HttpUtils httpUtils;
        public ServerAPI()
        {
            httpUtils = new HttpUtils(API_GateWay);
        }

        /// <summary>
        /// Drops the last four characters of the gateway constant, so a gateway ending in /api
        /// yields the host root without that suffix.
        /// </summary>
        public static string getServerBaseUrl()
        {
            string serverBaseUrl = API_GateWay;
            serverBaseUrl = serverBaseUrl.Substring(0, serverBaseUrl.Length - 4);
            return serverBaseUrl;
        }
        /// <summary>
        /// When chk_base_resp fails, responseEvent is never called, so the caller gets no signal
        /// for a null, expired or INVALID_ACTION reply.
        /// </summary>
        public  void get_uinfo(string token, HttpUtils.ResponseEvent responseEvent)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            param["token"] = token;
            httpUtils.Post("/exehandler/get_uinfo", param, (resp)=>
            {
                if (chk_base_resp(resp))
                {
                    responseEvent(resp);
                }
           });
        }
        public void get_uinfo(HttpUtils.ResponseEvent responseEvent)
        {
            get_uinfo(Config.get().UserBaseInfo.Token, responseEvent);
        }
        public void get_score(HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Post("/exehandler/get_score", null, (resp) =>
            {
                if (chk_base_resp(resp))
                {
                    responseEvent(resp);
                }
            });
        }

        /// <summary>
        /// The only filtered call with a failure path: onError runs whenever chk_base_resp rejects
        /// the reply.
        /// </summary>
        public void get_base_info(HttpUtils.ResponseEvent responseEvent, Action onError = null)
        {
            httpUtils.Post("/exehandler/get_base_info", null, (resp) =>
            {
                if (chk_base_resp(resp))
                {
                    responseEvent(resp);
                }
                else
                {
                    onError?.Invoke();
                }
            });
        }

        public void login(Dictionary<string, string> param,
                          HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Post("/exehandler/login", param, (resp) =>
            {
                if (chk_base_resp(resp))
                {
                   responseEvent(resp);
                }
            });
        }

        public void sendVerifyCode(string account,
                               string eventName,
                               HttpUtils.ResponseEvent responseEvent)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            param["account"] = account;
            param["event"] = eventName;
            httpUtils.Post("/exehandler/send_code", param, responseEvent);
        }

        public void register(Dictionary<string, string> param,
                          HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Post("/exehandler/register", param, responseEvent);
        }

        public void resetpwd(Dictionary<string, string> param,
                          HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Post("/exehandler/resetpwd", param, responseEvent);
        }

        /// <summary>
        /// Rejects a null reply, a reply whose msg AuthUtils treats as expired auth, and a reply
        /// that IsError flags using a check for msg equal to INVALID_ACTION.
        /// </summary>
        bool chk_base_resp(ResponseData resp)
        {
            if (resp == null)
            {
                return false;
            }
            if (IsAuthExpired(resp))
            {
                return false;
            }
            if (resp.IsError((resp2) => { return resp2.GetString("msg").Equals("INVALID_ACTION"); }))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null reply is checked as an empty msg string.
        /// </summary>
        private static bool IsAuthExpired(ResponseData resp)
        {
            return AuthUtils.IsAuthExpired(resp != null ? resp.GetString("msg") : "");
        }

        /// <summary>
        /// 通过脚本获取浏览器URL
        /// </summary>
        /// <param name="webBrowser"></param>
        /// <returns></returns>
        public async Task<string> Browser_GetUrl(CefSharp.Wpf.ChromiumWebBrowser webBrowser)
        {
            string getURL = "AIDT_getURL()";
            JavascriptResponse javascriptResponse = await webBrowser.EvaluateScriptAsync(getURL).ConfigureAwait(false);
            object url = javascriptResponse?.Result;
            // A null result means the helper function is not defined on the current page yet. It
            // is injected through ExecuteScriptAsync, which is not awaited, and then evaluated
            // once more.
            if (url == null)
            {
                string injectStr = "window.AIDT_getURL = function(){return location.href;}";
                webBrowser.ExecuteScriptAsync(injectStr);
                url = (await webBrowser.EvaluateScriptAsync(getURL).ConfigureAwait(false))?.Result;
            }
            // Returns an empty string when the second evaluation also yields nothing.
            return url == null ? "" : url.ToString();
        }
        /// <summary>
        /// 通过脚本解析微信支付码
        /// </summary>
        /// <param name="webBrowser"></param>
        /// <returns></returns>
        public async Task<string> Browser_GetQrCodeUrl(CefSharp.Wpf.ChromiumWebBrowser webBrowser)
        {
            string getQrCodeUrl = "AIDT_getQrCodeUrl()";
            JavascriptResponse javascriptResponse = await webBrowser.EvaluateScriptAsync(getQrCodeUrl).ConfigureAwait(false);
            object url = javascriptResponse?.Result;
            if (url == null)
            {
                // The injected function returns the src of the first element with class
                // web_qrcode_img, or NOT_FOUND when there is none, so callers can tell a page
                // without the code from a failed evaluation.
                string injectStr = "window.AIDT_getQrCodeUrl=function(){var images = document.getElementsByClassName('web_qrcode_img');if (images.length === 0) {return 'NOT_FOUND';}return images[0].src;}";
                webBrowser.ExecuteScriptAsync(injectStr);
                url = (await webBrowser.EvaluateScriptAsync(getQrCodeUrl).ConfigureAwait(false))?.Result;
            }
            return url == null ? "" : url.ToString();
        }

        /// <summary>
        /// 通过脚本解析返回值
        /// </summary>
        /// <param name="webBrowser"></param>
        /// <returns></returns>
        public async Task<ResponseData> Browser_GetServerResponse(CefSharp.Wpf.ChromiumWebBrowser webBrowser)
        {
            string getBody = "AIDT_getBody()";
            JavascriptResponse javascriptResponse = await webBrowser.EvaluateScriptAsync(getBody).ConfigureAwait(false);
            object bodyText = javascriptResponse?.Result;
            if (bodyText == null)
            {
                string injectStr = "window.AIDT_getBody=function(){return document.body.innerText;}";
                webBrowser.ExecuteScriptAsync(injectStr);
                bodyText =  (await webBrowser.EvaluateScriptAsync(getBody).ConfigureAwait(false))?.Result;
            }
            // An empty page body gives an empty string, which then goes to the JSON parser below.
            string bodyTextStr = bodyText == null ?"": bodyText.ToString();
            ResponseData resp = new ResponseData();
            try
            {
                resp.ParseJSON(bodyTextStr);
                return resp;
            }catch(Exception ex)
            {
                // A parse failure does not throw to the caller; the returned ResponseData carries
                // isError and the exception message instead.
                resp.isError = true;
                resp.ErrorInfo  = ex.Message;
                return resp;
            }
        }

        /// <summary>
        /// 检查更新，已经没有用了，通过应用市场升级
        /// </summary>
        /// <param name="responseEvent"></param>
        public void check_update(HttpUtils.ResponseEvent responseEvent)
        {
            // Sends no request; the callback receives a fresh, empty ResponseData at once.
            ResponseData resp = new ResponseData();
            if (responseEvent != null)
            {
                responseEvent(resp);
            }
        }


        /// <summary>
        /// 签到
        /// </summary>
        /// <param name="responseEvent"></param>
        public void sign_score(HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Post("/exehandler/sign_score", null, responseEvent);
        }

        /// <summary>
        /// 创建充值订单，返回支付二维码链接 code_url 和订单号 order_no
        /// </summary>
        public void payqrcode(int score, string payType, HttpUtils.ResponseEvent responseEvent)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            // The score is sent as its decimal string, for example 100 becomes "100".
            param["score"] = score.ToString();
            param["pay_type"] = payType;
            httpUtils.Post("/exehandler/payqrcode", param, responseEvent);
        }

        /// <summary>
        /// 查询订单支付结果
        /// </summary>
        public void query_pay_result(string orderNo, HttpUtils.ResponseEvent responseEvent)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            param["order_no"] = orderNo;
            httpUtils.Post("/exehandler/query_pay_result", param, responseEvent);
        }

        public void get_matlibs(Dictionary<string, string> param, HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Post("/exehandler/get_matlibs", param, responseEvent);
        }

        /// <summary>
        /// Only en-US maps to en; every other current language sends zh-cn.
        /// </summary>
        public void exe_navs(HttpUtils.ResponseEvent responseEvent)
        {
            Dictionary<string, string> param = new Dictionary<string, string>
            {
                { "lang", LanguageManager.CurrentLanguage == "en-US"? "en":"zh-cn"}
            };
            httpUtils.Post("/exehandler/exe_navs", param, responseEvent);
        }
        public void download(string url ,string save_path,HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
        
        /// <summary>
        /// Every reply is forwarded unfiltered; a null responseEvent here would throw when the
        /// reply arrives.
        /// </summary>
        public void get_sync_logs(int  page,HttpUtils.ResponseEvent responseEvent)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            param["page"] = page.ToString();
            httpUtils.Post("/exehandler/get_sync_logs", param, (resp) =>
            {
                responseEvent(resp);
            });
        }
        public void save_webai(Dictionary<string, string> param, HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Post("/exehandler/save_webai", param, (resp) =>
            {
                responseEvent?.Invoke(resp);
            });
        }
    }
}


namespace AIDesktopTools.Server
{
    /// <summary>
    /// Uploads an image to the 3D conversion endpoint and turns the reply into a ResponseData that
    /// carries either the model URL or the collected error text.
    /// </summary>
    public class StableFast3DAPI
    {
        HttpUtils httpUtils;
        const string API_BASE = "https://service-host.example/api/stablefast3d";
        public StableFast3DAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 生成3d模型
        /// </summary>
        /// <param name="img_file">图片文件路径</param>
        /// <param name="responseEvent"></param>
        public void stable_fast_3d(string img_file, HttpUtils.ResponseEvent responseEvent = null)
        {
            // The file is posted under the form field name img.
            httpUtils.UploadFile("/stable_fast_3d", "img",img_file, (resp) =>
            {
                ResponseData respData = new ResponseData();
                // Success means code equals 1; the predicate flags any other code. On success
                // RawData holds msg.glb_url.
                if (!resp.IsError((resp2) => { return resp2.GetInt("code") != 1; }))
                {
                    respData.RawData = resp.GetString("msg.glb_url");
                }
                else
                {
                    respData.isError = true;
                    respData.ErrorInfo = getErrors(resp);
                }
                responseEvent?.Invoke(respData);
            });

        }

        public string getErrors(ResponseData resp)
        {
            string errorTxt = "";
            // A reply without msg.errors, such as a network error, keeps its own error text.
            JArray jarray = resp.GetArray("msg.errors");
            if (jarray == null) return resp.GetErrorInfo();
            // Error entries are concatenated with no separator, so ["bad size","no face"] gives
            // "bad sizeno face".
            for(int i=0;i< jarray.Count; i++)
            {
                errorTxt += jarray[i]?.ToString();
            }
            return errorTxt;
        }
        public void download(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
