/*
 * Builds an .xlsx workbook from a list of objects and reads single cell values back. BuildExcel
 * has BuildHead write the title, optional subtitle and header rows, which numbers the leaf columns
 * and returns them with the last header row. Each item is then serialized to a JObject and one
 * cell is filled per leaf column, its number format chosen from the JSON token type. When
 * MergeCell is set, runs of equal first-column values are merged, and the workbook is written into
 * an NpoiMemoryStream rewound to the start.
 */
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using Newtonsoft.Json;

namespace Petal.Framework
{
    /// <summary>
    /// excel导出工具类
    /// </summary>
    public class ExcelHelper
    {
        /// <summary>
        /// 导出excel
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="header"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Stream BuildExcel<T>(ExcelHeader header, List<T> data)
        {
            //获取导出字段列
            IWorkbook workbook = new XSSFWorkbook();
            // The sheet keeps the library's default name; header.Title is only written into the
            // title cell by BuildHead.
            ISheet sheet = workbook.CreateSheet(); //创建工作表

            // BuildHead assigns ColIndex to every column and returns the row index of the last
            // header row, so data rows start one below it: with no subtitle and no merged rows or
            // grouped columns that is row 2 (title 0, header 1), in place of the empty sub-header
            // row.
            BuildHead(header, workbook, sheet, out int begin_row_index, out List<ExcelColumn> dataColList);

            //样式
            ICellStyle style = workbook.CreateCellStyle();
            //对齐方式: 垂直居中
            style.Alignment = (HorizontalAlignment)header.Alignment;
            style.VerticalAlignment = VerticalAlignment.Center;
            IFont font = workbook.CreateFont();
            font.FontHeightInPoints = 10;
            font.FontName = "微软雅黑";
            style.SetFont(font);
            style.WrapText = header.WrapText;
            style.BorderTop = BorderStyle.Thin;  //设置单元格上边框
            style.BorderBottom = BorderStyle.Thin;  //设置单元格下边框
            style.BorderLeft = BorderStyle.Thin;  //设置单元格左边框
            style.BorderRight = BorderStyle.Thin;  //设置单元格右边框

            // The four typed styles are cloned from the base style, so they share its font,
            // borders, wrapping and alignment and differ only in number format; making them once
            // and sharing them across all data cells keeps the style table a fixed size however
            // many rows are written.
            IDataFormat format = workbook.CreateDataFormat();
            ICellStyle dateStyle = workbook.CreateCellStyle();
            dateStyle.CloneStyleFrom(style);
            dateStyle.DataFormat = format.GetFormat("yyyy-MM-dd"); //单元格日期格式
            ICellStyle intStyle = workbook.CreateCellStyle();
            intStyle.CloneStyleFrom(style);
            intStyle.DataFormat = format.GetFormat("0");
            ICellStyle textStyle = workbook.CreateCellStyle();
            textStyle.CloneStyleFrom(style);
            // @ is the text format, used for every value that is not a date, integer or float.
            textStyle.DataFormat = format.GetFormat("@");
            ICellStyle doubleStyle = workbook.CreateCellStyle();
            doubleStyle.CloneStyleFrom(style);
            // 0.00## shows two to four decimals: 2.5 appears as 2.50 and 3.14159 as 3.1416, while
            // the stored value keeps full precision.
            doubleStyle.DataFormat = format.GetFormat("0.00##");

            //从标题下开始获取数据填充
            for (int index = 0; index < data.Count; index++)
            {
                // Item i goes to row begin_row_index + 1 + i; with a subtitle and grouped columns
                // BuildHead returns 3 (title 0, subtitle 1, header rows 2 and 3), so the first
                // item lands on row 4.
                IRow dataRow = sheet.CreateRow(index + begin_row_index + 1);
                //使用Newtonsoft.Json.Linq包, 使用此包先用newtonsoft进行序列化, 序列化时会过滤掉[JsonIgnore()]标签的字段
                JObject jobj = JObject.FromObject(data[index]);
                for (int col = 0; col < dataColList.Count; col++)
                {
                    // Keys match case-insensitively, so userName finds a UserName property, and a
                    // dotted key such as Dept.Name reaches into a nested object; a key that
                    // matches nothing gives null.
                    string key = dataColList[col].Key;

                    //key需要适配jobj中的命名,驼峰命名需要转换
                    JToken val = GetKeyValue(jobj, key);

                    // Cells are placed by ColIndex rather than loop position; BuildHead numbers
                    // leaf columns consecutively from 0, so the two agree.
                    ICell cell = dataRow.CreateCell(dataColList[col].ColIndex);

                    ICellStyle cellStyle = style;

                    // When no value is found the cell is still created with the base style and
                    // left empty, so borders stay unbroken.
                    if (val != null)
                    {
                        // DateTime serializes to Date, integer types to Integer, and float, double
                        // and decimal to Float; strings, booleans, JSON nulls, objects and arrays
                        // fall to the text branch.
                        if (val.Type == JTokenType.Date)
                        {
                            cellStyle = dateStyle;
                            // The date is stored as an Excel date serial and shown as yyyy-MM-dd,
                            // so any time of day is kept but not displayed.
                            cell.SetCellValue(val.ToObject<DateTime>());
                        }
                        else if (val.Type == JTokenType.Integer)
                        {
                            cellStyle = intStyle;
                            cell.SetCellValue(val.ToObject<long>());
                        }
                        else if (val.Type == JTokenType.Float)
                        {
                            cellStyle = doubleStyle;
                            cell.SetCellValue(val.ToObject<double>());
                        }
                        else
                        {
                            cellStyle = textStyle;
                            cell.SetCellValue(val.ToString());
                        }
                    }

                    cell.CellStyle = cellStyle;
                }
            }

            //合并相同数据行
            if (header.MergeCell)
            {
                // begin_row_index + 1 is the first data row, which MergeCellsByColumn treats as
                // the row of item 0; only column 0 is merged.
                MergeCellsByColumn(sheet, header, data, begin_row_index + 1, dataColList);
            }

            return WriteToStream(workbook);
        }

        /// <summary>
        /// 合并相同数据行
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sheet"></param>
        /// <param name="header"></param>
        /// <param name="data"></param>
        /// <param name="begin_row_index"></param>
        /// <param name="dataColList"></param>
        static void MergeCellsByColumn<T>(ISheet sheet, ExcelHeader header, List<T> data, int begin_row_index, List<ExcelColumn> dataColList)
        {
            var mergeRegions = new List<CellRangeAddress>();

            // A run is described by its first sheet row and the first column's value there; it
            // ends when a later item's value differs or the last item is reached.
            int merge_row_begin_index = begin_row_index;
            string firstItemVal = "";
            for (int dataIndex = 0; dataIndex < data.Count; dataIndex++)
            {
                var jobj = JObject.FromObject(data[dataIndex]);
                // The first column's key is looked up as the cells are filled: case-insensitively,
                // then by dotted path.
                var itemVal = GetKeyValue(jobj, dataColList[0].Key)?.ToString() ?? ""; //第一列数据
                // Values are compared as strings, with a missing value taken as an empty string,
                // so such rows merge with each other.
                if (dataIndex == 0)
                {
                    firstItemVal = itemVal;
                }
                else if (itemVal != firstItemVal || dataIndex == data.Count - 1)
                {
                    // The end row is exclusive. With first data row 2 and values A, A, B, B, the
                    // change at index 2 gives end 4 and rows 2-3, and the last item gives end 6
                    // and rows 4-5.
                    int merge_row_end_index = begin_row_index + (itemVal != firstItemVal ? dataIndex : data.Count);
                    // Single-row runs are skipped: A, B, B from row 2 yields only rows 3-4.
                    if (merge_row_end_index - merge_row_begin_index > 1)
                    {
                        var region = new CellRangeAddress(merge_row_begin_index, merge_row_end_index - 1, 0, 0);
                        mergeRegions.Add(region);
                    }
                    // After a change the next run starts at the changed row; after the last item
                    // the added 1 only moves the start past the data.
                    merge_row_begin_index = begin_row_index + dataIndex + (itemVal != firstItemVal ? 0 : 1);//重置合并区域起始索引
                    firstItemVal = itemVal;
                }
            }

            for (int i = 0; i < mergeRegions.Count; i++)
            {
                var item = mergeRegions[i];
                sheet.AddMergedRegion(item);
                // A merged area shows only its top-left cell's value, which is why just that cell
                // of each region is looked up.
                var row = sheet.GetRow(item.FirstRow);
                if (row != null)
                {
                    var cell = row.GetCell(item.FirstColumn);
                    if (cell != null)
                    {
                        cell.CellStyle.Alignment = (HorizontalAlignment)header.Alignment;
                        cell.CellStyle.VerticalAlignment = VerticalAlignment.Center;
                    }
                }
            }
        }

        /// <summary>
        /// 按key取值：先忽略大小写匹配，再按点号路径取子对象的值
        /// </summary>
        private static JToken GetKeyValue(JObject obj, string key)
        {
            // The direct lookup runs first, so a property whose own name contains a dot wins over
            // the path reading; matching follows the current thread culture.
            return obj.TryGetValue(key, StringComparison.CurrentCultureIgnoreCase, out JToken val) ? val : GetPathValue(obj, key);
        }

        /// <summary>
        /// 获取键所在子对象的值
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private static JToken GetPathValue(JObject obj, string key)
        {
            // A segment that is missing or not an object gives no value; only a match on the last
            // segment returns a value.
            var keys = key.Split('.');
            // For Dept.Name on {"dept":{"name":"HR"}} the first pass moves obj to the dept object
            // and the second returns HR.
            for (var i = 0; i < keys.Length; i++)
            {
                if (obj == null || !obj.TryGetValue(keys[i], StringComparison.CurrentCultureIgnoreCase, out JToken val) || val == null)
                {
                    return null;
                }
                if (i == keys.Length - 1)
                {
                    return val;
                }
                obj = val as JObject;
            }

            return null;
        }

        /// <summary>
        /// 将excel流返回
        /// </summary>
        /// <param name="workbook"></param>
        /// <returns></returns>
        private static Stream WriteToStream(IWorkbook workbook)
        {
            // Write may close its output stream; with AllowClose off those Close calls are
            // ignored, so the buffer survives to be rewound, and AllowClose is turned back on so
            // the caller's Close or Dispose works.
            var file = new NpoiMemoryStream();
            file.AllowClose = false;
            workbook.Write(file, false);
            file.Seek(0, SeekOrigin.Begin);
            file.AllowClose = true;

            return file;
        }

        #region excel操作基础方法
        /// <summary>
        /// Writes the title into row 0, an optional subtitle into row 1, then a top header row and
        /// a sub-header row below it. The workbook must be an XSSFWorkbook, since the header style
        /// is cast to XSSFCellStyle.
        /// </summary>
        public static void BuildHead(ExcelHeader heads, IWorkbook workbook, ISheet sheet,
            out int begin_row_index, out List<ExcelColumn> dataColList)
        {
            //设置表头样式
            IRow row = sheet.CreateRow(0);
            ICell cell = row.CreateCell(0);
            cell.SetCellValue(heads.Title);  //标题

            ICellStyle title_style = workbook.CreateCellStyle();
            title_style.Alignment = HorizontalAlignment.Center;  //让单元格文字居中 
            title_style.VerticalAlignment = VerticalAlignment.Center;  //上下居中
            IFont font = workbook.CreateFont();
            font.IsBold = true; //字体加粗
            font.FontHeightInPoints = 15;
            title_style.SetFont(font);
            cell.CellStyle = title_style;
            // Row heights are in twentieths of a point: 600 makes the title row 30 pt high, and
            // 400 below makes the subtitle row 20 pt.
            row.Height = 600;

            //设置列头样式
            IFont headFont = workbook.CreateFont();
            headFont.Color = HSSFColor.White.Index; //列头字体颜色用白色
            headFont.FontHeightInPoints = 12;

            XSSFCellStyle head_style = (XSSFCellStyle)workbook.CreateCellStyle();
            head_style.VerticalAlignment = VerticalAlignment.Center;  //上下居中
            head_style.Alignment = HorizontalAlignment.Center;  //标题文字居中 
            head_style.FillForegroundColor = HSSFColor.BlueGrey.Index; //列头的背景颜色
            head_style.FillPattern = FillPattern.SolidForeground;
            head_style.BorderDiagonalColor = 800;
            head_style.SetFont(headFont);
            head_style.BorderBottom = BorderStyle.Thin;
            head_style.BorderLeft = BorderStyle.Thin;
            head_style.BorderRight = BorderStyle.Thin;
            head_style.BorderTop = BorderStyle.Thin;
            head_style.BottomBorderColor = HSSFColor.Black.Index;
            head_style.TopBorderColor = HSSFColor.Black.Index;
            head_style.LeftBorderColor = HSSFColor.Black.Index;
            head_style.RightBorderColor = HSSFColor.Black.Index;

            //表头列表
            begin_row_index = 1;
            // A subtitle occupies row 1, pushing both header rows down by one.
            if (!string.IsNullOrEmpty(heads.SubTitle))
            {
                ICellStyle subTitle_style = workbook.CreateCellStyle();
                subTitle_style.Alignment = HorizontalAlignment.Center;  //让单元格文字居中
                subTitle_style.VerticalAlignment = VerticalAlignment.Center;
                IFont sub_font = workbook.CreateFont();
                sub_font.FontHeightInPoints = 10;
                subTitle_style.SetFont(sub_font);
                begin_row_index = 2;
                row = sheet.CreateRow(1);
                cell = row.CreateCell(0);
                cell.SetCellValue(heads.SubTitle);  //副标题
                cell.CellStyle = subTitle_style;
                row.Height = 400;
            }
            IRow headTR = sheet.CreateRow(begin_row_index);
            IRow headCR = sheet.CreateRow(begin_row_index + 1);
            dataColList = new List<ExcelColumn>();
            int columnIndex = 0;
            foreach (var item in heads.Theads)
            {
                // The parent's ColIndex is set before its children take columns, so it starts at
                // the first child's column.
                item.ColIndex = columnIndex;
                if (item.MergeCol != null && item.MergeCol.Count > 0)
                {
                    //如果有合并列
                    CreateHeadCol(headTR, item, head_style, sheet);
                    foreach (var subcol in item.MergeCol)
                    {
                        subcol.ColIndex = columnIndex;
                        CreateHeadCol(headCR, subcol, head_style, sheet);
                        columnIndex++;
                        dataColList.Add(subcol);
                    }
                    //合并列
                    CellRangeAddress columnhead_region = new CellRangeAddress(begin_row_index, begin_row_index, item.ColIndex, item.ColIndex + item.MergeCol.Count - 1);
                    // With A plain, B grouping B1 and B2, then C: A is column 0, B's caption spans
                    // 1-2 in the top row, B1 is 1, B2 is 2, C is 3, and dataColList is A, B1, B2,
                    // C.
                    sheet.AddMergedRegion(columnhead_region);
                }
                else
                {
                    CreateHeadCol(headTR, item, head_style, sheet);
                    if (item.MergeRow > 0)
                    {
                        // MergeRow 1 spans the top and sub-header rows of a column without
                        // children.
                        CellRangeAddress rowhead_region = new CellRangeAddress(begin_row_index, begin_row_index + item.MergeRow, item.ColIndex, item.ColIndex);
                        sheet.AddMergedRegion(rowhead_region);
                    }

                    // Group parents never enter dataColList, so their Key is never read for data.
                    dataColList.Add(item);
                    columnIndex++;
                }
            }

            // When any column merges rows or groups columns the sub-header row is part of the
            // header, so data starts one row lower; without it data begins right under the single
            // header row.
            if (heads.Theads.Exists(t => t.MergeRow > 0 || t.MergeCol?.Count > 0))
            {
                //有行合并
                begin_row_index = begin_row_index + 1;
            }

            // Title and subtitle span all leaf columns, counting a column's children or else 1:
            // the example above gives 1 + 2 + 1 = 4, so columns 0-3.
            if (heads.Theads.Count > 1)
            {
                //标题合并
                if (!string.IsNullOrEmpty(heads.SubTitle))
                {
                    sheet.AddMergedRegion(new CellRangeAddress(1, 1, 0, heads.Theads.Sum(t => t.MergeCol?.Count ?? 1) - 1)); //副标题合并
                }

                sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, heads.Theads.Sum(t => t.MergeCol?.Count ?? 1) - 1)); //标题合并
            }

            sheet.AutoSizeRow(1);

        }

        /// <summary>
        /// A Width of 0 or less becomes 60 and is written back into the column. Widths are in 1/256
        /// of a character, so Width 100 gives 4000, about 15.6 characters. A group parent's width
        /// is overwritten by its first child's.
        /// </summary>
        public static void CreateHeadCol(IRow row, ExcelColumn item, ICellStyle celStyle, ISheet sheet)
        {
            ICell cell = row.CreateCell(item.ColIndex);
            cell.SetCellValue(item.Name);
            cell.CellStyle = celStyle;
            item.Width = item.Width > 0 ? item.Width : 60;
            sheet.SetColumnWidth(item.ColIndex, item.Width * 40);
        }

        #endregion

        /// <summary>
        /// 获取单元格值
        /// </summary> 
        public static object GetCellValue(ICell cell)
        {
            // Results come back as string, double, bool or null, so callers get mixed types for
            // the same column.
            if (cell == null)
                return null;
            switch (cell.CellType)
            {
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Formula:
                    // A formula cell gives its cached result; NumericCellValue throws when that
                    // result is not numeric, so the string is read instead.
                    try
                    {
                        return cell.NumericCellValue;
                    }
                    catch
                    {
                        return cell.StringCellValue;
                    }
                case CellType.Numeric:
                    // Date-formatted numbers come back as a short date string in the current
                    // culture, dropping the time.
                    if (DateUtil.IsCellDateFormatted(cell))
                        return cell.DateCellValue?.ToShortDateString();
                    else
                        return cell.NumericCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                default:
                    return cell.ToString();
            }
        }
    }

    /// <summary>
    /// excel表格字段类
    /// </summary>
    public class ExcelColumn
    {
        public ExcelColumn() { }
        public ExcelColumn(string name, string key, int width = 100)
        {
            this.Width = width;
            this.DataType = ExcelColumnDataType.字符型;
            this.Key = key;
            this.Name = name;
        }
        /// <summary>
        /// 表头列名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 数据key
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// 列索引
        /// </summary>
        public int ColIndex { get; set; }

        /// <summary>
        /// 合并列
        /// </summary>
        public List<ExcelColumn> MergeCol { get; set; }

        /// <summary>
        /// 宽度
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// 合并行
        /// </summary>
        public int MergeRow { get; set; }

        /// <summary>
        /// 数据类型
        /// </summary>
        public ExcelColumnDataType DataType { get; set; }

        /// <summary>
        /// 添加合并列
        /// </summary>
        /// <param name="name"></param>
        /// <param name="key"></param>
        /// <param name="width"></param>
        public ExcelColumn Add(string name, string key, int width = 100)
        {
            // Returns the new child, not this column, so further children must be added on the
            // parent; BuildHead reads MergeCol one level deep, so children added to a child are
            // not laid out.
            var cell = new ExcelColumn(name, key, width);
            this.MergeCol = this.MergeCol ?? new List<ExcelColumn>();
            this.MergeCol.Add(cell);
            return cell;
        }
    }

    /// <summary>
    /// excel表头
    /// </summary>
    public class ExcelHeader
    {
        /// <summary>
        /// 表头列集合
        /// </summary>
        public List<ExcelColumn> Theads { get; set; } = new List<ExcelColumn>();

        /// <summary>
        /// sheet名称 不能超过30个字符,且不能包含 / \ ? * [ ]
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 副标题
        /// </summary>
        public string SubTitle { get; set; }

        /// <summary>
        /// 自动换行
        /// </summary>
        public bool WrapText { get; set; } = false;
        /// <summary>
        /// 合并重复行
        /// </summary>
        public bool MergeCell { get; set; } = false;

        /// <summary>
        /// excel对齐方式 Center=2
        /// </summary>
        public int Alignment { get; set; } = (int)HorizontalAlignment.Center;

        public ExcelHeader() { }
        public ExcelHeader(string title)
        {
            this.Title = title;
        }

        public ExcelColumn Add(string name, string key, int width = 100)
        {
            var cell = new ExcelColumn(name, key, width);
            this.Theads.Add(cell);
            return cell;
        }
        public ExcelColumn Add(ExcelColumn item)
        {
            this.Theads.Add(item);
            return item;
        }
    }

    public enum ExcelColumnDataType
    {
        None = 0,
        字符型 = 1,
        浮点型 = 2,
        百分比 = 3,
        整形 = 4,
        时间 = 5
    }

    /// <summary>
    /// Ignores Close while AllowClose is false; Stream.Dispose calls Close, so a using block is
    /// ignored too until the flag is set back.
    /// </summary>
    public class NpoiMemoryStream : MemoryStream
    {
        public NpoiMemoryStream()
        {
            //默认允许关闭
            AllowClose = true;
        }
        //允许关闭对象的标识
        public bool AllowClose { get; set; }
        #region 重写的Close()方法
        public override void Close()
        {
            if (AllowClose)
            {
                base.Close();
            }
        }
        #endregion
    }
}
