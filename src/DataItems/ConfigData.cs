/*
 * Holds the application's settings, from image folders and UI flags to login, update, language and
 * agent configuration. Construction points every folder at a subfolder of the current working
 * directory and creates them, so the folders exist as soon as an instance does. update() restores
 * derived and default values on an existing instance: it rebuilds the SDWebUI path from
 * CustomConfigPath, replaces an empty agent configuration, turns null user strings into empty
 * strings and creates the SDWebUI folder.
 */
using System;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class ConfigData
    {
        public string GenModel {
            get; set;
        } = "SDWebUI";
        public string RenderImgPath
        {
            get; set;
        }
        public string CropImgPath
        {
            get; set;
        }
        public string CropTmpImgFilePath
        {
            get; set;
        }
        public string SaveImgPath
        {
            get; set;
        }
        public string CustomConfigPath
        {
            get; set;
        }
        public string SDWebUICustomConfigPath
        {
            get; set;
        }
        public bool IsKeepCapWindow
        {
            get; set;
        } = false;
        public string Theme
        {
            get; set;
        } = "Light";

        public bool UseIntegratedSidebar
        {
            get; set;
        } = true;

        public bool IsWindowRenderSidebarExpanded
        {
            get; set;
        } = false;

        public bool IsTopedAnother
        {
            get; set;
        } = false;

        public bool IsShowThreeDDragHelp
        {
            get; set;
        } = true;

        public bool IsShowRemoveBgDragHelp
        {
            get; set;
        } = true;
        public string LastLogin
        {
            get; set;
        } = "account";
        public string RechargeOption
        {
            get; set;
        } = "";
        public string AIChatModels
        {
            get; set;
        } = "";
        public bool IsAutoUpdate {
            get; set;
        } = false;
        public bool IsAutoLogin {
            get; set;
        } = false;
        public long lastUpdateCheck
        {
            get; set;
        } = 0;
        public string AppUpdateInfo
        {
            get; set;
        } = "";
        public string ContactEmail
        {
            get; set;
        } = "";
        public string SkipUpdateVersion
        {
            get; set;
        } = "";
        public int MatLibLayout {
            get; set;
        } = 3;
        public string TutorialUrl {
            get; set;
        } = "https://courses.example/ai-courses";
        /// <summary>
        /// Default "en-US" matches the code that the language checks in CloudExampleMaps and
        /// CloudServiceTypeItem treat as English.
        /// </summary>
        public string Language {
            get; set;
        } = "en-US";

        public AgentConfig AgentConfig {
            get; set;
        } = AgentConfig.CreateDefault();

        public UserBaseInfo UserBaseInfo
        {
            get; set;
        }

        /// <summary>
        /// The constructor repeats several property initializer values; paths depend on
        /// Environment.CurrentDirectory at construction time, so a different working directory
        /// gives different folders.
        /// </summary>
        public ConfigData()
        {
            // base sys config
            GenModel = "SDWebUI";
            RenderImgPath = System.Environment.CurrentDirectory + "\\RenderImg";
            // CropTmpImgFilePath below is built from this value, and only here; update() does not
            // rebuild it, so a later CropImgPath change leaves the screenshot path in the old
            // folder.
            CropImgPath = System.Environment.CurrentDirectory + "\\CropImg";
            SaveImgPath = System.Environment.CurrentDirectory + "\\SaveImgs";

            // Custom config path
            CustomConfigPath = System.Environment.CurrentDirectory + "\\CustomConfig";
            // Derived from CustomConfigPath, and update() derives it again the same way.
            SDWebUICustomConfigPath = CustomConfigPath + "\\SDWebUI";

            // tmp pic
            CropTmpImgFilePath = CropImgPath + "\\screenshot.png";

            // keep cap window
            IsKeepCapWindow = false;

            UseIntegratedSidebar = true;
            IsWindowRenderSidebarExpanded = false;
            IsTopedAnother = false;
            IsShowThreeDDragHelp = true;
            IsShowRemoveBgDragHelp = true;

            // user base info
            UserBaseInfo = new UserBaseInfo();

            // check path for save data
            autoCreateDataPath();
        }

        /// <summary>
        /// Creates the render, crop, save, custom config and SDWebUI folders from the current
        /// property values, so it must run after those paths are set.
        /// </summary>
        public void autoCreateDataPath()
        {
            // create data path
            FileUtils.CreateDirectory(RenderImgPath, false);
            FileUtils.CreateDirectory(CropImgPath, false);
            FileUtils.CreateDirectory(SaveImgPath, false);
            FileUtils.CreateDirectory(CustomConfigPath, false);
            FileUtils.CreateDirectory(SDWebUICustomConfigPath, false);
        }

        public void update()
        {            
            // Rebuilt first so the folder created at the end matches the current CustomConfigPath.
            SDWebUICustomConfigPath = CustomConfigPath + "\\SDWebUI";

            // Initialize AgentConfig with default if null (migration from old config)
            if (AgentConfig == null || AgentConfig.Providers == null || AgentConfig.Providers.Count == 0)
            {
                AgentConfig = AgentConfig.CreateDefault();
            }

            // Null user strings become empty, so readers of Avatar, NickName or Token get ""
            // instead of null; a null UserBaseInfo is left null.
            if (UserBaseInfo != null) {
                UserBaseInfo.Avatar = UserBaseInfo.Avatar == null ? "" : UserBaseInfo.Avatar;
                UserBaseInfo.NickName = UserBaseInfo.NickName == null ? "" : UserBaseInfo.NickName;
                UserBaseInfo.Token = UserBaseInfo.Token == null ? "" : UserBaseInfo.Token;
            }
            
            // create data path
            FileUtils.CreateDirectory(SDWebUICustomConfigPath, false);
        }

    }
}
