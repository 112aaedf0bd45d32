/*
 * Helpers over the WPF visual tree: depth-first searches for descendants by type or by name,
 * upward searches for ancestors and the hosting Window, sibling lookup by child index, and
 * conversions between screen coordinates. Several methods raise synthetic mouse-down routed events
 * on controls. Others set an element's margin or size as fractions of a window's or user control's
 * current ActualWidth and ActualHeight. OnDoubleClick keeps a static click time and flag that
 * every caller shares.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Utils
{

    public static class ElementController
    {
        /// <summary>
        /// Returns the first descendant of type T in depth-first pre-order. Each child is tested
        /// before its own subtree, and an earlier child's subtree is searched fully before a later
        /// child is looked at. The parent itself is never tested.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            // 遍历当前元素的直接子元素
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                // 如果子元素类型匹配，返回子元素
                if (child is T)
                {
                    return (T)child;
                }

                // 否则递归遍历子元素的子元素
                T result = FindChild<T>(child);
                if (result != null)
                {
                    return result;
                }
            }

            // 如果找不到匹配的子元素，返回 null
            return null;
        }

        /// <summary>
        /// 触发button点击事件
        /// </summary>
        /// <param name="frameworkElement"></param>
        /// <param name="routedEvent"></param>
        public static void TriggerClickEvent(FrameworkElement frameworkElement, RoutedEvent routedEvent)
        {
            // The timestamp is 0 and no pointer position is set, so this is not a real click. Only
            // handlers listening for the given routed event on the element's route see it.
            MouseButtonEventArgs args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left);
            args.RoutedEvent = routedEvent;
            frameworkElement.RaiseEvent(args);
            // Focus moves after the handlers run, so the handlers see focus as it was before the
            // call.
            frameworkElement.Focus();
        }

        /// <summary>
        /// 触发button点击事件
        /// </summary>
        /// <param name="btn"></param>
        public static void TriggerBtnClickEvent(Button btn)
        {
            // Raises the tunnelling preview event, so it is aimed at handlers attached to
            // PreviewMouseLeftButtonDown.
            TriggerClickEvent(btn, Button.PreviewMouseLeftButtonDownEvent);
        }

        /// <summary>
        /// 触发border点击事件
        /// </summary>
        /// <param name="border"></param>
        public static void TriggerBorderClickEvent(Border border)
        {
            TriggerClickEvent(border, Border.PreviewMouseLeftButtonDownEvent);
        }

        /// <summary>
        /// 触发border点击事件
        /// </summary>
        /// <param name="grid"></param>
        public static void TriggerGridClickEvent(Grid grid)
        {
            TriggerClickEvent(grid, Grid.PreviewMouseLeftButtonDownEvent);
        }


        /// <summary>
        /// 触发image点击事件
        /// </summary>
        /// <param name="image"></param>
        public static void TriggerImageClickEvent(Image image)
        {
            // Unlike the other triggers, this raises the bubbling MouseLeftButtonDown event, which
            // travels from the image up through its ancestors unless a handler marks it handled.
            TriggerClickEvent(image, Image.MouseLeftButtonDownEvent);
        }

        /// <summary>
        /// Walks up one VisualTreeHelper.GetParent step at a time and returns the nearest ancestor
        /// of type T, never child itself. Returns null when the root is reached without a match.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            if (child == null)
            {
                return null;
            }

            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null)
            {
                return null;
            }

            T parent = parentObject as T;
            if (parent != null)
            {
                return parent;
            }
            else
            {
                return FindParent<T>(parentObject);
            }
        }

        /// <summary>
        /// 获取window座标绝对位置
        /// </summary>
        /// <param name="window"></param>
        /// <returns></returns>
        public static Point GetWindowTopLeft(Window window)
        {
            // Uses the window's content as the starting point, and its Margin is subtracted below.
            FrameworkElement newWindow = window.Content as FrameworkElement;
            // Climbs from the content to the hosting Window.
            var prevElement = FindTopLevelContainer(newWindow);
            if(prevElement != null)
            {
                // The window's origin is mapped to screen coordinates, then the content's left and
                // top margins are subtracted. With the origin at (200,100) and a margin of 10,5,
                // the result is (190,95).
                var screenLeftTop = prevElement.PointToScreen(new Point());
                var x = screenLeftTop.X - newWindow.Margin.Left;
                var y = screenLeftTop.Y - newWindow.Margin.Top;
                return new Point(x, y);
            }

            // Reached when no Window is found above the content.
            return new Point(0,0);
        }

        /// <summary>
        /// 寻找父容器
        ///比如window
        /// grid
        /// x
        ///  grid
        ///    x
        /// 
        /// 这种情况,找到window
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static FrameworkElement FindTopLevelContainer(FrameworkElement element)
        {
            // Starts from the parent, so element itself is never returned, even when it is a
            // Window.
            FrameworkElement ele = VisualTreeHelper.GetParent(element) as FrameworkElement;

            // Stops at the first Window going up. It also stops when a parent is null or is not a
            // FrameworkElement, and in those cases ele is null and null is returned.
            while (ele != null && !(ele is Window))
            {
                element = ele;
                ele = VisualTreeHelper.GetParent(element) as FrameworkElement;
            }

            return ele;
        }
        /// <summary>
        /// 获取指定值相对window坐标
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static Point GetElementPositionRelativeToWindow(UIElement element)
        {
            // Both points are top-left corners in screen coordinates, and their difference is the
            // element's offset from the window's origin. For example, (300,250) minus (100,50)
            // gives (200,200).
            Point relativeLocation = element.PointToScreen(new Point(0, 0));
            Point windowLocation = Window.GetWindow(element).PointToScreen(new Point(0, 0));
            return (Point)(relativeLocation - windowLocation);
        }

        /// <summary>
        /// 获取指定值相对父容器坐标
        /// </summary>
        /// <param name="child">子容器,如果是基准点是parent: 计算parent在child那里的偏移值</param>
        /// <param name="child">父容器</param>
        /// <returns></returns>
        public static Point GetRelativePosition(UIElement child, UIElement parent)
        {
            // TransformToAncestor throws when parent is not a visual ancestor of child. Mapping
            // (0,0) gives child's top-left corner in parent's coordinates.
            GeneralTransform transform = child.TransformToAncestor(parent);
            Point positionInParent = new Point(0, 0);
            return transform.Transform(positionInParent);
        }


        //遍历子容器
        public static void TraverseChildControls<T>(DependencyObject parent, Action<T> action) where T : FrameworkElement
        {
            // Visits every descendant depth-first. Unlike FindChild, it keeps searching inside a
            // match, so nested T controls are each passed to action. A null action still walks the
            // whole tree.
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T control = child as T;

                if (control != null)
                {
                    if (action!=null)
                    {
                        action.Invoke(control);
                    }
                }

                TraverseChildControls<T>(child, action);
            }
        }

        //收集子容器
        public static List<T> FindChildControls<T>(DependencyObject parent) where T : FrameworkElement
        {
            // Collects every descendant of type T in the same pre-order as TraverseChildControls,
            // nested matches included. Each recursion level builds its own list, which is appended
            // here.
            List<T> controls = new List<T>();

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T control = child as T;

                if (control != null)
                {
                    controls.Add(control);
                }

                controls.AddRange(FindChildControls<T>(child));
            }

            return controls;
        }

        /// <summary>
        /// 查找 listBox对应值的item下的控件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent"></param>
        /// <param name="controlName"></param>
        /// <returns></returns>
        public static T FindControlInListBoxItem<T>(ListBox listBox,object item, string controlName) where T : FrameworkElement
        {
            // ContainerFromItem gives null when no container exists for item yet, for example
            // before generation or when virtualization has not realized it. The result is then
            // null as well.
            var listItem = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;

            if (listItem != null)
            {
                // 在这里查找目标控件
                return FindChildControl<T>(listItem, controlName);
            }

            return null;
        }
        /// <summary>
        /// 查找指定名称控件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="parent"></param>
        /// <param name="controlName"></param>
        /// <returns></returns>
        public static T FindChildControl<T>(DependencyObject parent, string controlName) where T : FrameworkElement
        {
            // Returns the first descendant of type T whose Name equals controlName, searched
            // depth-first. A control of the right type with another name does not stop the search
            // into its children.
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T control = child as T;

                if (control != null && control.Name == controlName)
                {
                    return control;
                }

                T foundControl = FindChildControl<T>(child, controlName);
                if (foundControl != null)
                {
                    return foundControl;
                }
            }

            return null;
        }

        /// <summary>
        /// 获取combobox选中的值
        /// </summary>
        public static string GetComboBoxSelectedVal(ComboBox comboBox)
        {
            var selectedItem =  comboBox.SelectedItem;
            // Returns an empty string when nothing is selected, otherwise whatever the item's
            // ToString gives.
            return selectedItem!=null ? selectedItem.ToString() : "";
        }



        /// <summary>
        /// Shared by every OnDoubleClick caller, so calls from different sources count toward the
        /// same pair.
        /// </summary>
        private static DateTime clickTime;
        private static bool isClick;

        //监听双击
        public static void OnDoubleClick(Action action)
        {
            if (isClick)
            {
                // Trace: a call at t=0 arms the flag, and a call at t=200 ms falls within 300,
                // fires action and disarms. Had the second call come at t=500 instead, it would
                // only restart the window from 500. The flag stays armed, and the next call within
                // 300 ms of that fires.
                if ((DateTime.Now - clickTime).TotalMilliseconds < 300)
                {
                    action.Invoke();
                    isClick = false;
                }
                else
                {
                    clickTime = DateTime.Now;
                }
            }
            else
            {
                isClick = true;
                clickTime = DateTime.Now;
            }
        }


        /// <summary>
        /// 找到所有兄弟容器,往左移动
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="element"></param>
        /// <returns></returns>
        public static T FindPreviousSibling<T>(DependencyObject element) where T : FrameworkElement
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);

            if (parent == null)
                return null;

            // Looks up element's position among its parent's visual children. The index stays -1
            // when element is not found.
            int index = -1;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                if (VisualTreeHelper.GetChild(parent, i) == element)
                {
                    index = i;
                    break;
                }
            }

            // Only the immediately preceding child is checked. If that child is not a T, the
            // result is null rather than an earlier sibling of type T, and index 0 has no previous
            // sibling.
            if (index > 0)
                return VisualTreeHelper.GetChild(parent, index - 1) as T;

            return null;
        }
        /// <summary>
        /// 找到所有兄弟容器,往右移动
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="element"></param>
        /// <returns></returns>
        public static T FindNextSibling<T>(DependencyObject element) where T : FrameworkElement
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);

            if (parent == null)
                return null;

            int index = -1;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); ++i)
            {
                if (VisualTreeHelper.GetChild(parent, i) == element)
                {
                    index = i;
                    break;
                }
            }

            // Guards against both the not-found index (-1) and the last child. As with the
            // previous sibling, only the direct neighbour is tried.
            if (index >= 0 && index < VisualTreeHelper.GetChildrenCount(parent) - 1)
                return VisualTreeHelper.GetChild(parent, index + 1) as T;

            return null;
        }

        /// <summary>
        /// 设置控件的margin间距
        /// 例如：0.1,0.1,0.1,0.1 对应为left top right bottom的间距比例
        /// </summary>
        /// <param name="element"></param>
        /// <param name="window"></param>
        /// <param name="leftPercent"></param>
        /// <param name="topPercent"></param>
        /// <param name="rightPercent"></param>
        /// <param name="bottomPercent"></param>
        public static void SetMarginByPercentage(FrameworkElement element, Window window, double leftPercent, double topPercent, double rightPercent, double bottomPercent)
        {
            // Horizontal fractions scale by width and vertical fractions by height, so an 800x600
            // window with 0.1 on every side gives Thickness(80,60,80,60). ActualWidth and
            // ActualHeight are 0 before layout, which gives a zero margin.
            double leftMargin = window.ActualWidth * leftPercent;
            double topMargin = window.ActualHeight * topPercent;
            double rightMargin = window.ActualWidth * rightPercent;
            double bottomMargin = window.ActualHeight * bottomPercent;

            element.Margin = new Thickness(leftMargin, topMargin, rightMargin, bottomMargin);
        }

        /// <summary>
        /// 设置控件的margin间距
        /// 例如：0.1,0.1,0.1,0.1 对应为父容器的left top right bottom的间距比例
        /// </summary>
        /// <param name="element">想要更改间距的控件</param>
        /// <param name="parentContainer">父容器</param>
        /// <param name="leftPercent"></param>
        /// <param name="topPercent"></param>
        /// <param name="rightPercent"></param>
        /// <param name="bottomPercent"></param>
        public static void SetMarginByPercentage(FrameworkElement element,UserControl parentContainer, double leftPercent, double topPercent, double rightPercent, double bottomPercent)
        {           
            // Same calculation as the Window overload, based on the user control's current size.
            double leftMargin = parentContainer.ActualWidth * leftPercent;
            double topMargin = parentContainer.ActualHeight * topPercent;
            double rightMargin = parentContainer.ActualWidth * rightPercent;
            double bottomMargin = parentContainer.ActualHeight * bottomPercent;

            element.Margin = new Thickness(leftMargin, topMargin, rightMargin, bottomMargin);
        }


        public static void SetWidthHeightByPercentage(FrameworkElement element,UserControl parentContainer,double percent)
        {
            // One fraction scales both sides, so 0.5 on a 400x300 control gives 200x150. The
            // results are fixed values and do not follow later resizes.
            element.Width = parentContainer.ActualWidth * percent;
            element.Height = parentContainer.ActualHeight * percent;
        }
    }
}
