// Stand-in for the SDM platform.
using Microsoft.Extensions.DependencyInjection;
using System;

namespace SDM.Plugin.SDK.Registration;

public sealed class AutoRegisterAttribute : Attribute { }

public sealed class SingletonAttribute<TService> : Attribute { }

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSingletonAlias<TAlias, TImplementation>(this IServiceCollection services)
        where TAlias : class where TImplementation : class, TAlias
        => services.AddSingleton<TAlias>(provider => provider.GetRequiredService<TImplementation>());
}
