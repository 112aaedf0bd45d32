/*
 * Persisted user account record: profile fields, tokens, device id, sign-in data, and a password
 * kept only in DPAPI-encrypted form. SetPasswordEncrypted and GetDecryptedPassword convert between
 * plain text and EncryptedPassword through UTF-8 and Base64, under the current Windows user's key.
 */
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using System;
using System.Windows;

namespace AIDesktopTools.DataItems
{
    public class UserBaseInfo
    {

        /// <summary>
        /// Compared against GetNowTimestamp in isNeedUpdate; its default of 0 makes a fresh record
        /// look stale.
        /// </summary>
        public long AvatarUpdateTime { get; set; }


        public int LevelScore { get; set; }

        public int ConSignDays { get; set; }

        public string NickName { get; set; } = "";

        public string Avatar { get; set; } = "";

        public string Account { get; set; } = "";

        /// <summary>
        /// 明文密码仅运行时持有，序列化时忽略。
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Password { get; set; } = "";

        /// <summary>
        /// DPAPI 加密后的密码 + Base64 编码。
        /// </summary>
        public string EncryptedPassword { get; set; } = "";

        public string Token { get; set; } = "";

        public string AgentToken { get; set; } = "";  //代理用户所需的token

        public string DeviceId { get; set; } = "";

        public string CreateTime { get; set; } = "";

        public int LevelScoreMax { get; set; } = 100;

        public string SignInfos { get; set; } = "";


        public UserBaseInfo()
        {

        }


        public bool isNeedUpdate()
        {
            // An empty avatar, nickname or creation time, or an update stamp more than 30 units
            // old, forces a refresh: with AvatarUpdateTime 100, a now of 131 needs an update and
            // 130 doesn't.
            if (Avatar.Length == 0 || NickName.Length == 0 || CreateTime.Length == 0 || (DateTimeUtils.GetNowTimestamp() - AvatarUpdateTime) > 30)
            {
                return true;
            }
            return false;
        }

        public bool isAvatarExists()
        {
            // Avatar is treated as a file name inside the cache folder under the process working
            // directory.
            string image_save_path = Environment.CurrentDirectory + "\\cache\\" + Avatar;
            if (System.IO.File.Exists(image_save_path))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both arguments default to 0, so a call with no arguments resets the score and its
        /// maximum to zero.
        /// </summary>
        public void setLevelScore(int levelScore = 0, int levelScoreMax = 0)
        {
            this.LevelScore = levelScore;
            this.LevelScoreMax = levelScoreMax;
        }

        /// <summary>
        /// 设置密码，自动 DPAPI 加密写入 EncryptedPassword。
        /// 使用当前 Windows 用户身份加密，仅本机本用户可解密。
        /// </summary>
        public void SetPasswordEncrypted(string plainPassword)
        {
            // Clears the plain copy on every call, including the empty-password path, so only the
            // encrypted form remains.
            Password = "";
            if (string.IsNullOrEmpty(plainPassword))
            {
                EncryptedPassword = "";
                return;
            }
            try
            {
                var encryptedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(plainPassword), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                EncryptedPassword = Convert.ToBase64String(encryptedBytes);
            }
            catch
            {
                // DPAPI 失败时不写入明文
                EncryptedPassword = "";
            }
        }

        /// <summary>
        /// 获取解密后的密码，无密码或解密失败时返回空字符串。
        /// </summary>
        public string GetDecryptedPassword()
        {
            if (string.IsNullOrEmpty(EncryptedPassword))
                return "";
            try
            {
                var encryptedBytes = Convert.FromBase64String(EncryptedPassword);
                var plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    encryptedBytes, null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // The decrypted text is returned but never stored back into Password.
                return System.Text.Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                return "";
            }
        }


    }

}
