/*
 * Extends NPoco's `Database` for MySQL with query, paging, count and partial-update helpers driven
 * by `Para<T>` filters, update builders and property trackers. Each query helper first calls
 * `BuildWhere`, which turns a `Para<T>` expression filter plus optional raw SQL into a WHERE
 * clause and its parameter array, then adds ORDER BY and LIMIT text. `CustomPocoDataBuilder`
 * renames mapped columns with a prefix read from a class attribute and drops ignored columns.
 * `JsonColumnSerializer` is installed process-wide by the static constructor, so serialized
 * columns are stored as JSON text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Mapster;
using MapsterMapper;
using NPoco;
using NPoco.Expressions;
using NPoco.FluentMappings;
using NPoco.Linq;
using Petal.Framework;
using Petal.Interface;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace Petal.Framework
{



    /// <summary>
    /// Each `Set` call writes the value to the wrapped entity and records the property name, so the
    /// entity already holds the new values when `ToFieldsExpression` later names the columns to
    /// update.
    /// </summary>
    public class AssignTracker<T>
    {
        private readonly T _entity;
        public Dictionary<string, object> AssignedFields { get; } = new Dictionary<string, object>();

        public AssignTracker(T entity)
        {
            _entity = entity;
        }

        public AssignTracker<T> Set<TProp>(Expression<Func<T, TProp>> propertyExpr, TProp value)
        {
            // Only a plain member access such as `x => x.Name` is accepted; a body wrapped in a
            // conversion is a `UnaryExpression` and throws here.
            if (propertyExpr.Body is not MemberExpression member)
                throw new ArgumentException("只支持属性表达式");
            if (member.Member is not PropertyInfo prop)
                throw new ArgumentException("只支持属性");

            // Setting the same property twice keeps one key with the last value, so each column is
            // listed once.
            AssignedFields[prop.Name] = value!;
            prop.SetValue(_entity, value);
            return this;
        }

        /// <summary>
        /// After `Set(x =&gt; x.Name, ..)` and `Set(x =&gt; x.Age, ..)`, this returns `x =&gt; new
        /// object[] { (object)x.Name, (object)x.Age }`. With no `Set` calls it returns an empty
        /// array.
        /// </summary>
        public Expression<Func<T, object>> ToFieldsExpression()
        {
            var param = Expression.Parameter(typeof(T), "x");
            var bindings = AssignedFields.Keys.Select(name =>
            {
                var propExpr = Expression.Property(param, name);
                return Expression.Convert(propExpr, typeof(object));
            }).ToArray();

            var newArr = Expression.NewArrayInit(typeof(object), bindings);
            return Expression.Lambda<Func<T, object>>(newArr, param);
        }
    }
    public class CustomPocoDataBuilder : PocoDataBuilder
    {


        public CustomPocoDataBuilder(Type type, MapperCollection mapper) : base(type, mapper)
        {
            PreAttr = GetPre(type);
        }

        /// <summary>
        /// Null is stored in the cache for types without the attribute as well, so reflection runs
        /// at most once per type apart from concurrent first calls, which compute the same value.
        /// </summary>
        public static BaseEntityPreAttribute GetPre(Type type)
        {
            if (!pres.TryGetValue(type, out BaseEntityPreAttribute pre))
            {
                var atts = type.GetCustomAttributes(typeof(BaseEntityPreAttribute), true);
                if (atts.Length > 0)
                {
                    pre = atts[0] as BaseEntityPreAttribute;
                }
                pres[type] = pre;
            }
            return pre;
        }

        static ConcurrentDictionary<Type, BaseEntityPreAttribute> pres = new();

        BaseEntityPreAttribute PreAttr { get; set; }
        /// <summary>
        /// Lower-cased here so the `Contains` check against the lower-cased column name ignores
        /// case.
        /// </summary>
        static List<string> Cols = new List<string>() { "ID", "UpdatedBy", "UpdatedDate", "Deleted", "CreatedBy", "CreatedDate" }.Select(t => t.ToLower()).ToList();

        /// <summary>
        /// The prefix applies only when the type has the attribute and the column name comes from
        /// the member rather than an explicit `ColumnAttribute` name. The column must also be in
        /// `Cols` or `AllColumn` must be set. It must not start with an `Exclude` entry, and that
        /// comparison uses the lower-cased name. Example: with prefix "t_", `CreatedBy` maps to
        /// "t_CreatedBy".
        /// </summary>
        protected override ColumnInfo GetColumnInfo(MemberInfo mi, Type type)
        {
            var val = ColumnInfoCreator.FromMemberInfo(mi);
            if (val.ColumnName == "Ext")
            {
                val.IgnoreColumn = true;
            }
            if (PreAttr != null && val.ColumnName!=null && NotCustomName(mi))
            {
                var col = val.ColumnName.ToLower();
                if (PreAttr.AllColumn || Cols.Contains(col))
                {
                    if(PreAttr.Exclude == null || PreAttr.Exclude.Length == 0 || !PreAttr.Exclude.Any(t => col.StartsWith(t)))
                    val.ColumnName = PreAttr.Pre + val.ColumnName;
                }
            }
            // Runs after renaming, so an ignored member may carry a prefixed name but is still
            // skipped.
            if (mi.IsDefined(typeof(BaseIgnoreAttribute), true))
            {
                val.IgnoreColumn = true;
            }
            return val;
        }

        bool NotCustomName(MemberInfo mi)
        {
            var att = mi.GetCustomAttribute<ColumnAttribute>();
            return att==null || string.IsNullOrEmpty(att.Name);
        }
    }

    /// <summary>
    /// A null value is stored as null. A null or empty string reads back as null. Null properties
    /// inside the object are left out of the JSON.
    /// </summary>
    public class JsonColumnSerializer : IColumnSerializer
    {
        public static JsonSerializerSettings setting = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
        };
        public string Serialize(object value)
        {
            if(value==null) return null;
            return JsonConvert.SerializeObject(value,setting);
        }

        public object Deserialize(string value, Type targetType)
        {
            if(string.IsNullOrEmpty(value))return null;
            return JsonConvert.DeserializeObject(value, targetType);
        }
    }


    public class NPocoDB : Database
    {
        /// <summary>
        /// Assigned once per process before the first `NPocoDB` is used, and it replaces the
        /// serializer for every NPoco database created through `DatabaseFactory`.
        /// </summary>
        static NPocoDB()
        {
            DatabaseFactory.ColumnSerializer = new JsonColumnSerializer();
        }


        /// <summary>
        /// `conn` is a key suffix: the default reads the connection string from config key
        /// "db:basis".
        /// </summary>
        public NPocoDB(string conn = "basis") : base(ConfigHelper.GetValue($"db:{conn}"), NPoco.DatabaseType.MySQL, MySqlClientFactory.Instance)
        {
            // `BuildWhere` and `UpdateMany` read table and column names through this factory.
            PocoDataFactory = new CustomPocoDataFactory(Mappers);
        }

        public NPocoDB(string connectionString, DatabaseType databaseType, System.Data.Common.DbProviderFactory provider) : base(connectionString, databaseType, provider)
        {
            PocoDataFactory = new CustomPocoDataFactory(Mappers);
        }

        /// <summary>
        /// 快照更新
        /// </summary>
        public int UpdateSnap<T>(T entity, Action setData)
        {
            // 拍摄快照
            var snap = Snapshotter.StartSnapshot(this, entity);
            // `setData` must change the entity after the snapshot is taken. The snapshot update
            // then writes only the columns whose values differ from it.
            setData();
            return Snapshotter.Update(this, entity, snap);
        }

        #region 扩展Page方法

        /// <summary>
        /// `strWhere` holds only a WHERE clause, so NPoco generates the SELECT for `T`. Without
        /// paging, `Take` of 0 or less means no limit, and the total counts stay at their defaults.
        /// </summary>
        public virtual Pager<T> GetPage<T>(Para<T> para)
      where T : class
        {
            object[] pas = BuildWhere(para, out var strWhere, out var pocoData);
            if (para.IsPage)
            {
                var page = Page<T>(para.PageIndex, para.PageSize, strWhere + CheckOrderKey(para.OrderKey), pas);
                var pager = new Pager<T>()
                {
                    Items = page.Items,
                    TotalItems = page.TotalItems,
                    TotalPages = page.TotalPages
                };
                return pager;
            }
            else
            {
                var limit = para.Take > 0 ? $" limit {para.Take} " : "";
                var res = Query<T>(strWhere + CheckOrderKey(para.OrderKey) + limit, pas);
                return new Pager<T>
                {
                    Items = res.ToList()
                };
            }
        }

        /// <summary>
        /// 动态类型分页
        /// </summary>
        /// <typeparam name="P">条件类型</typeparam>
        public virtual Pager<R> GetDynamicPage<P, R>(Para<P> para)
      where P : class
        {
            object[] pas = BuildWhere(para, out var strWhere, out var pocoData);
            // The SELECT is built from `P`'s table because `R` need not map to a table; rows are
            // only materialized as `R`.
            string sqlSelect = "SELECT * FROM " + pocoData.TableInfo.TableName + " ";
            if (para.IsPage)
            {
                var page = Page<R>(para.PageIndex, para.PageSize, sqlSelect + strWhere + CheckOrderKey(para.OrderKey), pas);
                var pager = new Pager<R>()
                {
                    Items = page.Items,
                    TotalItems = page.TotalItems,
                    TotalPages = page.TotalPages
                };
                return pager;
            }
            else
            {
                var limit = para.Take > 0 ? $" limit {para.Take} " : "";
                var res = Query<R>(sqlSelect + strWhere + CheckOrderKey(para.OrderKey) + limit, pas);
                return new Pager<R>
                {
                    Items = res.ToList()
                };
            }
        }

        /// <summary>
        /// Null or blank returns unchanged and concatenates as empty text. "CreatedDate DESC, ID"
        /// becomes " ORDER BY CreatedDate DESC, ID", while any listed punctuation such as ';' or
        /// '(' throws.
        /// </summary>
        protected virtual string CheckOrderKey(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return str;

            if (Regex.IsMatch(str, @"[-;/()[\]}{%|@*!'=]"))
            {
                throw new Exception("OrderKey有非法字符");
            }
            return " ORDER BY " + str;
        }

        #endregion

        #region 构建条件
        public virtual List<T> Query<T>(Para<T> para)
        where T : class
        {
            object[] pas = BuildWhere(para, out var strWhere, out var pocoData);
            var limit = para.Take > 0 ? $" limit {para.Take} " : "";
            var res = Query<T>(strWhere + CheckOrderKey(para.OrderKey) + limit, pas);
            return res.ToList();
        }

        public virtual int ExecuteCount<T>(Para<T> para)
        {
            object[] pas = BuildWhere(para, out var strWhere, out var pocoData);
            // `WhereSQL` is appended as raw text; only the expression filter contributes
            // parameters.
            string sqlSelect = "SELECT COUNT(*) as cn FROM " + pocoData.TableInfo.TableName + " " + strWhere;
            return ExecuteScalar<int>(sqlSelect, pas);
        }


        /// <summary>
        /// `para.BuildExpression` must run before `Filter` is read. Example: a filter on Age &gt;
        /// 18 plus `WhereSQL` "Deleted=0" gives the visitor's WHERE clause followed by " AND
        /// Deleted=0", with 18 as the only parameter. If there is no filter, the raw SQL alone
        /// becomes " WHERE Deleted=0".
        /// </summary>
        protected virtual object[] BuildWhere<T>(Para<T> para, out string strWhere, out PocoData pocoData)
        {
            strWhere = string.Empty;
            pocoData = PocoDataFactory.ForType(typeof(T));

            para.BuildExpression();

            var query = DatabaseType.ExpressionVisitor<T>(this, pocoData, false);
            if (para.Filter != null)
            {
                query = query.Where(para.Filter);
                strWhere = query.Context.ToWhereStatement();
            }

            if (!string.IsNullOrEmpty(para.WhereSQL))
            {
                if (!string.IsNullOrEmpty(strWhere))
                {
                    strWhere = strWhere + " AND " + para.WhereSQL;
                }
                else
                {
                    strWhere = " WHERE " + para.WhereSQL;
                }
            }

            return query.Context.Params;
        }
        #endregion

        public virtual int UpdateMany<T>(UpdateBuilder<T> builder, Expression<Func<T, bool>> predicate)
        {
            var pocoData = PocoDataFactory.ForType(typeof(T));
            var query = DatabaseType.ExpressionVisitor<T>(this, pocoData, false);
            query = query.Where(predicate);
            
            var sets = new List<string>();
            // Seeded with the predicate's parameters so the SET placeholders continue the
            // numbering. If the predicate used @0 and @1, the first SET column is bound to @2.
            var cmds = query.Context.Params.ToList();
            
            foreach (var item in builder.GetModifiedFields())
            {
                // `GetModifiedFields` keys are matched to property names, not column names, and
                // the mapped column name, including any prefix, goes into the SET text.
                sets.Add(pocoData.Members.FirstOrDefault(t => t.Name == item.Key).PocoColumn.ColumnName + "=@" + cmds.Count);
                cmds.Add(item.Value);
            }
            var strSql = $"UPDATE {pocoData.TableInfo.TableName} SET {string.Join(",", sets)} {query.Context.ToWhereStatement()}";
            return Execute(strSql, cmds.ToArray());
        }

        /// <summary>
        /// Only the properties assigned through the tracker are written. Since the tracker has
        /// already stored the values on the entity, `Update` reads them from there.
        /// </summary>
        public virtual int UpdateFields<T>(T entity, Action<AssignTracker<T>> setData)
        {
            var tracker = new AssignTracker<T>(entity);
            setData(tracker);

            Expression<Func<T, object>> updateFields = tracker.ToFieldsExpression();
            return Update(entity, updateFields);
        }
    }
}
