/*
 * Draws a rectangle over a UI element and, when editing is on, lets the user move it or resize it
 * by its corners with the mouse. OnRender paints the rect field and, in edit mode, four corner
 * handles. GetDragMode classifies a point as on a corner, inside or outside, and HitTestCore, the
 * mouse handlers and the cursor all depend on it. A drag records its start point and rectangle on
 * mouse down, rebuilds rect from them on each move within the adorned element's bounds, and calls
 * onRectChanged on release. Update sets the size from code, optionally fixed to a width:height
 * ratio.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

using AIDesktopTools.DataItems;

namespace AIDesktopTools.Elements
{
    public class RectangleAdorner : Adorner
    {
        // 静态资源缓存
        private static readonly SolidColorBrush HandleFillBrush = Brushes.White;
        /// <summary>
        /// Shared by every instance and used only for the corner handles.
        /// </summary>
        private static readonly Pen HandleBorderPen = new Pen(Brushes.Red, 1.5);


        // 用于绘制矩形的 Rect

        public Rect rect;
        /// <summary>
        /// These are public fields, so outside changes show only after the next render, such as
        /// after InvalidateVisual or an AdornerLayer update.
        /// </summary>
        public SolidColorBrush fillBrush;
        public System.Windows.Media.Pen borderPen;

        // 控制点大小
        private const double HandleSize = 8.0;
        private const double HandleHitSize = 12.0;
        private enum DragMode { None, Move, ResizeTopLeft, ResizeTopRight, ResizeBottomLeft, ResizeBottomRight }
        /// <summary>
        /// Stays None between drags. While a drag is active, dragStartPoint and dragStartRect hold
        /// where it began, and each move computes rect from them instead of from the previous move.
        /// </summary>
        private DragMode currentDragMode = DragMode.None;
        private Point dragStartPoint;
        private Rect dragStartRect;
        // 是否可编辑（可拖拽调整大小）
        private bool isEditable = false;
        public bool IsEditable => isEditable;
        /// <summary>
        /// Invoked once per finished drag, not on each move and not from Update.
        /// </summary>
        private Action onRectChanged;

        public RectangleAdorner(UIElement adornedElement , Rect rect , SolidColorBrush fillBrush ,System.Windows.Media.Pen borderPen , Action action = null) : base(adornedElement)
        {
            this.rect = rect;
            this.fillBrush = fillBrush;
            this.borderPen = borderPen;

            onRectChanged = action;

            // 不拦截鼠标事件，让底层 Panel 处理拖拽手势
            IsHitTestVisible = false;
        }

        // 切换编辑模式的方法
        public void SetEditable(bool editable)
        {
            isEditable = editable;
            IsHitTestVisible = editable; // 只有编辑模式才响应鼠标
            // Redraws at once so the handles appear or disappear.
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // 1. 绘制矩形
            drawingContext.DrawRectangle(fillBrush, borderPen, rect);


            // 2. 如果是编辑模式，绘制四个控制点
            if (isEditable && rect.Width > 5 && rect.Height > 5)
            {
                // Rectangles of 5 units or less on either side get no handles, although their
                // corners can still be dragged.
                DrawHandle(drawingContext, rect.TopLeft);
                DrawHandle(drawingContext, rect.TopRight);
                DrawHandle(drawingContext, rect.BottomLeft);
                DrawHandle(drawingContext, rect.BottomRight);
            }
        }

        private void DrawHandle(DrawingContext dc, Point center)
        {
            // Each handle is an 8×8 square centred on the corner point.
            double offset = HandleSize / 2;
            dc.DrawRectangle(
                HandleFillBrush,
                HandleBorderPen,
                new Rect(center.X - offset, center.Y - offset, HandleSize, HandleSize)
            );
        }

        private DragMode GetDragMode(Point point)
        {
            // A corner matches within 6 units on each axis, which is a 12×12 zone. Corners are
            // tested before the interior, so a point near a corner resizes instead of moving.
            double t = 6;

            // 左上
            if (IsNear(point, rect.TopLeft, t))
                return DragMode.ResizeTopLeft;

            // 右上
            if (IsNear(point, rect.TopRight, t))
                return DragMode.ResizeTopRight;

            // 左下
            if (IsNear(point, rect.BottomLeft, t))
                return DragMode.ResizeBottomLeft;

            // 右下
            if (IsNear(point, rect.BottomRight, t))
                return DragMode.ResizeBottomRight;

            // 中心
            if (rect.Contains(point))
                return DragMode.Move;

            return DragMode.None;
        }
        // 判断点是否接近某角
        private bool IsNear(Point p, Point target, double tolerance)
        {
            return Math.Abs(p.X - target.X) <= tolerance &&
                   Math.Abs(p.Y - target.Y) <= tolerance;
        }

        // 命中测试：决定哪里可以响应鼠标
        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // Outside edit mode the adorner never reports a hit, so clicks reach the element
            // below. In edit mode only the corner zones and the interior count as hits.
            if (!isEditable)
                return null;

            Point p = hitTestParameters.HitPoint;

            if (GetDragMode(p) != DragMode.None)
            {
                return new PointHitTestResult(this, p);
            }

            return null;
        }


        // 鼠标按下：开始拖拽
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!isEditable) return;

            Point p = e.GetPosition(AdornedElement);
            // 注意：获取相对于被装饰元素（Panel）的坐标

            DragMode mode = GetDragMode(p);
            if (mode != DragMode.None)
            {
                currentDragMode = mode;
                dragStartPoint = p;
                // The rectangle at the start of the drag is kept so that every move is applied to
                // it using the total offset.
                dragStartRect = rect;

                CaptureMouse(); // 捕获鼠标，防止拖出去失效
                e.Handled = true;
            }
        }


        // 鼠标移动：执行拖拽
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!isEditable) return;

            Point p = e.GetPosition(AdornedElement);

            // 更新鼠标光标图标
            if (currentDragMode == DragMode.None)
            {
                // With no drag in progress, a move only sets the cursor to match what a press at
                // this point would do.
                UpdateCursor(GetDragMode(p));
                return;
            }

            // Offsets are measured from the press point, not from the last move.
            double dx = p.X - dragStartPoint.X;
            double dy = p.Y - dragStartPoint.Y;

            // AdornedElement 可能是 Image 或 Canvas，获取它的实际尺寸用于限制边界
            double canvasWidth = ((FrameworkElement)AdornedElement).ActualWidth;
            double canvasHeight = ((FrameworkElement)AdornedElement).ActualHeight;

            switch (currentDragMode)
            {
                case DragMode.Move:
                    // Move keeps the size and clamps the top-left so the rectangle stays inside
                    // the element. If the rectangle is larger than the element, Clamp returns the
                    // minimum of 0.
                    double newX = Clamp(dragStartRect.X + dx, 0, canvasWidth - dragStartRect.Width);
                    double newY = Clamp(dragStartRect.Y + dy, 0, canvasHeight - dragStartRect.Height);
                    rect = new Rect(newX, newY, dragStartRect.Width, dragStartRect.Height);
                    break;

                case DragMode.ResizeTopLeft:
                    // Each resize keeps the opposite corner fixed and both sides at least 10. For
                    // a start rectangle at (20,20) of size 100×50, a top-left drag of dx=95 gives
                    // l1 = Clamp(115, 0, 110) = 110 and a width of 10.
                    double l1 = Clamp(dragStartRect.Left + dx, 0, dragStartRect.Right - 10);
                    double t1 = Clamp(dragStartRect.Top + dy, 0, dragStartRect.Bottom - 10);
                    rect = new Rect(l1, t1, dragStartRect.Right - l1, dragStartRect.Bottom - t1);
                    break;

                case DragMode.ResizeTopRight:
                    // Right and bottom edges are capped at the adorned element's actual width and
                    // height, and left and top edges at 0.
                    double r2 = Clamp(dragStartRect.Right + dx, dragStartRect.Left + 10, canvasWidth);
                    double t2 = Clamp(dragStartRect.Top + dy, 0, dragStartRect.Bottom - 10);
                    rect = new Rect(dragStartRect.Left, t2, r2 - dragStartRect.Left, dragStartRect.Bottom - t2);
                    break;

                case DragMode.ResizeBottomLeft:
                    double l3 = Clamp(dragStartRect.Left + dx, 0, dragStartRect.Right - 10);
                    double b3 = Clamp(dragStartRect.Bottom + dy, dragStartRect.Top + 10, canvasHeight);
                    rect = new Rect(l3, dragStartRect.Top, dragStartRect.Right - l3, b3 - dragStartRect.Top);
                    break;

                case DragMode.ResizeBottomRight:
                    double r4 = Clamp(dragStartRect.Right + dx, dragStartRect.Left + 10, canvasWidth);
                    double b4 = Clamp(dragStartRect.Bottom + dy, dragStartRect.Top + 10, canvasHeight);
                    rect = new Rect(dragStartRect.Left, dragStartRect.Top, r4 - dragStartRect.Left, b4 - dragStartRect.Top);
                    break;
            }

            // Refreshes this element's adorners so the new rect is drawn during the drag.
            AdornerLayer.GetAdornerLayer(AdornedElement)?.Update(AdornedElement);
            e.Handled = true;
        }

        // 鼠标松开：结束拖拽
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Acts only when this adorner started a drag, so an unrelated button release neither
            // changes the cursor nor fires the callback.
            if (currentDragMode != DragMode.None)
            {
                currentDragMode = DragMode.None;
                ReleaseMouseCapture(); // 释放鼠标捕获
                Cursor = Cursors.Arrow;

                // 触发最终结果通知
                onRectChanged?.Invoke();
                e.Handled = true;
            }
        }


        private void UpdateCursor(DragMode mode)
        {
            switch (mode)
            {
                case DragMode.Move: Cursor = Cursors.SizeAll; break;
                case DragMode.ResizeTopLeft:
                // Opposite corners share a diagonal resize cursor.
                case DragMode.ResizeBottomRight: Cursor = Cursors.SizeNWSE; break;
                case DragMode.ResizeTopRight:
                case DragMode.ResizeBottomLeft: Cursor = Cursors.SizeNESW; break;
                default: Cursor = Cursors.Arrow; break;
            }
        }
        private double Clamp(double value, double min, double max)
        {
            // When max is below min, min is returned.
            return Math.Max(min, Math.Min(value, max));
        }

        /// <summary>
        /// Sets the rectangle's size but keeps its top-left corner. scale_text is either 'free' in
        /// any case or 'W:H'. With '16:9' and a 160×100 newRect, the height becomes 160/(16/9) = 90
        /// and offsetHeight becomes 100 - 90 = 10. Text without ':' or with non-numeric parts makes
        /// double.Parse throw.
        /// </summary>
        public RectAdornerUpdateData Update(Rect newRect , string scale_text)
        {
            RectAdornerUpdateData result = new RectAdornerUpdateData();
            if(!scale_text.ToLower().Equals("free"))
            {
                string[] splits = scale_text.Split(new char[] { ':' });
                double dpi_width = double.Parse(splits[0]);
                double dpi_height = double.Parse(splits[1]);
                double dpi = dpi_width / dpi_height;

                this.rect.Width = newRect.Width;
                this.rect.Height = newRect.Width / dpi;

                result.offsetHeight = newRect.Height - this.rect.Height;

            }
            else
            {
                // In free mode offsetHeight keeps its default value.
                this.rect.Width = newRect.Width;
                this.rect.Height = newRect.Height;
            }

            double canvasWidth = ((FrameworkElement)AdornedElement).ActualWidth;
            double canvasHeight = ((FrameworkElement)AdornedElement).ActualHeight;
            // Clipping to the element's bounds runs after the ratio step, so a clipped rectangle
            // may lose the ratio, and offsetHeight does not include the clipping.
            if(rect.Right > canvasWidth)
            {
                rect.Width = canvasWidth - rect.Left;
            }
            if(rect.Bottom > canvasHeight)
            {
                rect.Height = canvasHeight - rect.Top;
            }

            // Redraws the adorner. Unlike the end of a mouse drag, this does not call
            // onRectChanged.
            AdornerLayer.GetAdornerLayer(AdornedElement).Update(AdornedElement);


            return result;
        }
    }
}
