/*
 * Provides a WPF canvas for marking up to MAX_BOXES rectangular areas over a displayed image, each
 * with a camera direction, plus free text labels, and exports the areas as JSON. Box coordinates
 * are kept as 0–1 fractions of the image, and SetImageRenderRect supplies the on-screen image
 * rectangle that OnRender, hit testing and the mouse handlers use to convert between fractions and
 * canvas pixels. A left press chooses, in order, a resize handle of the selected box, the body of
 * a box, or the start of a new box. Mouse moves then edit the box from a snapshot taken at the
 * press, and release ends the drag, discarding or normalizing a freshly drawn box. Boxes are
 * painted directly in OnRender, while text labels are real TextBox children placed from normalized
 * positions stored in their Tag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// Painting boxes in OnRender draws them beneath the Children collection, so placed text labels
    /// always appear on top of the boxes.
    /// </summary>
    public class LayoutRenderCanvas : Canvas
    {
        /// <summary>
        /// Only the creation of new boxes checks this limit; deleting or clearing boxes frees slots
        /// again.
        /// </summary>
        public const int MAX_BOXES = 4;
        /// <summary>
        /// The visible handle square is 8 px, but HANDLE_HIT_SIZE gives a 12 px grab area (±6 px
        /// around each corner) so handles are easier to hit.
        /// </summary>
        private const double HANDLE_SIZE = 8.0;
        private const double HANDLE_HIT_SIZE = 12.0;
        /// <summary>
        /// Expressed as a fraction of the image: at a 500 px render width this is 10 px. Drawn
        /// boxes below it are discarded on release, and resizes cannot shrink an edge past it.
        /// </summary>
        private const double MIN_BOX_SIZE_NORMALIZED = 0.02;
        /// <summary>
        /// Upper bound in canvas pixels for the cone length; smaller boxes get a proportionally
        /// smaller cone.
        /// </summary>
        private const double CAMERA_CONE_SIZE = 20.0;

        /// <summary>
        /// List order defines ObjectId, color and name (see ReindexBoxes), and a later box is drawn
        /// over and hit-tested before earlier ones.
        /// </summary>
        private List<LayoutRenderBoxData> boxes = new List<LayoutRenderBoxData>();
        private List<TextBox> textLabels = new List<TextBox>();
        /// <summary>
        /// The label being dragged, plus the last pointer position used for incremental label
        /// moves.
        /// </summary>
        private TextBox draggingLabel;
        private Point labelDragStart;
        /// <summary>
        /// -1 means no selection; every indexed access first checks this against boxes.Count.
        /// </summary>
        private int selectedBoxIndex = -1;
        private CanvasToolMode toolMode;
        private DragMode currentDragMode;
        /// <summary>
        /// Canvas-pixel point where the current drag started, and a copy of the box at that moment.
        /// Move and resize compute from this snapshot plus the total pointer delta, so rounding and
        /// clamping do not accumulate across move events.
        /// </summary>
        private Point dragStartPoint;
        private LayoutRenderBoxData dragStartBox;

        /// <summary>
        /// Image rectangle in canvas pixels. While width or height is zero, OnRender draws nothing.
        /// </summary>
        private double imageOffsetX;
        private double imageOffsetY;
        private double imageRenderWidth;
        private double imageRenderHeight;

        /// <summary>
        /// Frozen so a single shared instance can be reused by every handle draw.
        /// </summary>
        private static readonly Pen HandlePen = CreateFrozenPen(Brushes.Black, 1);

        // Cycling box colors
        private static readonly Color[] BoxColors = new Color[]
        {
            Color.FromRgb(33, 150, 243),   // Blue
            Color.FromRgb(255, 87, 34),    // Orange
            Color.FromRgb(76, 175, 80),    // Green
            Color.FromRgb(156, 39, 176),   // Purple
        };

        /// <summary>
        /// Freezing makes the pen immutable, which WPF requires before an object can be shared
        /// freely across renders.
        /// </summary>
        private static Pen CreateFrozenPen(Brush b, double t) { var p = new Pen(b, t); p.Freeze(); return p; }

        public int GetSelectedIndex() => selectedBoxIndex;

        /// <summary>
        /// Raised with the new count after ClearAll, DeleteSelected and the end of a draw,
        /// including when a too-small new box is discarded.
        /// </summary>
        public event Action<int> BoxCountChanged;

        public LayoutRenderCanvas()
        {
            // Camera cones extend outside their box, so clipping keeps cones near the image edge
            // from painting beyond the canvas.
            ClipToBounds = true;
        }

        /// <summary>Set the image render rect so boxes map to resized image only.</summary>
        public void SetImageRenderRect(double offsetX, double offsetY, double renderWidth, double renderHeight)
        {
            imageOffsetX = offsetX;
            imageOffsetY = offsetY;
            imageRenderWidth = renderWidth;
            imageRenderHeight = renderHeight;
            // Label canvas positions are derived from the image rect, so they must be recomputed
            // whenever it changes.
            RepositionTextLabels();
            InvalidateVisual();
        }

        public void SetToolMode(CanvasToolMode mode)
        {
            toolMode = mode;
            switch (mode)
            {
                case CanvasToolMode.DrawRect:
                    Cursor = Cursors.Cross;
                    break;
                case CanvasToolMode.PlaceText:
                    Cursor = Cursors.IBeam;
                    break;
                default:
                    Cursor = Cursors.Arrow;
                    break;
            }
        }

        public CanvasToolMode GetToolMode()
        {
            return toolMode;
        }

        /// <summary>
        /// Removes both boxes and text labels; the labels must also be taken out of Children,
        /// because removing them only from textLabels would leave them on screen.
        /// </summary>
        public void ClearAll()
        {
            boxes.Clear();
            selectedBoxIndex = -1;
            foreach (var lbl in textLabels)
                Children.Remove(lbl);
            textLabels.Clear();
            InvalidateVisual();
            BoxCountChanged?.Invoke(boxes.Count);
        }

        /// <summary>
        /// Later boxes shift down one index, so ReindexBoxes renumbers them; deleting box 2 of 3
        /// turns the old box 3 into "Area 2" with the second color.
        /// </summary>
        public void DeleteSelected()
        {
            if (selectedBoxIndex >= 0 && selectedBoxIndex < boxes.Count)
            {
                boxes.RemoveAt(selectedBoxIndex);
                ReindexBoxes();
                selectedBoxIndex = -1;
                InvalidateVisual();
                BoxCountChanged?.Invoke(boxes.Count);
            }
        }

        /// <summary>
        /// Assigns ObjectId 1..n, cycles through the four colors, and resets each Name to "Area n".
        /// Any other name a box had is overwritten.
        /// </summary>
        private void ReindexBoxes()
        {
            for (int i = 0; i < boxes.Count; i++)
            {
                boxes[i].ObjectId = i + 1;
                boxes[i].BoxColor = BoxColors[i % BoxColors.Length];
                boxes[i].Name = $"Area {i + 1}";
            }
        }

        /// <summary>
        /// Steps the angle 0→90→180→270→0, the four values DrawCameraCone distinguishes.
        /// </summary>
        public void RotateSelectedCamera()
        {
            if (selectedBoxIndex >= 0 && selectedBoxIndex < boxes.Count)
            {
                var box = boxes[selectedBoxIndex];
                box.CameraAngle = (box.CameraAngle + 90) % 360;
                InvalidateVisual();
            }
        }

        public List<LayoutRenderBoxData> GetBoxes()
        {
            // Returns a new list, so callers adding or removing entries do not change the canvas's
            // own list.
            return new List<LayoutRenderBoxData>(boxes);
        }

        public int GetBoxCount()
        {
            return boxes.Count;
        }

        /// <summary>Export box coordinates in Nano 1536-normalized format for room-editing MD.</summary>
        public string ExportRoomCoordsJSON(int imgPixelW, int imgPixelH)
        {
            // Nano 1536-normalized: longest edge = 1536px. Convert box 0-1 coords to this format.
            double maxEdge = Math.Max(imgPixelW, imgPixelH);
            // Scales so the longer image side becomes 1536. Example: a 3000×2000 image gives
            // factor 0.512, scaledW 1536 and scaledH 1024, so X1 = 0.25 maps to 384.
            double scaleFactor = 1536.0 / maxEdge;
            double scaledW = imgPixelW * scaleFactor;
            double scaledH = imgPixelH * scaleFactor;

            var areas = new JArray();
            for (int i = 0; i < boxes.Count; i++)
            {
                var box = boxes[i];
                // Convert 0-1 to scaled pixel coordinates
                double x1 = Math.Min(box.X1, box.X2) * scaledW;
                double y1 = Math.Min(box.Y1, box.Y2) * scaledH;
                double x2 = Math.Max(box.X1, box.X2) * scaledW;
                double y2 = Math.Max(box.Y1, box.Y2) * scaledH;

                // Each entry is {"name", "bbox": [left, top, right, bottom], "cp": angle}. The
                // Min/Max above order the corners even if X1 > X2, and values are rounded to one
                // decimal.
                var entry = new JObject();
                entry["name"] = !string.IsNullOrEmpty(box.Name) ? box.Name : $"Area {i + 1}";
                entry["bbox"] = new JArray(
                    Math.Round(x1, 1), Math.Round(y1, 1),
                    Math.Round(x2, 1), Math.Round(y2, 1));
                entry["cp"] = box.CameraAngle;
                areas.Add(entry);
            }
            // Formatting.None produces a compact single-line JSON array; with no boxes it is an
            // empty array.
            return areas.ToString(Formatting.None);
        }

        // ============================
        // OnRender — draw all boxes
        // ============================
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // Until SetImageRenderRect has supplied a real size, there is no mapping for boxes, so
            // nothing is drawn.
            if (imageRenderWidth <= 0 || imageRenderHeight <= 0)
                return;

            // Each box is drawn before its own cone, and later boxes are drawn over earlier ones.
            for (int i = 0; i < boxes.Count; i++)
            {
                var box = boxes[i];
                bool isSelected = (i == selectedBoxIndex);
                DrawBox(dc, box, isSelected);
                DrawCameraCone(dc, box, isSelected);
            }
        }

        private void DrawBox(DrawingContext dc, LayoutRenderBoxData box, bool isSelected)
        {
            // Raw corners are mapped first and then ordered into a Rect, because while drawing,
            // X2/Y2 can lie left of or above X1/Y1.
            double x1 = box.X1 * imageRenderWidth + imageOffsetX;
            double y1 = box.Y1 * imageRenderHeight + imageOffsetY;
            double x2 = box.X2 * imageRenderWidth + imageOffsetX;
            double y2 = box.Y2 * imageRenderHeight + imageOffsetY;

            var rect = new Rect(
                new Point(Math.Min(x1, x2), Math.Min(y1, y2)),
                new Point(Math.Max(x1, x2), Math.Max(y1, y2)));

            // Semi-transparent fill (frozen brush for performance)
            var fillBrush = new SolidColorBrush(Color.FromArgb(30, box.BoxColor.R, box.BoxColor.G, box.BoxColor.B));
            fillBrush.Freeze();

            // Border
            double borderThickness = isSelected ? 2.5 : 1.5;
            // The solid border brush is reused as the background of the ObjectId badge below.
            var borderBrush = new SolidColorBrush(box.BoxColor);
            borderBrush.Freeze();
            var borderPen = new Pen(borderBrush, borderThickness);
            if (isSelected)
                borderPen.DashStyle = DashStyles.Dash;
            borderPen.Freeze();

            dc.DrawRectangle(fillBrush, borderPen, rect);

            // ObjectId badge at top-left
            var objText = new FormattedText(
                box.ObjectId.ToString(),
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Arial"),
                12,
                Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // The badge sits 2 px inside the top-left corner, with 3 px horizontal and 1 px
            // vertical padding around the number.
            double badgeX = rect.Left + 2;
            double badgeY = rect.Top + 2;
            dc.DrawRectangle(borderBrush, null,
                new Rect(badgeX, badgeY, objText.Width + 6, objText.Height + 2));
            dc.DrawText(objText, new Point(badgeX + 3, badgeY + 1));

            // Resize handles (only for selected box)
            if (isSelected)
            {
                // Handles go at the same four corners that HitTestHandles tests, so what is drawn
                // and what can be grabbed match.
                DrawHandle(dc, rect.TopLeft);
                DrawHandle(dc, rect.TopRight);
                DrawHandle(dc, rect.BottomLeft);
                DrawHandle(dc, rect.BottomRight);
            }
        }

        private void DrawCameraCone(DrawingContext dc, LayoutRenderBoxData box, bool isSelected)
        {
            // Corners are ordered with Min/Max so the cone attaches to the correct edge even
            // mid-draw.
            double x1 = Math.Min(box.X1, box.X2) * imageRenderWidth + imageOffsetX;
            double y1 = Math.Min(box.Y1, box.Y2) * imageRenderHeight + imageOffsetY;
            double x2 = Math.Max(box.X1, box.X2) * imageRenderWidth + imageOffsetX;
            double y2 = Math.Max(box.Y1, box.Y2) * imageRenderHeight + imageOffsetY;

            double cx = (x1 + x2) / 2;
            double cy = (y1 + y2) / 2;
            // The cone length is the smaller of 20 px and 40% of the box's shorter side. Example:
            // a 100×40 px box gives min(20, 16) = 16. Boxes whose shorter side is under 15 px get
            // a length below 6 and no cone.
            double size = Math.Min(CAMERA_CONE_SIZE, Math.Min(x2 - x1, y2 - y1) * 0.4);

            if (size < 6) return; // Too small to draw

            // Cone vertices based on camera angle
            Point coneEdge, v2, v3;
            // Any angle other than 90, 180 or 270 falls to the default case and points north.
            switch (box.CameraAngle)
            {
                case 90: // right
                    // Each case puts the apex `size` beyond the middle of one edge and the base on
                    // that edge, spanning 1.2 × size.
                    coneEdge = new Point(x2 + size, cy);
                    v2 = new Point(x2, cy - size * 0.6);
                    v3 = new Point(x2, cy + size * 0.6);
                    break;
                case 180: // south
                    coneEdge = new Point(cx, y2 + size);
                    v2 = new Point(cx + size * 0.6, y2);
                    v3 = new Point(cx - size * 0.6, y2);
                    break;
                case 270: // left
                    coneEdge = new Point(x1 - size, cy);
                    v2 = new Point(x1, cy + size * 0.6);
                    v3 = new Point(x1, cy - size * 0.6);
                    break;
                default: // 0° north
                    coneEdge = new Point(cx, y1 - size);
                    v2 = new Point(cx - size * 0.6, y1);
                    v3 = new Point(cx + size * 0.6, y1);
                    break;
            }

            var coneBrush = new SolidColorBrush(Color.FromArgb(100, box.BoxColor.R, box.BoxColor.G, box.BoxColor.B));
            coneBrush.Freeze();
            var conePen = new Pen(new SolidColorBrush(box.BoxColor), 1.5);
            conePen.Freeze();

            // Create a closed path for the cone (triangle pointing outward from the box edge)
            var geom = new StreamGeometry();
            // The figure is closed, so the two LineTo calls plus the implicit closing segment form
            // the triangle.
            using (var ctx = geom.Open())
            {
                ctx.BeginFigure(coneEdge, isFilled: true, isClosed: true);
                ctx.LineTo(v2, isStroked: true, isSmoothJoin: false);
                ctx.LineTo(v3, isStroked: true, isSmoothJoin: false);
            }
            geom.Freeze();

            dc.DrawGeometry(coneBrush, conePen, geom);

            // Small dot at cone tip
            var dotBrush = new SolidColorBrush(box.BoxColor);
            dotBrush.Freeze();
            // Marks the apex with a 3 px radius dot so the pointing direction is readable even on
            // small cones.
            dc.DrawEllipse(dotBrush, null, coneEdge, 3, 3);
        }

        private void DrawHandle(DrawingContext dc, Point center)
        {
            // Centers the square on the corner point.
            double half = HANDLE_SIZE / 2;
            dc.DrawRectangle(Brushes.White, HandlePen,
                new Rect(center.X - half, center.Y - half, HANDLE_SIZE, HANDLE_SIZE));
        }

        // ============================
        // Mouse Events
        // ============================
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // PlaceText mode takes the click before any box logic, so in that mode left clicks
            // never select, move or draw boxes.
            base.OnMouseLeftButtonDown(e);
            Point pt = e.GetPosition(this);

            if (toolMode == CanvasToolMode.PlaceText)
            {
                PlaceTextLabel(pt);
                e.Handled = true;
                return;
            }

            // Check if clicking on a handle of selected box
            if (selectedBoxIndex >= 0 && selectedBoxIndex < boxes.Count)
            {
                // Handles are tested only on the selected box, and before the box body, so
                // pressing a corner resizes rather than moves.
                DragMode handleMode = HitTestHandles(pt, boxes[selectedBoxIndex]);
                if (handleMode != DragMode.None)
                {
                    currentDragMode = handleMode;
                    dragStartPoint = pt;
                    dragStartBox = CloneBox(boxes[selectedBoxIndex]);
                    CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            // Check if clicking inside any box (select and move)
            int hitIndex = HitTestBox(pt);
            // Clicking a box selects and moves it in any tool mode, and HitTestBox returns the
            // topmost box.
            if (hitIndex >= 0)
            {
                selectedBoxIndex = hitIndex;
                currentDragMode = DragMode.Move;
                dragStartPoint = pt;
                dragStartBox = CloneBox(boxes[hitIndex]);
                CaptureMouse();
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // Start drawing new box (only if we have room)
            if (toolMode == CanvasToolMode.DrawRect && boxes.Count < MAX_BOXES)
            {
                // Only draw within image bounds
                if (pt.X >= imageOffsetX && pt.X <= imageOffsetX + imageRenderWidth &&
                    pt.Y >= imageOffsetY && pt.Y <= imageOffsetY + imageRenderHeight)
                {
                    // The bounds check above already keeps the point inside the image, so these
                    // clamps only guard against rounding at the edges.
                    double nx = Clamp((pt.X - imageOffsetX) / imageRenderWidth, 0.0, 1.0);
                    double ny = Clamp((pt.Y - imageOffsetY) / imageRenderHeight, 0.0, 1.0);

                    // Numbering by count + 1 matches what ReindexBoxes would assign to the last
                    // box.
                    int newId = boxes.Count + 1;
                    var newBox = new LayoutRenderBoxData
                    {
                        ObjectId = newId,
                        X1 = nx, Y1 = ny,
                        X2 = nx, Y2 = ny,
                        BoxColor = BoxColors[(newId - 1) % BoxColors.Length],
                        CameraAngle = 0,
                        Name = $"Area {newId}"
                    };
                    // The new box starts with zero size at the press point and becomes selected;
                    // Draw mode then moves its X2/Y2 corner.
                    boxes.Add(newBox);
                    selectedBoxIndex = boxes.Count - 1;
                    currentDragMode = DragMode.Draw;
                    dragStartPoint = pt;
                    dragStartBox = CloneBox(newBox);
                    // Capturing the mouse keeps move and release events coming to the canvas even
                    // when the pointer leaves it during the drag.
                    CaptureMouse();
                    e.Handled = true;
                }
            }
            else
            {
                // Deselect
                selectedBoxIndex = -1;
                // Reached only when drawing is off or the box limit is reached. In DrawRect mode
                // with room left, a click outside the image keeps the current selection.
                InvalidateVisual();
            }
        }

        /// <summary>
        /// A right click on a box selects it and rotates its camera one quarter turn, like
        /// RotateSelectedCamera.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            Point pt = e.GetPosition(this);
            int hitIndex = HitTestBox(pt);
            if (hitIndex >= 0)
            {
                selectedBoxIndex = hitIndex;
                boxes[hitIndex].CameraAngle = (boxes[hitIndex].CameraAngle + 90) % 360;
                InvalidateVisual();
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point pt = e.GetPosition(this);

            // With no drag in progress, moving only updates the cursor to show what a press would
            // do.
            if (currentDragMode == DragMode.None)
            {
                UpdateCursor(pt);
                return;
            }

            if (selectedBoxIndex < 0 || selectedBoxIndex >= boxes.Count)
                return;

            var box = boxes[selectedBoxIndex];

            // nx/ny are the clamped pointer position used by Draw mode. The deltas are unclamped
            // fractions of movement since the press and are applied to the snapshot.
            double nx = Clamp((pt.X - imageOffsetX) / imageRenderWidth, 0.0, 1.0);
            double ny = Clamp((pt.Y - imageOffsetY) / imageRenderHeight, 0.0, 1.0);
            double deltaX = (pt.X - dragStartPoint.X) / imageRenderWidth;
            double deltaY = (pt.Y - dragStartPoint.Y) / imageRenderHeight;

            switch (currentDragMode)
            {
                case DragMode.Draw:
                    box.X2 = nx; box.Y2 = ny;
                    break;
                case DragMode.Move:
                {
                    // Moving keeps the box size and limits the left/top edge so the box stays
                    // inside the image. Example: w = 0.3, start X1 = 0.6, deltaX = 0.2 gives
                    // Clamp(0.8, 0, 0.7) = 0.7, so X2 = 1.0.
                    double w = Math.Abs(dragStartBox.X2 - dragStartBox.X1);
                    double h = Math.Abs(dragStartBox.Y2 - dragStartBox.Y1);
                    box.X1 = Clamp(dragStartBox.X1 + deltaX, 0, 1 - w);
                    box.Y1 = Clamp(dragStartBox.Y1 + deltaY, 0, 1 - h);
                    box.X2 = box.X1 + w;
                    box.Y2 = box.Y1 + h;
                    break;
                }
                case DragMode.ResizeTL:
                    // Each corner changes two edges and leaves the opposite ones fixed, keeping at
                    // least MIN_BOX_SIZE_NORMALIZED. Example: a snapshot X2 of 0.5 limits X1 to
                    // 0.48. This relies on X1 < X2 and Y1 < Y2, which mouse-up establishes after
                    // drawing.
                    box.X1 = Clamp(dragStartBox.X1 + deltaX, 0, dragStartBox.X2 - MIN_BOX_SIZE_NORMALIZED);
                    box.Y1 = Clamp(dragStartBox.Y1 + deltaY, 0, dragStartBox.Y2 - MIN_BOX_SIZE_NORMALIZED);
                    break;
                case DragMode.ResizeTR:
                    box.X2 = Clamp(dragStartBox.X2 + deltaX, dragStartBox.X1 + MIN_BOX_SIZE_NORMALIZED, 1);
                    box.Y1 = Clamp(dragStartBox.Y1 + deltaY, 0, dragStartBox.Y2 - MIN_BOX_SIZE_NORMALIZED);
                    break;
                case DragMode.ResizeBL:
                    box.X1 = Clamp(dragStartBox.X1 + deltaX, 0, dragStartBox.X2 - MIN_BOX_SIZE_NORMALIZED);
                    box.Y2 = Clamp(dragStartBox.Y2 + deltaY, dragStartBox.Y1 + MIN_BOX_SIZE_NORMALIZED, 1);
                    break;
                case DragMode.ResizeBR:
                    box.X2 = Clamp(dragStartBox.X2 + deltaX, dragStartBox.X1 + MIN_BOX_SIZE_NORMALIZED, 1);
                    box.Y2 = Clamp(dragStartBox.Y2 + deltaY, dragStartBox.Y1 + MIN_BOX_SIZE_NORMALIZED, 1);
                    break;
            }

            InvalidateVisual();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);

            // Only a draw ends with a size check; move and resize already enforce the minimum size
            // while dragging.
            if (currentDragMode == DragMode.Draw)
            {
                // Check if box is big enough
                var box = boxes[selectedBoxIndex];
                double minX = Math.Min(box.X1, box.X2);
                double minY = Math.Min(box.Y1, box.Y2);
                double maxX = Math.Max(box.X1, box.X2);
                double maxY = Math.Max(box.Y1, box.Y2);
                if (maxX - minX < MIN_BOX_SIZE_NORMALIZED || maxY - minY < MIN_BOX_SIZE_NORMALIZED)
                {
                    // The new box is the last one, so removing it leaves the others' numbering
                    // unchanged; ReindexBoxes just restores consistency.
                    boxes.RemoveAt(selectedBoxIndex);
                    selectedBoxIndex = -1;
                    ReindexBoxes();
                }
                else
                {
                    // Normalize so X1<X2, Y1<Y2
                    box.X1 = minX;
                    box.Y1 = minY;
                    box.X2 = maxX;
                    box.Y2 = maxY;
                }
                // Fires even when the box was discarded, so listeners always learn the final count
                // after a draw.
                BoxCountChanged?.Invoke(boxes.Count);
                InvalidateVisual();
            }

            // Ends any box drag and releases the capture taken in OnMouseLeftButtonDown.
            if (currentDragMode != DragMode.None)
            {
                currentDragMode = DragMode.None;
                ReleaseMouseCapture();
            }
        }

        /// <summary>Place a draggable text label at the given Canvas position.</summary>
        private void PlaceTextLabel(Point pt)
        {
            // Clicks outside the image rectangle place nothing.
            if (pt.X < imageOffsetX || pt.X > imageOffsetX + imageRenderWidth ||
                pt.Y < imageOffsetY || pt.Y > imageOffsetY + imageRenderHeight)
                return;

            var blueBrush = new SolidColorBrush(Color.FromRgb(33, 150, 243));
            blueBrush.Freeze();
            var whiteBrush = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255));
            whiteBrush.Freeze();

            var tb = new TextBox
            {
                Text = "",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = blueBrush,
                Background = whiteBrush,
                BorderThickness = new Thickness(1),
                BorderBrush = blueBrush,
                MinWidth = 60,
                Padding = new Thickness(3, 1, 3, 1),
                Cursor = Cursors.IBeam
            };
            // Preview events run before the TextBox handles the mouse, which lets a click on an
            // unfocused label start a drag instead of text selection.
            tb.PreviewMouseLeftButtonDown += TextLabel_PreviewMouseLeftButtonDown;
            tb.PreviewMouseMove += TextLabel_PreviewMouseMove;
            tb.PreviewMouseLeftButtonUp += TextLabel_PreviewMouseLeftButtonUp;
            tb.LostFocus += TextLabel_LostFocus;

            // Normalize position to store, so labels stay put after re-render
            double normX = (pt.X - imageOffsetX) / imageRenderWidth;
            // Storing the normalized position in Tag is what RepositionTextLabels reads to keep
            // the label on the same image spot after a resize.
            double normY = (pt.Y - imageOffsetY) / imageRenderHeight;
            tb.Tag = new Point(normX, normY);

            SetLeft(tb, pt.X);
            SetTop(tb, pt.Y);
            Children.Add(tb);
            textLabels.Add(tb);
            // Focusing right away lets the user type at once; while focused, clicks edit text
            // instead of dragging.
            tb.Focus();
        }

        /// <summary>Re-position all text labels using their normalized coords (call when image rect changes).</summary>
        private void RepositionTextLabels()
        {
            // Labels whose Tag is not a Point are skipped and keep their current position.
            foreach (var tb in textLabels)
            {
                if (tb.Tag is Point norm)
                {
                    double left = norm.X * imageRenderWidth + imageOffsetX;
                    double top = norm.Y * imageRenderHeight + imageOffsetY;
                    SetLeft(tb, left);
                    SetTop(tb, top);
                }
            }
        }

        // --- Text label drag handlers ---
        private void TextLabel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null) return;
            // Only drag when clicking outside text editing — allow editing text normally
            if (!tb.IsFocused)
            {
                // Only an unfocused label starts a drag; a focused one keeps normal caret and
                // selection behavior.
                draggingLabel = tb;
                labelDragStart = e.GetPosition(this);
                tb.Cursor = Cursors.SizeAll;
                tb.CaptureMouse();
                e.Handled = true;
            }
        }

        private void TextLabel_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var tb = sender as TextBox;
            // Ignores labels other than the one that started the drag, so moving over another
            // label does not move it.
            if (tb == null || draggingLabel != tb) return;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point newPos = e.GetPosition(this);
                double deltaX = newPos.X - labelDragStart.X;
                double deltaY = newPos.Y - labelDragStart.Y;
                // Unlike box drags, label drags are incremental: labelDragStart is reset after
                // each step and the delta is added to the current position.
                double left = GetLeft(tb) + deltaX;
                double top = GetTop(tb) + deltaY;
                // Clamp to image bounds
                left = Clamp(left, imageOffsetX, imageOffsetX + imageRenderWidth - tb.ActualWidth);
                top = Clamp(top, imageOffsetY, imageOffsetY + imageRenderHeight - tb.ActualHeight);
                SetLeft(tb, left);
                SetTop(tb, top);
                labelDragStart = newPos;
                // Update normalized tag
                double normX = (left - imageOffsetX) / imageRenderWidth;
                double normY = (top - imageOffsetY) / imageRenderHeight;
                // The normalized position is refreshed on every step so a later image resize keeps
                // the dragged position.
                tb.Tag = new Point(Clamp(normX, 0, 1), Clamp(normY, 0, 1));
                e.Handled = true;
            }
        }

        private void TextLabel_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null || draggingLabel != tb) return;
            // Ends the label drag and restores the text cursor.
            tb.ReleaseMouseCapture();
            tb.Cursor = Cursors.IBeam;
            draggingLabel = null;
        }

        private void TextLabel_LostFocus(object sender, RoutedEventArgs e)
        {
            // After editing ends, the move cursor signals that the next press will drag the label.
            var tb = sender as TextBox;
            if (tb != null)
                tb.Cursor = Cursors.SizeAll;
        }

        /// <summary>Returns a copy of the label texts currently on canvas.</summary>
        public List<string> GetTextLabels()
        {
            // Returns trimmed texts in placement order, leaving out labels that are empty or only
            // whitespace.
            var list = new List<string>();
            foreach (var tb in textLabels)
            {
                var t = tb.Text?.Trim();
                if (!string.IsNullOrEmpty(t))
                    list.Add(t);
            }
            return list;
        }

        private void UpdateCursor(Point pt)
        {
            // Cursor priority mirrors the press logic: text mode, then handles of the selected
            // box, then any box body, then the tool's default.
            if (toolMode == CanvasToolMode.PlaceText)
            {
                Cursor = Cursors.IBeam;
                return;
            }

            if (selectedBoxIndex >= 0 && selectedBoxIndex < boxes.Count)
            {
                var handle = HitTestHandles(pt, boxes[selectedBoxIndex]);
                // Top-left and bottom-right share the NW–SE diagonal cursor, while the other two
                // corners use the NE–SW one.
                if (handle == DragMode.ResizeTL || handle == DragMode.ResizeBR)
                {
                    Cursor = Cursors.SizeNWSE;
                    return;
                }
                if (handle == DragMode.ResizeTR || handle == DragMode.ResizeBL)
                {
                    Cursor = Cursors.SizeNESW;
                    return;
                }
            }

            int hit = HitTestBox(pt);
            if (hit >= 0)
            {
                Cursor = Cursors.SizeAll;
                return;
            }

            Cursor = toolMode == CanvasToolMode.DrawRect ? Cursors.Cross : Cursors.Arrow;
        }

        // --- Hit Testing ---
        private int HitTestBox(Point pt)
        {
            // Searching from the end returns the last-added box, which is also the one drawn on
            // top where boxes overlap.
            for (int i = boxes.Count - 1; i >= 0; i--)
            {
                var box = boxes[i];
                double x1 = Math.Min(box.X1, box.X2) * imageRenderWidth + imageOffsetX;
                double y1 = Math.Min(box.Y1, box.Y2) * imageRenderHeight + imageOffsetY;
                double x2 = Math.Max(box.X1, box.X2) * imageRenderWidth + imageOffsetX;
                double y2 = Math.Max(box.Y1, box.Y2) * imageRenderHeight + imageOffsetY;

                if (pt.X >= x1 && pt.X <= x2 && pt.Y >= y1 && pt.Y <= y2)
                    return i;
            }
            return -1;
        }

        private DragMode HitTestHandles(Point pt, LayoutRenderBoxData box)
        {
            double x1 = Math.Min(box.X1, box.X2) * imageRenderWidth + imageOffsetX;
            double y1 = Math.Min(box.Y1, box.Y2) * imageRenderHeight + imageOffsetY;
            double x2 = Math.Max(box.X1, box.X2) * imageRenderWidth + imageOffsetX;
            double y2 = Math.Max(box.Y1, box.Y2) * imageRenderHeight + imageOffsetY;

            // Tolerance of 6 px per axis. When corners lie within that distance of each other, the
            // first match in the order TL, TR, BL, BR wins.
            double tol = HANDLE_HIT_SIZE / 2;

            if (IsNear(pt, new Point(x1, y1), tol)) return DragMode.ResizeTL;
            if (IsNear(pt, new Point(x2, y1), tol)) return DragMode.ResizeTR;
            if (IsNear(pt, new Point(x1, y2), tol)) return DragMode.ResizeBL;
            if (IsNear(pt, new Point(x2, y2), tol)) return DragMode.ResizeBR;

            return DragMode.None;
        }

        private bool IsNear(Point p, Point target, double tol)
        {
            // Tests a square area around the target, not a circle.
            return Math.Abs(p.X - target.X) <= tol && Math.Abs(p.Y - target.Y) <= tol;
        }

        private double Clamp(double v, double min, double max)
        {
            // When min exceeds max, Math.Max makes min win, so the result is min.
            return Math.Max(min, Math.Min(v, max));
        }

        private LayoutRenderBoxData CloneBox(LayoutRenderBoxData box)
        {
            // Produces the drag-start snapshot. Every field is copied explicitly, so later edits
            // to the live box leave the snapshot unchanged.
            return new LayoutRenderBoxData
            {
                ObjectId = box.ObjectId,
                X1 = box.X1, Y1 = box.Y1,
                X2 = box.X2, Y2 = box.Y2,
                BoxColor = box.BoxColor,
                CameraAngle = box.CameraAngle,
                Name = box.Name
            };
        }

        /// <summary>
        /// None means no drag. Draw moves the second corner of a new box, Move shifts a whole box,
        /// and the four Resize values name the corner being dragged.
        /// </summary>
        private enum DragMode
        {
            None, Draw, Move,
            ResizeTL, ResizeTR, ResizeBL, ResizeBR
        }
    }
}
