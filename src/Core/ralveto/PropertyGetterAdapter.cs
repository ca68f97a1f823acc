/*
 * Compiles, once per pair of types, a delegate that copies property values of a T into the
 * same-named public fields of the struct TProperties, written through an out parameter. The static
 * constructor builds one assignment per field and stores the compiled block in Invoke.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ralveto
{
/// <summary>
/// Converts value of type T to object of type TProperties, which encapsulate some values from T.
/// </summary>
/// <typeparam name="T">Source type</typeparam>
/// <typeparam name="TProperties">Destination type</typeparam>
public static class PropertyGetterAdapter<T, TProperties>
    where TProperties: struct
{
    public delegate void GetterDelegate(T input, out TProperties properties);
    public static readonly GetterDelegate Invoke;

    static PropertyGetterAdapter()
    {
        Invoke = GenerateInvokeMethod();
    }

    private static GetterDelegate GenerateInvokeMethod()
    {
        Type type = typeof(TProperties);

        ParameterExpression input = Expression.Parameter(typeof(T));
        ParameterExpression properties = Expression.Parameter(type.MakeByRefType());

        var fields = type.GetFields();
        var expressions = new Expression[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            FieldInfo field = fields[i];
            // T needs a property named like each field; if none exists, Expression.Property throws
            // and first use fails with a TypeInitializationException.
            var prop = Expression.Property(input, field.Name);
            var destField = Expression.Field(properties, field);

            expressions[i] = Expression.Assign(destField, prop);
        }

        var block = Expression.Block(expressions);

        var lambdaExpression = Expression.Lambda<GetterDelegate>(block, input, properties);

        return lambdaExpression.Compile();

    }
}

}
