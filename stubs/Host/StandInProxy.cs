// Part of the Umbraco host stand-in: Umbraco's service interfaces are large, and the stand-in writes only the
// members that the project calls. This proxy routes each call of the interface to the stand-in class's member
// of the same name and parameters.
using System;
using System.Linq;
using System.Reflection;

namespace Umbraco.Cms.StandIn;

public class StandInProxy<T> : DispatchProxy
    where T : class
{
    private object _target;

    public static T Create(object target)
    {
        var proxy = Create<T, StandInProxy<T>>();
        ((StandInProxy<T>)(object)proxy)._target = target;
        return proxy;
    }

    protected override object Invoke(MethodInfo targetMethod, object[] args)
    {
        var member = _target.GetType().GetMethod(targetMethod.Name, targetMethod.GetParameters().Select(x => x.ParameterType).ToArray())
            ?? throw new NotSupportedException($"{typeof(T).Name}.{targetMethod.Name} is not part of the Umbraco stand-in.");
        try
        {
            return member.Invoke(_target, args);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException!;
        }
    }
}
