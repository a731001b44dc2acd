/*
 * Reads the first sheet of an uploaded workbook into row dictionaries and converts them into
 * objects. GetDatas opens the stream as .xlsx or else .xls, has CheckTemplate find the header
 * column index of each required name, and turns every later row into an ExpandoObject keyed by
 * those names. ConvertExcelToObject then maps each row dictionary to T through a
 * property-to-header dictionary, runs the validation callback on every value, and splits the
 * results into passing and failing lists.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Petal.Framework
{
    /// <summary>
    /// excel导入工具类
    /// </summary>
    public class ImportHelper
    {
        /// <summary>
        /// 校验模板是否是正确模板并返回Excel需要的列里具体的num
        /// </summary>
        /// <param name="list">需要的列</param>
        /// <param name="sheet"></param>
        /// <param name="startRow">列头所在行</param>
        /// <param name="checkCol">列头不一致时是否返回错误信息</param>
        static Result<Dictionary<string, int>> CheckTemplate(List<string> list, ISheet sheet, int startRow = 0, bool checkCol = true)
        {
            Result<Dictionary<string, int>> ret = new Result<Dictionary<string, int>>();
            IRow headerRow = sheet.GetRow(startRow);
            if (headerRow == null)
            {
                ret.IsSucc = false;
                ret.Message = "文件模版格式不正确，请下载正确模版再上传！";
                return ret;
            }
            // LastCellNum is one past the last cell index, or -1 for a row without cells, so the
            // loop visits every cell.
            short cellCount = headerRow.LastCellNum;
            Dictionary<string, int> dic = new Dictionary<string, int>();
            for (int j = 0; j < cellCount; j++)
            {
                object cellValue = ExcelHelper.GetCellValue(headerRow.GetCell(j));
                string cell = cellValue == null ? "" : cellValue.ToString().Trim();
                if (string.IsNullOrEmpty(cell))
                {
                    continue;
                }
                // Names match exactly after trimming, case-sensitively; if a name appears twice in
                // the header, the later column wins.
                if (list.Contains(cell))
                {
                    dic[cell] = j;
                }
            }

            // Every required name must be found: for [Name, Age] and headers "Name ", Age, Note
            // the map is {Name: 0, Age: 1} and passes; extra sheet columns are ignored, and
            // duplicates in list can never pass.
            ret.IsSucc = dic.Count == list.Count;
            // checkCol only decides whether the mismatch message is set; IsSucc is false either
            // way, so GetDatas still fails.
            if (checkCol && !ret.IsSucc)
            {
                ret.Message = "列头错误，请检查列名数量及名称是否一致";
            }

            ret.Data = dic;
            return ret;
        }

        /// <summary>
        ///  读取Excel内容
        /// </summary>
        /// <param name="cols">需要的列</param>
        /// <param name="stream">文件流</param>
        /// <param name="startRow">寻找起始的行 0开始</param>
        /// <param name="checkCol">列头不一致时是否返回错误信息</param>
        public static SheetResult GetDatas(List<string> cols, Stream stream, int startRow = 0, bool checkCol = true)
        {
            IWorkbook _workbook;
            try
            {
                try
                {
                    // Opening as .xlsx first; if that fails the same stream is rewound and retried
                    // as legacy .xls.
                    _workbook = new XSSFWorkbook(stream, false);//文件使用NPOI中的XSSFWorkbook打开文件流
                }
                catch (Exception xlsxError)
                {
                    // Rewinding needs a seekable stream; an exception here, like a failed .xls
                    // load, is caught below and returned as a failed result.
                    stream.Seek(0, SeekOrigin.Begin);
                    _workbook = new HSSFWorkbook(stream);//2007版本具体到03或07的版本未知，因此用03版本，可能会出现错误
                    Console.WriteLine("尝试使用HSSFWorkbook加载文件，结果：" + xlsxError.Message);
                }
            }
            catch (Exception ex)
            {
                return new SheetResult { IsSucc = false, Message = "加载文件出错！" + ex.Message };
            }

            // Only the first sheet is read.
            var _sheet = _workbook.GetSheetAt(0);
            return GetDatas(_sheet, cols, startRow, checkCol);
        }

        static SheetResult GetDatas(ISheet sheet, List<string> cols, int startRow = 0, bool checkCol = true)
        {
            Result<Dictionary<string, int>> template = CheckTemplate(cols, sheet, startRow, checkCol);
            if (!template.IsSucc)
            {
                return new SheetResult { IsSucc = false, Message = template.Message ?? "读取数据出错！" };
            }

            startRow = startRow + 1;

            Dictionary<string, int> headerDic = template.Data;
            // LastRowNum is the 0-based index of the last row, hence the inclusive bound.
            int rowCount = sheet.LastRowNum; // 行数
            var dt = new List<object>();
            for (var i = startRow; i <= rowCount; i++)
            {
                IRow row = sheet.GetRow(i);
                // Rows never created are skipped, but a row that exists with empty cells still
                // yields an entry whose values are null.
                if (row == null)
                {
                    continue;
                }
                IDictionary<string, object> dic = new ExpandoObject();
                foreach (var item in headerDic)
                {
                    dic[item.Key] = ExcelHelper.GetCellValue(row.GetCell(item.Value)); //属性
                }
                dt.Add(dic);
            }

            return new SheetResult { IsSucc = true, SheetData = dt };
        }

        /// <summary>
        /// 导入数据
        /// </summary>
        /// <typeparam name="T">导入的类</typeparam>
        /// <param name="cols">需要的列key属性，value显示的列名</param>
        /// <param name="failColName">失败信息列名</param>
        /// <param name="table">读取的数据行</param>
        /// <param name="func">验证函数</param>
        public static Tuple<List<T>, List<T>> ConvertExcelToObject<T>(Dictionary<string, string> cols, string failColName,
            List<object> table, Func<string, object, Result> func) where T : new()
        {
            var resultList = new List<T>();
            var notPassList = new List<T>();
            // Empty input returns null rather than a tuple of empty lists.
            if (cols == null || cols.Count <= 0 || table == null || table.Count <= 0)
            {
                return null;
            }

            var data = new T();
            var result = new Result { IsSucc = true, Message = "验证成功" };
            // 转换失败的值保留默认值，不中断导入
            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                Error = (sender, args) => args.ErrorContext.Handled = true
            });

            foreach (var item in table)
            {
                // One Result is reused and reset for each row.
                result.IsSucc = true;
                result.Message = "验证成功";

                //一行数据：按列映射取值并验证，第一个失败信息写入failColName属性
                var row = (IDictionary<string, object>)item;
                var jobj = new JObject();
                foreach (var col in cols)
                {
                    // A header missing from the row dictionary gives null, which still goes
                    // through func.
                    row.TryGetValue(col.Value, out var val);
                    var check = func(col.Key, val);
                    // func runs for every column even after a failure, but only the first failing
                    // message is kept; if Age comes before Phone in cols and both fail, the Age
                    // message is reported.
                    if (!check.IsSucc && result.IsSucc)
                    {
                        result.IsSucc = false;
                        result.Message = check.Message;
                    }
                    jobj[col.Key] = new JValue(val);
                }
                if (!result.IsSucc)
                {
                    // T needs a property named by failColName to receive the message.
                    jobj[failColName] = result.Message;
                }
                // Values that cannot be converted are skipped, leaving the property's default: an
                // Age cell of abc gives Age 0 for an int property, yet which list the row joins
                // depends only on func.
                data = jobj.ToObject<T>(serializer);

                if (result.IsSucc)
                {
                    resultList.Add(data);
                }
                else
                {
                    notPassList.Add(data);
                }
            }

            return Tuple.Create(resultList, notPassList);
        }
    }

    public class SheetResult : Result
    {
        public string SheetName { get; set; }

        public List<object> SheetData { get; set; }
    }
}
