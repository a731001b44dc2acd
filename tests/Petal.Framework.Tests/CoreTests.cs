/*
 * In-memory tests of the framework's helpers, with no database involved. Each test builds its own
 * data and checks results traced by hand, including edge cases such as orphaned tree nodes,
 * missing enum values, null dates, failing actions and out-of-range generator numbers.
 */
using System.Linq.Expressions;
using Petal.Framework;
using Petal.Interface;
using Xunit;

namespace Petal.Framework.Tests;

public class CoreTests
{
    /// <summary>
    /// Returns a new list on each call, so a test that fills PathName does not affect other tests.
    /// D's ParentID 9 matches no entity in the list.
    /// </summary>
    private static List<TreeEntity> Tree() =>
    [
        new() { ID = 1, Name = "A", ParentID = 0, Path = "1/" },
        new() { ID = 4, Name = "B", ParentID = 1, Path = "1/4/" },
        new() { ID = 5, Name = "C", ParentID = 4, Path = "1/4/5/" },
        new() { ID = 6, Name = "D", ParentID = 9, Path = "9/6/" }
    ];

    [Fact]
    public void TreesBuildPathNamesAndNodes()
    {
        // list[2] is C with Path "1/4/5/". Each ID in the path is looked up by name (A, B, C) and
        // the names are joined with "/". The static overload does the same for one item against
        // the list.
        var list = Tree().BuildPathName();
        Assert.Equal("A/B/C", list[2].PathName);
        Assert.Equal("A/B", EntityExtension.BuildPathName(list, new TreeEntity { Path = "1/4/" }));

        // Without an argument, BuildTree starts from ParentID 0, so only A is a root and D is
        // dropped. BuildTree(4) starts from nodes whose parent is 4, giving only C.
        var tree = list.BuildTree().ToList();
        Assert.Equal(["A"], tree.Select(t => t.Label));
        Assert.Equal("C", tree[0].Children[0].Children[0].Label);
        Assert.Equal(["C"], list.BuildTree(4).Select(t => t.Label));
        // D's parent is not in the list, so the full tree puts it at the root.
        Assert.Equal(["A", "D"], list.BuildFullTree().Select(t => t.Label));
    }

    [Fact]
    public void SetBaseKeepsCreatedFieldsAndExtHoldsEnumTexts()
    {
        // The first SetBase gives Created and Updated fields the same user and time. The second
        // call, with user 5, changes only the Updated fields.
        var entity = new TreeEntity().SetBase(3);
        var created = entity.CreatedDate;
        Assert.Equal(entity.UpdatedDate, created);
        entity.SetBase(5);
        Assert.Equal((3, 5, created), (entity.CreatedBy, entity.UpdatedBy, entity.CreatedDate));

        // SetEnum stores the description text of the value, not the number. It accepts an int or
        // an enum value, and stores null for a null enum.
        entity.SetExt("k", 1).SetEnum<StatusEnum>("s", 1).SetEnum("t", StatusEnum.Normal)
            .SetEnum<StatusEnum>("n", (StatusEnum?) null);
        Assert.Equal(1, (int) entity.Ext["k"]);
        Assert.Equal("停用", (string) entity.Ext["s"]);
        Assert.Equal("正常", (string) entity.Ext["t"]);
        Assert.Null(entity.Ext["n"]);
    }

    /// <summary>
    /// A second enum that is also named StatusEnum, with only the value 3. The test uses it to show
    /// that lookup by generic type picks the right one.
    /// </summary>
    public static class Other
    {
        public enum StatusEnum { On = 3 }
    }

    [Fact]
    public void EnumHelperReadsDescriptions()
    {
        Assert.Equal(["正常", "停用"], EnumHelper.GetEnumList<StatusEnum>().Select(t => t.Name));
        Assert.Equal([3], EnumHelper.GetEnumList<Other.StatusEnum>().Select(t => t.Value));
        // By-name lookup takes an assembly-qualified name. An unknown name returns an empty list
        // instead of throwing.
        Assert.Equal(2, EnumHelper.GetEnumList("Petal.Framework.StatusEnum, Petal.Framework").Count);
        Assert.Empty(EnumHelper.GetEnumList("NoSuchEnum"));
        Assert.Equal("停用", EnumHelper.GetEnumDesc<StatusEnum>(1));
        // A number with no member gives a null description, and an unknown description gives a
        // null enum.
        Assert.Null(EnumHelper.GetEnumDesc<StatusEnum>(7));
        Assert.Equal(0, EnumHelper.GetEnumValue<StatusEnum>("正常"));
        Assert.Equal(StatusEnum.Disable, EnumHelper.GetEnum<StatusEnum>("停用"));
        Assert.Null(EnumHelper.GetEnum<StatusEnum>("x"));
    }

    [Fact]
    public void ExtensionHelperDates()
    {
        // The test's date is a Sunday, and BegWeek returns midnight on the Monday six days
        // earlier, so weeks start on Monday. NextWeek and NextMonth keep the time of day.
        // ToDayLast returns the day's last millisecond.
        var sunday = new DateTime(2024, 3, 10, 15, 30, 0);
        Assert.Equal(new DateTime(2024, 3, 4), sunday.BegWeek());
        Assert.Equal(new DateTime(2024, 3, 11, 15, 30, 0), sunday.NextWeek());
        Assert.Equal(new DateTime(2024, 4, 1, 15, 30, 0), sunday.NextMonth());
        Assert.Equal(new DateTime(2024, 3, 1), sunday.BegMonth());
        Assert.Equal(new DateTime(2024, 1, 1), sunday.BegYear());
        Assert.Equal(new DateTime(2024, 3, 10, 23, 59, 59, 999), ((DateTime?) sunday).ToDayLast());
        Assert.Equal("周日", sunday.ToWeekCN());
        Assert.Equal("2024-03-10 15:30:00", sunday.TimeFormat());
        // A null date formats as an empty string.
        Assert.Equal("", ((DateTime?) null).DateFormat());
    }

    [Fact]
    public void ToPagerCountsPagesAndConvertPageKeepsTotals()
    {
        // With page size 10 and page index 2, 25 items give ceil(25/10) = 3 pages, and page 2
        // holds items 11 to 20.
        var pager = Enumerable.Range(1, 25).ToPager(10, 2);
        Assert.Equal((25, 3), (pager.TotalItems, pager.TotalPages));
        Assert.Equal(Enumerable.Range(11, 10), pager.Items);

        // ConvertPage maps only the items and copies the totals, so the first item 11 becomes 22.
        var converted = pager.ConvertPage(t => t * 2);
        Assert.Equal((25, 3, 22), (converted.TotalItems, converted.TotalPages, (int) converted.Items[0]));
        Assert.True(pager.ToPageResult(t => t).IsSucc);
    }

    [Fact]
    public void PredicatesCombineLambdasAndStrings()
    {
        var list = Tree();
        Expression<Func<TreeEntity, bool>> filter = null;
        // And on a null expression starts from the other operand. The string form is parsed with
        // @0 bound to 1. ID > 1 and ID < 6 leave IDs 4 and 5.
        filter = filter.And("ID > @0", 1).And(t => t.ID < 6);
        Assert.Equal([4, 5], list.Where(filter.Compile()).Select(t => t.ID));

        // Starting from False lets Or chains add matches: 1 (A) and 6 (D). Not flips the result to
        // 4 and 5, and True matches all four entities.
        var either = PredicateBuilder.False<TreeEntity>().Or(t => t.ID == 1).Or(t => t.Name == "D");
        Assert.Equal([1, 6], list.Where(either.Compile()).Select(t => t.ID));
        Assert.Equal([4, 5], list.Where(either.Not().Compile()).Select(t => t.ID));
        Assert.Equal(4, list.Count(PredicateBuilder.True<TreeEntity>().Compile()));
    }

    /// <summary>
    /// Names differ by the "m_" prefix and by case, to show that MapTo still pairs them.
    /// </summary>
    public class Source
    {
        public string m_Name { get; set; }
        public int Age { get; set; }
    }

    public class Target
    {
        public string Name { get; set; }
        public int age { get; set; }
    }

    [Fact]
    public void MapHelperMatchesNamesWithoutPrefixOrCase()
    {
        var target = new Source { m_Name = "x", Age = 3 }.MapTo<Target>();
        Assert.Equal(("x", 3), (target.Name, target.age));
        Assert.Equal("y", new List<Source> { new() { m_Name = "y" } }.MapToList<Source, Target>()[0].Name);
    }

    [Fact]
    public void ObjDifferReportsChangedAndMissingProperties()
    {
        // The third argument excludes C from the comparison, so only B is reported, with its
        // values as strings.
        var diff = ObjDiffer.Diff(new { A = 1, B = 2, C = 3 }, new { A = 1, B = 5, C = 4 }, "C");
        Assert.Equal(("B", "2", "5"), (diff.Single().Prop, diff[0].ValPre, diff[0].ValNew));

        // A property present only on the old object is reported with a null ValNew.
        var missing = ObjDiffer.Diff(new { A = 1, B = 2 }, new { A = 1 }).Single();
        Assert.Equal("B", missing.Prop);
        Assert.Null(missing.ValNew);
    }

    [Fact]
    public void IdGeneratorsGiveUniqueIds()
    {
        // ShortIDGen(3) gives 16-digit IDs that end in 3. A generator number of 10 throws
        // ArgumentOutOfRangeException.
        var gen = new ShortIDGen(3);
        var ids = Enumerable.Range(0, 100).Select(_ => gen.NextID()).ToList();
        Assert.All(ids, t => Assert.Matches("^[0-9]{15}3$", t.ToString()));
        Assert.Equal(100, ids.Distinct().Count());
        Assert.Throws<ArgumentOutOfRangeException>(() => new ShortIDGen(10));

        // For ShortSnowID(15), the test reads the number back from bits 14 to 17, a 4-bit field,
        // so 16 is rejected. The bits above 17 hold milliseconds since a fixed UTC epoch, and the
        // test checks they fall within the last minute. 2000 quick calls still give distinct IDs.
        var snow = new ShortSnowID(15);
        var snowIds = Enumerable.Range(0, 2000).Select(_ => snow.NextID()).ToList();
        Assert.Equal(2000, snowIds.Distinct().Count());
        Assert.All(snowIds, t => Assert.Equal(15, (t >> 14) & 15));
        var ms = (long) (DateTime.UtcNow - new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        Assert.InRange(snowIds[^1] >> 18, ms - 60000, ms);
        Assert.Throws<ArgumentException>(() => new ShortSnowID(16));
    }

    [Fact]
    public void ParallelHelperAndLockerKeepOneRun()
    {
        // IsCanRun returns true for the first claim on a key and false while the key is held.
        // LockedNum counts held keys, and Runed frees a key.
        var helper = new ParallelHelper<string>();
        Assert.True(helper.IsCanRun("a"));
        Assert.False(helper.IsCanRun("a"));
        Assert.Equal(1, helper.LockedNum);
        helper.Runed("a");
        Assert.True(helper.IsCanRun("a"));

        var locker = new ParallelLocker();
        var inner = true;
        // A nested Run on the same key returns false while the outer action runs, and the key is
        // free once the action finishes. An exception passes out of Run, and after it the key "e"
        // stays held, so the next Run on it returns false.
        Assert.True(locker.Run("k", () => inner = locker.Run("k", () => { })));
        Assert.False(inner);
        Assert.True(locker.Run("k", () => { }));
        Assert.Throws<InvalidOperationException>(() => locker.Run("e", () => throw new InvalidOperationException()));
        Assert.False(locker.Run("e", () => { }));
    }
}
