/*
 * Hosted-service variant that always resolves its service from a new DI scope and logs under its
 * own type name.
 */
using Renvarel.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using System;

namespace Renvarel.Services
{
    public class ScopedHostedService<TService> : BaseHostedService<TService> where TService : IBaseService
    {
        public ScopedHostedService(IServiceProvider serviceProvider) : base(serviceProvider, true)
        {
            logger = LogManager.GetLogger(typeof(ScopedHostedService<TService>).GetName());
        }
    }
}
