// Stand-in for Microsoft.SqlServer.Types.SqlGeometry, whose served package stops on Linux:
// the members that the project and the SQL Server stand-in call, on NetTopologySuite.
// Text is SQL Server's WKT: "x y [z|NULL [m]]" with no Z/M tag.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Utilities;

namespace Microsoft.SqlServer.Types
{
    [Serializable]
    public sealed class SqlGeometry : INullable
    {
        private static readonly GeometryFactory Factory = new GeometryFactory();

        private readonly Geometry geometry;
        private readonly int srid;

        private SqlGeometry(Geometry geometry, int srid)
        {
            this.geometry = geometry;
            this.srid = srid;
        }

        public static SqlGeometry Null
        {
            get { return new SqlGeometry(null, 0); }
        }

        public bool IsNull
        {
            get { return geometry == null; }
        }

        public SqlInt32 STSrid
        {
            get { return IsNull ? SqlInt32.Null : new SqlInt32(srid); }
        }

        public static SqlGeometry STGeomFromText(SqlChars geometryTaggedText, int srid)
        {
            var reader = new WktReader(new string(geometryTaggedText.Value));
            Geometry parsed = reader.ReadGeometry();
            reader.ExpectEnd();
            return new SqlGeometry(parsed, srid);
        }

        public SqlDouble STX
        {
            get { return PointOrdinate(c => c.X); }
        }

        public SqlDouble STY
        {
            get { return PointOrdinate(c => c.Y); }
        }

        public SqlDouble M
        {
            get { return PointOrdinate(c => c.M); }
        }

        public SqlInt32 STNumPoints()
        {
            return IsNull ? SqlInt32.Null : new SqlInt32(geometry.NumPoints);
        }

        // 1-based, as SQL Server counts
        public SqlGeometry STPointN(int n)
        {
            if (IsNull || n < 1 || n > geometry.NumPoints)
                return Null;
            return new SqlGeometry(Factory.CreatePoint(geometry.Coordinates[n - 1].Copy()), srid);
        }

        public SqlBoolean STIntersects(SqlGeometry other)
        {
            return Relate(other, (a, b) => a.Intersects(b));
        }

        public SqlBoolean STContains(SqlGeometry other)
        {
            return Relate(other, (a, b) => a.Contains(b));
        }

        public SqlBoolean STOverlaps(SqlGeometry other)
        {
            return Relate(other, (a, b) => a.Overlaps(b));
        }

        public SqlGeometry MakeValid()
        {
            if (IsNull || geometry.IsValid)
                return this;
            return new SqlGeometry(GeometryFixer.Fix(geometry), srid);
        }

        public SqlDouble STLength()
        {
            return IsNull ? SqlDouble.Null : new SqlDouble(geometry.Length);
        }

        public SqlChars AsTextZM()
        {
            return IsNull ? SqlChars.Null : new SqlChars(ToString().ToCharArray());
        }

        public override string ToString()
        {
            if (IsNull)
                return "Null";
            var text = new StringBuilder();
            WriteGeometry(text, geometry);
            return text.ToString();
        }

        private SqlDouble PointOrdinate(Func<Coordinate, double> ordinate)
        {
            if (IsNull || !(geometry is Point) || geometry.IsEmpty)
                return SqlDouble.Null;
            double value = ordinate(geometry.Coordinate);
            return double.IsNaN(value) ? SqlDouble.Null : new SqlDouble(value);
        }

        private SqlBoolean Relate(SqlGeometry other, Func<Geometry, Geometry, bool> predicate)
        {
            // SQL Server answers NULL where either side is NULL or the SRIDs differ
            if (IsNull || other == null || other.IsNull || srid != other.srid)
                return SqlBoolean.Null;
            return new SqlBoolean(predicate(geometry, other.geometry));
        }

        private static void WriteGeometry(StringBuilder text, Geometry g)
        {
            text.Append(g.GeometryType.ToUpperInvariant());
            if (g.IsEmpty)
            {
                text.Append(" EMPTY");
                return;
            }
            text.Append(" ");
            WriteBody(text, g);
        }

        private static void WriteBody(StringBuilder text, Geometry g)
        {
            if (g is Point)
            {
                WriteCoordinates(text, g.Coordinates);
            }
            else if (g is LineString)
            {
                WriteCoordinates(text, g.Coordinates);
            }
            else if (g is Polygon polygon)
            {
                text.Append("(");
                WriteCoordinates(text, polygon.ExteriorRing.Coordinates);
                foreach (var hole in polygon.InteriorRings)
                {
                    text.Append(", ");
                    WriteCoordinates(text, hole.Coordinates);
                }
                text.Append(")");
            }
            else
            {
                // multi geometries list their parts' bodies, a collection its parts' full text
                bool collection = g.GetType() == typeof(GeometryCollection);
                text.Append("(");
                for (int i = 0; i < g.NumGeometries; i++)
                {
                    if (i > 0)
                        text.Append(", ");
                    if (collection)
                        WriteGeometry(text, g.GetGeometryN(i));
                    else
                        WriteBody(text, g.GetGeometryN(i));
                }
                text.Append(")");
            }
        }

        private static void WriteCoordinates(StringBuilder text, Coordinate[] coordinates)
        {
            text.Append("(");
            text.Append(string.Join(", ", coordinates.Select(FormatCoordinate)));
            text.Append(")");
        }

        private static string FormatCoordinate(Coordinate c)
        {
            string result = Number(c.X) + " " + Number(c.Y);
            bool hasM = !double.IsNaN(c.M);
            if (!double.IsNaN(c.Z) || hasM)
                result += " " + (double.IsNaN(c.Z) ? "NULL" : Number(c.Z));
            if (hasM)
                result += " " + Number(c.M);
            return result;
        }

        private static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        // reads SQL Server's WKT into NetTopologySuite geometries keeping Z and M
        private sealed class WktReader
        {
            private readonly string text;
            private int position;

            public WktReader(string text)
            {
                this.text = text;
            }

            public Geometry ReadGeometry()
            {
                string type = ReadWord().ToUpperInvariant();
                string next = PeekWord().ToUpperInvariant();
                if (next == "Z" || next == "M" || next == "ZM")
                    ReadWord();
                if (PeekWord().ToUpperInvariant() == "EMPTY")
                {
                    ReadWord();
                    return EmptyOf(type);
                }
                switch (type)
                {
                    case "POINT":
                        return Factory.CreatePoint(ReadCoordinates()[0]);
                    case "LINESTRING":
                        return Factory.CreateLineString(ReadCoordinates());
                    case "POLYGON":
                        return ReadPolygon();
                    case "MULTIPOINT":
                        return Factory.CreateMultiPoint(ReadList(() => Peek() == '('
                            ? Factory.CreatePoint(ReadCoordinates()[0])
                            : Factory.CreatePoint(ReadCoordinate())).ToArray());
                    case "MULTILINESTRING":
                        return Factory.CreateMultiLineString(ReadList(() => Factory.CreateLineString(ReadCoordinates())).ToArray());
                    case "MULTIPOLYGON":
                        return Factory.CreateMultiPolygon(ReadList(ReadPolygon).ToArray());
                    case "GEOMETRYCOLLECTION":
                        return Factory.CreateGeometryCollection(ReadList(ReadGeometry).ToArray());
                    // SQL Server also reads CIRCULARSTRING, COMPOUNDCURVE and CURVEPOLYGON, but
                    // here they end in the FormatException below.
                    default:
                        throw new FormatException("Unknown geometry type in WKT: " + type);
                }
            }

            public void ExpectEnd()
            {
                SkipSpaces();
                if (position < text.Length)
                    throw new FormatException("Unexpected text in WKT at " + position + ": " + text);
            }

            private static Geometry EmptyOf(string type)
            {
                switch (type)
                {
                    case "POINT": return Factory.CreatePoint();
                    case "LINESTRING": return Factory.CreateLineString();
                    case "POLYGON": return Factory.CreatePolygon();
                    case "MULTIPOINT": return Factory.CreateMultiPoint();
                    case "MULTILINESTRING": return Factory.CreateMultiLineString();
                    case "MULTIPOLYGON": return Factory.CreateMultiPolygon();
                    // An unrecognised tag followed by EMPTY gives an empty GEOMETRYCOLLECTION here
                    // instead of the error SQL Server raises.
                    default: return Factory.CreateGeometryCollection();
                }
            }

            private Polygon ReadPolygon()
            {
                var rings = ReadList(() => Factory.CreateLinearRing(ReadCoordinates()));
                return Factory.CreatePolygon(rings[0], rings.Skip(1).ToArray());
            }

            private List<T> ReadList<T>(Func<T> readItem)
            {
                var items = new List<T>();
                Expect('(');
                do
                {
                    items.Add(readItem());
                }
                while (TryRead(','));
                Expect(')');
                return items;
            }

            private Coordinate[] ReadCoordinates()
            {
                return ReadList(ReadCoordinate).ToArray();
            }

            private Coordinate ReadCoordinate()
            {
                var values = new List<double>();
                while (true)
                {
                    SkipSpaces();
                    if (position >= text.Length || text[position] == ',' || text[position] == ')')
                        break;
                    string word = ReadWord();
                    values.Add(word.ToUpperInvariant() == "NULL"
                        ? double.NaN
                        : double.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture));
                }
                if (values.Count < 2 || values.Count > 4)
                    throw new FormatException("A WKT point needs 2 to 4 ordinates: " + text);
                return new CoordinateZM(values[0], values[1],
                    values.Count > 2 ? values[2] : double.NaN,
                    values.Count > 3 ? values[3] : double.NaN);
            }

            private void SkipSpaces()
            {
                while (position < text.Length && char.IsWhiteSpace(text[position]))
                    position++;
            }

            private char Peek()
            {
                SkipSpaces();
                return position < text.Length ? text[position] : '\0';
            }

            private bool TryRead(char c)
            {
                if (Peek() != c)
                    return false;
                position++;
                return true;
            }

            private void Expect(char c)
            {
                if (!TryRead(c))
                    throw new FormatException("'" + c + "' expected in WKT at " + position + ": " + text);
            }

            private string PeekWord()
            {
                int start = position;
                string word = ReadWord();
                position = start;
                return word;
            }

            private string ReadWord()
            {
                SkipSpaces();
                int start = position;
                while (position < text.Length && !char.IsWhiteSpace(text[position])
                       && text[position] != '(' && text[position] != ')' && text[position] != ',')
                    position++;
                return text.Substring(start, position - start);
            }
        }
    }
}
