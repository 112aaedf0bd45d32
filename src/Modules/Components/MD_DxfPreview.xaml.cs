/*
 * Previews a DXF drawing. On a worker thread it reads the file's text, parses the ENTITIES section
 * into line, arc, circle and polyline records, and computes their bounding box. It then draws them
 * all into one frozen StreamGeometry, shifted so the box's left edge is at x = 0 and with Y
 * flipped so the box's top is at y = 0. Back on the UI thread, a single black Path holding that
 * geometry goes into DxfCanvas, the canvas is sized to the box, and a fit-to-view is queued.
 * Panning and zooming only change the ScaleT and TranslateT values. Wheel zoom keeps the point
 * under the pointer fixed, and button zoom keeps the view centre fixed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using AIDesktopTools.Extends;
using AIDesktopTools.Modules;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_DxfPreview : UserControl
    {
        /// <summary>
        /// panStart is the pointer position in G_Root at button press, and panOrigin is the
        /// translation at that moment. During a drag the translation is always rebuilt as origin
        /// plus total pointer offset, so small moves never accumulate.
        /// </summary>
        private Point panOrigin, panStart;
        private bool isPanning;
        /// <summary>
        /// Raw file-unit bounds of the drawing currently shown. They are written only after a load
        /// passes the version check and produces a result.
        /// </summary>
        private double dxfMinX, dxfMinY, dxfMaxX, dxfMaxY;
        /// <summary>
        /// Incremented by every LoadDxf call; only the most recent call adds its drawing.
        /// </summary>
        private int loadVersion;

        public MD_DxfPreview()
        {
            InitializeComponent();
            Loaded += MD_DxfPreview_Loaded;
        }

        private void MD_DxfPreview_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again whenever the control re-enters the visual tree. This check
            // avoids replacing a drawing that is already on the canvas with the default one.
            if (DxfCanvas.Children.Count == 0)
            {
                // The default drawing is looked up in a "tools" folder under the application's
                // base directory. If it is absent, LoadDxf just leaves an empty canvas.
                string defaultDxfPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "dxf.dxf");
                LoadDxf(defaultDxfPath);
            }
        }

        /// <summary>
        /// Callers cannot await this method. The canvas is cleared and a new version is taken
        /// synchronously before the path check, so a null or missing path still empties the view
        /// and supersedes any load still running.
        /// </summary>
        public async void LoadDxf(string dxfPath)
        {
            DxfCanvas.Children.Clear();
            int version = ++loadVersion;
            if (string.IsNullOrEmpty(dxfPath) || !File.Exists(dxfPath))
                return;

            try
            {
                // Reading, parsing, bounds and geometry building all run on a pool thread, so a
                // large file does not block the UI. The lambda returns null or an anonymous result
                // object.
                var result = await Task.Run(() =>
                {
                    // The whole file is read as UTF-8 lines. DXF text alternates a group-code line
                    // with a value line, and every parser below steps through it in those pairs.
                    string[] lines = File.ReadAllLines(dxfPath, Encoding.UTF8);
                    List<DxfEntity> entities = ParseDxfEntities(lines);
                    // A file with no recognised or usable entities yields null, and the canvas
                    // stays empty.
                    if (entities.Count == 0)
                        return null;

                    // The bounds start at opposite extremes so that the first point expanded sets
                    // all four of them.
                    double minX = double.MaxValue, minY = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue;
                    foreach (var en in entities)
                        ExpandBoundsStatic(en, ref minX, ref minY, ref maxX, ref maxY);

                    double width = maxX - minX;
                    double height = maxY - minY;
                    // A degenerate box, for example a single vertical line from (5,0) to (5,10),
                    // has width 0. It is raised to 1 so the canvas size is positive and FitToView
                    // does not divide by zero.
                    if (width < 1e-6) width = 1;
                    if (height < 1e-6) height = 1;

                    var geo = new StreamGeometry();
                    using (StreamGeometryContext ctx = geo.Open())
                    {
                        foreach (var en in entities)
                            RenderEntityToContext(ctx, en, minX, minY, maxX, maxY);
                    }
                    // Freezing lets the geometry, which was created on a pool thread, be used by
                    // the Path on the UI thread. An unfrozen geometry would stay tied to the
                    // worker thread.
                    geo.Freeze();
                    // Width and Height are the clamped sizes used for the canvas. The Min and Max
                    // values are the raw bounds.
                    return new { Geometry = geo, Width = width, Height = height, MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY };
                });

                // A newer call has started meanwhile; its result is the one shown.
                if (version != loadVersion) return;

                if (result == null) return;

                dxfMinX = result.MinX;
                dxfMinY = result.MinY;
                dxfMaxX = result.MaxX;
                dxfMaxY = result.MaxY;

                System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
                {
                    Data = result.Geometry,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.0,
                    StrokeLineJoin = PenLineJoin.Round
                };
                DxfCanvas.Children.Add(path);
                // The canvas takes the drawing's size in file units, and FitToView divides the
                // available view size by these values.
                DxfCanvas.Width = result.Width;
                DxfCanvas.Height = result.Height;

                // Fitting is queued at Loaded priority so that a layout pass runs first and
                // G_Root's ActualWidth and ActualHeight are current. Without that, a
                // not-yet-measured control reports zero size and FitToView returns without change.
                Dispatcher.BeginInvoke(new Action(FitToView), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable file, is only written to trace output. The
                // canvas, already cleared, stays empty.
                Trace.WriteLine($"[MD_DxfPreview] LoadDxf error: {ex.Message}");
            }
        }

        #region DXF 数据模型

        /// <summary>
        /// The entity records hold raw file coordinates. The Y flip and the shift by minX/maxY
        /// happen only at render time.
        /// </summary>
        private abstract class DxfEntity { }

        private class DxfLine : DxfEntity
        {
            public double X1, Y1, X2, Y2;
        }

        private class DxfArc : DxfEntity
        {
            public double CenterX, CenterY, Radius, StartAngle, EndAngle;
            /// <summary>
            /// Z component of the arc's extrusion direction (group 230). It defaults to 1 so an arc
            /// without that code is drawn unmirrored.
            /// </summary>
            public double ExtrusionZ = 1.0;
        }

        /// <summary>
        /// Built from an old-style POLYLINE followed by separate VERTEX entities. The LWPOLYLINE
        /// form below lists its vertices inline instead.
        /// </summary>
        private class DxfPolylineEntity : DxfEntity
        {
            public List<Point> Points = new List<Point>();
            public bool Closed;
        }

        private class DxfLwPolyline : DxfEntity
        {
            public List<Point> Points = new List<Point>();
            public bool Closed;
        }

        private class DxfCircle : DxfEntity
        {
            public double CenterX, CenterY, Radius;
        }

        #endregion

        /// <summary>
        /// Scans for the four lines "0", "SECTION", "2", "ENTITIES", then reads entities until "0"
        /// followed by ENDSEC or EOF. Each entity parser is entered with i just past the type name
        /// and stops with i on the next "0" code, so this loop resumes at an entity boundary. If no
        /// header is found, the scan leaves i at lines.Length minus 3, and only those last lines
        /// are read.
        /// </summary>
        private List<DxfEntity> ParseDxfEntities(string[] lines)
        {
            var result = new List<DxfEntity>();
            int i = 0;
            // 查找 0 SECTION 2 ENTITIES 块
            for (; i + 3 < lines.Length; i++)
            {
                if (lines[i].Trim() == "0" && lines[i + 1].Trim() == "SECTION" &&
                    lines[i + 2].Trim() == "2" && lines[i + 3].Trim() == "ENTITIES")
                {
                    i += 4;
                    break;
                }
            }
            // Outside an entity, a line that is not the code "0" moves i on by one line, not a
            // pair. This lets the reader fall back into step if the pairing is off.
            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0")
                {
                    string type = lines[i + 1].Trim();
                    if (type == "ENDSEC" || type == "EOF") break;
                }
                if (code == "0" && i + 1 < lines.Length)
                {
                    string entityType = lines[i + 1].Trim();
                    i += 2;

                    // A parser that returns null (a polyline with fewer than two points) adds
                    // nothing, but it has still advanced i past that entity's codes.
                    DxfEntity? entity = null;
                    switch (entityType)
                    {
                        case "LINE":
                            var line = ParseLine(lines, ref i);
                            if (line != null) entity = line;
                            break;
                        case "ARC":
                            var arc = ParseArc(lines, ref i);
                            if (arc != null) entity = arc;
                            break;
                        case "CIRCLE":
                            var circle = ParseCircle(lines, ref i);
                            if (circle != null) entity = circle;
                            break;
                        case "LWPOLYLINE":
                            var poly = ParseLwPolyline(lines, ref i);
                            if (poly != null) entity = poly;
                            break;
                        case "POLYLINE":
                            var polyline = ParsePolyline(lines, ref i);
                            if (polyline != null) entity = polyline;
                            break;
                        default:
                            // Other types, such as TEXT or INSERT, are skipped up to the next "0"
                            // code. The continue goes back to the loop's ENDSEC/EOF check.
                            SkipToNextEntity(lines, ref i);
                            continue;
                    }
                    if (entity != null)
                        result.Add(entity);
                }
                else i++;
            }
            return result;
        }

        /// <summary>
        /// Steps over code/value pairs until a line reading "0", leaving i on that line. It also
        /// stops when fewer than two lines remain.
        /// </summary>
        private void SkipToNextEntity(string[] lines, ref int i)
        {
            while (i + 1 < lines.Length)
            {
                if (lines[i].Trim() == "0") break;
                i += 2;
            }
        }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same on systems that write decimals with a
        /// comma. Malformed or empty text yields 0 instead of throwing.
        /// </summary>
        private double ParseDouble(string s)
        {
            double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v);
            return v;
        }

        /// <summary>
        /// Codes 10/20 are the start point and 11/21 the end point. Any code not read stays 0 and
        /// other codes are ignored. This never returns null.
        /// </summary>
        private DxfLine? ParseLine(string[] lines, ref int i)
        {
            var entity = new DxfLine();
            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0") break;
                string val = lines[i + 1].Trim();
                switch (code)
                {
                    case "10": entity.X1 = ParseDouble(val); break;
                    case "20": entity.Y1 = ParseDouble(val); break;
                    case "11": entity.X2 = ParseDouble(val); break;
                    case "21": entity.Y2 = ParseDouble(val); break;
                }
                i += 2;
            }
            return entity;
        }

        /// <summary>
        /// Code 40 is the radius, 50/51 are the start and end angles in degrees, and 230 is the
        /// extrusion Z. A zero-radius arc is still returned.
        /// </summary>
        private DxfArc? ParseArc(string[] lines, ref int i)
        {
            var entity = new DxfArc();
            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0") break;
                string val = lines[i + 1].Trim();
                switch (code)
                {
                    case "10": entity.CenterX = ParseDouble(val); break;
                    case "20": entity.CenterY = ParseDouble(val); break;
                    case "40": entity.Radius = ParseDouble(val); break;
                    case "50": entity.StartAngle = ParseDouble(val); break;
                    case "51": entity.EndAngle = ParseDouble(val); break;
                    case "230": entity.ExtrusionZ = ParseDouble(val); break;
                }
                i += 2;
            }
            return entity;
        }

        /// <summary>
        /// Reads centre 10/20 and radius 40 up to the next "0" code. It never returns null, so a
        /// zero-radius circle is kept and only widens the bounds by its centre.
        /// </summary>
        private DxfCircle? ParseCircle(string[] lines, ref int i)
        {
            var entity = new DxfCircle();
            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0") break;
                string val = lines[i + 1].Trim();
                switch (code)
                {
                    case "10": entity.CenterX = ParseDouble(val); break;
                    case "20": entity.CenterY = ParseDouble(val); break;
                    case "40": entity.Radius = ParseDouble(val); break;
                }
                i += 2;
            }
            return entity;
        }

        /// <summary>
        /// Vertices come as repeated 10/20 pairs inside the entity. x is held until the following
        /// 20 completes the point, so a 20 with no pending 10 is dropped. Bit 1 of group 70 marks
        /// the shape closed, and fewer than two points returns null.
        /// </summary>
        private DxfLwPolyline? ParseLwPolyline(string[] lines, ref int i)
        {
            var entity = new DxfLwPolyline();
            double x = 0;
            bool hasX = false;
            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0") break;
                string val = lines[i + 1].Trim();
                switch (code)
                {
                    case "70":
                        int flags = 0;
                        // A non-numeric flag value parses as 0, leaving the polyline open.
                        int.TryParse(val, out flags);
                        entity.Closed = (flags & 1) != 0;
                        break;
                    case "10":
                        x = ParseDouble(val);
                        hasX = true;
                        break;
                    case "20":
                        double y = ParseDouble(val);
                        if (hasX)
                        {
                            entity.Points.Add(new Point(x, y));
                            // Clearing the pending flag stops one X value from pairing with a
                            // second 20.
                            hasX = false;
                        }
                        break;
                }
                i += 2;
            }
            return entity.Points.Count >= 2 ? entity : null;
        }

        /// <summary>
        /// Reads the closed flag (bit 1 of group 70) from the POLYLINE header codes and skips the
        /// rest, then reads consecutive VERTEX entities. A vertex
        /// missing 10 or 20 gets 0 for it. SEQEND and its codes are consumed so the outer loop
        /// resumes at the following entity. Fewer than two vertices returns null.
        /// </summary>
        private DxfPolylineEntity? ParsePolyline(string[] lines, ref int i)
        {
            var entity = new DxfPolylineEntity();
            // 跳过 POLYLINE 实体的标记和属性
            while (i + 1 < lines.Length)
            {
                string code = lines[i].Trim();
                if (code == "0") break;
                if (code == "70")
                {
                    int.TryParse(lines[i + 1].Trim(), out int flags);
                    entity.Closed = (flags & 1) != 0;
                }
                i += 2;
            }
            // 读取 VERTEX
            while (i + 1 < lines.Length && lines[i].Trim() == "0" && lines[i + 1].Trim() == "VERTEX")
            {
                i += 2;
                double x = 0, y = 0;
                while (i + 1 < lines.Length)
                {
                    string code = lines[i].Trim();
                    if (code == "0") break;
                    string val = lines[i + 1].Trim();
                    switch (code)
                    {
                        case "10": x = ParseDouble(val); break;
                        case "20": y = ParseDouble(val); break;
                    }
                    i += 2;
                }
                entity.Points.Add(new Point(x, y));
            }
            // 跳过 SEQEND
            if (i + 1 < lines.Length && lines[i].Trim() == "0" && lines[i + 1].Trim() == "SEQEND")
            {
                i += 2;
                while (i + 1 < lines.Length)
                {
                    if (lines[i].Trim() == "0") break;
                    i += 2;
                }
            }
            return entity.Points.Count >= 2 ? entity : null;
        }

        /// <summary>
        /// Arcs and circles add the full square around their circle, not only the swept part, so
        /// the box can be larger than what is drawn. An arc's centre X is negated for a negative
        /// extrusion Z, matching RenderArcToContext.
        /// </summary>
        private static void ExpandBoundsStatic(DxfEntity entity, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (entity is DxfLine line)
            {
                ExpandPointStatic(line.X1, line.Y1, ref minX, ref minY, ref maxX, ref maxY);
                ExpandPointStatic(line.X2, line.Y2, ref minX, ref minY, ref maxX, ref maxY);
            }
            else if (entity is DxfArc arc)
            {
                double arcCenterX = arc.ExtrusionZ < 0 ? -arc.CenterX : arc.CenterX;
                ExpandPointStatic(arcCenterX - arc.Radius, arc.CenterY - arc.Radius, ref minX, ref minY, ref maxX, ref maxY);
                ExpandPointStatic(arcCenterX + arc.Radius, arc.CenterY + arc.Radius, ref minX, ref minY, ref maxX, ref maxY);
            }
            else if (entity is DxfCircle circle)
            {
                ExpandPointStatic(circle.CenterX - circle.Radius, circle.CenterY - circle.Radius, ref minX, ref minY, ref maxX, ref maxY);
                ExpandPointStatic(circle.CenterX + circle.Radius, circle.CenterY + circle.Radius, ref minX, ref minY, ref maxX, ref maxY);
            }
            else if (entity is DxfPolylineEntity poly)
            {
                foreach (var p in poly.Points)
                    ExpandPointStatic(p.X, p.Y, ref minX, ref minY, ref maxX, ref maxY);
            }
            else if (entity is DxfLwPolyline lwPoly)
            {
                foreach (var p in lwPoly.Points)
                    ExpandPointStatic(p.X, p.Y, ref minX, ref minY, ref maxX, ref maxY);
            }
        }

        /// <summary>
        /// Each axis is compared independently, so one point can set both a minimum and a maximum,
        /// as the first point always does.
        /// </summary>
        private static void ExpandPointStatic(double x, double y, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (x < minX) minX = x;
            if (y < minY) minY = y;
            if (x > maxX) maxX = x;
            if (y > maxY) maxY = y;
        }

        /// <summary>
        /// Dispatches on the runtime type. Every renderer maps a file point (x, y) to (x - minX,
        /// maxY - y); for example, with minX 10 and maxY 50, file point (12, 40) becomes (2, 10),
        /// so a larger file Y appears higher. Other entity types draw nothing.
        /// </summary>
        private static void RenderEntityToContext(StreamGeometryContext ctx, DxfEntity entity, double minX, double minY, double maxX, double maxY)
        {
            if (entity is DxfLine line)
            {
                RenderLineToContext(ctx, line, minX, maxY);
            }
            else if (entity is DxfArc arc)
            {
                RenderArcToContext(ctx, arc, minX, maxY);
            }
            else if (entity is DxfCircle circle)
            {
                RenderCircleToContext(ctx, circle, minX, maxY);
            }
            else if (entity is DxfPolylineEntity poly)
            {
                RenderPolylineToContext(ctx, poly, minX, maxY);
            }
            else if (entity is DxfLwPolyline lwPoly)
            {
                RenderLwPolylineToContext(ctx, lwPoly, minX, maxY);
            }
        }

        /// <summary>
        /// Each line becomes its own open, unfilled figure, so separate lines are never joined.
        /// </summary>
        private static void RenderLineToContext(StreamGeometryContext ctx, DxfLine line, double minX, double maxY)
        {
            Point start = new Point(line.X1 - minX, maxY - line.Y1);
            Point end = new Point(line.X2 - minX, maxY - line.Y2);
            ctx.BeginFigure(start, isFilled: false, isClosed: false);
            ctx.LineTo(end, isStroked: true, isSmoothJoin: false);
        }

        /// <summary>
        /// Angles are in degrees, measured counterclockwise in file coordinates. With a negative
        /// extrusion Z, the centre X is negated and start and end become 180 minus end and start.
        /// </summary>
        private static void RenderArcToContext(StreamGeometryContext ctx, DxfArc arc, double minX, double maxY)
        {
            double startAngle = arc.StartAngle;
            double endAngle = arc.EndAngle;
            double centerX = arc.CenterX;
            if (arc.ExtrusionZ < 0)
            {
                startAngle = 180 - arc.EndAngle;
                endAngle = 180 - arc.StartAngle;
                centerX = -arc.CenterX;
            }

            // Example: a start of 350 and an end of 10 give a sweep of -340, which becomes 20, so
            // the arc crosses 0 degrees. Equal start and end angles give 360.
            startAngle = NormalizeAngleStatic(startAngle);
            endAngle = NormalizeAngleStatic(endAngle);
            double sweepAngle = endAngle - startAngle;
            if (sweepAngle <= 0) sweepAngle += 360;

            double startRad = startAngle * Math.PI / 180.0;
            // The end angle is taken as start plus sweep so it agrees with the normalised sweep.
            // Cosine and sine yield the same end point as the raw end angle.
            double endRad = (startAngle + sweepAngle) * Math.PI / 180.0;

            double startX = centerX + arc.Radius * Math.Cos(startRad);
            double startY = arc.CenterY + arc.Radius * Math.Sin(startRad);
            double endX = centerX + arc.Radius * Math.Cos(endRad);
            double endY = arc.CenterY + arc.Radius * Math.Sin(endRad);

            Point start = new Point(startX - minX, maxY - startY);
            Point end = new Point(endX - minX, maxY - endY);

            ctx.BeginFigure(start, isFilled: false, isClosed: false);
            // ArcTo picks among candidate arcs through the two endpoints: isLargeArc selects
            // sweeps over 180. Counterclockwise is used because the Y flip keeps the picture
            // upright, so the file's counterclockwise sweep stays counterclockwise on screen.
            ctx.ArcTo(end, new Size(arc.Radius, arc.Radius), 0, sweepAngle > 180, SweepDirection.Counterclockwise, true, false);
        }

        /// <summary>
        /// Drawn as two half-circle arcs, top to bottom and bottom back to top, because a single
        /// ArcTo whose end point equals its start point draws nothing.
        /// </summary>
        private static void RenderCircleToContext(StreamGeometryContext ctx, DxfCircle circle, double minX, double maxY)
        {
            double cx = circle.CenterX - minX;
            double cy = maxY - circle.CenterY;
            double r = circle.Radius;
            Point top = new Point(cx, cy - r);
            Point bottom = new Point(cx, cy + r);
            ctx.BeginFigure(top, isFilled: false, isClosed: true);
            ctx.ArcTo(bottom, new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
            ctx.ArcTo(top, new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
        }

        /// <summary>
        /// Consecutive vertices are joined by straight segments. When Closed is set, the figure is
        /// closed so the last vertex connects back to the first.
        /// </summary>
        private static void RenderPolylineToContext(StreamGeometryContext ctx, DxfPolylineEntity polyline, double minX, double maxY)
        {
            if (polyline.Points.Count < 2) return;
            Point start = new Point(polyline.Points[0].X - minX, maxY - polyline.Points[0].Y);
            ctx.BeginFigure(start, isFilled: false, isClosed: polyline.Closed);
            for (int j = 1; j < polyline.Points.Count; j++)
            {
                Point p = new Point(polyline.Points[j].X - minX, maxY - polyline.Points[j].Y);
                ctx.LineTo(p, isStroked: true, isSmoothJoin: false);
            }
        }

        /// <summary>
        /// Same mapping and joining as RenderPolylineToContext, applied to inline LWPOLYLINE
        /// vertices.
        /// </summary>
        private static void RenderLwPolylineToContext(StreamGeometryContext ctx, DxfLwPolyline lwpoly, double minX, double maxY)
        {
            if (lwpoly.Points.Count < 2) return;
            Point start = new Point(lwpoly.Points[0].X - minX, maxY - lwpoly.Points[0].Y);
            ctx.BeginFigure(start, isFilled: false, isClosed: lwpoly.Closed);
            for (int j = 1; j < lwpoly.Points.Count; j++)
            {
                Point p = new Point(lwpoly.Points[j].X - minX, maxY - lwpoly.Points[j].Y);
                ctx.LineTo(p, isStroked: true, isSmoothJoin: false);
            }
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so -30 % 360 is -30, which becomes 330. Likewise
        /// 725 becomes 5, and every result lies in [0, 360).
        /// </summary>
        private static double NormalizeAngleStatic(double angle)
        {
            angle = angle % 360;
            if (angle < 0) angle += 360;
            return angle;
        }

        /// <summary>
        /// Applies one uniform scale so the canvas fits G_Root with a 10% margin, then centres it.
        /// Example: a view of 800x600 and a canvas of 400x100 give scales 2 and 6, so scale is 1.8;
        /// the scaled size is 720x180 and the translation is (40, 210). It does nothing while
        /// either size is not positive.
        /// </summary>
        private void FitToView()
        {
            double viewW = G_Root.ActualWidth;
            double viewH = G_Root.ActualHeight;
            if (viewW <= 0 || viewH <= 0 || DxfCanvas.Width <= 0 || DxfCanvas.Height <= 0)
                return;

            double scaleX = viewW / DxfCanvas.Width;
            double scaleY = viewH / DxfCanvas.Height;
            double scale = Math.Min(scaleX, scaleY) * 0.9;
            ScaleT.ScaleX = scale;
            ScaleT.ScaleY = scale;

            double scaledW = DxfCanvas.Width * scale;
            double scaledH = DxfCanvas.Height * scale;
            TranslateT.X = (viewW - scaledW) / 2;
            TranslateT.Y = (viewH - scaledH) / 2;
        }

        /// <summary>
        /// Each wheel notch multiplies or divides the scale by 1.15, clamped to [0.01, 100], and
        /// the translation is adjusted around the pointer.
        /// </summary>
        private void DxfCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            double zoomFactor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
            Point mousePos = e.GetPosition(G_Root);
            double oldScale = ScaleT.ScaleX;
            double newScale = oldScale * zoomFactor;
            if (newScale < 0.01) newScale = 0.01;
            if (newScale > 100) newScale = 100;
            // The ratio comes from the clamped scale, so at a limit the ratio is 1 and the
            // translation does not move.
            double ratio = newScale / oldScale;
            // Example: pointer X 100, TranslateT.X 0 and ratio 1.15 give -15, so the distance from
            // the pointer to the translated origin grows by the same ratio as the scale.
            TranslateT.X = mousePos.X - (mousePos.X - TranslateT.X) * ratio;
            TranslateT.Y = mousePos.Y - (mousePos.Y - TranslateT.Y) * ratio;
            ScaleT.ScaleX = newScale;
            ScaleT.ScaleY = newScale;
            // Marking the event handled keeps enclosing elements from also acting on this wheel
            // turn.
            e.Handled = true;
        }

        /// <summary>
        /// Capturing the mouse keeps MouseMove and button-up events coming to the canvas even after
        /// the pointer leaves it, so a drag always ends cleanly.
        /// </summary>
        private void DxfCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isPanning = true;
            panStart = e.GetPosition(G_Root);
            panOrigin = new Point(TranslateT.X, TranslateT.Y);
            DxfCanvas.CaptureMouse();
            DxfCanvas.Cursor = Cursors.Hand;
            e.Handled = true;
        }

        private void DxfCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isPanning) return;
            // Measured against G_Root, like panStart, so the difference is the pointer's movement
            // since the press.
            Point cur = e.GetPosition(G_Root);
            TranslateT.X = panOrigin.X + (cur.X - panStart.X);
            TranslateT.Y = panOrigin.Y + (cur.Y - panStart.Y);
        }

        private void DxfCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A button-up with no drag in progress is ignored.
            if (!isPanning) return;
            isPanning = false;
            DxfCanvas.ReleaseMouseCapture();
            DxfCanvas.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// These handlers take MouseButtonEventArgs, so they are attached to mouse-button events.
        /// Each click zooms by 1.3 about the view centre.
        /// </summary>
        private void Btn_ZoomIn_Click(object sender, MouseButtonEventArgs e) { ZoomByFactor(1.3); e.Handled = true; }
        private void Btn_ZoomOut_Click(object sender, MouseButtonEventArgs e) { ZoomByFactor(1.0/1.3); e.Handled = true; }
        private void Btn_FitView_Click(object sender, MouseButtonEventArgs e) { FitToView(); e.Handled = true; }

        /// <summary>
        /// Like the wheel zoom, but anchored at G_Root's centre, with the same [0.01, 100] clamp.
        /// If the clamp leaves the scale unchanged, the ratio is 1 and nothing moves.
        /// </summary>
        private void ZoomByFactor(double factor)
        {
            double viewW = G_Root.ActualWidth;
            double viewH = G_Root.ActualHeight;
            double cx = viewW / 2.0;
            double cy = viewH / 2.0;

            double oldScale = ScaleT.ScaleX;
            double newScale = oldScale * factor;
            if (newScale < 0.01) newScale = 0.01;
            if (newScale > 100) newScale = 100;
            double ratio = newScale / oldScale;

            TranslateT.X = cx - (cx - TranslateT.X) * ratio;
            TranslateT.Y = cy - (cy - TranslateT.Y) * ratio;
            ScaleT.ScaleX = newScale;
            ScaleT.ScaleY = newScale;
        }
    }
}
