/*
 * Integer constants that choose how the progress bar percentage grows.
 */
namespace AIDesktopTools.DataItems
{
    public class ProgressTimerAction
    {
        //以步骤来增长进度条百分比
        public const int ByStep = 0;
        //以模拟时间增长进度条百分比
        public const int BySimulate = 1;
    }
}
