using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Finkit.ManicTime.Shared
{
    public static class Reflect<T>
    {
        /// <summary>
        /// The property that the expression reads, as in x => x.Name.
        /// </summary>
        public static PropertyInfo GetProperty<TProperty>(Expression<Func<T, TProperty>> expression)
        {
            // A value-type property read as object is wrapped in a Convert node, as in x =>
            // (object)x.Id; unwrap it.
            var body = expression.Body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert ? unary.Operand : expression.Body;
            // For x => x.A.B this is B, the last member read; a field or a method call throws.
            if (body is MemberExpression member && member.Member is PropertyInfo property)
                return property;
            throw new ArgumentException($"'{expression}' does not read a property.", nameof(expression));
        }
    }
}
