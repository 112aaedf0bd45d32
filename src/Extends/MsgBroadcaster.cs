/*
 * A static publish/subscribe hub. Any code calls one of the helper methods, which puts an integer
 * action code and an optional payload into a MsgBroadcastData and raises the single static
 * MsgReceived event. Each subscriber then switches on Data.Action to pick the messages it cares
 * about. Most helpers raise the event on the calling thread, so handlers finish before the helper
 * returns. UpdateChatStream and the HTTP stream helpers go through RaiseOnUI instead, which moves
 * the call to the WPF dispatcher when it comes from another thread.
 */
using AIDesktopTools.DataItems;
using System;
using System.Windows;

namespace AIDesktopTools.Extends
{
    /// <summary>
    /// Action codes carried in MsgBroadcastData.Action. The values run from 0x00 to 0x18 with no
    /// repeats, and receivers match on the number, so a new code needs a value not used here.
    /// </summary>
    public class MsgBroadcastAction
    {
        public static int SysTimeEvent = 0x0;
        public static int UpdateWindow = 0x01;
        public static int UpdateChatContent = 0x02;
        public static int ThemeChanged = 0x03;
        public static int LogoutEvent = 0x04;                  //退出登录
        public static int CapControlNetData = 0x05;            //截屏关键词含词网数据
        public static int UpdateUserInfo = 0x06;               //更新用户信息
        public static int CapInputImageData = 0x07;            //截屏获取输入图片
        public static int UpdateAIAHisDataEvent = 0x08;        //更新AI助理聊天记录
        public static int UpdateScoreEvent = 0x09;             //更新点数信息
        public static int GeningAbort = 0x0A;                 //发送http请求中断事件
        public static int UpdateGeningStatus = 0x0B;          //更新正在生成中状态
        public static int HttpStreamEvent = 0x0C;             //http流式请求返回数据通知
        public static int UpdateDownloadProgress = 0x0D;      //更新下载进度通知
        public static int UpdateAppVersion = 0x0E;            //更新AI工具箱版本
        public static int UpdateMatLibLayout = 0x0F;          //更新材质库布局
        public static int UpdateCompareImage = 0x10;          //更新左右对比图
        public static int AIChatScrollBottom = 0x11;          //滚动到对话底部
        public static int MD_MoreDetail_ShowGoEdit = 0x12;      //多视一致重绘
        public static int MD_RegenToTop_AIRedraw = 0x13;        //扩图到主界面
        public static int ResetCustomImageScale = 0x14;      //重置自定义界面区域AI图片缩放比例
        public static int Img2DescHistoryUpdated = 0x15;    //以图描图历史记录更新
        public static int EditHistoryUpdated = 0x16;        //AI微调历史记录更新
        public static int RenderHistoryUpdated = 0x17;       //AI渲染历史记录更新
        public static int AuthExpiredEvent = 0x18;           //认证失效（老设备被新登录踢下线）
    }

    public class MsgBroadcaster
    {
        public class MsgEventArgs : EventArgs
        {
            /// <summary>
            /// Which of StringData, ObjectData or DateTimeData is filled depends on the action that
            /// built the message.
            /// </summary>
            public MsgBroadcastData Data { get; set; }
        }

        /// <summary>
        /// Being static, the event keeps every subscriber reachable until it unsubscribes. The
        /// sender argument is always null, so handlers read everything from Data. With no
        /// subscribers, the null-conditional invoke makes a send do nothing. On the synchronous
        /// path, a handler that throws stops the later handlers, and the exception reaches the
        /// helper's caller.
        /// </summary>
        public static event EventHandler<MsgEventArgs> MsgReceived;

        /// <summary>
        /// Entry point for callers that build their own MsgBroadcastData. It is raised on the
        /// caller's thread.
        /// </summary>
        public static void SendMessage(MsgBroadcastData data)
        {
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// Handlers run directly when there is no WPF application (Application.Current is null) or
        /// when the caller is already on the UI thread. Otherwise they are queued with BeginInvoke:
        /// the caller returns before they run, queued messages keep their send order, and handler
        /// exceptions surface on the dispatcher rather than in the caller.
        /// </summary>
        private static void RaiseOnUI(MsgEventArgs args)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                MsgReceived?.Invoke(null, args);
                return;
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                MsgReceived?.Invoke(null, args);
            }));
        }

        /// <summary>
        /// Goes through RaiseOnUI, so a caller on a worker thread still gets its handlers run on
        /// the UI thread.
        /// </summary>
        public static void UpdateChatStream(string stream)
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateChatContent,
                StringData = stream
            };

            RaiseOnUI(new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// Unlike UpdateChatStream, this is raised on the caller's thread, so handlers that touch
        /// UI rely on the sender already being on the UI thread.
        /// </summary>
        public static void UpdateAppVersion(string app_version)
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateAppVersion,
                StringData = app_version
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }


        /// <summary>
        /// The HttpStreamData travels in ObjectData, so subscribers cast it back. It is dispatched
        /// through RaiseOnUI.
        /// </summary>
        public static void HttpStreamEvent(HttpStreamData streamData)
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.HttpStreamEvent,
                ObjectData = streamData  // 流式数据HttpStreamData
            };

            RaiseOnUI(new MsgEventArgs { Data = data });
        }
        /// <summary>
        /// Builds an HttpStreamData from a text chunk and its tag, then forwards it to
        /// HttpStreamEvent, so it also gets the UI-thread dispatch. Status defaults to 1.
        /// </summary>
        public static void HttpStringStreamEvent(string steam, HttpStreamTagData tag, int status=1)
        {

            HttpStreamData streamData = new HttpStreamData
            {
                Tag = tag,
                Status = status,  // -1请求失败，1文本内容输出完毕，2图片输出完毕
                StringData = steam
            };

            HttpStreamEvent(streamData);
        }

        public static void UpdateAIAHisDataEvent()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateAIAHisDataEvent,
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// The values pass through unchanged in a DownloadProgressData, with no range check on
        /// progress or speed.
        /// </summary>
        public static void UpdateDownloadProgressEvent(double progress, double speed, string tag)
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateDownloadProgress,
                ObjectData = new DownloadProgressData { progress = progress, speed = speed, tag = tag }
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }


        /// <summary>
        /// A message passed in by the caller is sent as it is, including its Action, which is not
        /// forced to UpdateGeningStatus. Only a null argument produces a fresh message with that
        /// code and no payload.
        /// </summary>
        public static void UpdateGeningStatus(MsgBroadcastData data = null)
        {
            if (data == null)
            {
                data = new MsgBroadcastData()
                {
                    Action = MsgBroadcastAction.UpdateGeningStatus
                };
            }
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// The model name travels in ObjectData rather than StringData, so handlers must cast it to
        /// string. The default sends an empty string, not null.
        /// </summary>
        public static void GeningAbortEvent(string api_model = "")
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.GeningAbort,
                ObjectData = api_model
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }


        public static void UpdateScoreEvent()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateScoreEvent
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// The optional string goes into StringData and is empty rather than null by default.
        /// </summary>
        public static void UpdateWindow(string action = "")
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateWindow,
                StringData = action
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void UpdateTheme()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.ThemeChanged
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void Logout()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.LogoutEvent
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void AuthExpired()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.AuthExpiredEvent
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// Stamps local DateTime.Now at the moment of sending.
        /// </summary>
        public static void SysTimeEvent()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.SysTimeEvent,
                DateTimeData = DateTime.Now
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void UpdateUserInfoEvent()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateUserInfo,
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// Null data is dropped with no event raised, so subscribers never see CapControlNetData
        /// with a null payload.
        /// </summary>
        public static void ControlNetDataEvent(CapWinControlNetData cwn_data)
        {
            if (cwn_data is null)
                return;

            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.CapControlNetData,
                ObjectData = cwn_data
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// Same null guard as ControlNetDataEvent.
        /// </summary>
        public static void InputImageDataEvent(CapWinInputImageData cwiid_data)
        {
            if (cwiid_data is null)
                return;

            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.CapInputImageData,
                ObjectData = cwiid_data
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }


        /// <summary>
        /// The layout number is sent as text, so handlers parse it back; for example, layout 2
        /// becomes StringData "2".
        /// </summary>
        public static void UpdateMatLibLayout(int layout)
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateMatLibLayout,
                StringData = layout.ToString()
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void UpdateCompareImage()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateCompareImage,
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void AIChatScrollBottom()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.AIChatScrollBottom,
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void ResetCustomImageScale()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.ResetCustomImageScale,
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void Img2DescHistoryUpdated()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.Img2DescHistoryUpdated,
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void EditHistoryUpdated()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.EditHistoryUpdated,
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        public static void RenderHistoryUpdated()
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.RenderHistoryUpdated,
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// The flag is boxed into ObjectData and handlers unbox it as bool. The default sends
        /// false.
        /// </summary>
        public static void MD_MoreDetail_ShowGoEdit(bool isShow = false)
        {
            var data = new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.MD_MoreDetail_ShowGoEdit,
                ObjectData = isShow
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }

        /// <summary>
        /// The caller chooses the action code through target, and any int is accepted without a
        /// check. For example, passing MsgBroadcastAction.MD_RegenToTop_AIRedraw sends code 0x13
        /// with the image string in StringData.
        /// </summary>
        public static void MD_RegenToTop(string gened_img, int target)
        {
            var data = new MsgBroadcastData()
            {
                Action = target,
                StringData = gened_img
            };
            MsgReceived?.Invoke(null, new MsgEventArgs { Data = data });
        }
    }
}
