/*
 * Records one image-edit run, with its input and output files, thumbnail, prompt, tool identity
 * and Unix timestamp, and exposes display values derived from them. The derived properties are
 * marked JsonIgnore, so only the stored fields are serialized with Newtonsoft.Json and the rest
 * are recomputed on each read. LocalizedTitle maps the tool's API name to a language key through
 * GetTitleKey and falls back to the stored ToolTitle.
 */
using System;

namespace AIDesktopTools.DataItems
{
    public class EditHistoryItem
    {
        public string Id { get; set; }
        public string InputImagePath { get; set; }
        public string OutputImagePath { get; set; }
        public string ThumbnailPath { get; set; }
        public string Prompt { get; set; }
        public string ToolApiName { get; set; }
        public string ToolTitle { get; set; }
        public long Timestamp { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string PreviewImagePath {
            get {
                // The output is used only when its lower-cased extension is a still image type;
                // e.g. "result.PNG" is shown directly, while an ".mp4" output or an empty output
                // path falls back to ThumbnailPath.
                if (!string.IsNullOrEmpty(OutputImagePath))
                {
                    string ext = System.IO.Path.GetExtension(OutputImagePath).ToLower();
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp" || ext == ".bmp")
                    {
                        return OutputImagePath;
                    }
                }
                return ThumbnailPath;
            }
        }
        
        [Newtonsoft.Json.JsonIgnore]
        public DateTime CreatedAt => DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime;

        [Newtonsoft.Json.JsonIgnore]
        public string DisplayTime => CreatedAt.ToString("MM-dd HH:mm");

        [Newtonsoft.Json.JsonIgnore]
        public string LocalizedTitle {
            get {
                string titleKey = GetTitleKey();
                // A known API name whose language string is missing or empty still falls back to
                // ToolTitle, and a null ToolTitle gives "".
                if (!string.IsNullOrEmpty(titleKey))
                {
                    string localized = Utils.LanguageManager.GetString(titleKey);
                    if (!string.IsNullOrEmpty(localized))
                    {
                        return localized;
                    }
                }
                return ToolTitle ?? "";
            }
        }

        private string GetTitleKey()
        {
            switch (ToolApiName)
            {
                case "RemoveBgAPI": return "EH_RemoveBg";
                case "RemoveWatermarkAPI": return "EH_RemoveWatermark";
                case "ReplaceBgAPI": return "EH_ObjReplace";
                case "RoomFurnRemoveAPI": return "EH_RoomFurnRemove";
                case "AIMultiAngleGenAPI": return "EH_AIMultiAngle";
                case "RoomMultiAngleGenAPI": return "EH_RoomMultiAngle";
                case "RunpodPartMaskModAPI": return "EH_PartMaskMod";
                case "NanoBananaProAPI": return "EH_NanoBananaPro";
                case "NanoBananaText2ImageAPI": return "EH_Text2Image";
                case "ObjMultiViewAPI": return "EH_ObjMultiView";
                case "ReplicateAIRedrawAPI": return "EH_AIRedraw";
                case "ReplicateImg2VideoAPI": return "EH_Img2Video";
                // For these two APIs the key depends on keywords in ToolTitle, in Chinese or
                // English; with no match or a null title the second key is used.
                case "SolveLiaEditAPI":
                    if (ToolTitle != null)
                    {
                        if (ToolTitle.Contains("软装") || ToolTitle.Contains("Furniture")) return "EH_SoftDecoration";
                    }
                    return "EH_DetailEnhance";
                case "ArchFacadeTransferAPI":
                    if (ToolTitle != null)
                    {
                        if (ToolTitle.Contains("室内") || ToolTitle.Contains("Interior")) return "EH_InteriorStyle";
                    }
                    return "EH_ArchFacade";
                case "LayoutGenerationAPI": return "EH_LayoutGeneration";
                case "LayoutRenderAPI": return "EH_LayoutRender";
                default: return null;
            }
        }
        
        [Newtonsoft.Json.JsonIgnore]
        public string PreviewText {
            get {
                if (string.IsNullOrWhiteSpace(ToolTitle)) return string.Empty;
                return ToolTitle;
            }
        }
        
        [Newtonsoft.Json.JsonIgnore]
        public string PromptPreview {
            get {
                if (string.IsNullOrWhiteSpace(Prompt)) return "";
                // Line breaks are removed or turned into spaces so the preview stays on one line;
                // e.g. a 50-character prompt becomes its first 40 characters plus "...", 43 in
                // all.
                string p = Prompt.Replace("\r", "").Replace("\n", " ");
                if (p.Length <= 40) return p;
                return p.Substring(0, 40) + "...";
            }
        }
    }
}
