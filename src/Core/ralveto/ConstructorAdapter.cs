/*
 * Compiles, once per delegate type, a delegate that calls a public constructor of the delegate's
 * return type with the delegate's own arguments. The static constructor of Constructor does the
 * reflection search and expression compilation on first use and stores the result in Invoke, so
 * later calls cost only a delegate call. The ConstructorAdapter classes declare a matching
 * delegate type for two, three or four arguments and forward to Constructor, so the constructed
 * type and argument types pick the cached delegate.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace ralveto {
/// <summary>
/// Build strongly typed delegate based on a specified signature.
/// If the signature doesn't match any of the return type constructors, it throws an error.
/// </summary>
internal static class Constructor<TConstructDelegate>
        where TConstructDelegate : class
{
    /// <summary>
    /// Built once per closed TConstructDelegate by the static constructor; any ArgumentException
    /// from GenerateInvokeMethod surfaces as a TypeInitializationException on first access.
    /// </summary>
    public static readonly TConstructDelegate Invoke;

    static Constructor()
    {
        Invoke = GenerateInvokeMethod();
    }

    private static TConstructDelegate GenerateInvokeMethod()
    {
        Type delegateType = typeof(TConstructDelegate);

        // The class constraint admits any reference type, so the delegate requirement is checked
        // here at run time.
        if (!delegateType.IsSubclassOf(typeof(Delegate)))
        {
            throw new ArgumentException("Specified type is not a delegate");
        }

        //The delegate's arguments which we will pass to the constructor
        MethodInfo delegateInvokeMethodInfo = delegateType.GetMethod("Invoke");
        ParameterInfo[] delegateParameters = delegateInvokeMethodInfo.GetParameters();
        int delegateParametersLength = delegateParameters.Length;

        //The return type of the delegate whose constructor we will call
        Type returnType = delegateInvokeMethodInfo.ReturnType;

        //Not a class or a struct
        if (!returnType.IsClass && (!returnType.IsValueType || returnType.IsEnum))
        {
            // Reached for interfaces and enums; primitive value types such as int pass the test.
            throw new ArgumentException("Return type should be a class or struct");
        }

        //Find the first constructor with matching signature, if we can find one
        ConstructorInfo[] returnTypeConstructors =  returnType.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
        ConstructorInfo matchingConstructor = null;
        foreach (ConstructorInfo constructor in returnTypeConstructors)
        {
            ParameterInfo[] constructorParameters = constructor.GetParameters();
            int constructorParametersLength = constructorParameters.Length;

            if (constructorParametersLength != delegateParametersLength)
            {
                continue;
            }

            //Iterate through the parameters and see if the types match up
            for (int i = 0; i < constructorParametersLength; i++)
            {
                // Types must be identical: a delegate parameter of object does not match a
                // constructor parameter of string, and no conversion is inserted.
                if (constructorParameters[i].ParameterType != delegateParameters[i].ParameterType)
                {
                    break;
                }

                // A constructor is recorded only once its last parameter has compared equal, since
                // the break above leaves matchingConstructor null on any mismatch.
                if (i == constructorParametersLength - 1)
                {
                    matchingConstructor = constructor;
                }
            }

            // Constructors are tried in the order GetConstructors returns them, and the first full
            // match wins.
            if (matchingConstructor != null)
            {
                break;
            }
        }

        if (matchingConstructor == null)
        {
            throw new ArgumentException("Return type has no constructor with matching arguments");
        }

        // The same array supplies the constructor arguments and the lambda parameters, which ties
        // each delegate argument to the constructor argument in the same position.
        ParameterExpression[] parameterExpressions = new ParameterExpression[delegateParametersLength];
        for (int i = 0; i < delegateParametersLength; i++)
        {
            parameterExpressions[i] = Expression.Parameter(delegateParameters[i].ParameterType);
        }

        NewExpression newExpression = Expression.New(matchingConstructor, parameterExpressions);
        Expression<TConstructDelegate> lambdaExpression = Expression.Lambda<TConstructDelegate>(newExpression, parameterExpressions);

        return lambdaExpression.Compile();
    }
}

public static class ConstructorAdapter<TConstructedType, TParamType1, TParamType2>
{
    /// <summary>
    /// Nested in a generic class, so each combination of type arguments has its own delegate type
    /// and therefore its own cached entry in Constructor.
    /// </summary>
    public delegate TConstructedType ConstructSignature(TParamType1 param1, TParamType2 param2);

    public static TConstructedType Invoke(TParamType1 param1, TParamType2 param2)
    {
        // For example, ConstructorAdapter<Foo, int, string>.Invoke(1, "a") compiles (int a, string
        // b) => new Foo(a, b) on first use and needs Foo to have a public (int, string)
        // constructor.
        return Constructor<ConstructSignature>.Invoke(param1, param2);
    }
}

public static class ConstructorAdapter<TConstructedType, TParamType1, TParamType2, TParamType3>
{
    public delegate TConstructedType ConstructSignature(TParamType1 param1, TParamType2 param2, TParamType3 param3);

    public static TConstructedType Invoke(TParamType1 param1, TParamType2 param2, TParamType3 param3)
    {
        return Constructor<ConstructSignature>.Invoke(param1, param2, param3);
    }
}

public static class ConstructorAdapter<TConstructedType, TParamType1, TParamType2, TParamType3, TParamType4>
{
    public delegate TConstructedType ConstructSignature(TParamType1 param1, TParamType2 param2, TParamType3 param3, TParamType4 param4);

    public static TConstructedType Invoke(TParamType1 param1, TParamType2 param2, TParamType3 param3, TParamType4 param4)
    {
        return Constructor<ConstructSignature>.Invoke(param1, param2, param3, param4);
    }
}

}
