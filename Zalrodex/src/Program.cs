using Microsoft.Extensions.DependencyInjection;

namespace Zalrodex;

public static class Program
{
    /// <summary>
    /// Exit code of the service; 2 asks whoever started it for a restart (reboot job, upgrade,
    /// imported configuration, failed database setup).
    /// </summary>
    public static int ReturnValue;

    public static bool IsWindows() => OperatingSystem.IsWindows();

    public static bool IsLinux() => OperatingSystem.IsLinux();

    public static int Main(string[] args)
    {
        var services = new ServiceCollection();
        new Startup().ConfigureServices(services);
        using (var provider = services.BuildServiceProvider())
        {
            provider.GetRequiredService<Service>().Run();
        }

        return ReturnValue;
    }
}
