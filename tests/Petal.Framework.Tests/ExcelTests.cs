/*
 * Round-trip tests for the Excel helpers that work on in-memory streams. Three people are exported
 * through an ExcelHeader and read back, either with NPOI directly or with ImportHelper. The cases
 * cover nested property paths, grouped headers, merged cells, legacy xls input, and conversion of
 * rows to objects with per-field validation.
 */
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using Petal.Framework;
using Xunit;

namespace Petal.Framework.Tests;

public class ExcelTests
{
    public class Dept
    {
        public string Name { get; set; }
    }

    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public Dept Dept { get; set; }
        public string Fail { get; set; }
    }

    /// <summary>
    /// The second A has age 140 and no Dept. The merge test and the validation test both rely on
    /// this row.
    /// </summary>
    private static readonly List<Person> People =
    [
        new() { Name = "A", Age = 30, Dept = new Dept { Name = "D1" } },
        new() { Name = "A", Age = 140 },
        new() { Name = "B", Age = 40 }
    ];

    /// <summary>
    /// The lowercase key "age" still exports Age, and "Missing.Name" resolves to nothing. The
    /// firstKey parameter lets the merge test pass a lowercase name.
    /// </summary>
    private static Stream Export(string firstKey = "Name", bool merge = false)
    {
        var header = new ExcelHeader("人员") { MergeCell = merge };
        header.Add("姓名", firstKey);
        header.Add("年龄", "age");
        header.Add("部门", "Dept.Name");
        header.Add("缺失", "Missing.Name");
        return ExcelHelper.BuildExcel(header, People);
    }

    [Fact]
    public void BuildExcelReadsBackWithGetDatas()
    {
        // Row 0 holds the title, so the header index 1 points GetDatas at the column-name row.
        // Numbers come back as doubles, and a missing Dept comes back as an empty string.
        var sheet = ImportHelper.GetDatas(["姓名", "年龄", "部门"], Export(), 1);
        Assert.True(sheet.IsSucc);
        var rows = sheet.SheetData.Cast<IDictionary<string, object>>().ToList();
        Assert.Equal(["A", "A", "B"], rows.Select(t => t["姓名"]));
        Assert.Equal([30.0, 140.0, 40.0], rows.Select(t => t["年龄"]));
        Assert.Equal(["D1", "", ""], rows.Select(t => t["部门"]));

        // Asking for a column name the header lacks sets IsSucc to false with this message.
        var wrong = ImportHelper.GetDatas(["姓名", "性别"], Export(), 1);
        Assert.Equal((false, "列头错误，请检查列名数量及名称是否一致"), (wrong.IsSucc, wrong.Message));
    }

    [Fact]
    public void GetPathValueLeavesMissingSegmentsEmpty()
    {
        // Index 2 is the first data row, after the title row and the column-name row. Column 3
        // ("Missing.Name") is empty.
        var sheet = new XSSFWorkbook(Export()).GetSheetAt(0);
        Assert.Equal("D1", sheet.GetRow(2).GetCell(2).StringCellValue);
        Assert.Equal("", sheet.GetRow(2).GetCell(3).ToString());
    }

    [Fact]
    public void GroupedColumnsKeepTheirSubHeaderRow()
    {
        // Adding with a null key returns a group whose columns sit on a sub-header row at index 2,
        // which moves the data down to row 3.
        var header = new ExcelHeader("人员");
        header.Add("姓名", "Name");
        var group = header.Add("信息", null);
        group.Add("年龄", "Age");
        group.Add("部门", "Dept.Name");
        var sheet = new XSSFWorkbook(ExcelHelper.BuildExcel(header, People)).GetSheetAt(0);
        Assert.Equal("年龄", sheet.GetRow(2).GetCell(1).StringCellValue);
        Assert.Equal("A", sheet.GetRow(3).GetCell(0).StringCellValue);
    }

    [Fact]
    public void MergeCellLooksUpFirstKeyAsCellsAreFilled()
    {
        // A1:D1 is the title across the four columns. A3:A4 merges the two adjacent "A" names,
        // even though the key was given as "name". B is not merged.
        var sheet = new XSSFWorkbook(Export("name", true)).GetSheetAt(0);
        var regions = sheet.MergedRegions.Select(t => t.FormatAsString()).ToList();
        Assert.Equal(["A1:D1", "A3:A4"], regions);
    }

    [Fact]
    public void GetDatasReadsLegacyXls()
    {
        // The legacy workbook has its header in row 0, which GetDatas reads when no header index
        // is given. The stream is rewound before reading.
        var workbook = new HSSFWorkbook();
        var sheet = workbook.CreateSheet();
        var head = sheet.CreateRow(0);
        head.CreateCell(0).SetCellValue("姓名");
        head.CreateCell(1).SetCellValue("年龄");
        var row = sheet.CreateRow(1);
        row.CreateCell(0).SetCellValue("张三");
        row.CreateCell(1).SetCellValue(20);
        var stream = new MemoryStream();
        workbook.Write(stream, true);
        stream.Position = 0;

        var result = ImportHelper.GetDatas(["姓名", "年龄"], stream);
        Assert.True(result.IsSucc, result.Message);
        Assert.Equal("张三", ((IDictionary<string, object>) result.SheetData.Single())["姓名"]);
    }

    [Fact]
    public void ConvertExcelToObjectMapsAndValidatesRows()
    {
        // A fifth row with a non-numeric age is added to the table. The callback runs per
        // property, and only Age can fail.
        var table = ImportHelper.GetDatas(["姓名", "年龄"], Export(), 1).SheetData;
        var cols = new Dictionary<string, string> { ["Name"] = "姓名", ["Age"] = "年龄" };
        table.Add(new Dictionary<string, object> { ["姓名"] = "Wang", ["年龄"] = "x" });
        var result = ImportHelper.ConvertExcelToObject<Person>(cols, "Fail", table, (prop, val) =>
            prop != "Age" || val is double and <= 120
                ? new Result()
                : new Result { IsSucc = false, Message = val is double ? "年龄错误" : "年龄不是数字" });

        // Valid rows go to Item1 and failed rows to Item2, with the callback's message written
        // into Fail. "x" leaves Wang's Age at 0, and an empty table gives null.
        Assert.Equal([("A", 30, null), ("B", 40, null)], result.Item1.Select(t => (t.Name, t.Age, t.Fail)));
        Assert.Equal([("A", 140, "年龄错误"), ("Wang", 0, "年龄不是数字")], result.Item2.Select(t => (t.Name, t.Age, t.Fail)));
        Assert.Null(ImportHelper.ConvertExcelToObject<Person>(cols, "Fail", [], (p, v) => new Result()));
    }
}
