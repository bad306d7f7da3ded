/*
 * Entry point: sets up console logging, reads configuration.json from the current folder, builds
 * the container, starts the pipe control server, then sleeps the main thread forever so the
 * service keeps running.
 */
using System;
using System.IO;
using System.Threading;
using Fail2Ban4Win.Config;
using Fail2Ban4Win.Injection;
using Fail2Ban4Win.Services;
using LightInject;
using Newtonsoft.Json;
using NLog;

namespace Fail2Ban4Win;

public static class Program
{
    public static void Main()
    {
        LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole());
        ServiceContainer container = Join(JsonConvert.DeserializeObject<Configuration>(File.ReadAllText("configuration.json")));
        container.GetInstance<MysticControlServer>().Start();
        // Disposing the container disposes the per-container instances it has created, such as a
        // BanManager and its watchers.
        Console.CancelKeyPress += (sender, e) => container.Dispose();
        Thread.Sleep(Timeout.Infinite);
    }

    public static ServiceContainer Join(Configuration config)
    {
        ServiceContainer container = new ServiceContainer();
        container.RegisterFrom<FacadeModules>();
        container.RegisterInstance(config);
        // With per-container lifetime, each container hands out one shared instance.
        container.Register<BanManager>(new PerContainerLifetime());
        container.Register<MysticControlServer>(new PerContainerLifetime());
        return container;
    }
}
