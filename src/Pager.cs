/*
 * One page of results with the total item and page counts.
 */
using System.Diagnostics.CodeAnalysis;

namespace Petal.Framework
{
    public class Pager<T>
    {
        public List<T> Items { get; set; }
        public long TotalItems { get; set; }
        public long TotalPages { get; set; }
    }
}
