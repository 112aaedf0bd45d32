/*
 * Holds the two role strings that chat messages compare against, along with their default avatars,
 * which are loaded from resources when the type is first used.
 */
using AIDesktopTools.Utils;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DataItems
{
    public class AIAChatRole
    {
        public AIAChatRole() { }

        public static string AI { get; set; } = "AI";
        public static string Human { get; set; } = "Human";

        public static BitmapImage HumanAvatar { get; set; } = ImageUtils.GetImageFromResource("avatar_human.png");
        public static BitmapImage AIAvatar { get; set; } = ImageUtils.GetImageFromResource("avatar_ai.png");
    }
}
