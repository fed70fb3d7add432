// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), over an in-memory workbook:
// a worksheet's custom properties and its shapes (charts and pictures).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed class ExcelCustomProperties : CustomProperties
    {
        private readonly List<ExcelCustomProperty> _list = new List<ExcelCustomProperty>();

        public CustomProperty Add(string Name, object Value)
        {
            var p = new ExcelCustomProperty { Name = Name, Value = Value };
            _list.Add(p);
            return p;
        }

        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    public sealed class ExcelCustomProperty : CustomProperty
    {
        public string Name { get; set; }
        public dynamic Value { get; set; }
    }

    public sealed class ExcelShapes : Shapes
    {
        private readonly ExcelWorksheet _sheet;
        internal readonly List<ExcelShape> List = new List<ExcelShape>();
        private int _made;

        internal ExcelShapes(ExcelWorksheet sheet) { _sheet = sheet; }

        private static float Points(object value, float standard) => A1.IsMissing(value) ? standard : Convert.ToSingle(value);

        /// <summary>A chart of the given type (clustered columns by default), 360 by 216 points unless told.</summary>
        public Shape AddChart(object XlChartType = null, object Left = null, object Top = null, object Width = null, object Height = null)
        {
            var type = A1.IsMissing(XlChartType) ? Microsoft.Office.Interop.Excel.XlChartType.xlColumnClustered
                : (XlChartType)Convert.ToInt32(XlChartType);
            var shape = new ExcelShape("Chart " + ++_made, Points(Left, 0), Points(Top, 0), Points(Width, 360), Points(Height, 216))
            {
                ChartPart = new ExcelChart(type)
            };
            List.Add(shape);
            return shape;
        }

        /// <summary>
        /// A picture from a file: saved with the document (its bytes copied in) and/or linked to the file.
        /// Width or Height -1 keeps the image's own size.
        /// </summary>
        public Shape AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument,
            float Left, float Top, float Width = -1, float Height = -1)
        {
            if (LinkToFile == MsoTriState.msoFalse && SaveWithDocument == MsoTriState.msoFalse)
                throw A1.Fail("The picture must be linked to its file or saved with the document.");
            if (!File.Exists(Filename)) throw A1.Fail("The specified file wasn't found.");
            if (Width < 0 || Height < 0)
            {
                using (var image = System.Drawing.Image.FromFile(Filename))
                {
                    if (Width < 0) Width = image.Width * 72f / image.HorizontalResolution;
                    if (Height < 0) Height = image.Height * 72f / image.VerticalResolution;
                }
            }
            var shape = new ExcelShape("Picture " + ++_made, Left, Top, Width, Height)
            {
                LinkedFile = LinkToFile == MsoTriState.msoTrue ? Filename : null,
                Picture = SaveWithDocument == MsoTriState.msoTrue ? File.ReadAllBytes(Filename) : null
            };
            List.Add(shape);
            return shape;
        }
    }

    public sealed class ExcelShape : Shape
    {
        internal ExcelShape(string name, float left, float top, float width, float height)
        {
            Name = name;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        internal string Name { get; }
        internal float Left { get; }
        internal float Top { get; }
        internal float Width { get; }
        internal float Height { get; }
        internal ExcelChart ChartPart;
        internal string LinkedFile;
        internal byte[] Picture;

        public Chart Chart => ChartPart ?? throw A1.Fail("This member can only be accessed for a chart object.");
    }

    public sealed class ExcelChart : Chart
    {
        internal readonly XlChartType ChartType;
        internal ExcelRange Source;
        private readonly ExcelChartTitle _title = new ExcelChartTitle();
        private bool _hasTitle;

        internal ExcelChart(XlChartType type) { ChartType = type; }

        /// <summary>Without PlotBy, a block taller than it is wide is plotted by columns, otherwise by rows.</summary>
        public void SetSourceData(Range Source, object PlotBy = null)
        {
            this.Source = Source as ExcelRange ?? throw A1.Fail("SetSourceData method of Chart class failed");
            this.PlotBy = A1.IsMissing(PlotBy) ? (this.Source.A.Rows > this.Source.A.Cols ? XlRowCol.xlColumns : XlRowCol.xlRows) : PlotBy;
        }

        public dynamic PlotBy { get; set; }

        public bool HasTitle
        {
            get => _hasTitle;
            set { _hasTitle = value; if (!value) _title.Text = null; }
        }

        public ChartTitle ChartTitle => _hasTitle ? _title : throw A1.Fail("Unable to get the ChartTitle property of the Chart class");
    }

    public sealed class ExcelChartTitle : ChartTitle
    {
        public string Text { get; set; }
    }
}
