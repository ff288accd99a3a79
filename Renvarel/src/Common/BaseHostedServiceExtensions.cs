using Renvarel.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Renvarel.Common
{
    /// <summary>
    /// Класс для регистрации сервисов
    /// </summary>
    public static class BaseHostedServiceExtensions
    {
        /// <summary>
        /// Регистрация Hosted сервиса
        /// </summary>
        /// <typeparam name="TService">Тип, который будет использоваться для доступа к классу сервиса</typeparam>
        /// <param name="services">Сервисы</param>
        public static IServiceCollection AddBaseHostedService<TService>(this IServiceCollection services)
            where TService : class, IBaseService
        {
            // One singleton instance, so the hosted wrapper and anything else resolving TService
            // share it. AddHostedService skips a second registration of the same wrapper type, but
            // AddSingleton does not, so calling this twice leaves two TService descriptors and the
            // last one wins.
            services.AddSingleton<TService>();
            services.AddHostedService<BaseHostedService<TService>>();
            return services;
        }

        /// <summary>
        /// Регистрация Hosted сервиса
        /// </summary>
        /// <typeparam name="TService">Тип, который будет использоваться для доступа к классу сервиса</typeparam>
        /// <typeparam name="TImplementation">Тип сервиса, который будет сзадавать сервис</typeparam>
        /// <param name="services">Сервисы</param>
        public static IServiceCollection AddBaseHostedService<TService, TImplementation>(this IServiceCollection services)
            where TService : class, IBaseService
            where TImplementation : class, TService
        {
            // Consumers must ask for TService, because TImplementation is not registered under its
            // own type.
            services.AddSingleton<TService, TImplementation>();
            services.AddHostedService<BaseHostedService<TService>>();
            return services;
        }

        /// <summary>
        /// Регистрация Hosted сервиса
        /// </summary>
        /// <typeparam name="TService">Тип, который будет использоваться для доступа к классу сервиса</typeparam>
        /// <param name="services">Сервисы</param>
        public static IServiceCollection AddScopedHostedService<TService>(this IServiceCollection services)
            where TService : class, IBaseService
        {
            // Scoped lifetime: a hosted service is a singleton, so TService cannot come through
            // its constructor and has to be resolved from a scope.
            services.AddScoped<TService>();
            services.AddHostedService<ScopedHostedService<TService>>();
            return services;
        }

        /// <summary>
        /// Регистрация Hosted сервиса
        /// </summary>
        /// <typeparam name="TService">Тип, который будет использоваться для доступа к классу сервиса</typeparam>
        /// <typeparam name="TImplementation">Тип сервиса, который будет сзадавать сервис</typeparam>
        /// <param name="services">Сервисы</param>
        public static IServiceCollection AddScopedHostedService<TService, TImplementation>(this IServiceCollection services)
            where TService : class, IBaseService
            where TImplementation : class, TService
        {
            services.AddScoped<TService, TImplementation>();
            services.AddHostedService<ScopedHostedService<TService>>();
            return services;
        }
    }
}
