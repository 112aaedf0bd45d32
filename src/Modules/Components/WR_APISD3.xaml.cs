/*
 * Holds the settings for an SD3 image-generation request: model, mode, seed, strength, output
 * format, aspect ratio, API key and an optional uploaded image. doInit takes the host
 * WindowRender, puts the seed in random mode, fills the combo boxes and then restores saved values
 * from sd3api.txt. buildRequestForm combines these controls with the host's prompt boxes into a
 * JObject form, validates the prompt, key and upload, and saves the config when it succeeds. The
 * key lives in key_clear_text while TB_Key shows a masked copy, and TB_Key_TextChanged and
 * hideKeyText keep the two in step. exportRenderConfig writes the parameters beside a generated
 * image, and buildLargeImgDesc turns such a parameter set into display text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Image = System.Windows.Controls.Image;
using UserControl = System.Windows.Controls.UserControl;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_APISD3.xaml 的交互逻辑
    /// </summary>
    public partial class WR_APISD3 : UserControl
    {
        /// <summary>
        /// Host window that supplies the prompt text boxes and the before/after compare view; set
        /// by doInit and read by buildRequestForm.
        /// </summary>
        private WindowRender windowRender;
        private SD3API sd3API;

        /// <summary>
        /// 上传的文件full_name
        /// </summary>
        private string upload_filepath;

        public WR_APISD3()
        {
            InitializeComponent();
        }
        private bool isFirstInit = true;
        /// <summary>
        /// Returns early when isFirstInit is false. Order matters: setSeedChecked puts TB_Seed in
        /// random mode with a fresh seed, and initList must fill the combo boxes before load_config
        /// can select saved values in them.
        /// </summary>
        public void doInit(WindowRender windowRender)
        {
            if (!isFirstInit)
            {
                return;
            }
            this.windowRender = windowRender;
            setSeedChecked(Btn_Seed_Rand.Name);
            sd3API = new SD3API();
            initList();
            load_config();
        }

        /// <summary>
        /// The item texts are sent to the API verbatim, and setComboBoxSelectedIndexByKeyVal
        /// matches saved strings against these exact texts, so renaming an item stops older configs
        /// from restoring it. Every box starts on its first item except aspect ratio, which starts
        /// on "1:1" at index 1.
        /// </summary>
        private void initList()
        {
            CB_Model.Items.Clear();
            CB_Model.Items.Add("sd3");
            CB_Model.Items.Add("sd3-turbo");
            CB_Model.SelectedIndex = 0;

            CB_Mode.Items.Clear();
            CB_Mode.Items.Add("text-to-image");
            CB_Mode.Items.Add("image-to-image");
            CB_Mode.SelectedIndex = 0;

            CB_OutputFormat.Items.Clear();
            CB_OutputFormat.Items.Add("png");
            CB_OutputFormat.Items.Add("jpg");
            CB_OutputFormat.Items.Add("webp");
            CB_OutputFormat.SelectedIndex = 0;

            CB_Aspect_Ratio.Items.Clear();
            CB_Aspect_Ratio.Items.Add("16:9");
            CB_Aspect_Ratio.Items.Add("1:1");
            CB_Aspect_Ratio.Items.Add("21:9");
            CB_Aspect_Ratio.Items.Add("2:3");
            CB_Aspect_Ratio.Items.Add("3:2");
            CB_Aspect_Ratio.Items.Add("4:5");
            CB_Aspect_Ratio.Items.Add("5:4");
            CB_Aspect_Ratio.Items.Add("9:16");
            CB_Aspect_Ratio.Items.Add("9:21");
            CB_Aspect_Ratio.SelectedIndex = 1;
        }

        /// <summary>
        /// The sender's Name picks the arrow image through getCBArrowImageElement, so a combo box
        /// not listed there gets no arrow change.
        /// </summary>
        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            var nameOfCall = ((ComboBox)sender).Name;
            var img = getCBArrowImageElement(nameOfCall);
            if (img != null)
            {
                img.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }

        /// <summary>
        /// key_clear_text存储key明文
        /// </summary>
        private string key_clear_text = "";

        /// <summary>
        /// Built from the current working directory, so which file is read depends on where the
        /// process was started.
        /// </summary>
        private string config_file = Environment.CurrentDirectory + "\\sd3api.txt";


        /// <summary>
        /// seed_type is derived from TB_Seed.IsEnabled: enabled means fixed mode "FIX", disabled
        /// means "RAND". The key is written in clear text before hideKeyText masks the box.
        /// </summary>
        public void save_config()
        {
            var json = new JObject();
            json["key"] = key_clear_text;
            json["model"] = getComboBoxVal(CB_Model);
            json["mode"] = getComboBoxVal(CB_Mode);
            json["seed"] = TB_Seed.Text;
            json["strength"] = TB_Strength.Text;
            json["output_format"] = getComboBoxVal(CB_OutputFormat);
            json["aspect_ratio"] = getComboBoxVal(CB_Aspect_Ratio);

            json["seed_type"] = TB_Seed.IsEnabled ? "FIX" : "RAND";

            File.WriteAllText(config_file, json.ToString());

            hideKeyText();
        }

        /// <summary>
        /// Does nothing when the file is missing. Each field is read through the indexer and
        /// ToString, so a file lacking one of these fields throws. Setting TB_Key.Text fires
        /// TB_Key_TextChanged, which copies the clear key again before hideKeyText masks it.
        /// </summary>
        public void load_config()
        {
            if (File.Exists(config_file))
            {
                var json = JObject.Parse(File.ReadAllText(config_file));

                key_clear_text = json["key"].ToString();
                TB_Key.Text = key_clear_text;
                TB_Seed.Text = json["seed"].ToString();
                // "RAND" makes setSeedChecked draw a new seed, replacing the seed just loaded;
                // only "FIX" keeps the stored value.
                setSeedChecked(json["seed_type"].ToString());
                setComboBoxSelectedIndexByKeyVal("model", json["model"].ToString());
                setComboBoxSelectedIndexByKeyVal("mode", json["mode"].ToString());
                var output_format_val = json["output_format"].ToString();
                // A stored "jpeg" in any letter case is mapped to the "jpg" item, because the
                // combo box offers only "jpg".
                if (output_format_val.Equals("jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    output_format_val = "jpg";
                }
                setComboBoxSelectedIndexByKeyVal("output_format", output_format_val);
                setComboBoxSelectedIndexByKeyVal("aspect_ratio", json["aspect_ratio"].ToString());

                hideKeyText();
            }
        }

        /// <summary>
        /// Selects the first item whose text equals val exactly and case-sensitively; an unknown
        /// key, or a value not among the items, leaves the current selection unchanged.
        /// </summary>
        public void setComboBoxSelectedIndexByKeyVal(string key, string val)
        {
            ComboBox combo_box = null;
            switch (key)
            {
                case "model":
                    combo_box = CB_Model;
                    break;
                case "mode":
                    combo_box = CB_Mode;
                    break;
                case "output_format":
                    combo_box = CB_OutputFormat;
                    break;
                case "aspect_ratio":
                    combo_box = CB_Aspect_Ratio;
                    break;
            }
            if (combo_box != null)
            {
                for (int i = 0; i < combo_box.Items.Count; i++)
                {
                    if (combo_box.Items[i].ToString() == val)
                    {
                        combo_box.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the up arrow while the list is open; CB_DropDownClosed restores the down arrow.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            var nameOfCall = ((ComboBox)sender).Name;
            var img = getCBArrowImageElement(nameOfCall);
            if (img != null)
            {
                img.Source = ModuleUtils.GetArrowImageDownUp(true);
            }
        }


        /// <summary>
        /// Only button content exactly equal to "FIX" selects fixed mode; any other content is
        /// treated as random.
        /// </summary>
        private void Seed_Checked(object sender, RoutedEventArgs e)
        {
            var val = ((Button)sender).Content.ToString();
            setSeedChecked(val);
        }

        /// <summary>
        /// 设置Seed选中的样式
        /// </summary>
        private void setSeedChecked(string btn_content)
        {
            // Both buttons are reset to regular weight first so that only the chosen one ends up
            // bold.
            Btn_Seed_Fix.FontWeight = FontWeights.Regular;
            Btn_Seed_Rand.FontWeight = FontWeights.Regular;
            if (btn_content.Equals("FIX"))
            {
                TB_Seed.IsEnabled = true;
                Btn_Seed_Fix.FontWeight = FontWeights.Bold;
            }
            else
            {
                // TB_Seed is disabled before getSeed runs, which is what makes getSeed generate
                // and display a new seed.
                TB_Seed.IsEnabled = false;
                getSeed();
                Btn_Seed_Rand.FontWeight = FontWeights.Bold;
            }

            if (TB_Seed.IsEnabled)
            {
                TB_Seed.Background = Brushes.White;
            }
            else
            {
                TB_Seed.Background = Brushes.LightGray;
            }
        }

        /// <summary>
        /// 随机生成种子
        /// </summary>
        public string genSeed()
        {
            // Writes the generated value into TB_Seed so the seed actually sent stays visible and
            // can be exported afterwards.
            var seed = ComUtils.GenRandNumString(8);
            TB_Seed.Text = seed;
            return seed;
        }


        /// <summary>
        /// Returns null for a name not listed here, which both dropdown handlers check.
        /// </summary>
        private Image getCBArrowImageElement(string cbName)
        {
            Image img = null;
            if (cbName.Equals(CB_Model.Name))
            {
                img = Img_ModelArrow;
            }
            else if (cbName.Equals(CB_Mode.Name))
            {
                img = Img_ModeArrow;
            }
            else if (cbName.Equals(CB_OutputFormat.Name))
            {
                img = Img_OuputFormatArrow;
            }
            else if (cbName.Equals(CB_Aspect_Ratio.Name))
            {
                img = Img_Aspect_RatioArrow;
            }
            return img;
        }

        /// <summary>
        /// 访问注册链接
        /// </summary>
        private void Btn_OpenRegURL_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ProcessUtils.OpenBrowser("https://platform.stability.ai/account/keys");
        }

        public string getModel()
        {
            return getComboBoxVal(CB_Model);
        }

        public string getMode()
        {
            return getComboBoxVal(CB_Mode);
        }

        /// <summary>
        /// In random mode each call draws and displays a fresh seed, so every request made through
        /// buildRequestForm gets its own seed.
        /// </summary>
        public string getSeed()
        {
            var seed = TB_Seed.Text;
            if (!TB_Seed.IsEnabled)
            {
                seed = genSeed();
            }
            return seed;
        }

        public string getStrength()
        {
            // Empty text falls back to "0.7"; any other text is returned as is, already limited by
            // TB_Strength_TextChanged.
            var strength = TB_Strength.Text;
            if (strength.Length == 0)
            {
                strength = "0.7";
            }
            return strength;
        }

        public string getOuputFormat()
        {
            return getComboBoxVal(CB_OutputFormat);
        }

        public string getAspect_Ratio()
        {
            return getComboBoxVal(CB_Aspect_Ratio);
        }

        /// <summary>
        /// Returns the clear key, not the masked text shown in TB_Key.
        /// </summary>
        public string getKey()
        {
            return key_clear_text;
        }

        /// <summary>
        /// 获取下拉框的值
        /// </summary>
        private string getComboBoxVal(ComboBox comboBox)
        {
            // Returns an empty string when nothing is selected.
            var item = comboBox.SelectedItem;
            if (item != null)
            {
                return item.ToString();
            }
            return "";
        }
        public bool isSetKey()
        {
            // Checks TB_Key, which may hold masked text; masked text is non-empty, so a saved key
            // counts as set.
            return TB_Key.Text.Length > 0;
        }
        /// <summary>
        /// Fills form in place. Key, seed and model are written before any validation, so after a
        /// false return form keeps those entries, and in random mode a new seed has already been
        /// drawn. The prompt is checked before the key, and each failure shows an error through
        /// MessageBoxUtils.UCError.
        /// </summary>
        public bool buildRequestForm(ref JObject form)
        {
            form["key"] = getKey();
            form["seed"] = getSeed();
            form["model"] = getModel();
            var neg_text = windowRender.TB_NegText.Text;
            var pos_text = windowRender.TB_PosText.Text;
            if (pos_text.Length == 0)
            {
                MessageBoxUtils.UCError("请至少输入正面的提示词", this);
                return false;
            }
            form["prompt"] = pos_text;
            if (!isSetKey())
            {
                MessageBoxUtils.UCError("请输入Key", this);
                return false;
            }

            var mode = getComboBoxVal(CB_Mode);
            form["mode"] = mode;
            // negative_prompt is sent for every model except "sd3-turbo".
            if (!form["model"].ToString().Equals("sd3-turbo"))
            {
                form["negative_prompt"] = neg_text;
            }

            if (mode.Equals("image-to-image"))
            {

                // File.Exists is false for a null path, so a missing upload shows the same error
                // as a deleted file.
                if (!File.Exists(upload_filepath))
                {
                    MessageBoxUtils.UCError(mode + "模式请上传图片", this);
                    return false;
                }
                else
                {
                    // The image path goes in a nested "_FILE_" object under "image", and strength
                    // is sent only in this mode; text-to-image sends aspect_ratio instead.
                    var file_json = new JObject();
                    file_json["image"] = upload_filepath;
                    form["_FILE_"] = file_json;
                    form["strength"] = getStrength();
                }
            }
            else
            {
                form["aspect_ratio"] = getAspect_Ratio();
            }

            form["output_format"] = getComboBoxVal(CB_OutputFormat);
            // Saving on success also masks the key in TB_Key.
            save_config();
            return true;
        }


        /// <summary>
        /// Gates both the upload click and the drop, so images are accepted only in image-to-image
        /// mode.
        /// </summary>
        private bool chkUploadMode()
        {
            if (!getComboBoxVal(CB_Mode).Equals("image-to-image"))
            {
                MessageBoxUtils.UCError("image-to-image模式下可用", this);
                return false;
            }
            return true;
        }


        /// <summary>
        /// 输出渲染参数到文件
        /// </summary>
        public void exportRenderConfig(string image_path)
        {
            // The path gets ".ini" appended, e.g. "out.png" becomes "out.png.ini". The seed is
            // captured first because getSeed in random mode would replace TB_Seed's text; writing
            // it back into the JSON and TB_Seed keeps the seed that produced the image. The result
            // of buildRequestForm is not checked, so on failed validation an error box appears and
            // the file holds only the fields set before that check.
            var config_path = image_path + ".ini";
            var json = new JObject();
            var used_seed = TB_Seed.Text;
            buildRequestForm(ref json);
            // The key is removed so it does not end up in the exported file.
            json.Remove("key");
            json["seed"] = used_seed;
            TB_Seed.Text = used_seed;
            json["gen_type"] = "API-SD3";
            File.WriteAllText(config_path, json.ToString());
        }


        /// <summary>
        /// Builds two lines of text, broken after the prompt entry. Any exception is caught and
        /// whatever text was appended up to that point is returned. Strength is shown for
        /// image-to-image and aspect ratio otherwise, matching which of the two buildRequestForm
        /// writes.
        /// </summary>
        public static string buildLargeImgDesc(JSONParser parser)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                var mode = parser.GetString("mode");
                sb.Append("Model:").Append(parser.GetString("model")).Append(";");
                sb.Append("Mode:").Append(mode).Append(";");
                sb.Append("Seed:").Append(parser.GetString("seed")).Append(";");
                sb.Append("Prompt:").Append(parser.GetString("prompt")).Append(";");
                sb.AppendLine();
                sb.Append("Negative Prompt:").Append(parser.GetString("negative_prompt")).Append(";");
                if (mode.Equals("image-to-image"))
                {
                    sb.Append("Strength:").Append(parser.GetString("strength")).Append(";");
                }
                else
                {
                    sb.Append("Aspect Ratio:").Append(parser.GetString("aspect_ratio")).Append(";");
                }
            }
            catch (Exception)
            {
            }
            return sb.ToString();
        }


        private void G_UploadImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!chkUploadMode())
            {
                return;
            }
            // On selection the preview is shown, the path is stored and passed to the host's
            // compare view; the null-conditional call skips the compare view while windowRender is
            // still unset.
            FileUtils.OpenFileSelect(delegate (bool isSelected, string file_path)
            {
                if (isSelected)
                {
                    G_UploadDefault.Visibility = Visibility.Hidden;
                    Img_UploadPreview.Visibility = Visibility.Visible;
                    Img_UploadPreview.Source = ImageUtils.getImageSource(file_path);
                    upload_filepath = file_path;
                    windowRender?.SetCompareBeforeImageFromPath(file_path);
                }
            }, "*.jpg,*.jpeg,*.png,*.webp|*.jpg;*.jpeg;*.png;*.webp");
        }


        /// <summary>
        /// 获取上传的文件
        /// </summary>
        /// <returns></returns>
        public string getUploadFile()
        {
            if (getMode().Equals("image-to-image"))
            {
                return upload_filepath;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Keeps the text within 0.1 to 1.0 with at most three characters. Traced: "0.75" parses to
        /// 0.75 and is cut to "0.7"; "5" becomes "1.0"; "0" becomes "0.1"; "0." is left alone so
        /// typing can continue; "abc" is cleared. Setting Text re-enters this handler, which
        /// settles because "0.7" maps to itself. The caret moves to the end after a rewrite.
        /// </summary>
        private void TB_Strength_TextChanged(object sender, TextChangedEventArgs e)
        {
            Regex reg = new Regex(@"^[0-9.]*$");
            var text = TB_Strength.Text;
            var result = "";
            double f;
            if (reg.IsMatch(text) && double.TryParse(text, out f))
            {
                if (!text.EndsWith("."))
                {
                    if (f >= 1.0)
                    {
                        result = "1.0";
                    }
                    else if (f <= 0.0)
                    {
                        result = "0.1";
                    }
                    else
                    {
                        result = f.ToString().Substring(0, 3);
                    }
                    TB_Strength.Text = result;
                    TB_Strength.CaretIndex = result.Length;
                }
            }
            else
            {
                TB_Strength.Text = result;
            }
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Signals a copy drop only when files are being dragged.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effects = DragDropEffects.Copy;
            else e.Effects = DragDropEffects.None;
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (!chkUploadMode())
                {
                    return;
                }
                // Only the first dropped path is used, with no extension filter; unlike the dialog
                // path, the host compare view is not updated here.
                var fileArray = (string[])e.Data.GetData(DataFormats.FileDrop);
                G_UploadDefault.Visibility = Visibility.Hidden;
                Img_UploadPreview.Visibility = Visibility.Visible;
                upload_filepath = fileArray[0];

                Img_UploadPreview.Visibility = Visibility.Visible;
                Img_UploadPreview.Source = ImageUtils.getImageSource(upload_filepath);
            }
        }

        private void hideKeyText()
        {
            // Masks text that starts with "sk-" and does not already end with "***", after first
            // storing it as the clear key. For "sk-abcdefghij" the remainder has 10 characters, so
            // the loop adds 5 stars and the box shows "sk-*****".
            if (TB_Key.Text.StartsWith("sk-") && !TB_Key.Text.EndsWith("***"))
            {
                key_clear_text = TB_Key.Text;
                var t = key_clear_text.Replace("sk-", "");
                var fill = "sk-";
                for (var i = 0; i < t.Length - 5; i++)
                {
                    fill += "*";
                }
                TB_Key.Text = fill;
            }
        }

        private void TB_Key_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text ending in "*" is treated as the masked display and ignored, so key_clear_text
            // keeps the real key; any other edit, including typing a new key, replaces it.
            if (!TB_Key.Text.EndsWith("*"))
            {
                key_clear_text = TB_Key.Text;
            }
        }



    }
}
