/*
 * Turns a text prompt into one generated image and hands it to the surrounding detail view. doGen
 * checks the prompt, gathers resolution and aspect ratio, and submits the request. Its callback
 * extracts a task id and calls queryTask, whose callback reads the output URL and calls
 * doDownImage. That method saves the file under the cache folder, records it in two histories and
 * shows it as the target image. doInit must run first, since every step goes through the
 * MoreDetail owner and the API object it creates.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Top_Text2Image.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Top_Text2Image : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Owning detail view, null until doInit sets it; the run button, progress display,
        /// resolution and image display all go through it.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Created on the first doInit and reused afterwards, so its query counter is reset before
        /// each submission instead of being rebuilt.
        /// </summary>
        private NanoBananaText2ImageAPI text2ImageAPI;
        /// <summary>
        /// Stays null until a download succeeds, so getGenImage returns null before then.
        /// </summary>
        private BitmapSource genImageCache = null;
        private bool isFirstInit = true;

        // 异步任务状态
        private string task_id = "";
        /// <summary>
        /// Overwritten with the output URL each time a query returns one, just before the download
        /// starts.
        /// </summary>
        private string current_img_url = "";

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MD_Top_Text2Image()
        {
            InitializeComponent();

            this.DataContext = this;
        }

        /// <summary>
        /// 初始化模块
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            // 确保API已初始化
            if (text2ImageAPI == null)
            {
                text2ImageAPI = new NanoBananaText2ImageAPI();
            }

            // 广播：显示编辑入口
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);
            // Later calls only refresh the compare images; the first call also clears isFirstInit.
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }

            isFirstInit = false;
            resetCompareImage();
        }

        /// <summary>
        /// 重置对比图
        /// </summary>
        public void resetCompareImage()
        {
            // Passes the same two fixed keys to the owner's compare display on every call.
            moreDetail.C_MD_MoreDetail.updateCompareImage("nano_banana_before", "nano_banana_after");
        }

        /// <summary>
        /// 清空文本
        /// </summary>
        private void Btn_ClearText_Click(object sender, MouseButtonEventArgs e)
        {
            TB_Prompt.Text = "";
        }

        /// <summary>
        /// 生成图片
        /// </summary>
        public async void doGen()
        {
            // 检查输入
            if (string.IsNullOrWhiteSpace(TB_Prompt.Text))
            {
                // The progress timer has not started yet, so only the run button is reset here.
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请输入提示词");
                return;
            }

            string text2Image_resolution = moreDetail.GetText2ImageResolution();

            // 读取宽高比参数
            string aspectRatio = "1:1";
            // Falls back to "1:1" when the combo box is absent, nothing is selected or the item
            // has no Tag; the Tag, not the visible text, is what gets sent.
            if (this.CB_AspectRatio != null)
            {
                var selectedRatio = this.CB_AspectRatio.SelectedItem as ComboBoxItem;
                if (selectedRatio != null && selectedRatio.Tag != null)
                {
                    aspectRatio = selectedRatio.Tag.ToString();
                }
            }

            // Progress starts before the request goes out; each error branch below calls
            // stopProgress to end it.
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            var p = new Dictionary<string, object>();
            // The blank check above used IsNullOrWhiteSpace on the untrimmed text, so a
            // spaces-only prompt never reaches here.
            p["prompt"] = TB_Prompt.Text.Trim();
            p["resolution"] = text2Image_resolution;
            p["aspect_ratio"] = aspectRatio; // ✅ 使用用户选择的宽高比
            // One JPEG is requested, matching the .jpg name given to the downloaded file in
            // queryTask.
            p["num_images"] = 1;
            p["output_format"] = "jpeg";
            p["limit_generations"] = true;
            p["enable_web_search"] = true;

            text2ImageAPI.resetQueryCount();
            text2ImageAPI.text2image(p, (ResponseData resp) =>
            {
                Trace.WriteLine(resp.RawData);
                if (!resp.IsError())
                {
                    // 新 API 返回 msg.id
                    task_id = resp.GetString("msg.id");
                    // Tries msg.id first, then msg.request_id; if both are empty the task is
                    // reported as failed rather than queried.
                    if (string.IsNullOrEmpty(task_id))
                    {
                        // 兼容旧格式
                        task_id = resp.GetString("msg.request_id");
                    }

                    if (!string.IsNullOrEmpty(task_id))
                    {
                        queryTask();
                    }
                    else
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error("任务出现异常，积分已经退还");
                    }
                }
                else
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    // Shows the server's error text when present, otherwise a fixed message saying
                    // the credits were refunded.
                    string error = resp.GetErrorInfo();
                    if (string.IsNullOrEmpty(error)) error = "任务出现异常，积分已经退还";
                    MessageBoxUtils.Error(error);
                }
                return;
            });
        }

        /// <summary>
        /// 执行查询
        /// </summary>
        private void queryTask()
        {
            text2ImageAPI.query(task_id, (ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    // 新 API 的 msg.output 直接是图片 URL
                    string img_url = resp.GetString("msg.output");
                    if (!string.IsNullOrEmpty(img_url))
                    {
                        current_img_url = img_url;
                        // The target is the cache\images folder under the app root, passed to
                        // FileUtils.CreateDirectory, plus the GenRandNumString(16) value and
                        // ".jpg".
                        string output_path = SysUtils.GetAppRootPath() + "cache\\images";
                        FileUtils.CreateDirectory(output_path);
                        output_path = output_path + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                        doDownImage(img_url, output_path);
                        return;
                    }
                }
                else
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        /// <summary>
        /// 开始下载图片
        /// </summary>
        private void doDownImage(string img_url, string file_path)
        {
            text2ImageAPI.downloadImg(img_url, file_path, async (ResponseData resp2) =>
            {
                if (!resp2.IsError())
                {
                    // The UI is released before history is saved, so a failure in the try block
                    // below cannot leave the run button or progress stuck.
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();

                    // 🆕 保存到本地编辑历史
                    var promptSnapshot = TB_Prompt.Text;
                    try
                    {
                        var parametersJson = await Task.Run(() => new JObject
                        {
                            ["gen_type"] = "NanoBananaText2ImageAPI",
                            ["desc"] = $"Nano Banana Pro 文生图\n\n提示词: {promptSnapshot}",
                        }.ToString());

                        // Any exception from either history write is only traced, so the image is
                        // still loaded and shown below.
                        SaveImages.AddAndSaveImageItem(file_path, parametersJson);
                        EditHistoryStore.AddHistory("", file_path, promptSnapshot, "NanoBananaText2ImageAPI", "文生图");
                        Trace.WriteLine($"✓ 本地历史记录保存成功: {file_path}");
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"❌ 保存历史记录失败: {ex.Message}");
                        Trace.WriteLine($"   堆栈: {ex.StackTrace}");
                    }

                    genImageCache = ImageUtils.getImageSource(file_path);
                    moreDetail.C_MD_MoreDetail.setTargetImage(file_path, this);
                }
                else
                {
                    MessageBoxUtils.Error("下载失败");
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }
                return;
            });
        }

        /// <summary>
        /// 获取生成的图片
        /// </summary>
        public BitmapSource getGenImage()
        {
            // Returns the image loaded from the last successfully downloaded file.
            return genImageCache;
        }
    }
}
