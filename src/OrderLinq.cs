/*
 * Pairs a field selector with a sort direction. Because the selector returns object, value-type
 * fields appear wrapped in a conversion node.
 */
using Mapster;
using System;
using System.Linq.Expressions;

namespace Petal.Framework
{
    public class OrderLinq
    {
        public static OrderLinq<T> Build<T>(Expression<Func<T, object>> field, bool isDesc = false)
        {
            return new OrderLinq<T>() { Field = field, IsDesc = isDesc };
        }
    }
    public class OrderLinq<T>
    {
        public bool IsDesc { get; set; }
        public Expression<Func<T, object>> Field { get; set; }
    }
}
