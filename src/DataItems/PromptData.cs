/*
 * Prompt settings for a generation request, with a default preset resource path and a default
 * negative prompt.
 */
namespace AIDesktopTools.DataItems
{
    public class PromptData
    {
        public string jsonFile { get; set; } = "";
        public string posText { get; set; } = "";
        public string negText { get; set; } = "";

        /// <summary>
        /// New instances start with empty positive text and "watermark" as the negative text.
        /// </summary>
        public PromptData()
        {
            jsonFile = "Resource.ModelPresetFile.ComfyUI.img2img.json";
            posText = "";
            negText = "watermark";
        }
    }
}
