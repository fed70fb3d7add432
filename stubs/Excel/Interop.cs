// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), over an in-memory workbook:
// the interfaces, delegates and enums the add-in uses, with only the members it calls. The objects
// behind them are the ExcelStandIn classes. Variant results are dynamic, as with embedded interop
// types; COM indexed properties (Range[..], Resize[..], Address[..]) are properties whose type has an indexer.
using System;
using System.Collections;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);

    public interface Application
    {
        dynamic ActiveSheet { get; }
        Workbook ActiveWorkbook { get; }
        Range ActiveCell { get; }
        dynamic Selection { get; }
        Workbooks Workbooks { get; }
        Sheets Worksheets { get; }
        RangeIndexer Range { get; }
        Range get_Range(object Cell1, object Cell2 = null);
        Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null,
            object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null,
            object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null,
            object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null,
            object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null,
            object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null);
        bool DisplayAlerts { get; set; }
        bool ScreenUpdating { get; set; }
        event AppEvents_SheetChangeEventHandler SheetChange;
        event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
    }

    public interface Workbooks : IEnumerable
    {
        Workbook Add(object Template = null);
        int Count { get; }
    }

    public interface Workbook
    {
        string Name { get; }
        Sheets Sheets { get; }
        Sheets Worksheets { get; }
        dynamic ActiveSheet { get; }
    }

    public interface Sheets : IEnumerable
    {
        dynamic Add(object Before = null, object After = null, object Count = null, object Type = null);
        dynamic this[object Index] { get; }
    }

    public interface Worksheet
    {
        string Name { get; set; }
        Range Cells { get; }
        Range Rows { get; }
        Range Columns { get; }
        Range UsedRange { get; }
        RangeIndexer Range { get; }
        Range get_Range(object Cell1, object Cell2 = null);
        CustomProperties CustomProperties { get; }
        Shapes Shapes { get; }
        void Activate();
        void Delete();
        void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
            object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null,
            object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null,
            object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null);
        void Unprotect(object Password = null);
    }

    public interface Range : IEnumerable
    {
        dynamic this[object RowIndex, object ColumnIndex = null] { get; set; }
        Worksheet Worksheet { get; }
        Range Cells { get; }
        Range Rows { get; }
        Range Columns { get; }
        Range EntireRow { get; }
        Range EntireColumn { get; }
        Range CurrentRegion { get; }
        int Count { get; }
        dynamic CountLarge { get; }
        int Row { get; }
        int Column { get; }
        dynamic Left { get; }
        dynamic Top { get; }
        dynamic Width { get; }
        dynamic Value2 { get; set; }
        dynamic get_Value(object RangeValueDataType = null);
        dynamic Formula { get; set; }
        AddressIndexer Address { get; }
        string get_Address(object RowAbsolute = null, object ColumnAbsolute = null,
            XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null);
        RangeIndexer Resize { get; }
        Range get_Resize(object RowSize = null, object ColumnSize = null);
        Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
            XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null,
            object SearchFormat = null);
        dynamic Select();
        dynamic Insert(object Shift = null, object CopyOrigin = null);
        dynamic Delete(object Shift = null);
        dynamic Clear();
        dynamic ClearContents();
        dynamic AutoFit();
        dynamic AutoFill(Range Destination, XlAutoFillType Type = XlAutoFillType.xlFillDefault);
        Font Font { get; }
        Interior Interior { get; }
        Borders Borders { get; }
        dynamic BorderAround2(object LineStyle = null, XlBorderWeight Weight = XlBorderWeight.xlThin,
            XlColorIndex ColorIndex = XlColorIndex.xlColorIndexAutomatic, object Color = null, object ThemeColor = null);
        dynamic NumberFormat { get; set; }
        dynamic HorizontalAlignment { get; set; }
        dynamic WrapText { get; set; }
        dynamic Locked { get; set; }
        void Merge(object Across = null);
        void UnMerge();
    }

    public interface Font
    {
        dynamic Bold { get; set; }
        dynamic Italic { get; set; }
        dynamic Size { get; set; }
        dynamic Name { get; set; }
        dynamic Color { get; set; }
    }

    public interface Interior
    {
        dynamic Color { get; set; }
        dynamic ColorIndex { get; set; }
    }

    public interface Borders
    {
        Border this[XlBordersIndex Index] { get; }
        dynamic LineStyle { get; set; }
        dynamic Weight { get; set; }
    }

    public interface Border
    {
        dynamic LineStyle { get; set; }
        dynamic Weight { get; set; }
    }

    public interface CustomProperties : IEnumerable
    {
        CustomProperty Add(string Name, object Value);
    }

    public interface CustomProperty
    {
        string Name { get; set; }
        dynamic Value { get; set; }
    }

    public interface Shapes
    {
        Shape AddChart(object XlChartType = null, object Left = null, object Top = null, object Width = null, object Height = null);
        Shape AddPicture(string Filename, Microsoft.Office.Core.MsoTriState LinkToFile, Microsoft.Office.Core.MsoTriState SaveWithDocument,
            float Left, float Top, float Width = -1, float Height = -1);
    }

    public interface Shape
    {
        Chart Chart { get; }
    }

    public interface Chart
    {
        void SetSourceData(Range Source, object PlotBy = null);
        dynamic PlotBy { get; set; }
        bool HasTitle { get; set; }
        ChartTitle ChartTitle { get; }
    }

    public interface ChartTitle
    {
        string Text { get; set; }
    }

    /// <summary>The indexed properties Range[Cell1, Cell2] and Resize[RowSize, ColumnSize].</summary>
    public sealed class RangeIndexer
    {
        private readonly Func<object, object, Range> _get;
        public RangeIndexer(Func<object, object, Range> get) { _get = get; }
        public Range this[object Cell1, object Cell2 = null] => _get(Cell1, Cell2);
    }

    /// <summary>The indexed property Address[RowAbsolute, ColumnAbsolute].</summary>
    public sealed class AddressIndexer
    {
        private readonly Func<object, object, string> _get;
        public AddressIndexer(Func<object, object, string> get) { _get = get; }
        public string this[object RowAbsolute = null, object ColumnAbsolute = null] => _get(RowAbsolute, ColumnAbsolute);
    }

    /// <summary>
    /// These enums hold only a few members of the real ones; XlBordersIndex, for instance, has only
    /// xlEdgeBottom. The values given match Excel's, but Enum.Parse or Enum.IsDefined on any other
    /// real member name fails here.
    /// </summary>
    public enum XlAutoFillType { xlFillDefault = 0 }
    public enum XlBorderWeight { xlThin = 2 }
    public enum XlBordersIndex { xlEdgeBottom = 9 }
    public enum XlColorIndex { xlColorIndexAutomatic = -4105, xlColorIndexNone = -4142 }
    public enum XlFindLookIn { xlValues = -4163 }
    public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignLeft = -4131, xlHAlignRight = -4152 }
    public enum XlLineStyle { xlContinuous = 1, xlLineStyleNone = -4142 }
    public enum XlLookAt { xlPart = 2 }
    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlRowCol { xlRows = 1, xlColumns = 2 }
    public enum XlSearchDirection { xlNext = 1, xlPrevious = 2 }
    public enum XlSearchOrder { xlByRows = 1, xlByColumns = 2 }

    /// <summary>The full list, because ChartGenerationTool parses "xl" + a name the model gives.</summary>
    public enum XlChartType
    {
        xl3DArea = -4098, xl3DAreaStacked = 78, xl3DAreaStacked100 = 79,
        xl3DBarClustered = 60, xl3DBarStacked = 61, xl3DBarStacked100 = 62,
        xl3DColumn = -4100, xl3DColumnClustered = 54, xl3DColumnStacked = 55, xl3DColumnStacked100 = 56,
        xl3DLine = -4101, xl3DPie = -4102, xl3DPieExploded = 70,
        xlArea = 1, xlAreaStacked = 76, xlAreaStacked100 = 77,
        xlBarClustered = 57, xlBarOfPie = 71, xlBarStacked = 58, xlBarStacked100 = 59,
        xlBubble = 15, xlBubble3DEffect = 87,
        xlColumnClustered = 51, xlColumnStacked = 52, xlColumnStacked100 = 53,
        xlConeBarClustered = 102, xlConeBarStacked = 103, xlConeBarStacked100 = 104,
        xlConeCol = 105, xlConeColClustered = 99, xlConeColStacked = 100, xlConeColStacked100 = 101,
        xlCylinderBarClustered = 95, xlCylinderBarStacked = 96, xlCylinderBarStacked100 = 97,
        xlCylinderCol = 98, xlCylinderColClustered = 92, xlCylinderColStacked = 93, xlCylinderColStacked100 = 94,
        xlDoughnut = -4120, xlDoughnutExploded = 80,
        xlLine = 4, xlLineMarkers = 65, xlLineMarkersStacked = 66, xlLineMarkersStacked100 = 67,
        xlLineStacked = 63, xlLineStacked100 = 64,
        xlPie = 5, xlPieExploded = 69, xlPieOfPie = 68,
        xlPyramidBarClustered = 109, xlPyramidBarStacked = 110, xlPyramidBarStacked100 = 111,
        xlPyramidCol = 112, xlPyramidColClustered = 106, xlPyramidColStacked = 107, xlPyramidColStacked100 = 108,
        xlRadar = -4151, xlRadarFilled = 82, xlRadarMarkers = 81,
        xlStockHLC = 88, xlStockOHLC = 89, xlStockVHLC = 90, xlStockVOHLC = 91,
        xlSurface = 83, xlSurfaceTopView = 85, xlSurfaceTopViewWireframe = 86, xlSurfaceWireframe = 84,
        xlXYScatter = -4169, xlXYScatterLines = 74, xlXYScatterLinesNoMarkers = 75,
        xlXYScatterSmooth = 72, xlXYScatterSmoothNoMarkers = 73
    }
}
