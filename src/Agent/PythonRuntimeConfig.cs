/*
 * Reads the Python runtime settings from a JSON file into read-only properties and fills the two
 * templates that need substitution. Keys are looked up by exact name, and a missing key yields
 * null. The exception is the two hashes, which become empty strings and are lowercased to match
 * Sha256Util output.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    public sealed class PythonRuntimeConfig
    {
        public string PythonVersion { get; private set; }
        public string RuntimeStamp { get; private set; }
        public string PthFileName { get; private set; }
        public string EmbedZipSha256 { get; private set; }
        public string GetPipSha256 { get; private set; }
        public string PipMirrorUrl { get; private set; }
        public string EmbedZipMirrorUrl { get; private set; }
        public string ReerRhinoMcpSpec { get; private set; }
        public string BlenderMcpSpec { get; private set; }
        public string PipIni { get; private set; }

        public static PythonRuntimeConfig Load(string jsonPath)
        {
            var j = JObject.Parse(File.ReadAllText(jsonPath));
            return new PythonRuntimeConfig
            {
                PythonVersion = (string)j["pythonVersion"],
                RuntimeStamp = (string)j["runtimeStamp"],
                PthFileName = (string)j["pthFileName"],
                EmbedZipSha256 = ((string)j["embedZipSha256"] ?? "").ToLowerInvariant(),
                GetPipSha256 = ((string)j["getPipSha256"] ?? "").ToLowerInvariant(),
                PipMirrorUrl = (string)j["pipMirrorUrl"],
                EmbedZipMirrorUrl = (string)j["embedZipMirrorUrl"],
                ReerRhinoMcpSpec = (string)j["reerRhinoMcpSpec"],
                BlenderMcpSpec = (string)j["blenderMcpSpec"],
                PipIni = (string)j["pipIni"]
            };
        }

        /// <summary>
        /// The path is tools\python_runtime.config.json under the application base directory.
        /// </summary>
        public static PythonRuntimeConfig LoadDefault()
            => Load(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "tools", "python_runtime.config.json"));

        /// <summary>
        /// Example: a mirror URL containing {version} with PythonVersion 3.11.9 has every {version}
        /// replaced by 3.11.9.
        /// </summary>
        public string RenderEmbedZipUrl() => EmbedZipMirrorUrl.Replace("{version}", PythonVersion);
        /// <summary>
        /// The pip.ini text comes from the config, with each {pipMirrorUrl} placeholder replaced by
        /// PipMirrorUrl.
        /// </summary>
        public string RenderPipIni() => PipIni.Replace("{pipMirrorUrl}", PipMirrorUrl);
    }
}
