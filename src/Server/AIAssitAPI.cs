/*
 * Builds chat requests for a local model server and reads its model lists. Chat turns the stored
 * history for a message into a JSON "messages" array, with any images as Base64, and posts it to
 * the streaming chat endpoint. It passes ChatCancelEvent along so the stream can ask subscribers
 * whether to stop. CancelChat asks the shared HttpUtils to abort its current request. The two list
 * methods forward only non-error responses to their optional callback.
 */
using AIDesktopTools.DBTables;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace AIDesktopTools.Server
{
    public class AIAssitAPI
    {
        private const string API_BASE = "http://127.0.0.1:11434/api";
        public delegate bool ChatCancelEventHandler(object sender);
        public event ChatCancelEventHandler ChatCancelEvent;

        /// <summary>
        /// With several subscribers, a bool-returning multicast delegate yields only the last
        /// handler's result. With no subscribers the method answers false.
        /// </summary>
        protected virtual bool OnChatCancelEventProcessed()
        {
            if (ChatCancelEvent != null)
                return ChatCancelEvent?.Invoke(this) ?? false;

            return false;
        }

        private ChatHistoryTable chatHistoryTable = new ChatHistoryTable();
        private ChatRoundTable chatRoundTable = new ChatRoundTable();

        private HttpUtils httpUtils;

        public AIAssitAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
            httpUtils.SetTimeout(300);  //  调整超时时间
        }

        public void Chat(AIAChatMsgItem item, string model)
        {
            JObject paras = new JObject();
            paras["model"] = model;
            JArray messages = new JArray();
            appendChatHistory(messages, item);
            paras["messages"] = messages;

            // The delegate is handed over as a value, and delegates are immutable, so handlers
            // added after this call starts are not seen by this request.
            httpUtils.PostJSONChatStream("/chat", paras.ToString(), this.ChatCancelEvent);

        }

        private void appendChatHistory(JArray messages, AIAChatMsgItem item)
        {
            // When the history is empty nothing is appended, and the request carries an empty
            // messages array.
            List<AIAChatMsgItem> history = chatHistoryTable.GetHistory(item);
            if (history.Count > 0)
            {
                foreach (var tHistoryItem in history)
                {
                    JObject historyMsg = new JObject();
                    // Only an exact, case-sensitive "Human" maps to user. Every other role value
                    // is sent as assistant.
                    historyMsg["role"] = tHistoryItem.ChatRole.Equals("Human") ? "user" : "assistant";
                    historyMsg["content"] = tHistoryItem.ChatMsg;

                    if (tHistoryItem.Images.Count > 0)
                    {
                        JArray messageImages = new JArray();
                        foreach (var image in tHistoryItem.Images)
                        {
                            messageImages.Add(ImageUtils.Image2Base64(image));
                        }
                        historyMsg["images"] = messageImages;
                    }

                    messages.Add(historyMsg);
                }
            }
        }

        public void CancelChat()
        {
            httpUtils.CancelRequest();
        }

        public void list_running_models(HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.Get("/ps", (resp) => {
                // Error responses are dropped, so a caller gets no callback at all when the
                // request fails.
                if (!resp.IsError() && responseEvent != null)
                {
                    responseEvent(resp);
                }
            });
        }

        public void list_local_models(HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.Get("/tags", (resp) => {
                if (!resp.IsError() && responseEvent != null)
                {
                    responseEvent(resp);
                }
            });
        }
    }
}
