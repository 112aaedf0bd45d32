/*
 * Holds the name, window title, process id and main window handle of a running process. The
 * constructor sets these four values, and Icon stays null until a caller assigns it.
 */
using System;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    public class ProcessItem
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public int Pid { get; set; }
        public IntPtr MainWindowHandle { get; set; }
        public ImageSource Icon { get; set; }

        public ProcessItem(string name, string title, int pid, IntPtr mainWindowHandle)
        {
            Name = name;
            Title = title;
            Pid = pid;
            MainWindowHandle = mainWindowHandle;
        }
    }
}
