/*
 * Hosts a set of sub-module panels inside one user control, creating each on first request by its
 * type name, caching it, and showing the cached instance on later requests. The parent passed to
 * doInit is stored once and is kept in step: each switch writes the chosen panel both to this
 * control's bindable CurSubModule and to the parent's CurSubModule. A newly created panel gets
 * doInit(this) through onModuleChanged. doGen then forwards generation to whichever panel the
 * parent currently holds.
 */
using AIDesktopTools.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Ookii.Dialogs.Wpf;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace AIDesktopTools.Modules.Components
{
    public partial class WR_CST_ArchPlanDesign : UserControl, System.ComponentModel.INotifyPropertyChanged
    {

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raised so XAML bindings against DataContext = this see CurSubModule change.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public WR_CloudService_Arch wr_CloudService_Arch;
        WR_CST_APD_FormRefine S_WR_CST_APD_FormRefine;
        WR_CST_APD_SuRender S_WR_CST_APD_SuRender;
        WR_CST_APD_HighModRender S_WR_CST_APD_HighModRender;
        private string renderConfig;


        private UserControl curSubModule { get; set; }
        public UserControl CurSubModule
        {
            get { return curSubModule; }
            set
            {
                // Notifies only when the reference changes, so reselecting a cached panel raises
                // no event.
                if (curSubModule != value)
                {
                    curSubModule = value;
                    OnPropertyChanged(nameof(CurSubModule));
                }
            }
        }



        /// <summary>
        /// Cache keyed by the name passed to loadSubModule, so each panel type is built at most
        /// once per control.
        /// </summary>
        private Dictionary<string, UserControl> subModules = new Dictionary<string, UserControl>();

        public WR_CST_ArchPlanDesign()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private bool isFirstInit = true;
        public void doInit(WR_CloudService_Arch wr_CloudService_Arch)
        {
            // Only the first call is honoured; a later call with a different parent is ignored, so
            // the first parent stays.
            if (!isFirstInit)
            {
                return;
            }
            isFirstInit = false;
            this.wr_CloudService_Arch = wr_CloudService_Arch;
        }

        void OnGenFailed()
        {
            // Reports a failed generation to the parent only as a progress step; nothing is reset
            // here.
            wr_CloudService_Arch?.incParentSimProgressVal();
        }
        #region 控件事件

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            wr_CloudService_Arch?.enablePromotInput(true, "");
            // The FormRefine panel is the default view; when Loaded fires again, the cached
            // instance is reused.
            loadSubModule(nameof(WR_CST_APD_FormRefine));
        }

        public void Dispose()
        {
        }

        public void RefreshLanguage()
        {
            // Only the FormRefine panel is told to refresh, and only if it has already been
            // created.
            S_WR_CST_APD_FormRefine?.RefreshLanguage();
        }


        public bool doGen(Action action = null)
        {
            // Dispatches on the parent's CurSubModule, which loadSubModule keeps equal to this
            // control's own; returns false when it holds none of the three panel types.
            if (wr_CloudService_Arch.CurSubModule is WR_CST_APD_FormRefine)
            {
                return ((WR_CST_APD_FormRefine)wr_CloudService_Arch.CurSubModule).doGen(action);
            }
            else if (wr_CloudService_Arch.CurSubModule is WR_CST_APD_SuRender)
            {
                return ((WR_CST_APD_SuRender)wr_CloudService_Arch.CurSubModule).doGen(action);
            }
            else if (wr_CloudService_Arch.CurSubModule is WR_CST_APD_HighModRender)
            {
                return ((WR_CST_APD_HighModRender)wr_CloudService_Arch.CurSubModule).doGen(action);
            }
            return false;
        }


        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }


        /// <summary>
        /// Requires doInit to have set the parent first, since every switch assigns the parent's
        /// CurSubModule.
        /// </summary>
        public void loadSubModule(string subModuleName)
        {
            if (string.IsNullOrEmpty(subModuleName))
            {
                return;
            }
            // A cached panel is shown without calling onModuleChanged, so doInit runs once per
            // panel, at creation.
            if (subModules.ContainsKey(subModuleName))
            {
                CurSubModule = subModules[subModuleName];
                wr_CloudService_Arch.CurSubModule = CurSubModule;
                return;
            }
            else
            {
                // The first name is compared via typeof(...).Name and the other two via literal
                // strings; each equals its class name.
                if (subModuleName.Equals(typeof(WR_CST_APD_FormRefine).Name))
                {
                    var temp = new WR_CST_APD_FormRefine();
                    subModules[subModuleName] = temp;
                    S_WR_CST_APD_FormRefine = temp;
                    CurSubModule = S_WR_CST_APD_FormRefine;
                    wr_CloudService_Arch.CurSubModule = CurSubModule;
                }
                else if (subModuleName.Equals("WR_CST_APD_SuRender"))
                {
                    var temp = new WR_CST_APD_SuRender();
                    subModules[subModuleName] = temp;
                    S_WR_CST_APD_SuRender = temp;
                    CurSubModule = S_WR_CST_APD_SuRender;
                    wr_CloudService_Arch.CurSubModule = CurSubModule;
                }
                else if (subModuleName.Equals("WR_CST_APD_HighModRender"))
                {
                    var temp = new WR_CST_APD_HighModRender();
                    subModules[subModuleName] = temp;
                    S_WR_CST_APD_HighModRender = temp;
                    CurSubModule = S_WR_CST_APD_HighModRender;
                    wr_CloudService_Arch.CurSubModule = CurSubModule;
                }
                // Runs after the switch so the panel just created is the one that receives
                // doInit(this).
                onModuleChanged();
            }
        }


        private void onModuleChanged()
        {
            if (CurSubModule is WR_CST_APD_FormRefine)
            {
                ((WR_CST_APD_FormRefine)CurSubModule).doInit(this);
            }
            else if (CurSubModule is WR_CST_APD_SuRender)
            {
                ((WR_CST_APD_SuRender)CurSubModule).doInit(this);
            }
            else if (CurSubModule is WR_CST_APD_HighModRender)
            {
                ((WR_CST_APD_HighModRender)CurSubModule).doInit(this);
            }
        }


        #endregion

    }


}
