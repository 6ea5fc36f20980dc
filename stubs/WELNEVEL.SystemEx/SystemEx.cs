// Working replacement for the WELNEVEL.SystemEx utility library, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace WELNEVEL.SystemEx
{
    public static class Property
    {
        /// <summary>The name of the property or field that the lambda reads.</summary>
        public static string GetPropertyName<T>(Expression<Func<T>> expression)
        {
            var body = expression.Body is UnaryExpression ? ((UnaryExpression)expression.Body).Operand : expression.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }

    public static class ObjectExtensions
    {
        /// <summary>Throws ArgumentNullException, named after the lambda's member, when value is null.</summary>
        public static void ThrowIfNullEx<T>(this T value, Expression<Func<T>> name) where T : class
        {
            if (value == null) throw new ArgumentNullException(Property.GetPropertyName(name));
        }
    }

    /// <summary>A queue that drops its oldest item once it holds more than Limit items.</summary>
    public class LimitedQueue<T> : Queue<T>
    {
        public LimitedQueue(int limit)
        {
            Limit = limit;
        }

        public int Limit { get; private set; }

        public new void Enqueue(T item)
        {
            base.Enqueue(item);
            while (Count > Limit) Dequeue();
        }
    }
}
