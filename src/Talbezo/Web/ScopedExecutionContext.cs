using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Talbezo.Web;

/// <summary>Runs a function in a service scope of its own, for code that outlives a request (factories, handlers).</summary>
public class ScopedExecutionContext
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ScopedExecutionContext(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    public T Execute<T>(Func<IServiceProvider, T> func)
    {
        using var scope = _scopeFactory.CreateScope();
        return func(scope.ServiceProvider);
    }

    public async Task ExecuteAsync(Func<IServiceProvider, CancellationToken, Task> func, CancellationToken cancellationToken = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        await func(scope.ServiceProvider, cancellationToken);
    }
}
