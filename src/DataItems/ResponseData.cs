/*
 * Wraps one response: an error flag with its message, the raw body as text, object or bytes, and a
 * JSONParser that callers fill through ParseJSON. The path-based getters pass their calls to that
 * parser, so ParseJSON must run before they return response content. IsError and GetErrorInfo
 * combine the flag, an optional caller check, the "msg" field and the raw text into an error
 * decision and message.
 */
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;

namespace AIDesktopTools.DataItems
{
    public class ResponseData
    {
        /// <summary>
        /// Created in the constructor and never replaced, so the getters always have a parser
        /// instance, even one that has not parsed anything yet.
        /// </summary>
        private JSONParser jsonParser;

        public bool isError { get; set; } = false;

        public string ErrorInfo { get; set; } = "";

        public string RawData { get; set; } = "";
        public object RawDataObj { get; set; } = null;
        public byte[] RawDataBin { get; set; } = null;

        public ResponseData()
        {
            isError = false;
            ErrorInfo = "";
            RawData = "";
            jsonParser = new JSONParser();
        }

        public void ParseJSON(string json)
        {
            jsonParser.Parse(json);
        }

        public JSONParser GetJSONParser()
        {
            return jsonParser;
        }

        public string GetJSONString(string path)
        {
            return jsonParser.GetJSONString(path);
        }

        public string GetString(string path)
        {
            return jsonParser.GetString(path);
        }

        public bool IsPathExists(string path)
        {
            return jsonParser.IsPathExists(path);
        }

        /// <summary>
        /// Returns "" when the path is not an array. An index outside the array still throws from
        /// the JArray indexer.
        /// </summary>
        public string GetArrayStringByIndex(string path, int index)
        {
            var arr = GetArray(path);
            if (arr != null)
            {
                return arr[index].ToString();
            }
            return "";
        }
        /// <summary>
        /// Returns -999999 as a marker when the array is missing. A non-integer element makes
        /// int.Parse throw.
        /// </summary>
        public int GetArrayIntegerByIndex(string path, int index)
        {
            var arr = GetArray(path);
            if (arr != null)
            {
                return int.Parse(arr[index].ToString());
            }
            return -999999;
        }

        /// <summary>
        /// With no path, the whole parsed root is converted to a JArray. Any exception, such as the
        /// root or path not being an array, is swallowed and null is returned.
        /// </summary>
        public JArray GetArray(string path=null)
        {
            try {
                if(path == null) return jsonParser.Get().ToObject<JArray>();
                return jsonParser.GetArray(path);
            } catch(System.Exception) {
            }
            return null;
        }

        public JObject GetJObject(string path)
        {
            return jsonParser.GetJObject(path);
        }


        public int GetInt(string path)
        {
            return jsonParser.GetInt(path);
        }
        public bool GetBool(string path)
        {
            return jsonParser.GetBool(path);
        }

        /// <summary>
        /// The stored isError flag takes priority. Otherwise the optional delegate inspects this
        /// response and decides; with no delegate, the answer is false.
        /// </summary>
        public bool IsError(RespHasError hasError=null)
        {
            if (isError)
            {
                return true;
            }
            if (hasError != null)
            {
                if (hasError(this))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the first non-empty source, in this order: the parsed "msg" field (parser errors
        /// are ignored), ErrorInfo, RawData, and finally a generic retry message.
        /// </summary>
        public string GetErrorInfo()
        {
            try {
                string msg = jsonParser?.GetString("msg");
                if (!string.IsNullOrEmpty(msg))
                {
                    return msg;
                }
            }catch{ }

            if (!string.IsNullOrEmpty(ErrorInfo))
            {
                return ErrorInfo;
            }

            if (!string.IsNullOrEmpty(RawData))
            {
                // A raw body containing an "error" key or an ECONNRESET text gets a labelled
                // prefix; other raw text is returned as it is.
                if (RawData.Contains("\"error\"")|| RawData.Contains("ECONNRESET"))
                {
                    return "错误信息：" + RawData;
                }
                return RawData;
            }
            return "程序遇到未知错误，请重试";
        }
    }
}
