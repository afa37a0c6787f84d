/*
 * Registers the program's types with the dependency injection container and sets whether each is
 * shared or created anew on every resolution.
 */
using Zalrodex.Database;
using Zalrodex.Interfaces;
using Zalrodex.Log;
using Zalrodex.Readers;
using Microsoft.Extensions.DependencyInjection;

namespace Zalrodex
{
    public class Startup
    {
        // Configure services for dependency injection
        public void ConfigureServices(IServiceCollection services)
        {
            // These three are singletons, so every consumer shares one logger, config and
            // connection manager, and any state they hold.
            services.AddSingleton<ILogger, Logger>();
            services.AddSingleton<IConfig, Config>();
            services.AddSingleton<IDatabaseConnectionManager, DatabaseConnectionManager>();
            // From here on registrations are transient: each resolution builds a fresh instance.
            services.AddTransient<ISqLiteDatabase, SqLiteDatabase>();
            services.AddTransient<IDatabaseVersionChecker, DatabaseVersionChecker>();
            services.AddTransient<IReaderListener, ReaderListener>();
            services.AddTransient<IServiceMonitor, ServiceMonitor>();
            services.AddTransient<IWebUiListener, WebUiListener>();
            // Registered by concrete type, so callers resolve Service itself rather than an
            // interface.
            services.AddTransient<Service>();
        }
    }
}
