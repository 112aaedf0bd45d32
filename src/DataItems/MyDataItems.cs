/*
 * Keeps the display cost of each API feature as static strings, with defaults, and refreshes them
 * from a JSON config. parseAPICost looks up each feature through getValue, and a few nested cost
 * objects read their own keys from the same JObject. Other members model an app update package and
 * two update status constants.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using Ookii.Dialogs.Wpf;
using AIDesktopTools.APIScoreParser;
using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;
using CefSharp;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// All members are static, so the costs are process-wide state that every call to parseAPICost
    /// overwrites.
    /// </summary>
    public class APICost
    {
        public static String  RemoveBgAPI { get; set; } = "0";
        public static String  ReplicateAPI { get; set; } = "0";
        public static String  ReplicateLlava13BAPI { get; set; } = "0";
        public static String  ReplicateMeshAPI { get; set; } = "0";
        public static String  StableFast3DAPI { get; set; } = "0";
        public static String  Tripo3dAPI { get; set; } = "0";
        public static String RunpodComfyAPI { get; set; } = "0";
        public static String  RunpodarchAPI { get; set; } = "0";
        public static String ReplaceBgAPI { get; set; } = "0";
        public static String RoomFurnRemoveAPI { get; set; } = "0";
        public static String RemoveWatermarkAPI { get; set; } = "0";
        public static String HouseRenewAPI { get; set; } = "0";
        public static String AIMultiAngleGenAPI { get; set; } = "0";
        public static String ReplicateAIRedrawAPI { get; set; } = "0";
        /// <summary>
        /// Costs are strings rather than numbers, so a range such as "18-30" can be stored as it
        /// is.
        /// </summary>
        public static String NanoBananaProAPI { get; set; } = "18-30";
        public static String NanoBananaV1API { get; set; } = "8";
        public static String NanoBananaText2ImageAPI { get; set; } = "18";
        public static String GptImage2API { get; set; } = "14-50";
        public static String FalTrellisAPI { get; set; } = "10";
        public static String FalTrellis2API { get; set; } = "35";
        public static String FalSamBodyAPI { get; set; } = "10";
        public static String FalTrellisMultiAPI { get; set; } = "10";
        public static String MultiObjectsAPI { get; set; } = "10";

        public static String RunpodAPI_Run { get; set; } = "0";
        public static String RunpodComfyAPI_Comfy { get; set; } = "0";
        public static String RunpodComfyAPI_PartMaskMod { get; set; } = "0";
        public static String RunpodComfyAPI_MaoPiAutoRender { get; set; } = "0";
        /// <summary>
        /// Some features hold a cost object instead of a string and are filled by that object's own
        /// parseData.
        /// </summary>
        public static RunpodComfyAPI_SuRender RunpodComfyAPI_SuRender { get; set; } = new RunpodComfyAPI_SuRender();
        public static String RunpodComfyAPI_EmptyRoomNSoftDesign{ get; set; } = "0";
        public static String RunpodComfyArchAPI_FormRefine { get; set; } = "0";
        public static String RunpodComfyArchAPI_MatRefine { get; set; } = "0";
        public static RunpodComfyArchAPI_HighModRender RunpodComfyArchAPI_HighModRender { get; set; } = new RunpodComfyArchAPI_HighModRender();
        public static String ArchFacadeTransferAPI { get; set; } = "8";
        public static String InteriorStyleTransferAPI { get; set; } = "8";
        public static Replicate_Img2VideoAPI Replicate_Img2VideoAPI { get; set; } = new Replicate_Img2VideoAPI();
        
        
        
        /// <summary>
        /// Parses the JSON, then assigns most cost properties from it; a feature that getValue
        /// cannot find becomes "0", replacing its default. Properties not assigned here, such as
        /// GptImage2API or FalTrellisAPI, keep their initial values. Invalid JSON makes
        /// JObject.Parse throw before anything is assigned.
        /// </summary>
        public static void parseAPICost(string jsonStr)
        {
            JObject jo = JObject.Parse(jsonStr);
            RemoveBgAPI = getValue(jo, "RemoveBgAPI");
            ReplicateAPI = getValue(jo, "ReplicateAPI");
            ReplicateLlava13BAPI = getValue(jo, "ReplicateLlava13BAPI");
            ReplicateMeshAPI = getValue(jo, "ReplicateMeshAPI");
            StableFast3DAPI = getValue(jo, "StableFast3DAPI");
            Tripo3dAPI = getValue(jo, "Tripo3dAPI");
            RunpodComfyAPI = getValue(jo, "RunpodComfyAPI");
            ReplaceBgAPI = getValue(jo, "ReplaceBgAPI");
            RoomFurnRemoveAPI = getValue(jo, "RoomFurnRemoveAPI");
            RemoveWatermarkAPI = getValue(jo, "RemoveWatermarkAPI");
            AIMultiAngleGenAPI = getValue(jo, "AIMultiAngleGenAPI");
            ReplicateAIRedrawAPI = getValue(jo, "ReplicateAIRedrawAPI");
            // Example: if the config has no NanoBananaV1API entry, getValue returns "0", the check
            // fails, and the default "8" stays.
            var tmpValue = getValue(jo, "NanoBananaV1API");
            if( !string.IsNullOrEmpty(tmpValue) && !tmpValue.Equals("0"))
            {
                NanoBananaV1API = tmpValue;
            }
            RunpodComfyArchAPI_FormRefine = getValue(jo, "RunpodComfyArchAPI_FormRefine");
            RunpodComfyArchAPI_MatRefine = getValue(jo, "RunpodComfyArchAPI_MatRefine");
            RunpodComfyArchAPI_HighModRender.parseData(jo);
            RunpodarchAPI = getValue(jo, "RunpodarchAPI");
            RunpodAPI_Run = getValue(jo, "RunpodAPI_Run");
            RunpodComfyAPI_Comfy = getValue(jo, "RunpodComfyAPI_Comfy");
            RunpodComfyAPI_PartMaskMod = getValue(jo, "RunpodComfyAPI_PartMaskMod");
            RunpodComfyAPI_MaoPiAutoRender = getValue(jo, "RunpodComfyAPI_MaoPiAutoRender");
            RunpodComfyAPI_SuRender.parseData(jo);
            RunpodComfyAPI_EmptyRoomNSoftDesign = getValue(jo, "RunpodComfyAPI_EmptyRoomNSoftDesign");
            HouseRenewAPI = getValue(jo, "HouseRenewAPI");
            Replicate_Img2VideoAPI.parseData(jo);
            NanoBananaProAPI = getValue(jo, "NanoBananaProAPI");
        }


        /// <summary>
        /// Scans the top-level properties in order. Each value is cast to JObject, and an entry
        /// matches when its "pc" field equals the key. The first match returns that entry's "value"
        /// as a string. Example: {"x":{"pc":"RemoveBgAPI","value":"5"}} gives "5" for
        /// "RemoveBgAPI".
        /// </summary>
        static string getValue(JObject jobj, string key)
        {
            foreach (var item in jobj.Properties())
            {
                JObject jo = (JObject)item.Value;
                string itemKey = item.Name;
                foreach (var inneritem in jo.Properties())
                {
                    if( inneritem.Name.Equals("pc") && inneritem.Value.ToString().Equals(key) )
                    {
                        return jobj[itemKey]["value"].ToString();
                    }
                }
            }
            // "0" is the result when no entry names the key, and callers treat it as the fallback
            // cost.
            return "0";
        }
    }

    /// <summary>
    /// Holds one update package description read from a JSON string.
    /// </summary>
    public class AppUpdatePackData
    {
        public string app_url { get; set; } = "";
        public string updator_url { get; set; } = "";
        public string app_desc { get; set; } = "";
        public string app_version { get; set; } = "";
        public bool is_force { get; set; } = false;
        /// <summary>
        /// Defaults to 24*60*60 = 86400 until parse replaces it.
        /// </summary>
        public long chk_freq { get; set; } = 24 * 60 * 60;

        /// <summary>
        /// Reassigns every field from the JSON, so any earlier or default values are overwritten.
        /// </summary>
        public void parse(string pack_data)
        {
            var jp = new JSONParser(pack_data);
            this.app_url = jp.GetString("app_url");
            // Turns the two-character sequence backslash-n into real line breaks, so the
            // description shows on separate lines.
            this.app_desc = jp.GetString("app_desc").Replace("\\n","\n");
            this.app_version = jp.GetString("app_version");
            // Only the exact string "1" counts as forced; "true" or "0" give false.
            this.is_force = jp.GetString("is_force").Equals("1");
            this.chk_freq = jp.GetLong("chk_freq");
            this.updator_url = jp.GetString("updator_url");
        }
    }

    /// <summary>
    /// String constants naming update check results.
    /// </summary>
    public class AppUpdateStatus
    {
        public const string Newest = "newest";
        public const string Nothing = "nothing";
    }
}
