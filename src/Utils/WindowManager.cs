/*
 * Keeps a static list of registered windows so DestoryAll can close each one still visible and
 * then empty the list. A window is tracked only between its Add and Remove calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace AIDesktopTools.Utils
{
    public class WindowManager
    {
        private static List<Window> windows = new List<Window>();
        public static void Add(Window window)
        {
            windows.Add(window);
        }

        public static void Remove(Window window)
        {
            windows.Remove(window);
        }

        public static void DestoryAll()
        {
            // An exception from one window's Close is swallowed so the rest still get closed. Null
            // or hidden entries are not closed but are still cleared below.
            for (int i = 0; i < windows.Count; i++)
            {
                try
                {
                    if (windows[i] != null && windows[i].IsVisible)
                    {
                        windows[i].Close();
                    }
                }
                catch (Exception)
                {

                }

            }
            windows.Clear();
        }
    }
}
