/*
 * Lets the user pick an image by file dialog, clipboard paste or drag-and-drop, previews it, and
 * converts it to a DXF file either by outline tracing through PotraceUtils or by centerline
 * extraction through OpenCvCenterlineUtils, chosen by a radio button. The current image path lives
 * in selected_upfile, and the static MoreDetail.from_selected_upfile carries a selection across
 * later doInit calls. doGen reports back to the MoreDetail handed to doInit, so doInit must run
 * first. The last successful result is kept in outputDxfPath, which OpenOutputFolder and SaveDxfAs
 * act on.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components {

    public partial class MD_Img2DXF : UserControl, INotifyPropertyChanged {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Owning panel, set in doInit; doGen calls it to reset the run button and to reach the DXF
        /// preview.
        /// </summary>
        private MoreDetail moreDetail = null!;
        private string selected_upfile = "";
        /// <summary>
        /// Path of the last DXF that doGen produced; it stays empty until a conversion succeeds.
        /// </summary>
        private string outputDxfPath = "";
        private bool isFirstInit = true;
        /// <summary>
        /// Re-entry guard for doGen so a second run cannot start while one is awaiting its
        /// background work.
        /// </summary>
        private bool isConverting = false;
        /// <summary>
        /// True selects OpenCV centerline mode, false selects Potrace outline mode; kept in step
        /// with RB_SingleLine.
        /// </summary>
        private bool useCenterline = false;

        public MD_Img2DXF() {
            InitializeComponent();
            DataContext = this;
        }

        public void doInit(MoreDetail moreDetail) {
            this.moreDetail = moreDetail;

            // Runs on every call, so a selection made earlier through the shared static field is
            // restored and previewed again.
            if (MoreDetail.from_selected_upfile.Length > 0) {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }

            if (!isFirstInit) return;
            isFirstInit = false;

            // Read only on the first init; if RB_SingleLine is null, the comparison gives false
            // and outline mode is used.
            useCenterline = RB_SingleLine?.IsChecked == true;
        }

        public void handleUploadPreview(string img_file) {
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            FileUtils.OpenFileSelect((isSelected, filename) => {
                if (isSelected) {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview(true);
                }
            }, "*.png,*.jpg,*.bmp|*.png;*.jpg;*.jpeg;*.bmp");
        }

        private void Btn_Paste_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // The preview is shown only when PasteImage returns a path that exists on disk;
            // otherwise the current selection is left as it is.
            string? pastedPath = SysUtils.PasteImage();
            if (pastedPath != null && System.IO.File.Exists(pastedPath)) {
                selected_upfile = pastedPath;
                showUploadPreview(true);
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // Marks the right-click handled and forwards it as a click on the paste button, so
            // right-clicking runs the same paste code.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Paste_Image);
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e) {
            // Accepts only file drops; any other drag data shows the no-drop cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effects = DragDropEffects.Copy;
            } else {
                e.Effects = DragDropEffects.None;
            }
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                string[] array = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is taken when several are dropped.
                selected_upfile = array[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }

        /// <summary>
        /// Switches the upload area between its empty state and its preview state; hiding also
        /// clears selected_upfile.
        /// </summary>
        private void showUploadPreview(bool isShow = true) {
            if (!isShow) {
                Img_UploadPreview.Visibility = Visibility.Hidden;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                G_UploadButtons.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Hidden;
                SP_Params.Visibility = Visibility.Hidden;
                Btn_OpenFolder.Visibility = Visibility.Hidden;
                TBL_Status.Text = "";
                selected_upfile = "";
            } else {
                Img_ClearUploadPreview.Visibility = Visibility.Visible;
                Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
                Img_UploadPreview.Visibility = Visibility.Visible;
                TBL_Select_Image_Desc.Visibility = Visibility.Hidden;
                G_UploadButtons.Visibility = Visibility.Hidden;
                SP_Params.Visibility = Visibility.Visible;
                // The open-folder button is hidden here because any earlier result belongs to the
                // previous image.
                Btn_OpenFolder.Visibility = Visibility.Hidden;
                TBL_Status.Text = "";
            }
        }

        public async void doGen() {
            // Validation failures below return before isConverting is set, so they never leave the
            // guard stuck.
            if (isConverting) return;
            if (!File.Exists(selected_upfile)) {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.UCError(Utils.LanguageManager.GetString("Edit_PleaseSelectImage"), this);
                return;
            }

            if (!useCenterline) {
                if (!PotraceUtils.IsToolsAvailable()) {
                    moreDetail.Update_Btn_Run_Status(false);
                    MessageBoxUtils.UCError(Utils.LanguageManager.GetString("Img2DXF_ToolsMissing"), this);
                    return;
                }
            } else {
                if (!OpenCvCenterlineUtils.IsAvailable()) {
                    moreDetail.Update_Btn_Run_Status(false);
                    MessageBoxUtils.UCError(Utils.LanguageManager.GetString("Img2DXF_OpenCvMissing"), this);
                    return;
                }
            }

            // Set before the first await, so a second call made while this one awaits returns at
            // the guard above.
            isConverting = true;

            try {
                // Slider values are read into locals before Task.Run, so the background work
                // touches no control.
                int turdsize = (int)Slider_Turdsize.Value;
                int unit = (int)Slider_Unit.Value;
                double simplifyTolerance = Slider_Simplify.Value;

                string tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outputs");
                FileUtils.CreateDirectory(tempDir, false);
                string filename = Path.GetFileNameWithoutExtension(selected_upfile);
                string outputDxf = Path.Combine(tempDir, $"{filename}.dxf");

                int index = 1;
                // Picks the first free name in the outputs folder: for photo.png it tries
                // photo.dxf, then photo_1.dxf, photo_2.dxf and so on.
                while (File.Exists(outputDxf)) {
                    outputDxf = Path.Combine(tempDir, $"{filename}_{index}.dxf");
                    index++;
                }

                SysUtils.RunOnMain(() => {
                    TBL_Status.Text = Utils.LanguageManager.GetString("Img2DXF_Converting");
                    Btn_OpenFolder.Visibility = Visibility.Hidden;
                });

                int blockSize = (int)Slider_BlockSize.Value;
                // Even block sizes are raised to the next odd number, for example 10 becomes 11,
                // while 11 stays 11.
                if (blockSize % 2 == 0) blockSize++;
                int dilateIterations = (int)Slider_Dilate.Value;

                // The converter runs on a worker thread; progress messages may arrive there, so
                // each one is sent to the UI thread through RunOnMain.
                string resultFile = await Task.Run(async () => {
                    if (useCenterline) {
                        return await OpenCvCenterlineUtils.ConvertToDxfCenterline(
                            selected_upfile,
                            outputDxf,
                            maxImageSize: 1204,
                            simplifyTolerance: simplifyTolerance,
                            blockSize: blockSize,
                            dilateIterations: dilateIterations,
                            onProgress: (msg) => {
                                SysUtils.RunOnMain(() => {
                                    TBL_Status.Text = msg;
                                });
                            });
                    } else {
                        return await PotraceUtils.ConvertToDxf(
                            selected_upfile,
                            outputDxf,
                            turdsize: turdsize,
                            alphamax: 1.0,
                            opttolerance: 0.2,
                            unit: unit,
                            simplifyTolerance: simplifyTolerance,
                            maxImageSize: 1204,
                            onProgress: (msg) => {
                                SysUtils.RunOnMain(() => {
                                    TBL_Status.Text = msg;
                                });
                            });
                    }
                });

                // Only reached on success; if the conversion throws, outputDxfPath keeps the
                // earlier result.
                outputDxfPath = resultFile;

                SysUtils.RunOnMain(() => {
                    TBL_Status.Text = "";
                    Btn_OpenFolder.Visibility = Visibility.Visible;
                    moreDetail.Update_Btn_Run_Status(false);

                    // The preview control may be absent, in which case the file is written but not
                    // displayed.
                    if (moreDetail.C_MD_DxfPreview != null) {
                        moreDetail.C_MD_DxfPreview.LoadDxf(resultFile);
                    }

                });
            } catch (Exception ex) {
                Trace.WriteLine($"[MD_Img2DXF] Conversion error: {ex.Message}");
                SysUtils.RunOnMain(() => {
                    TBL_Status.Text = $"{Utils.LanguageManager.GetString("Img2DXF_Failed")}: {ex.Message}";
                    moreDetail.Update_Btn_Run_Status(false);
                });
            } finally {
                // Cleared whether the conversion succeeded or failed, so the next doGen can run.
                isConverting = false;
            }
        }

        /// <summary>
        /// Checked can fire while the XAML is still loading, before both parameter panels exist,
        /// hence the null checks; the mode flag is updated in either case.
        /// </summary>
        private void LineMode_Checked(object sender, RoutedEventArgs e) {
            useCenterline = RB_SingleLine?.IsChecked == true;
            if (SP_OutlineParams != null && SP_CenterlineParams != null) {
                SP_OutlineParams.Visibility = useCenterline ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                SP_CenterlineParams.Visibility = useCenterline ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
        }

        private void Btn_OpenFolder_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            OpenOutputFolder();
        }

        public void OpenOutputFolder() {
            // Does nothing if no conversion has succeeded yet or if the output file has since been
            // removed.
            if (!string.IsNullOrEmpty(outputDxfPath) && System.IO.File.Exists(outputDxfPath)) {
                try {
                    // The /select argument makes Explorer open the outputs folder with the DXF
                    // file highlighted.
                    Process.Start("explorer.exe", $"/select, \"{outputDxfPath}\"");
                } catch (Exception ex) {
                    Trace.WriteLine($"[MD_Img2DXF] OpenFolder error: {ex.Message}");
                }
            }
        }

        public void SaveDxfAs() {
            if (!string.IsNullOrEmpty(outputDxfPath) && File.Exists(outputDxfPath)) {
                string fileName = Path.GetFileName(outputDxfPath);
                // The save dialog suggests the generated file name, and the copy overwrites an
                // existing target; copy failures are only traced.
                FileUtils.SaveFileSelect((isSelected, savePath) => {
                    if (isSelected) {
                        try {
                            File.Copy(outputDxfPath, savePath, true);
                        } catch (Exception ex) {
                            Trace.WriteLine($"[MD_Img2DXF] Save error: {ex.Message}");
                        }
                    }
                }, "DXF Files (*.dxf)|*.dxf", fileName);
            }
        }
    }
}
