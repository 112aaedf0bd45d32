/*
 * Download targets for a generated result: URLs and local paths for an mp4 video, a glb model and
 * a png image, plus a file name. Only the URLs are filled from JSON; the path and file name fields
 * keep their empty defaults until a caller sets them.
 */
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices.ComTypes;

namespace AIDesktopTools.DataItems
{
    public class RunpodData
    {
        public string mp4_url { get; set; } = "";
        public string mp4_path { get; set; } = "";
        public string glb_url { get; set; } = "";
        public string glb_path { get; set; } = "";
        public string png_url { get; set; } = "";
        public string png_path { get; set; } = "";
        public string filename { get; set; } = "";
 

        /// <summary>
        /// A null or empty string skips parsing and leaves every field empty.
        /// </summary>
        public RunpodData(string json_data="")
        {
            if (json_data != null && json_data.Length > 0) parse(json_data);
        }

        /// <summary>
        /// Expects a JSON array with at least three elements in the order mp4, glb, png. A shorter
        /// array throws on indexing, and text that is not an array throws from JArray.Parse.
        /// </summary>
        public void parse(string json_data)
        {
            JArray arr = JArray.Parse(json_data);
            mp4_url = arr[0].ToString();
            glb_url = arr[1].ToString();
            png_url = arr[2].ToString();
        }

        /// <summary>
        /// Returns a flat array of extension and URL pairs: index 0 is "mp4", index 1 its URL, and
        /// so on up to "png" at index 4.
        /// </summary>
        public string[] getDownloadMaps()
        {
            return new string[] { "mp4", this.mp4_url, "glb", this.glb_url, "png", this.png_url };
        }
    }
}
