/*
 * Bindable view model for the signed-in user's header: nickname, avatar image, level progress and
 * membership expiry. SetData copies a UserBaseInfo into it, routing the avatar through SetAvatar
 * and the score through SetLevelScore so the percentage is recomputed. SetAvatar can also write a
 * downloaded avatar's cache path back into the saved configuration. Property setters notify only
 * on real changes.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using AIDesktopTools.Utils;


namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// 用户信息显示数据模型，含昵称、头像、等级分数、VIP 到期时间等
    /// </summary>
    public class UserInfo : INotifyPropertyChanged
    {
        // 实现INotifyPropertyChanged接口
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private int levelScore = 0;
        public int LevelScore
        {
            get { return levelScore; }
            set
            {
                if (levelScore != value)
                {
                    levelScore = value;
                    OnPropertyChanged(nameof(LevelScore));
                }
            }
        }

        private int levelScoreMax = 0;
        public int LevelScoreMax
        {
            get { return levelScoreMax; }
            set
            {
                if (levelScoreMax != value)
                {
                    levelScoreMax = value;
                    OnPropertyChanged(nameof(LevelScoreMax));
                }
            }
        }


        private double levelScorePercent = 0;
        public double LevelScorePercent
        {
            get { return levelScorePercent; }
            set
            {
                if (levelScorePercent != value)
                {
                    levelScorePercent = value;
                    OnPropertyChanged(nameof(LevelScorePercent));
                }
            }
        }

        private BitmapImage avatar;
        public BitmapImage Avatar
        {
            get { return avatar; }
            set
            {
                if (avatar != value)
                {
                    avatar = value;
                    OnPropertyChanged(nameof(Avatar));
                }
            }
        }


        private string nickName = "";
        public string NickName
        {
            get { return nickName; }
            set
            {
                if (nickName != value)
                {
                    nickName = value;
                    OnPropertyChanged(nameof(NickName));
                }
            }
        }

        /// <summary>
        /// Starts at the current day's timestamp rather than zero, until SetExpired supplies the
        /// real value.
        /// </summary>
        private long expiredVIP = DateTimeUtils.GetNowDayTimestamp();
        public long ExpiredVIP
        {
            get { return expiredVIP; }
            set
            {
                if (expiredVIP != value)
                {
                    expiredVIP = value;
                    OnPropertyChanged(nameof(ExpiredVIP));
                }
            }
        }


        private Visibility showBuyVIP = Visibility.Collapsed;
        public Visibility ShowBuyVIP
        {
            get { return showBuyVIP; }
            set { if (showBuyVIP != value) { showBuyVIP = value; OnPropertyChanged(nameof(ShowBuyVIP)); } }
        }


        private string expiredVIPStr = "--";
        public string ExpiredVIPStr
        {
            get { return expiredVIPStr; }
            set { if (expiredVIPStr != value) { expiredVIPStr = value; OnPropertyChanged(nameof(ExpiredVIPStr)); } }
        }


        /// <summary>
        /// Shows a theme placeholder avatar until SetAvatar or SetData replaces it.
        /// </summary>
        public UserInfo()
        {
            Avatar = ThemeUtils.getBitmapImage("user_normal");
        }

        public void SetExpired(long expired)
        {
            this.ExpiredVIP = expired;
            // The label is built from a fixed template rather than a LanguageManager string.
            this.ExpiredVIPStr = "专业版会员 " + DateTimeUtils.FormatDayTimestamp(this.ExpiredVIP) + "到期";
            this.ShowBuyVIP = DateTimeUtils.TimeDiffSeconds(expired, DateTime.Now) < 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Chooses among three sources: an existing local file is loaded directly, a string
        /// starting with http is downloaded, and anything else gets the default AI avatar. An empty
        /// or null path returns early and keeps the current image.
        /// </summary>
        public void SetAvatar(string image_path)
        {
            if (string.IsNullOrEmpty(image_path))
            {
                return;
            }

            if (System.IO.File.Exists(image_path))
            {
                this.Avatar = ImageUtils.getImageSource(image_path);
            }
            else if (image_path.StartsWith("http"))
            {
                // 网络图片缓存逻辑
        
                string image_save_path = Environment.CurrentDirectory + "/cache/";
                if (!System.IO.Directory.Exists(image_save_path))
                {
                    FileUtils.CreateDirectory(image_save_path);
                }
                // The cache file name is the MD5 of the URL plus .png, so the same URL always maps
                // to the same file.
                string randomString = SecureUtils.getMD5(image_path) + ".png";
                image_save_path += randomString;

                // Avatar changes only when the callback runs. A null image puts the error
                // placeholder in place and skips both the caching and the config write.
                ImageUtils.DownloadImage(image_path, (image) =>
                {
                    if (image != null)
                    {
                        this.Avatar = image;
                        // 缓存到本地（避免重复下载）
                        ImageUtils.saveImageFromBitmapImage(image, FileUtils.getSaveFilePath(image_save_path));
                        // Records the cache path in the shared configuration and saves it, so the
                        // stored avatar points at the local copy instead of the URL.
                        Utils.Config.get().UserBaseInfo.Avatar = image_save_path;
                        Utils.Config.save();
                    }
                    else
                    {
                        this.Avatar = ThemeUtils.getBitmapImage("avatar"); // 错误占位图
                    }
                });
            }
            else
            {
                this.Avatar = ThemeUtils.getBitmapImage("avatar_ai"); // 默认用户头像
            }
        }

        public void SetNickName(string nickname)
        {
            // An empty name shows a fixed fallback; a null name throws on Length.
            this.NickName = nickname.Length == 0 ? "用户" : nickname;
        }

        public void SetData(UserBaseInfo userBaseInfo)
        {
            // Same fallback as SetNickName, written inline.
            this.NickName = userBaseInfo.NickName.Length == 0 ? "用户" : userBaseInfo.NickName;
            this.SetAvatar(userBaseInfo.Avatar);
            this.SetLevelScore(userBaseInfo.LevelScore, userBaseInfo.LevelScoreMax);
        }

        public void SetLevelScore(int levelScore, int levelScoreMax)
        {
            this.LevelScore = levelScore;
            this.LevelScoreMax = levelScoreMax;
            // The percentage runs from 0 to 100 for scores within the maximum: 30 of 120 gives 25.
            // A maximum of 0 doesn't throw, since this is double division; it yields Infinity, or
            // NaN when the score is also 0.
            this.LevelScorePercent = (double)this.LevelScore / (double)this.LevelScoreMax * 100;
        }
    }
}
