// Stand-in for netDxf (not served by any registry): only the members AIDesktopTools uses.
// Save writes an ASCII DXF (AutoCAD R12, AC1009): HEADER, ENTITIES with one POLYLINE/VERTEX/SEQEND per LwPolyline, EOF.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using netDxf.Entities;

namespace netDxf
{
    public class DxfDocument
    {
        readonly List<EntityObject> entities = new List<EntityObject>();

        public void AddEntity(EntityObject entity) => entities.Add(entity);

        public bool Save(string file)
        {
            var w = new DxfWriter();
            w.Pair(0, "SECTION").Pair(2, "HEADER").Pair(9, "$ACADVER").Pair(1, "AC1009").Pair(0, "ENDSEC");
            w.Pair(0, "SECTION").Pair(2, "ENTITIES");
            foreach (var e in entities) e.Write(w);
            w.Pair(0, "ENDSEC").Pair(0, "EOF");
            File.WriteAllText(file, w.ToString(), Encoding.ASCII);
            return true;
        }
    }

    class DxfWriter
    {
        readonly StringBuilder sb = new StringBuilder();
        public DxfWriter Pair(int code, string value) { sb.Append(code.ToString().PadLeft(3)).Append("\r\n").Append(value).Append("\r\n"); return this; }
        public DxfWriter Pair(int code, double value) => Pair(code, value.ToString("0.0###############", CultureInfo.InvariantCulture));
        public override string ToString() => sb.ToString();
    }
}

namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        internal const string Layer = "0";
        internal abstract void Write(DxfWriter w);
    }

    public class LwPolylineVertex
    {
        public LwPolylineVertex(double x, double y) { X = x; Y = y; }
        internal double X { get; }
        internal double Y { get; }
    }

    public class LwPolyline : EntityObject
    {
        public LwPolyline(IEnumerable<LwPolylineVertex> vertexes, bool isClosed)
        {
            Vertexes = new List<LwPolylineVertex>(vertexes);
            IsClosed = isClosed;
        }
        internal List<LwPolylineVertex> Vertexes { get; }
        internal bool IsClosed { get; }

        /// <summary>
        /// Emits an R12 POLYLINE followed by one VERTEX record per point, whereas netDxf writes an
        /// LwPolyline as a single LWPOLYLINE entity; group 66 set to 1 says vertices follow, and
        /// group 70 set to 1 closes the outline.
        /// </summary>
        internal override void Write(DxfWriter w)
        {
            w.Pair(0, "POLYLINE").Pair(8, Layer).Pair(66, "1").Pair(10, 0d).Pair(20, 0d).Pair(30, 0d).Pair(70, IsClosed ? "1" : "0");
            foreach (var v in Vertexes)
                w.Pair(0, "VERTEX").Pair(8, Layer).Pair(10, v.X).Pair(20, v.Y).Pair(30, 0d);
            w.Pair(0, "SEQEND").Pair(8, Layer);
        }
    }
}
