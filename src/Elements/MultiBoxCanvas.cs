/*
 * Lets the user draw up to six rectangles over an image, select one by clicking, drag it and
 * delete it. Each box is stored in coordinates normalized to the image's rendered area. The host
 * reports where the image sits through SetImageRenderRect, and until that width and height are
 * positive nothing is drawn and clicks are ignored. Mouse-down either grabs the topmost box under
 * the pointer or starts a new box in drawing mode; mouse-move resizes or moves it; mouse-up drops
 * tiny boxes and orders their corners. BoxCountChanged reports the count after clearing, deleting
 * and finishing a draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// 多物体框选画布：在图片上画框、选中、移动、删除，框坐标按图片渲染区域归一化为 0..1
    /// （与 LayoutRenderCanvas 相同），ObjectId 按顺序为 1..n。
    /// </summary>
    public class MultiBoxCanvas : Canvas
    {
        /// <summary>
        /// Mouse-down starts no new box once this many exist; existing boxes can still be moved.
        /// </summary>
        public const int MAX_BOXES = 6;
        /// <summary>
        /// Minimum width and height as a fraction of the rendered image: on a 500-pixel-wide image,
        /// a box narrower than 10 pixels is dropped on release.
        /// </summary>
        private const double MIN_BOX_SIZE_NORMALIZED = 0.02;

        /// <summary>
        /// Chosen by position in the list, so a box's color changes when an earlier box is deleted.
        /// </summary>
        private static readonly Color[] BoxColors =
        {
            Color.FromRgb(33, 150, 243), Color.FromRgb(255, 87, 34), Color.FromRgb(76, 175, 80),
            Color.FromRgb(156, 39, 176), Color.FromRgb(255, 193, 7), Color.FromRgb(0, 188, 212),
        };

        private readonly List<LayoutRenderBoxData> boxes = new List<LayoutRenderBoxData>();
        private int selectedBoxIndex = -1;
        private bool isDrawingMode;
        private bool isDrawing, isMoving;
        private Point dragStartPoint;
        /// <summary>
        /// Snapshot of the box taken on mouse-down, so each move is computed from the drag origin
        /// instead of accumulating step by step.
        /// </summary>
        private double startX1, startY1, startX2, startY2;

        /// <summary>
        /// Image area in canvas units, used for every conversion between canvas points and
        /// normalized coordinates.
        /// </summary>
        private double imageOffsetX, imageOffsetY, imageRenderWidth, imageRenderHeight;

        public event Action<int> BoxCountChanged;

        public MultiBoxCanvas()
        {
            // 透明背景才能接收鼠标事件
            Background = Brushes.Transparent;
            ClipToBounds = true;
        }

        public void SetImageRenderRect(double offsetX, double offsetY, double renderWidth, double renderHeight)
        {
            imageOffsetX = offsetX;
            imageOffsetY = offsetY;
            imageRenderWidth = renderWidth;
            imageRenderHeight = renderHeight;
            InvalidateVisual();
        }

        public void SetDrawingMode(bool enabled)
        {
            // Only controls whether a click on empty space starts a box; selecting and moving work
            // in either mode.
            isDrawingMode = enabled;
        }

        public void ClearAll()
        {
            boxes.Clear();
            selectedBoxIndex = -1;
            InvalidateVisual();
            BoxCountChanged?.Invoke(boxes.Count);
        }

        public void DeleteSelected()
        {
            if (selectedBoxIndex < 0 || selectedBoxIndex >= boxes.Count) return;
            boxes.RemoveAt(selectedBoxIndex);
            selectedBoxIndex = -1;
            // Keeps IDs contiguous: deleting box 2 of 3 turns the old box 3 into box 2, with the
            // second color.
            ReindexBoxes();
            InvalidateVisual();
            BoxCountChanged?.Invoke(boxes.Count);
        }

        public int GetBoxCount() => boxes.Count;

        /// <summary>返回框的副本，坐标为相对图片的 0..1，X1&lt;X2、Y1&lt;Y2。</summary>
        public List<LayoutRenderBoxData> GetBoxes()
        {
            // Returns new objects, so callers that edit the list cannot change the canvas's boxes.
            var list = new List<LayoutRenderBoxData>();
            foreach (var b in boxes)
                list.Add(new LayoutRenderBoxData { ObjectId = b.ObjectId, Name = b.Name, X1 = b.X1, Y1 = b.Y1, X2 = b.X2, Y2 = b.Y2, BoxColor = b.BoxColor });
            return list;
        }

        private void ReindexBoxes()
        {
            for (int i = 0; i < boxes.Count; i++)
            {
                boxes[i].ObjectId = i + 1;
                boxes[i].Name = $"Object {i + 1}";
                boxes[i].BoxColor = BoxColors[i % BoxColors.Length];
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (imageRenderWidth <= 0 || imageRenderHeight <= 0) return;
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            for (int i = 0; i < boxes.Count; i++)
            {
                var box = boxes[i];
                bool isSelected = i == selectedBoxIndex;
                Rect rect = ToCanvasRect(box);
                var fill = new SolidColorBrush(Color.FromArgb(30, box.BoxColor.R, box.BoxColor.G, box.BoxColor.B));
                fill.Freeze();
                var border = new SolidColorBrush(box.BoxColor);
                border.Freeze();
                var pen = new Pen(border, isSelected ? 2.5 : 1.5);
                if (isSelected) pen.DashStyle = DashStyles.Dash;
                pen.Freeze();
                dc.DrawRectangle(fill, pen, rect);

                var idText = new FormattedText(box.ObjectId.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Arial"), 12, Brushes.White, dpi);
                dc.DrawRectangle(border, null, new Rect(rect.Left + 2, rect.Top + 2, idText.Width + 6, idText.Height + 2));
                dc.DrawText(idText, new Point(rect.Left + 5, rect.Top + 3));
            }
        }

        private Rect ToCanvasRect(LayoutRenderBoxData box)
        {
            // Min and max keep the rectangle valid while a box is dragged toward the upper left.
            // For example, X1 0.5 and X2 0.25 on a 400-wide image at offset 10 give 110 to 210.
            return new Rect(
                new Point(Math.Min(box.X1, box.X2) * imageRenderWidth + imageOffsetX, Math.Min(box.Y1, box.Y2) * imageRenderHeight + imageOffsetY),
                new Point(Math.Max(box.X1, box.X2) * imageRenderWidth + imageOffsetX, Math.Max(box.Y1, box.Y2) * imageRenderHeight + imageOffsetY));
        }

        private bool IsInImage(Point pt)
        {
            return pt.X >= imageOffsetX && pt.X <= imageOffsetX + imageRenderWidth &&
                   pt.Y >= imageOffsetY && pt.Y <= imageOffsetY + imageRenderHeight;
        }

        /// <summary>
        /// Searches from the last box down, so where boxes overlap, the one drawn on top is hit.
        /// </summary>
        private int HitTestBox(Point pt)
        {
            // 后画的框在上层，优先命中
            for (int i = boxes.Count - 1; i >= 0; i--)
                if (ToCanvasRect(boxes[i]).Contains(pt)) return i;
            return -1;
        }

        private static double Clamp(double v, double min, double max) => Math.Max(min, Math.Min(v, max));

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (imageRenderWidth <= 0 || imageRenderHeight <= 0) return;
            Point pt = e.GetPosition(this);
            dragStartPoint = pt;

            // Existing boxes are tested first, so pressing inside a box always moves it, even in
            // drawing mode.
            int hit = HitTestBox(pt);
            if (hit >= 0)
            {
                // 选中并开始移动
                selectedBoxIndex = hit;
                var b = boxes[hit];
                startX1 = b.X1; startY1 = b.Y1; startX2 = b.X2; startY2 = b.Y2;
                isMoving = true;
                // Capturing the mouse keeps move and up events arriving after the pointer leaves
                // the canvas.
                CaptureMouse();
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            if (isDrawingMode && boxes.Count < MAX_BOXES && IsInImage(pt))
            {
                // The new box starts with both corners at the clicked point; the first corner then
                // stays fixed while drawing.
                double nx = Clamp((pt.X - imageOffsetX) / imageRenderWidth, 0, 1);
                double ny = Clamp((pt.Y - imageOffsetY) / imageRenderHeight, 0, 1);
                boxes.Add(new LayoutRenderBoxData { X1 = nx, Y1 = ny, X2 = nx, Y2 = ny });
                ReindexBoxes();
                selectedBoxIndex = boxes.Count - 1;
                isDrawing = true;
                CaptureMouse();
                e.Handled = true;
                return;
            }

            // Reached when no box was hit and no box was started, for example a click outside the
            // image or with six boxes present; the selection is cleared.
            selectedBoxIndex = -1;
            InvalidateVisual();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Moves with no drag in progress, or with an out-of-range selection, are ignored.
            if ((!isDrawing && !isMoving) || selectedBoxIndex < 0 || selectedBoxIndex >= boxes.Count) return;
            Point pt = e.GetPosition(this);
            var box = boxes[selectedBoxIndex];
            if (isDrawing)
            {
                // Only the second corner follows the pointer, clamped to the image, so a box can
                // be dragged out in any direction.
                box.X2 = Clamp((pt.X - imageOffsetX) / imageRenderWidth, 0, 1);
                box.Y2 = Clamp((pt.Y - imageOffsetY) / imageRenderHeight, 0, 1);
            }
            else
            {
                // 移动时保持大小，整个框留在图片内
                double w = startX2 - startX1, h = startY2 - startY1;
                // Width and height come from the snapshot, and the top-left corner is clamped to
                // 0..1 - w. With w 0.3, a drag that would put X1 at 0.9 stops at 0.7, with X2 at
                // 1.0.
                box.X1 = Clamp(startX1 + (pt.X - dragStartPoint.X) / imageRenderWidth, 0, 1 - w);
                box.Y1 = Clamp(startY1 + (pt.Y - dragStartPoint.Y) / imageRenderHeight, 0, 1 - h);
                box.X2 = box.X1 + w;
                box.Y2 = box.Y1 + h;
            }
            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (isDrawing && selectedBoxIndex >= 0 && selectedBoxIndex < boxes.Count)
            {
                var box = boxes[selectedBoxIndex];
                double minX = Math.Min(box.X1, box.X2), maxX = Math.Max(box.X1, box.X2);
                double minY = Math.Min(box.Y1, box.Y2), maxY = Math.Max(box.Y1, box.Y2);
                // A single click leaves a zero-size box, which fails this test and is removed; the
                // count event still fires.
                if (maxX - minX < MIN_BOX_SIZE_NORMALIZED || maxY - minY < MIN_BOX_SIZE_NORMALIZED)
                {
                    // 太小的框（如单击）丢弃
                    boxes.RemoveAt(selectedBoxIndex);
                    selectedBoxIndex = -1;
                    ReindexBoxes();
                }
                else
                {
                    // Corners are stored in order, so later moves and GetBoxes see X1 < X2 and Y1
                    // < Y2.
                    box.X1 = minX; box.Y1 = minY; box.X2 = maxX; box.Y2 = maxY;
                }
                BoxCountChanged?.Invoke(boxes.Count);
                InvalidateVisual();
            }
            if (isDrawing || isMoving)
            {
                isDrawing = isMoving = false;
                ReleaseMouseCapture();
            }
        }
    }
}
