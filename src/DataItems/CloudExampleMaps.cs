/*
 * Supplies the example cards for a service category: getExamples picks a flat list of name, title,
 * image file and cost text for the "RoomSpaceDesign" or "SoftDesign" type and turns each group of
 * four into a dictionary. Titles and cost strings are properties evaluated on every read, so they
 * follow LanguageManager.CurrentLanguage at the moment getExamples runs. Costs for several entries
 * come from APICost values, while others are fixed text ranges.
 */
using System;
using System.Collections.Generic;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class CloudExampleMaps
    {
        public static string MaoPi = "MaoPi";
        public static string TiKuai = "TiKuai";
        public static string Render3DDetailed = "3Ddetailedrender";
        public static string EmptyRoomNSoftDesign = "EmptyRoomNSoftDesign";
        public static string MaoPiAutoRender = "MaoPiAutoRender";
        public static string SuRender = "SuRender";
        public static string SelectedNSoftDesign = "SelectedNSoftDesign";
        public static string CollageRender = "CollageRender";
        public static string SoftDecorChange = "SoftDecorChange";
        public static string Pub = "Pub";

        /// <summary>
        /// Only the exact "en-US" code gives English text; every other language value yields the
        /// Chinese strings.
        /// </summary>
        private static bool IsEnglish => LanguageManager.CurrentLanguage == "en-US";
        /// <summary>
        /// Wraps a cost in parentheses with the language's unit, e.g. 12 gives "(12 pts)" in
        /// English.
        /// </summary>
        private static string GetScoreText(int score) => IsEnglish ? $"({score} pts)" : $"({score}积分)";
        private static string GetScoreText(string score) => IsEnglish ? $"({score} pts)" : $"({score}积分)";

        public static string MaoPi_Title => IsEnglish ? "Renovation" : "旧房改造";
        public static string MaoPi_Score => GetScoreText(APICost.HouseRenewAPI);
        public static string TiKuai_Title => IsEnglish ? "White Model" : "体块出图";
        public static string TiKuai_Score => IsEnglish ? "(8-15 pts)" : "(8-15积分)";
        public static string Render3DDetailed_Title => IsEnglish ? "3D Render" : "3D精模渲染";
        public static string Render3DDetailed_Score => IsEnglish ? "(10-18 pts)" : "(10-18积分)";
        /// <summary>
        /// The Interior3DDetails names alias the Render3DDetailed key, title and cost, so both
        /// refer to the same service.
        /// </summary>
        public static string Interior3DDetails_Title => Render3DDetailed_Title;
        public static string Interior3DDetails => Render3DDetailed;
        public static string Interior3DDetails_Score => Render3DDetailed_Score;
        public static string EmptyRoomNSoftDesign_Title => IsEnglish ? "Room+Decor" : "空房间+软装";
        public static string EmptyRoomNSoftDesign_Score => GetScoreText(APICost.RunpodComfyAPI_EmptyRoomNSoftDesign);
        public static string MaoPiAutoRender_Title => IsEnglish ? "Auto Render" : "毛坯自动渲染";
        public static string MaoPiAutoRender_Score => GetScoreText(APICost.RunpodComfyAPI_MaoPiAutoRender);
        public static string SuRender_Title => IsEnglish ? "2D Collage" : "2D拼贴渲染";
        public static string SuRender_Score => GetScoreText(APICost.RunpodComfyAPI_SuRender.getScore());
        public static string SelectedNSoftDesign_Title => IsEnglish ? "Select+Decor" : "选区+软装";
        /// <summary>
        /// The selection, collage and decor swap entries reuse the EmptyRoomNSoftDesign cost value.
        /// </summary>
        public static string SelectedNSoftDesign_Score => GetScoreText(APICost.RunpodComfyAPI_EmptyRoomNSoftDesign);
        public static string CollageRender_Title => IsEnglish ? "Collage" : "拼贴图渲染";
        public static string CollageRender_Score => GetScoreText(APICost.RunpodComfyAPI_EmptyRoomNSoftDesign);
        public static string SoftDecorChange_Title => IsEnglish ? "Decor Swap" : "软装更换";
        public static string SoftDecorChange_Score => GetScoreText(APICost.RunpodComfyAPI_EmptyRoomNSoftDesign);
        public static string Pub_Title => IsEnglish ? "Soon" : "即将上线";
        public static string Pub_Score => IsEnglish ? "(0 pts)" : "(0积分)";

        public static List<Dictionary<string, string>> getExamples(string type)
        {
            List<Dictionary<string, string>> res = new List<Dictionary<string, string>>();
            // Image files live in one examples folder under the app root; the folder is created up
            // front, and the root is concatenated with no separator added.
            string pathImg = SysUtils.GetAppRootPath() + "sys\\imgs\\CloudService\\examples";
            FileUtils.CreateDirectory(pathImg, false);
            string[] names = null;
            // type must not be null; any string other than the two known types leaves names null
            // and returns an empty list.
            if (type.Equals("RoomSpaceDesign")) {
                names = new string[] {
                    MaoPiAutoRender, MaoPiAutoRender_Title, "maopi_auto_render.png", MaoPiAutoRender_Score,
                    EmptyRoomNSoftDesign, EmptyRoomNSoftDesign_Title, "addfurniture.jpg",EmptyRoomNSoftDesign_Score,
                    MaoPi,MaoPi_Title,"renew.jpg",MaoPi_Score,
                    TiKuai,TiKuai_Title,"icon-tikuai-2.png",TiKuai_Score,
                    SuRender,SuRender_Title,"icon_collage.png",SuRender_Score,
                    Render3DDetailed, Render3DDetailed_Title, "icon_3d.png", Render3DDetailed_Score
                };
            }
            else if (type.Equals("SoftDesign")) {
                // The placeholder Pub group appears three times, so this list yields six cards,
                // the last three identical.
                names = new string[] {
                    SelectedNSoftDesign,SelectedNSoftDesign_Title, "selected_n_soft_design.png",SelectedNSoftDesign_Score,
                    CollageRender,CollageRender_Title,"collage_render.png",CollageRender_Score,
                    SoftDecorChange,SoftDecorChange_Title,"soft_decor_change.png",SoftDecorChange_Score,
                    Pub, Pub_Title, "icon-pub.png", Pub_Score,
                    Pub, Pub_Title, "icon-pub.png", Pub_Score,
                    Pub, Pub_Title, "icon-pub.png", Pub_Score
                };
            }
            if (names!=null){
                // Each pass consumes four slots, three inner increments plus the loop's own, so
                // the array length must be a multiple of four; e.g. slots 8 to 11 of the room list
                // become name MaoPi, its title, the examples folder plus renew.jpg, and its cost.
                for (int it = 0; it< names.Length; ++it)
                {
                    Dictionary<string, string> item = new Dictionary<string, string>();
                    item.Add("name", names[it]);
                    ++it;
                    item.Add("title", names[it]);
                    ++it;
                    // Only the image slot becomes a full path, by appending the file name to the
                    // examples folder.
                    item.Add("image",pathImg+"\\"+ names[it]);
                    ++it;
                    item.Add("score", names[it]);
                    res.Add(item);
                }                
            }
            return res;
        }
    }
}
