using System;
using System.Linq.Expressions;
using System.Reflection;

namespace MelroFen.Data;

public static class ExpressionUtils
{
    /// <summary>
    /// Turns a property read such as x => x.Theme into a setter (x, v) => x.Theme = v.
    /// </summary>
    public static Action<TObj, TProp> CreateSetter<TObj, TProp>(Expression<Func<TObj, TProp>> property)
    {
        if (property.Body is not MemberExpression { Member: PropertyInfo info } member)
            throw new ArgumentException("Expression must read a property", nameof(property));
        var value = Expression.Parameter(typeof(TProp), "value");
        var assign = Expression.Assign(Expression.Property(member.Expression!, info), value);
        return Expression.Lambda<Action<TObj, TProp>>(assign, property.Parameters[0], value).Compile();
    }
}
