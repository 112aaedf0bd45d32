/*
 * A WPF control that lists 3D models generated earlier and cached under a modelcache folder in the
 * working directory, newest first. It lets the user open one in the ThreeDModel viewer or save a
 * copy. doInit stores the viewer and starts a background scan. The scan builds the items off the
 * UI thread, then refills the bound collection through the dispatcher. Clicking an item's border
 * passes it to the viewer, and clicking its image copies the model file to a path the user picks.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// 3D模型生成历史记录组件组件,
    /// </summary>
    public partial class TDM_GenHistory : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        #region
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        // === HistoryModelItems 属性 + 变化通知 ===
        public ObservableCollection<HistoryModelItem> HistoryModelItems
        {
            get => historyModelItems;
            set
            {
                // Notification fires only when a different collection is assigned; the reload
                // below changes the existing collection, so bindings see it through collection
                // events instead.
                if (historyModelItems != value)
                {
                    historyModelItems = value;
                    OnPropertyChanged(nameof(HistoryModelItems));
                }
            }
        }
        private bool isFirstInit = true;

        /// <summary>
        /// Resolved once, when the control is constructed, from the working directory at that
        /// moment.
        /// </summary>
        private string model_cache_path = System.Environment.CurrentDirectory + @"\modelcache";

        private ObservableCollection<HistoryModelItem> historyModelItems = new ObservableCollection<HistoryModelItem>();
        #endregion

        #region constructor
        private ThreeDModel threeDModel;
        public TDM_GenHistory()
        {
            InitializeComponent();
            // 将DataContext设置为当前控件
            this.DataContext = this;
        }

        #endregion

        #region UI Events

        //历史记录选择模型
        private void B_ModelItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a Border whose DataContext is a HistoryModelItem, as produced by the item
            // template, triggers a load; anything else is ignored.
            if (!(sender is Border _ModelItem))
            {
                return;
            }

            HistoryModelItem _historyItem = _ModelItem.DataContext as HistoryModelItem;
            if (_historyItem == null)
            {
                return;
            }
            // Before doInit supplies a viewer, clicks do nothing.
            threeDModel?.loadHistoryModel(_historyItem);
        }

        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        public void doInit(ThreeDModel threeDModel)
        {
            // A null argument keeps the viewer stored earlier, so later calls can just refresh the
            // list.
            if(threeDModel!=null)
                this.threeDModel = threeDModel;
            if (!isFirstInit) {
                loadHistoryModelPreview();
                return;
            }
            isFirstInit = false;
            loadHistoryModelPreview();

        }

        /// <summary>
        /// 加载历史记录预览
        /// </summary>
        private void loadHistoryModelPreview()
        {
            // File scanning runs on the thread pool so the UI stays responsive.
            Task.Run(() =>
            {
                List<HistoryModelItem> TempEntries = new List<HistoryModelItem>();

                // Each row is subfolder, file extension, and the source label given to
                // HistoryModelItem; for example, .glb files in modelcache\tripo3d are labelled
                // Tripo3D.
                string[][] paths = {
                    new[] { "repmesh", ".obj", "RelicateMesh" },
                    new[] { "tripo3d", ".glb", "Tripo3D" },
                    new[] { "stablefast3d", ".glb", "StableFast3D" },
                    new[] { "runpod", ".glb", "Runpod" },
                    new[] { "faltrellis", ".glb", "FalTrellis" },
                    new[] { "sambody", ".glb", "SamBody" },
                };
                foreach (var path in paths)
                {
                    foreach (string item in FileUtils.ScanFiles(model_cache_path+ "\\" + path[0], path[1]))
                    {
                        //check if file exists
                        if (File.Exists(item))
                        {
                            TempEntries.Add(new HistoryModelItem(item, path[2]));
                        }
                    }
                }
                // Sorting happens on the background thread, so the UI thread only has to copy the
                // ordered items.
                var sorted = TempEntries.OrderByDescending(f => f.ModifyTime).ToList();
                // The bound collection must be changed on the UI thread. Clearing and refilling
                // inside one queued action means each reload replaces the whole list.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 清空旧数据
                    HistoryModelItems.Clear();
                    // 添加排序后的数据
                    foreach (var item in sorted)
                    {
                        HistoryModelItems.Add(item);
                    }
                }));
            });
        }

        private void Img_Download_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Image _deleteImg))
            {
                return;
            }

            HistoryModelItem _historyItem = _deleteImg.DataContext as HistoryModelItem;
            if (_historyItem == null)
            {
                return;
            }
            FileUtils.SaveFileSelect((IsSelected, FilePath) =>
            {
                if (IsSelected)
                {
                    try
                    {
                        string _srcPath = _historyItem.FilePath;
                        // For an .obj entry the saved file is a companion path with .glb appended,
                        // e.g. mesh.obj becomes mesh.obj.glb. If that companion does not exist,
                        // the error branch runs.
                        if (_srcPath.EndsWith(".obj"))
                        {
                            _srcPath = _srcPath + ".glb";
                        }
                        if (File.Exists(_srcPath))
                        {
                            // Overwrite is true, so an existing file at the chosen destination is
                            // replaced.
                            File.Copy(_srcPath,FilePath, true);
                            MessageBoxUtils.UCSuccess("保存成功，文件位置：" + FilePath, this);
                        }
                        else
                        {
                            MessageBoxUtils.UCError("保存失败，模型文件不存在", this);
                        }
                    }
                    catch (Exception _error)
                    {
                        // Copy failures such as access errors are shown to the user rather than
                        // thrown out of the dialog callback.
                        MessageBoxUtils.UCError(_error.Message, this);
                    }
                }
            }, "*.glb|*.glb", "");
        }
    }
}
