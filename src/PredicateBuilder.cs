/*
 * Combines boolean lambda expressions into one, so conditions can be built step by step. And and
 * Or merge the bodies through Compose, which uses ParameterRebinder to make both halves share the
 * first lambda's parameters.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Petal.Framework
{
    public static class PredicateBuilder
    {
        /// <summary>
        /// True and False serve as neutral starting points for chains of And and Or respectively.
        /// </summary>
        public static Expression<Func<T, bool>> True<T>() => param => true;

        public static Expression<Func<T, bool>> False<T>() => param => false;

        public static Expression<Func<T, bool>> Create<T>(Expression<Func<T, bool>> predicate) => predicate;

        /// <summary>
        /// Combines the first expression with the second using the specified merge function.
        /// </summary>
        private static Expression<T> Compose<T>(this Expression<T> first, Expression<T> second, Func<Expression, Expression, Expression> merge)
        {
            // Parameters are paired by position and matched by reference; without the rewrite, the
            // second body would point at a parameter the new lambda doesn't declare. For x => x.A
            // and y => y.B, y is replaced by x and the result is x => x.A && x.B.
            var map = first.Parameters.Select((f, i) => new { f, s = second.Parameters[i] }).ToDictionary(p => p.s, p => p.f);
            var secondBody = ParameterRebinder.ReplaceParameters(map, second.Body);
            return Expression.Lambda<T>(merge(first.Body, secondBody), first.Parameters);
        }

        /// <summary>
        /// 条件合并
        /// </summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
        {
            // A null first returns second unchanged, so a chain can start from null without a True
            // seed.
            return first == null ? second : first.Compose(second, Expression.AndAlso);
        }

        /// <summary>
        /// 条件合并
        /// </summary>
        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
        {
            return first == null ? second : first.Compose(second, Expression.OrElse);
        }

        public static Expression<Func<T, bool>> Not<T>(this Expression<Func<T, bool>> expression)
        {
            var body = Expression.Not(expression.Body);

            return Expression.Lambda<Func<T, bool>>(body, expression.Parameters);
        }



    }

    /// <summary>
    /// Expression 参数替换
    /// </summary>
    public class ParameterRebinder : ExpressionVisitor
    {
        private readonly Dictionary<ParameterExpression, ParameterExpression> map;

        public ParameterRebinder(Dictionary<ParameterExpression, ParameterExpression> map)
        {
            // A null map becomes an empty one, so Visit returns the expression with no parameter
            // changed.
            this.map = map ?? new Dictionary<ParameterExpression, ParameterExpression>();
        }

        public static Expression ReplaceParameters(Dictionary<ParameterExpression, ParameterExpression> map, Expression exp)
        {
            return new ParameterRebinder(map).Visit(exp);
        }

        protected override Expression VisitParameter(ParameterExpression p)
        {
            ParameterExpression replacement;

            if (map.TryGetValue(p, out replacement))
            {
                p = replacement;
            }

            return base.VisitParameter(p);
        }
    }
}
