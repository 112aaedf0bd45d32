/*
 * Wraps a local ComfyUI server's HTTP API for the upload, queue, poll and download steps of image
 * generation. Each public method starts its private async worker on a thread-pool task and hands
 * the resulting ResponseData to the callback through SysUtils.RunOnMain, so exceptions never reach
 * the caller; failures arrive as isError plus ErrorInfo instead. The only shared state is baseUrl,
 * which prefixes every request, while each worker creates and disposes its own HttpClient with its
 * own timeout. The methods never call one another, so PollHistory needs a prompt id and
 * DownloadImage a filename, subfolder and type taken from earlier server responses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// Direct ComfyUI API wrapper.
    /// </summary>
    public class ComfyUILocalAPI
    {
        /// <summary>
        /// Kept without a trailing slash so that "{baseUrl}/prompt" never contains "//".
        /// </summary>
        private string baseUrl;

        public ComfyUILocalAPI(string baseUrl)
        {
            SetBaseUrl(baseUrl);
        }

        public void SetBaseUrl(string baseUrl)
        {
            // TrimEnd strips every trailing slash, so "host:8188//" becomes "host:8188". A null
            // argument throws here. The workers read the field when they build each URL, so
            // requests started after a change use the new address.
            this.baseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Upload image to ComfyUI /upload/image endpoint.
        /// </summary>
        public void UploadImage(string imagePath, Action<ResponseData> callback)
        {
            // Returns at once, and the callback runs later on the main thread. A null callback is
            // allowed because of the ?. call.
            Task.Run(async () =>
            {
                var result = await UploadImageAsync(imagePath);
                SysUtils.RunOnMain(delegate { callback?.Invoke(result); });
            });
        }

        /// <summary>
        /// Reads the whole file into memory and posts it as multipart form data with three fields:
        /// the image bytes under "image", then "type" and "overwrite".
        /// </summary>
        private async Task<ResponseData> UploadImageAsync(string imagePath)
        {
            ResponseData result = new ResponseData();
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(60);
                    
                    using (var content = new MultipartFormDataContent())
                    {
                        byte[] imageBytes = File.ReadAllBytes(imagePath);
                        string filename = Path.GetFileName(imagePath);
                        
                        var imageContent = new ByteArrayContent(imageBytes);
                        // The content type comes only from the extension, lower-cased so ".JPG"
                        // matches: ".webp" gives image/webp, ".jpg" or ".jpeg" gives image/jpeg,
                        // and anything else, including no extension, is labelled image/png.
                        string ext = Path.GetExtension(imagePath).ToLower();
                        string contentType = ext == ".webp" ? "image/webp" :
                                            (ext == ".jpg" || ext == ".jpeg") ? "image/jpeg" : "image/png";
                        imageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                        content.Add(imageContent, "image", filename);
                        // "input" stores the upload in the server's input folder, and "true" lets
                        // a same-named upload replace the existing file.
                        content.Add(new StringContent("input"), "type");
                        content.Add(new StringContent("true"), "overwrite");
                        
                        HttpResponseMessage response = await client.PostAsync($"{baseUrl}/upload/image", content);
                        
                        // On success the server JSON is kept both raw and parsed. On failure only
                        // the status code is reported and the body is dropped, unlike in
                        // QueuePromptAsync.
                        if (response.IsSuccessStatusCode)
                        {
                            string rawJson = await response.Content.ReadAsStringAsync();
                            result.RawData = rawJson;
                            result.ParseJSON(rawJson);
                        }
                        else
                        {
                            result.isError = true;
                            result.ErrorInfo = $"Upload failed, status: {response.StatusCode}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends up here, such as a missing file, a refused connection or the
                // 60 s timeout, so the Task.Run body never faults.
                result.isError = true;
                result.ErrorInfo = $"Upload error: {ex.Message}";
                Trace.WriteLine($"ComfyUI UploadImage error: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Queue a prompt to ComfyUI /prompt endpoint.
        /// </summary>
        public void QueuePrompt(string workflowJson, Action<ResponseData> callback)
        {
            Task.Run(async () =>
            {
                var result = await QueuePromptAsync(workflowJson);
                SysUtils.RunOnMain(delegate { callback?.Invoke(result); });
            });
        }

        /// <summary>
        /// The workflow must be a JSON object. It is nested under a "prompt" key to form the
        /// request body. An array or invalid text makes JObject.Parse throw, and that is reported
        /// as "Queue prompt error".
        /// </summary>
        private async Task<ResponseData> QueuePromptAsync(string workflowJson)
        {
            ResponseData result = new ResponseData();
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    
                    var jsonObj = new JObject
                    {
                        ["prompt"] = JObject.Parse(workflowJson)
                    };
                    string jsonContent = jsonObj.ToString();
                    using (var content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json"))
                    {
                        HttpResponseMessage response = await client.PostAsync($"{baseUrl}/prompt", content);
                        
                        if (response.IsSuccessStatusCode)
                        {
                            string rawJson = await response.Content.ReadAsStringAsync();
                            result.RawData = rawJson;
                            result.ParseJSON(rawJson);
                        }
                        else
                        {
                            // The response body is appended to ErrorInfo, so whatever explanation
                            // the server returns reaches the caller.
                            string errorBody = await response.Content.ReadAsStringAsync();
                            result.isError = true;
                            result.ErrorInfo = $"Queue prompt failed ({response.StatusCode}): {errorBody}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.isError = true;
                result.ErrorInfo = $"Queue prompt error: {ex.Message}";
                Trace.WriteLine($"ComfyUI QueuePrompt error: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Poll /history/{prompt_id} until execution completes.
        /// Returns the history JSON on success.
        /// </summary>
        public void PollHistory(string promptId, int maxWaitSeconds, Action<ResponseData> callback)
        {
            Task.Run(async () =>
            {
                var result = await PollHistoryAsync(promptId, maxWaitSeconds);
                SysUtils.RunOnMain(delegate { callback?.Invoke(result); });
            });
        }

        /// <summary>
        /// Requests the prompt's history every 2 s until it reports completion or an error, or
        /// until the wait budget runs out.
        /// </summary>
        private async Task<ResponseData> PollHistoryAsync(string promptId, int maxWaitSeconds)
        {
            ResponseData result = new ResponseData();
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    
                    // elapsed counts only the sleeps, not request time. With maxWaitSeconds = 60
                    // the loop makes up to 30 requests at elapsed 0, 2000, … 58000. A value of 0
                    // or less sends no request and returns the timeout error at once.
                    int elapsed = 0;
                    int pollInterval = 2000; // 2 seconds
                    
                    while (elapsed < maxWaitSeconds * 1000)
                    {
                        // A non-success status is not treated as an error here; the loop simply
                        // sleeps and asks again.
                        HttpResponseMessage response = await client.GetAsync($"{baseUrl}/history/{promptId}");
                        
                        if (response.IsSuccessStatusCode)
                        {
                            string rawJson = await response.Content.ReadAsStringAsync();
                            JObject history = JObject.Parse(rawJson);
                            
                            // A response without the prompt id as a key means the server has no
                            // entry for it yet, so the loop keeps waiting.
                            if (history[promptId] != null)
                            {
                                var promptHistory = history[promptId];
                                var status = promptHistory["status"];
                                // "completed" must be present and true. A value that cannot be
                                // cast to bool throws and is reported through the catch block.
                                if (status != null && status["completed"] != null && (bool)status["completed"])
                                {
                                    // Execution completed
                                    string completedJson = promptHistory.ToString();
                                    // RawData holds just this prompt's history entry, not the
                                    // outer object keyed by prompt id.
                                    result.RawData = completedJson;
                                    result.ParseJSON(completedJson);
                                    return result;
                                }
                                
                                // Check for error status
                                string statusStr = status?["status_str"]?.ToString() ?? "";
                                // Only the exact text "error" ends polling early. Any other or
                                // missing status_str lets the loop continue.
                                if (statusStr == "error")
                                {
                                    result.isError = true;
                                    result.ErrorInfo = "ComfyUI execution error";
                                    return result;
                                }
                            }
                        }
                        
                        Thread.Sleep(pollInterval);
                        elapsed += pollInterval;
                    }
                    
                    // Reached only when every poll in the budget came back without completion or
                    // an error status.
                    result.isError = true;
                    result.ErrorInfo = $"Polling timeout after {maxWaitSeconds}s";
                }
            }
            catch (Exception ex)
            {
                result.isError = true;
                result.ErrorInfo = $"Poll history error: {ex.Message}";
                Trace.WriteLine($"ComfyUI PollHistory error: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Download output image from ComfyUI /view endpoint.
        /// Returns local file path on success.
        /// </summary>
        public void DownloadImage(string filename, string subfolder, string type, string savePath, Action<ResponseData> callback)
        {
            Task.Run(async () =>
            {
                var result = await DownloadImageAsync(filename, subfolder, type, savePath);
                SysUtils.RunOnMain(delegate { callback?.Invoke(result); });
            });
        }

        /// <summary>
        /// Fetches one output file through the /view query and saves it to savePath. On success
        /// RawData is that local path rather than server JSON, and ParseJSON is not called.
        /// </summary>
        private async Task<ResponseData> DownloadImageAsync(string filename, string subfolder, string type, string savePath)
        {
            ResponseData result = new ResponseData();
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(60);
                    
                    // Each query value is escaped, so spaces or "&" in a name don't break the URL.
                    // A null subfolder is sent empty and a null type as "output". A null filename
                    // makes EscapeDataString throw, which is caught below.
                    string url = $"{baseUrl}/view?filename={Uri.EscapeDataString(filename)}&subfolder={Uri.EscapeDataString(subfolder ?? "")}&type={Uri.EscapeDataString(type ?? "output")}";
                    // The whole image is buffered in memory. A non-success status throws and
                    // becomes a "Download image error".
                    byte[] bytes = await client.GetByteArrayAsync(url);
                    
                    // Ensure directory exists
                    string dir = Path.GetDirectoryName(savePath);
                    if (!Directory.Exists(dir))
                    {
                        // CreateDirectory builds every missing parent folder in one call.
                        Directory.CreateDirectory(dir);
                    }
                    
                    // Overwrites any existing file at savePath.
                    File.WriteAllBytes(savePath, bytes);
                    result.RawData = savePath;
                }
            }
            catch (Exception ex)
            {
                result.isError = true;
                result.ErrorInfo = $"Download image error: {ex.Message}";
                Trace.WriteLine($"ComfyUI DownloadImage error: {ex.Message}");
            }
            return result;
        }
    }
}
