/*
 * Draws a pseudo-3D camera gizmo on a canvas and lets the user set a horizontal angle, a vertical
 * angle and a zoom level by dragging two colored handles and turning the mouse wheel. Every point
 * is placed in a small 3D scene and mapped to the screen by one oblique projection. OnRender draws
 * a horizontal ring, a vertical arc, an optional thumbnail at the scene center and a camera icon
 * on a sphere around it. It also stores the screen positions of both handles, and the mouse
 * handlers hit-test against those stored points, so input always works from the last rendered
 * frame. Each change to the angles or zoom redraws the control and raises AngleChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Globalization;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// Angles are in degrees: horizontal in [0, 360) through SetAngles and whole degrees from
    /// dragging; vertical clamped to [-30, 90] by SetAngles and to [-30, 60] by dragging; zoom in
    /// [0, 10].
    /// </summary>
    public class CameraOrbitControl : Canvas
    {
        private double horizontalAngle = 0;
        private double verticalAngle = 0;
        private double zoom = 5.0;
        private BitmapSource thumbnail;
        /// <summary>
        /// At most one drag flag is set at a time, because the mouse-down handler returns after the
        /// first handle it hits.
        /// </summary>
        private bool isDraggingH = false;
        private bool isDraggingV = false;

        /// <summary>
        /// Raised after every change to the angles or zoom, including Reset and each drag step;
        /// SetThumbnail does not raise it.
        /// </summary>
        public event Action AngleChanged;

        public double HorizontalAngle => horizontalAngle;
        public double VerticalAngle => verticalAngle;
        public double Zoom => zoom;

        /// <summary>
        /// Each handle shares the color of the track it moves along: OrbitColor for the ring,
        /// ArcColor for the arc.
        /// </summary>
        private static readonly Color OrbitColor = Color.FromRgb(75, 114, 231);
        private static readonly Color ArcColor = Color.FromRgb(255, 105, 180);
        private static readonly Color LineColor = Color.FromRgb(255, 165, 0);

        /// <summary>
        /// Height of the subject center in scene units; Project3D also uses this value as its
        /// screen factor for x, so the point (0, CENTER_Y, 0) lands exactly on (cx, cy).
        /// </summary>
        private const double CENTER_Y = 0.75;
        /// <summary>
        /// Camera distance at zoom 5, where ZoomToDistanceFactor returns 1.0.
        /// </summary>
        private const double BASE_DISTANCE = 1.6;
        /// <summary>
        /// The ring is drawn at height 0.05; the elevation arc lies in the plane x = -0.8, centered
        /// at height CENTER_Y.
        /// </summary>
        private const double AZIMUTH_RADIUS = 2.4;
        private const double ELEVATION_RADIUS = 1.8;

        public CameraOrbitControl()
        {
            ClipToBounds = true;
        }

        public void SetThumbnail(BitmapSource bmp)
        {
            thumbnail = bmp;
            InvalidateVisual();
        }

        public void Reset()
        {
            horizontalAngle = 0;
            verticalAngle = 0;
            zoom = 5.0;
            InvalidateVisual();
            AngleChanged?.Invoke();
        }

        public void SetAngles(double h, double v)
        {
            // Wraps any angle into [0, 360): for h = -90, -90 % 360 stays -90, adding 360 gives
            // 270, and 270 % 360 is 270; a plain % alone would keep negative values.
            horizontalAngle = ((h %= 360.0) + 360.0) % 360.0;
            verticalAngle = Math.Max(-30, Math.Min(90, v));
            InvalidateVisual();
            AngleChanged?.Invoke();
        }

        /// <summary>
        /// Oblique projection with no perspective divide: one unit of x moves right 0.75 and down
        /// 0.15, one unit of z moves left 0.55 and down 0.25, and height above CENTER_Y moves up
        /// 0.9, all times scale, measured from (cx, cy).
        /// </summary>
        private Point Project3D(double x3d, double y3d, double z3d, double cx, double cy, double scale)
        {
            double perspective = 0.9;

            double screenX = cx + (x3d * CENTER_Y - z3d * 0.55) * scale;
            double screenY = cy - (y3d - CENTER_Y) * scale * perspective + (z3d * 0.25 + x3d * 0.15) * scale;

            return new Point(screenX, screenY);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            double w = ActualWidth;
            double h = ActualHeight;
            if (w <= 0 || h <= 0)
                return;

            // Painting the full rectangle, transparent when no Background is set, makes the whole
            // area hit-testable so mouse events arrive anywhere on the control.
            dc.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(0, 0, w, h));

            // These three values must match the ones recomputed in OnMouseMove, or a drag would
            // map the cursor onto a different projection than the one drawn.
            double cx = w * 0.48;
            double cy = h * 0.48;
            double scale = Math.Min(w, h) * 0.22;

            var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(25, 128, 128, 128)), 0.5);
            gridPen.Freeze();

            for (double x = 30; x < w; x += 30)
                dc.DrawLine(gridPen, new Point(x, 0), new Point(x, h));
            for (double y = 30; y < h; y += 30)
                dc.DrawLine(gridPen, new Point(0, y), new Point(w, y));

            var azimuthPen = new Pen(new SolidColorBrush(OrbitColor), 2.5);
            azimuthPen.Freeze();
            DrawProjectedEllipse(dc, azimuthPen, AZIMUTH_RADIUS, 0.05, cx, cy, scale, 64);

            var arcPen = new Pen(new SolidColorBrush(ArcColor), 2.5);
            arcPen.Freeze();
            DrawElevationArc(dc, arcPen, cx, cy, scale);

            // Because of the projection constants this is always (cx, cy); the thumbnail, the
            // camera line and the camera icon's direction all use it.
            Point thumbCenter = Project3D(0, CENTER_Y, 0, cx, cy, scale);
            if (thumbnail != null)
            {
                // Fits the thumbnail into a square of 0.42 times the shorter side while keeping
                // its aspect ratio: a 200 by 100 bitmap with imgSize 84 has ratio 2 and becomes an
                // 84 by 42 rect.
                double imgSize = Math.Min(w, h) * 0.42;
                double imgWidth = thumbnail.PixelWidth;
                double imgHeight = thumbnail.PixelHeight;

                double wImg, hImg;
                double imgRatio = imgWidth / imgHeight;
                if (imgRatio > 1.0)
                {
                    wImg = imgSize;
                    hImg = imgSize / imgRatio;
                }
                else
                {
                    hImg = imgSize;
                    wImg = imgSize * imgRatio;
                }

                var imgRect = new Rect(thumbCenter.X - wImg / 2, thumbCenter.Y - hImg / 2, wImg, hImg);
                dc.DrawImage(thumbnail, imgRect);

                var border = new Pen(new SolidColorBrush(Color.FromArgb(100, 100, 100, 160)), 1.5);
                border.Freeze();
                dc.DrawRectangle(null, border, imgRect);
            }

            // Spherical coordinates around the subject center: h = 0 and v = 0 put the camera
            // along +z, so at zoom 5 it sits at (0, 0.75, 1.6).
            double hRad = horizontalAngle * Math.PI / 180.0;
            double vRad = verticalAngle * Math.PI / 180.0;
            // Higher zoom moves the camera in: zoom 0 gives factor 1.4 and distance 2.24, zoom 10
            // gives 0.6 and distance 0.96.
            double zoomFactor = ZoomToDistanceFactor(zoom);
            double distance = BASE_DISTANCE * zoomFactor;

            double camX = distance * Math.Sin(hRad) * Math.Cos(vRad);
            double camY = distance * Math.Sin(vRad) + CENTER_Y;
            double camZ = distance * Math.Cos(hRad) * Math.Cos(vRad);
            Point camScreen = Project3D(camX, camY, camZ, cx, cy, scale);

            // The azimuth handle rides the ring at the camera's horizontal angle, independent of
            // elevation and zoom.
            double adX = AZIMUTH_RADIUS * Math.Sin(hRad);
            double adZ = AZIMUTH_RADIUS * Math.Cos(hRad);
            Point azScreen = Project3D(adX, 0.05, adZ, cx, cy, scale);

            // Uses the same parametrization as DrawElevationArc, so the handle sits on the drawn
            // arc for angles from -30 to 60.
            double epY = ELEVATION_RADIUS * Math.Sin(vRad) + CENTER_Y;
            double epZ = ELEVATION_RADIUS * Math.Cos(vRad);
            Point elScreen = Project3D(-0.8, epY, epZ, cx, cy, scale);

            var linePen = new Pen(new SolidColorBrush(LineColor), 1.5);
            linePen.Freeze();
            dc.DrawLine(linePen, camScreen, thumbCenter);

            // Screen direction from camera to subject; DrawCameraIcon turns the icon so its lens
            // points along it.
            double faceAngle = Math.Atan2(thumbCenter.Y - camScreen.Y, thumbCenter.X - camScreen.X);
            DrawCameraIcon(dc, camScreen.X, camScreen.Y, faceAngle);

            var azBrush = new SolidColorBrush(OrbitColor);
            azBrush.Freeze();
            dc.DrawEllipse(azBrush, null, azScreen, 8, 8);

            var elBrush = new SolidColorBrush(ArcColor);
            elBrush.Freeze();
            dc.DrawEllipse(elBrush, null, elScreen, 8, 8);

            var ft = new FormattedText(
                $"H: {horizontalAngle:F0}°  V: {verticalAngle:F0}°  Zoom: {zoom:F1}",
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Consolas"), 11,
                new SolidColorBrush(Color.FromArgb(150, 180, 180, 180)),
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new Point(8, 8));

            // Cached for hit testing in the mouse handlers; until the first render both hold (0,
            // 0).
            _azScreen = azScreen;
            _elScreen = elScreen;
        }

        /// <summary>
        /// Samples segments + 1 points, so the last one returns to angle 2π; the figure is also
        /// marked closed and unfilled, giving a gapless outline.
        /// </summary>
        private void DrawProjectedEllipse(DrawingContext dc, Pen pen, double radius, double y,
                                           double cx, double cy, double scale, int segments)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                for (int i = 0; i <= segments; i++)
                {
                    double angle = 2 * Math.PI * i / segments;
                    double px = radius * Math.Sin(angle);
                    double pz = radius * Math.Cos(angle);
                    Point screen = Project3D(px, y, pz, cx, cy, scale);

                    if (i == 0)
                        ctx.BeginFigure(screen, false, true);
                    else
                        ctx.LineTo(screen, true, false);
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }

        private void DrawElevationArc(DrawingContext dc, Pen pen, double cx, double cy, double scale)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                int segments = 32;
                for (int i = 0; i <= segments; i++)
                {
                    // Spans -30 to 60 degrees in 32 steps of 2.8125 degrees, the same range the
                    // vertical drag produces; the figure stays open because it is an arc.
                    double angle = (-30.0 + 90.0 * i / segments) * Math.PI / 180.0;
                    double py = ELEVATION_RADIUS * Math.Sin(angle) + CENTER_Y;
                    double pz = ELEVATION_RADIUS * Math.Cos(angle);
                    Point screen = Project3D(-0.8, py, pz, cx, cy, scale);

                    if (i == 0)
                        ctx.BeginFigure(screen, false, false);
                    else
                        ctx.LineTo(screen, true, false);
                }
            }
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }

        /// <summary>
        /// Puts the body center 14 pixels and the lens 5 pixels back from the camera point along
        /// faceAngle, so the lens sits between body and subject, and rotates the 12 by 9 body
        /// rectangle to match.
        /// </summary>
        private void DrawCameraIcon(DrawingContext dc, double sx, double sy, double faceAngle)
        {
            double cosF = Math.Cos(faceAngle);
            double sinF = Math.Sin(faceAngle);

            double cBoxX = sx - cosF * 14;
            double cBoxY = sy - sinF * 14;
            double bodyW = 12, bodyH = 9;
            var bodyBrush = new SolidColorBrush(Color.FromRgb(102, 153, 204));
            bodyBrush.Freeze();
            var bodyPen = new Pen(new SolidColorBrush(Color.FromRgb(85, 119, 170)), 1);
            bodyPen.Freeze();

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                double hw = bodyW / 2, hh = bodyH / 2;
                ctx.BeginFigure(RotPt(cBoxX, cBoxY, -hw, -hh, cosF, sinF), true, true);
                ctx.LineTo(RotPt(cBoxX, cBoxY, hw, -hh, cosF, sinF), true, false);
                ctx.LineTo(RotPt(cBoxX, cBoxY, hw, hh, cosF, sinF), true, false);
                ctx.LineTo(RotPt(cBoxX, cBoxY, -hw, hh, cosF, sinF), true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(bodyBrush, bodyPen, geo);

            double rcX = sx - cosF * 5, rcY = sy - sinF * 5;
            var lensBrush = new SolidColorBrush(Color.FromRgb(241, 196, 15));
            lensBrush.Freeze();
            dc.DrawEllipse(lensBrush, null, new Point(rcX, rcY), 4, 4);
        }

        /// <summary>
        /// Rotates the offset (dx, dy) by the angle whose cosine and sine are given, then adds the
        /// center; with cos 0 and sin 1 the offset (6, 0) becomes (0, 6).
        /// </summary>
        private Point RotPt(double cx, double cy, double dx, double dy, double cos, double sin)
        {
            return new Point(cx + dx * cos - dy * sin, cy + dx * sin + dy * cos);
        }

        /// <summary>
        /// Linear map: 1.4 at zoom 0, 1.0 at zoom 5, 0.6 at zoom 10.
        /// </summary>
        private double ZoomToDistanceFactor(double z)
        {
            return 1.4 - (z / 10.0) * 0.8;
        }

        /// <summary>
        /// Builds a text label behind a fixed prefix token: horizontal angle snapped to eight
        /// 45-degree directions, vertical to -30, 0, 30 or 60, and zoom to one of three distance
        /// words.
        /// </summary>
        private string GetAngleDescription()
        {
            double h = horizontalAngle;
            h = ((h %= 360.0) + 360.0) % 360.0;
            // The cast truncates before snapping; 350 snaps to 0 because the wrapped distance to 0
            // is 10, which beats 35 to 315, giving the front view.
            int hSnap = SnapToNearest((int)h, new[] { 0, 45, 90, 135, 180, 225, 270, 315 });
            int vSnap = SnapToNearest((int)verticalAngle, new[] { -30, 0, 30, 60 });

            string[] viewNames = { "front view", "front-right view", "right side view", "back-right view",
                                   "back view", "back-left view", "left side view", "front-left view" };
            // hSnap is a multiple of 45 from 0 to 315, so hSnap / 45 indexes the eight names in
            // order.
            string viewName = viewNames[hSnap / 45];

            string elevation;
            if (vSnap == -30) elevation = "low-angle shot";
            else if (vSnap == 0) elevation = "eye-level shot";
            else if (vSnap == 30) elevation = "elevated shot";
            else elevation = "high-angle shot";

            double dist = ZoomToDistanceFactor(zoom);
            // With 0.5 zoom steps, zoom 9 or more gives a factor of 0.68 or less and "close-up",
            // zoom 1 or less gives 1.32 or more and "wide shot", the rest "medium shot".
            string distStr = dist <= 0.7 ? "close-up" :
                            dist >= 1.3 ? "wide shot" :
                            "medium shot";

            return "<sks> " + viewName + " " + elevation + " " + distStr;
        }

        /// <summary>
        /// Picks the step nearest the value, measured the short way round a 360-degree circle; on a
        /// tie the earlier step wins because the comparison is strict.
        /// </summary>
        private int SnapToNearest(int value, int[] steps)
        {
            int best = steps[0];
            int minDiff = int.MaxValue;
            foreach (int step in steps)
            {
                int diff = Math.Abs(step - value);
                if (diff > 180) diff = 360 - diff;
                if (diff < minDiff)
                {
                    minDiff = diff;
                    best = step;
                }
            }
            return best;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point mouse = e.GetPosition(this);

            // Hit radius is 18 pixels around each cached handle; the azimuth handle is checked
            // first, so it wins where both overlap. Capturing the mouse keeps move and up events
            // arriving when the cursor leaves the control.
            if (Dist(mouse, _azScreen) < 18)
            {
                isDraggingH = true;
                CaptureMouse();
                e.Handled = true;
                return;
            }
            if (Dist(mouse, _elScreen) < 18)
            {
                isDraggingV = true;
                CaptureMouse();
                e.Handled = true;
                return;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point mouse = e.GetPosition(this);

            // Without a drag, the only effect is a hand cursor over either handle.
            if (!isDraggingH && !isDraggingV)
            {
                Cursor = (Dist(mouse, _azScreen) < 18 || Dist(mouse, _elScreen) < 18)
                    ? System.Windows.Input.Cursors.Hand
                    : System.Windows.Input.Cursors.Arrow;
                return;
            }

            double cx = ActualWidth * 0.48;
            double cy = ActualHeight * 0.48;
            double scale = Math.Min(ActualWidth, ActualHeight) * 0.22;

            if (isDraggingH)
            {
                // Inverts the projection by brute force: tests every whole degree for the
                // projected ring point closest to the cursor, so the result is always a whole
                // number from 0 to 359.
                double bestAngle = horizontalAngle;
                double bestDist = double.MaxValue;
                for (int i = 0; i < 360; i++)
                {
                    double angle = i * Math.PI / 180.0;
                    double px = AZIMUTH_RADIUS * Math.Sin(angle);
                    double pz = AZIMUTH_RADIUS * Math.Cos(angle);
                    Point sp = Project3D(px, 0.05, pz, cx, cy, scale);
                    double d = Dist(mouse, sp);
                    if (d < bestDist) { bestDist = d; bestAngle = i; }
                }
                horizontalAngle = bestAngle;
                InvalidateVisual();
                AngleChanged?.Invoke();
                e.Handled = true;
                return;
            }

            if (isDraggingV)
            {
                // Screen heights of the arc's ends at 60 degrees (top) and -30 degrees (bottom);
                // cursor Y maps linearly between them, so halfway gives ratio 0.5 and 15 degrees,
                // and positions past either end clamp to 60 or -30.
                Point topScreen = Project3D(-0.8, ELEVATION_RADIUS * Math.Sin(Math.PI / 3) + CENTER_Y, ELEVATION_RADIUS * Math.Cos(Math.PI / 3), cx, cy, scale);
                Point botScreen = Project3D(-0.8, ELEVATION_RADIUS * Math.Sin(-Math.PI / 6) + CENTER_Y, ELEVATION_RADIUS * Math.Cos(-Math.PI / 6), cx, cy, scale);
                double mouseY = mouse.Y;
                double ratio = 1.0 - (mouseY - topScreen.Y) / (botScreen.Y - topScreen.Y);
                ratio = Math.Max(0.0, Math.Min(1.0, ratio));
                double newV = -30.0 + ratio * 90.0;
                verticalAngle = newV;
                InvalidateVisual();
                AngleChanged?.Invoke();
                e.Handled = true;
                return;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (isDraggingH || isDraggingV)
            {
                isDraggingH = false;
                isDraggingV = false;
                ReleaseMouseCapture();
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves zoom by 0.5 whatever the size of Delta, clamped to [0, 10].
            zoom += e.Delta > 0 ? 0.5 : -0.5;
            zoom = Math.Max(0, Math.Min(10, zoom));
            InvalidateVisual();
            AngleChanged?.Invoke();
            e.Handled = true;
        }

        private Point _azScreen;
        private Point _elScreen;

        /// <summary>
        /// Euclidean distance in pixels, used by the handle hit tests and the ring search.
        /// </summary>
        private double Dist(Point a, Point b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>
        /// Cubic Bézier point in Bernstein form: t = 0 gives p0, t = 1 gives p3, and the four
        /// weights always sum to 1.
        /// </summary>
        private Point BezierPoint(Point p0, Point p1, Point p2, Point p3, double t)
        {
            double u = 1 - t;
            return new Point(
                u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
                u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y
            );
        }
    }
}
