/*
 * Query parameters for list queries: paging, common filters, a raw SQL where fragment, and dynamic
 * conditions given as strings or JSON. Para<T> turns the dynamic strings into one expression in
 * BuildExpression by AND-ing them onto the caller's Filter. BuildExpression can be called again
 * without stacking conditions. SetExportMode and SetDefaultOrderKey adjust paging and sorting
 * before the query runs.
 */
using NPoco;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;


namespace Petal.Framework
{
    public  class Para
    {
        #region 分页配置
        /// <summary>
        /// 当前页码 默认1
        /// </summary>
        public int PageIndex { get; set; } = 1;

        /// <summary>
        /// 每页大小 默认10
        /// </summary>
        public int PageSize { get; set; } = 10;

        /// <summary>
        /// 是否分页查询 默认true
        /// </summary>
        public bool IsPage { get; set; } = true;
        #endregion
        public int? BranchID { get; set; }

        /// <summary>
        /// 排序字段
        /// </summary>
        public string OrderKey { get; set; }


        #region 通用查询条件（子类继续使用）
        /// <summary>
        /// 是否加载下属数据 查询多个父级id条件时启用
        /// </summary>
        public bool Checked { get; set; }

        public List<string> Tags { get; set; }
        /// <summary>
        /// 关键字 搜索名称 or 标题 准备废弃 函数里直接写表达式树
        /// </summary>
        public string Key { get; set; }
        public string Label { get; set; }
        public int? Status { get; set; }
        /// <summary>
        /// 时间条件 between beg and end
        /// </summary>
        public DateTime? BegDate { get; set; }
        /// <summary>
        /// 时间条件 between beg and end
        /// </summary>
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// 主键ID 准备在详情和下载页异用
        /// </summary>
        public int? ID { get; set; }
        /// <summary>
        /// 控制状态和修改时间
        /// </summary>
        public int? Type { get; set; }

        protected internal string WhereSQL { get; private set; }
        public void SetWhere(string sql)
        {
            WhereSQL = sql;
        }

        public void AppendWhere(string sql)
        {
            // Joins fragments with AND: "a=1" then "b=2" gives "a=1 AND b=2". SetWhere replaces
            // everything collected so far.
            WhereSQL = string.IsNullOrEmpty(WhereSQL) ? sql : WhereSQL + " AND " + sql;
        }
        #endregion

        #region 动态查询条件（优先级较公式树低）
        public DynamicLinq Querys { get; set; }
        /// <summary>
        /// lambda字符串
        /// </summary>
        public string Parse { get; set; }
        /// <summary>
        /// 模糊查询 多字段 条件and
        /// </summary>
        public string Exss { get; set; }
        /// <summary>
        /// 替代 Take 方法
        /// exportList用法 在导出列配置的基础上动态增加列
        /// </summary>
        public int Take { get; set; }
        public void SetDefaultOrderKey(string key)
        {
            // Only fills an empty key, so an order chosen by the client wins over the default.
            if (string.IsNullOrEmpty(OrderKey))
            {
                OrderKey = key;
            }
        }
        // 配置导出模式（不分页）
        public void SetExportMode(int count = 10000)
        {
            IsPage = false;
            Take = count;
        }
        #endregion

        /// <summary>
        /// 导出参数 动态选择导出列 `,`，分割
        /// </summary>
        public string ExportProp { get; set; }
    }
    /// <summary>
    /// 带表达式树条件的查询参数
    /// </summary>
    public class Para<T> : Para
    {
        private Expression<Func<T, bool>> _filter;
        private Expression<Func<T, bool>> _builtFilter;

        public Expression<Func<T, bool>> Filter { get; set; }

        /// <summary>
        /// 把动态查询条件（Parse、Querys、Exss）AND到Filter上；再次调用时从调用方的Filter重新构建，条件不会重复
        /// </summary>
        public void BuildExpression()
        {
            // _filter keeps the caller's own condition. If Filter is still the object the last
            // build produced, the stored condition is reused; if the caller has set a new Filter
            // since, that becomes the base. This is what keeps a second call from AND-ing the same
            // dynamic conditions twice.
            _filter = Filter != null && Filter == _builtFilter ? _filter : Filter;
            var filter = _filter;
            if (!string.IsNullOrEmpty(Parse))
            {
                filter = filter.And(Parse);
            }

            foreach (var que in Querys?.Ques ?? new List<string>())
            {
                // Each query string is combined with the full Vals list as its parameter array, so
                // every string indexes into the same values.
                filter = filter.And(que, Querys.Vals?.ToArray() ?? new object[0]);
            }

            if (!string.IsNullOrEmpty(Exss))
            {
                foreach (var exss in JsonConvert.DeserializeObject<List<DynamicExss>>(Exss))
                {
                    var vals = exss.Values.Select(t => t?.ToString()).ToArray();
                    // Each Exss entry becomes an OR of Contains tests on one member. Key "Name"
                    // with values a and b gives "(Name.Contains(@0) || Name.Contains(@1))", with
                    // those values as parameters. The entries are then AND-ed together.
                    var lambda = string.Join(" || ", vals.Select((t, i) => $"{exss.Key}.Contains(@{i})"));
                    filter = filter.And($"({lambda})", vals);
                }
            }

            // Storing the result in both places marks it as built, which the check at the start of
            // this method relies on.
            Filter = _builtFilter = filter;
        }
    }
    public class DynamicLinq
    {
        public List<string> Ques { get; set; }
        public List<object> Vals { get; set; }
    }
    public class DynamicExss
    {
        public string Key { get; set; }
        public Object[] Values { get; set; }
    }
}
