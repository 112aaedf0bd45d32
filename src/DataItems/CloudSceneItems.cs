/*
 * Supplies fixed names, localized titles and point-cost labels for the cloud rendering example
 * cards, plus constants for the constraint types. getExamples turns a flat table into one
 * dictionary per card, with name, title, image and score keys. Titles are resolved in the current
 * language each time it is called.
 */
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace AIDesktopTools.DataItems
{
    public class CloudConstraintTypeItem
    {
        public string Title { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public class CloudConstraintTypes
    {
        public const string StructFirst = "StructFirst";
        public const string StructFirstTitle = "结构优先";

        public const string LooseConstrain = "LooseConstrain";
        public const string LooseConstrainTitle = "松散约束";
    }

    public class CloudExampleArchMaps
    {
        //建筑 
        public static string FormRefine = "FormRefine";

        //材质地形
        public static string MatRefine = "MatRefine";

        //鸟瞰图
        public static string HighModRender = "HighModRender";

        /// <summary>
        /// Only the exact en-US code selects English; every other language setting shows the
        /// Chinese text.
        /// </summary>
        private static bool IsEnglish => LanguageManager.CurrentLanguage == "en-US";

        public static string FormRefine_Title => IsEnglish ? "Massing" : "白模渲染";
        public static string FormRefine_Score => IsEnglish ? "(10-18 pts)" : "(10-18积分)";

        public static string MatRefine_Title => IsEnglish ? "3D Render" : "3D精模渲染";
        public static string MatRefine_Score => IsEnglish ? "(10-18 pts)" : "(10-18积分)";

        public static string HighModRender_Title => IsEnglish ? "Aerial" : "鸟瞰图渲染";
        public static string HighModRender_Score => IsEnglish ? "(10-18 pts)" : "(10-18积分)";

        public static string Pub = "Pub";

        public static string Pub_Title => IsEnglish ? "Soon" : "即将上线";
        public static string Pub_Score => IsEnglish ? "(0 pts)" : "(0积分)";

        /// <summary>
        /// Returns an empty list for any type other than ArchPlanDesign; a null type throws,
        /// because Equals is called on it.
        /// </summary>
        public static List<Dictionary<string, string>> getExamples(string type)
        {
            List<Dictionary<string, string>> res = new List<Dictionary<string, string>>();

            var exDir = SysUtils.GetAppRootPath() + "sys\\imgs\\CloudService\\examples";
            FileUtils.CreateDirectory(exDir, false);

            string[] maps = null;

            if (type.Equals("ArchPlanDesign"))
            {
                // Each row holds four strings in fixed order: name, title, image file name and
                // score. The three Pub rows produce three identical cards.
                maps = new string[] {
                    FormRefine, FormRefine_Title, "archi-massing.jpg", FormRefine_Score,
                    MatRefine, MatRefine_Title, "archi-detailed.jpg", MatRefine_Score,
                    HighModRender, HighModRender_Title, "archi-aerialview.jpg", HighModRender_Score,
                    Pub, Pub_Title, "icon-pub.png", Pub_Score,
                    Pub, Pub_Title, "icon-pub.png", Pub_Score,
                    Pub, Pub_Title, "icon-pub.png", Pub_Score,
                };
            }

            if (maps != null)
            {
                int index = 0;

                // Reads four entries per pass, so the table length must be a multiple of four, or
                // the last pass runs past the end of the array.
                while (index < maps.Length)
                {
                    Dictionary<string, string> item = new Dictionary<string, string>();
                    item["name"] = maps[index];
                    index++;
                    item["title"] = maps[index];
                    index++;
                    // Joins the file name to the examples folder under the app root; this code
                    // does not check that the file exists.
                    item["image"] = exDir + "\\" + maps[index];
                    index++;
                    item["score"] = maps[index];
                    index++;

                    res.Add(item);
                }
            }

            return res;
        }

    }

}
