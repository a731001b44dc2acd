/*
 * Runs the NPoco-backed unit of work against real tables. The static constructor recreates both
 * tables once. Each test instance truncates t_goods and reseeds it through SaveBase, so in MySQL
 * the goods IDs restart at 1 in seeding order. Goods uses the G_ prefix and an unmapped Note,
 * while Dept is a plain TreeEntity table.
 */
using NPoco;
using Petal.Framework;
using Petal.Interface;
using Xunit;

namespace Petal.Framework.Tests;

/// <summary>
/// The table has prefixed G_ID and base columns but unprefixed Name and Qty. It has no columns for
/// Note or Ext.
/// </summary>
[TableName("t_goods")]
[PrimaryKey("G_ID")]
[BaseEntityPre("G_")]
public class Goods : IEntity
{
    public int ID { get; set; }
    public string Name { get; set; }
    public int Qty { get; set; }
    [BaseIgnore]
    public string Note { get; set; }
    public IDictionary<string, dynamic> Ext { get; set; }
    public int? CreatedBy { get; set; }
    public DateTime? CreatedDate { get; set; }
    public int? UpdatedBy { get; set; }
    public DateTime? UpdatedDate { get; set; }
}

[TableName("t_dept")]
[PrimaryKey("ID")]
public class Dept : TreeEntity
{
}

/// <summary>
/// Runs against the MariaDB that scripts/mariadb.sh starts; each test starts from the same four goods.
/// </summary>
public class DbTests
{
    static DbTests()
    {
        using var db = new NPocoDB();
        db.Execute("DROP TABLE IF EXISTS t_goods, t_dept");
        db.Execute("CREATE TABLE t_goods (G_ID INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50), Qty INT NOT NULL, " +
                   "G_CreatedBy INT NULL, G_CreatedDate DATETIME NULL, G_UpdatedBy INT NULL, G_UpdatedDate DATETIME NULL)");
        db.Execute("CREATE TABLE t_dept (ID INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50), ParentID INT NOT NULL, " +
                   "Path VARCHAR(200), Sort INT NOT NULL, CreatedBy INT NULL, CreatedDate DATETIME NULL, " +
                   "UpdatedBy INT NULL, UpdatedDate DATETIME NULL)");
    }

    /// <summary>
    /// xUnit creates one test-class instance per test, so each test gets its own unit of work on
    /// the default connection.
    /// </summary>
    private readonly UnitOfWorks _works = new();

    public DbTests()
    {
        _works.Execute("TRUNCATE t_goods");
        foreach (var (name, qty) in new[] { ("apple", 1), ("banana", 2), ("cherry", 3), ("grape", 4) })
        {
            _works.SaveBase(new Goods { Name = name, Qty = qty }, 1);
        }
    }

    /// <summary>
    /// TotalItems counts every matching row, whatever the page size.
    /// </summary>
    private long Count(Para<Goods> para) => _works.GetPage(para).TotalItems;

    [Fact]
    public void ParaConditionsNarrowRows()
    {
        // The seeded quantities are 1 to 4. Filter Qty > 1 matches 3 rows, and the Parse string
        // matches 2 and 3. The Querys entry binds @0 = 2 and @1 = "cherry", which leaves banana
        // and grape.
        Assert.Equal(3, Count(new Para<Goods> { Filter = t => t.Qty > 1 }));
        Assert.Equal(2, Count(new Para<Goods> { Parse = "Qty > 1 && Qty < 4" }));
        Assert.Equal(2, Count(new Para<Goods>
        {
            Querys = new DynamicLinq { Ques = ["Qty >= @0", "Name != @1"], Vals = [2, "cherry"] }
        }));
        // Values inside one Exss entry are ORed as contains: "an" and "ap" match banana, apple and
        // grape. A second entry is ANDed, and "e" drops banana.
        Assert.Equal(3, Count(new Para<Goods> { Exss = """[{"Key":"Name","Values":["an","ap"]}]""" }));
        Assert.Equal(2, Count(new Para<Goods>
        {
            Exss = """[{"Key":"Name","Values":["an","ap"]},{"Key":"Name","Values":["e"]}]"""
        }));

        // Filter, Parse, SetWhere and AppendWhere are all applied together. Qty 2 and 3 pass the
        // first two, and excluding banana leaves only cherry.
        var para = new Para<Goods> { Filter = t => t.Qty > 1, Parse = "Qty < 4" };
        para.SetWhere("Name <> 'banana'");
        para.AppendWhere("Qty <> 4");
        Assert.Equal(1, Count(para));
        // The filter's text is compared before and after ExecuteCount to show that the call leaves
        // para.Filter unchanged.
        var filter = para.Filter.ToString();
        Assert.Equal(1, _works.ExecuteCount(para));
        Assert.Equal(filter, para.Filter.ToString());
        Assert.Equal("cherry", _works.Query(para).Single().Name);
    }

    [Fact]
    public void GetPagePagesOrdersAndTakes()
    {
        // With 3 rows per page ordered by Qty descending, page 2 holds only the fourth row, apple.
        // The total is ceil(4/3) = 2 pages.
        var page = _works.GetPage(new Para<Goods> { PageIndex = 2, PageSize = 3, OrderKey = "Qty desc" });
        Assert.Equal((4, 2), (page.TotalItems, page.TotalPages));
        Assert.Equal(["apple"], page.Items.Select(t => t.Name));

        var para = new Para<Goods> { OrderKey = "Qty desc", Filter = t => t.Qty > 1 };
        // With export mode 2, both GetPage and Query return only the first two ordered matches,
        // grape and cherry, and banana is left out.
        para.SetExportMode(2);
        Assert.Equal(["grape", "cherry"], _works.GetPage(para).Items.Select(t => t.Name));
        Assert.Equal(["grape", "cherry"], _works.Query(para).Select(t => t.Name));

        // Dynamic pages return each row as a dictionary keyed by column name.
        var dynamicPage = _works.GetDynamicPage<Goods, dynamic>(new Para<Goods> { Filter = t => t.Qty == 3 });
        Assert.Equal("cherry", ((IDictionary<string, object>) dynamicPage.Items.Single())["Name"]);

        // An OrderKey containing a semicolon makes GetPage throw a plain Exception with this
        // message.
        var ex = Assert.Throws<Exception>(() => _works.GetPage(new Para<Goods> { OrderKey = "Qty; DROP TABLE t_goods" }));
        Assert.Equal("OrderKey有非法字符", ex.Message);
    }

    [Fact]
    public void UpdatesChangeOnlyTheFieldsSet()
    {
        var apple = _works.Query(new Para<Goods> { Filter = t => t.Name == "apple" }).Single();
        // Name is changed outside the object. UpdateFields writes only Qty, so the outside Name
        // stays. UpdateSnap likewise writes only the fields the action changed.
        _works.Execute("UPDATE t_goods SET Name = 'other' WHERE G_ID = @0", apple.ID);

        _works.UpdateFields(apple, t => t.Set(g => g.Qty, 7));
        Assert.Equal(("other", 7), Read(apple.ID));
        _works.Execute("UPDATE t_goods SET Name = 'again' WHERE G_ID = @0", apple.ID);
        _works.UpdateSnap(apple, () => apple.Qty = 8);
        Assert.Equal(("again", 8), Read(apple.ID));

        // UpdateMany touches only banana, and ordering by G_ID follows the seeding order.
        Assert.Equal(1, _works.UpdateMany(UpdateBuilder<Goods>.Update.Set(t => t.Qty, 9), t => t.Name == "banana"));
        Assert.Equal([8, 9, 3, 4], _works.Fetch<Goods>("ORDER BY G_ID").Select(t => t.Qty));
    }

    private (string, int) Read(int id)
    {
        var goods = _works.SingleById<Goods>(id);
        return (goods.Name, goods.Qty);
    }

    [Fact]
    public void BaseEntityPrePrefixesIdAndBaseColumns()
    {
        // The first SaveBase inserts the row, fills kiwi.ID and records user 7. The second
        // SaveBase updates the row and sets only UpdatedBy to 8. Note is never stored, so it reads
        // back as null.
        var kiwi = new Goods { Name = "kiwi", Qty = 5, Note = "not a column" };
        kiwi.SetExt("k", 1);
        Assert.True(_works.SaveBase(kiwi, 7).IsSucc);
        kiwi.Qty = 6;
        _works.SaveBase(kiwi, 8);

        var row = _works.Fetch<dynamic>("SELECT * FROM t_goods WHERE Name = 'kiwi'").Single() as IDictionary<string, object>;
        // The column list shows that the prefix applies only to the ID and base columns.
        Assert.Equal(["G_ID", "Name", "Qty", "G_CreatedBy", "G_CreatedDate", "G_UpdatedBy", "G_UpdatedDate"], row.Keys);
        Assert.Equal((kiwi.ID, 6, 7, 8), ((int) row["G_ID"], (int) row["Qty"], (int) row["G_CreatedBy"], (int) row["G_UpdatedBy"]));
        var read = _works.SingleById<Goods>(kiwi.ID);
        Assert.Equal((7, 8, null), (read.CreatedBy, read.UpdatedBy, read.Note));
    }

    [Fact]
    public void SaveTreeBuildsAndRewritesPaths()
    {
        // Only this test uses t_dept, so it resets the table itself. Root, child and grand get IDs
        // 1, 2 and 3.
        _works.Execute("TRUNCATE t_dept");
        var root = new Dept { Name = "Root" };
        // A root's Path is its own ID plus "/". A child's Path is its parent's Path plus its own
        // ID.
        _works.SaveTree(root, 1);
        var child = new Dept { Name = "Child", ParentID = root.ID };
        var saved = (Dept)_works.SaveTree(child, 1).Data;
        Assert.Equal($"{root.ID}/{child.ID}/", saved.Path);
        var grand = new Dept { Name = "Grand", ParentID = child.ID };
        _works.SaveTree(grand, 1);
        Assert.Equal([$"{root.ID}/", $"{root.ID}/{child.ID}/", $"{root.ID}/{child.ID}/{grand.ID}/"], Paths());

        // The item has only its ID, yet it gets the full names, so SetPathName works from stored
        // rows. The second call shows the names after the move.
        var item = new Dept { ID = grand.ID };
        item.SetPathName();
        Assert.Equal("Root/Child/Grand", item.PathName);

        // Other gets ID 11, whose tail is root's ID 1.
        _works.Execute("ALTER TABLE t_dept AUTO_INCREMENT = 11");
        // Moving child under other (ID 11) rewrites the paths of both child and grand. Root's "1/"
        // and other's "11/" are left as they were.
        var other = new Dept { Name = "Other" };
        _works.SaveTree(other, 1);
        child.ParentID = other.ID;
        _works.SaveTree(child, 1);
        Assert.Equal($"{other.ID}/{child.ID}/", child.Path);
        Assert.Equal([$"{root.ID}/", $"{other.ID}/{child.ID}/", $"{other.ID}/{child.ID}/{grand.ID}/", $"{other.ID}/"], Paths());
        item.SetPathName();
        Assert.Equal("Other/Child/Grand", item.PathName);

        // Moving child back puts grand's path under root again.
        child.ParentID = root.ID;
        _works.SaveTree(child, 1);
        Assert.Equal($"{root.ID}/{child.ID}/{grand.ID}/", Paths()[2]);
    }

    private List<string> Paths() => _works.Fetch<Dept>("ORDER BY ID").Select(t => t.Path).ToList();
}
