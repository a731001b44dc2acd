/*
 * Collects field-name/value pairs for updating T, taking names from lambda member access or plain
 * strings. Every Set returns the builder so calls chain, and GetModifiedFields hands back a copy
 * of the pairs.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace Petal.Framework
{
    /// <summary>
    /// 泛型Update构建器，只支持强类型字段关系
    /// </summary>
    public class UpdateBuilder<T>
    {
        private readonly Dictionary<string, object> _fieldValues = new Dictionary<string, object>();
        
        /// <summary>
        /// 获取Update构建器实例
        /// </summary>
        public static UpdateBuilder<T> Update
        {
            // Each access builds a new, empty instance, so separate chains never share fields.
            get { return new UpdateBuilder<T>(); }
        }

        /// <summary>
        /// 添加修改字段（仅支持强类型字段）
        /// </summary>
        public UpdateBuilder<T> Set<TValue>(Expression<Func<T, TValue>> field, TValue value)
        {
            if (field == null) 
                throw new ArgumentNullException(nameof(field));
            
            // A cast body such as x => (long)x.IntId is a UnaryExpression and is rejected here.
            var memberExpression = field.Body as MemberExpression;
            if (memberExpression == null)
                throw new ArgumentException("表达式必须是属性访问表达式", nameof(field));
            
            // For x => x.Address.City only the last member name, City, is kept.
            var fieldName = memberExpression.Member.Name;
            Set(fieldName, value);
            return this;
        }

        /// <summary>
        /// 获取修改后的字段键值对
        /// </summary>
        public Dictionary<string, object> GetModifiedFields()
        {
            // Copied, so callers editing the result leave the builder unchanged.
            return new Dictionary<string, object>(_fieldValues);
        }

        /// <summary>
        /// 动态字段名添加修改
        /// </summary>
        public UpdateBuilder<T> Set<TValue>(string fieldName, TValue value)
        {
            // A repeated name overwrites the earlier value; names are not checked against T.
            _fieldValues[fieldName] = value;
            return this;
        }

        /// <summary>
        /// 清空所有已设置字段
        /// </summary>
        public void Clear()
        {
            _fieldValues.Clear();
        }
    }
}
