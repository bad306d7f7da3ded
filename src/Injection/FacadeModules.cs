/*
 * Registers the firewall facade as one shared instance per container and builds event log watcher
 * facades from a supplied query.
 */
using LightInject;

namespace Fail2Ban4Win.Injection;

public class FacadeModules : ICompositionRoot
{
    public void Compose(IServiceRegistry serviceRegistry)
    {
        serviceRegistry.Register<Facades.FirewallFacade, Facades.FirewallWASFacade>(new PerContainerLifetime());
        serviceRegistry.Register<Facades.EventLogQueryFacade, Facades.EventLogWatcherFacade>((factory, query) => new Facades.EventLogWatcherFacadeImpl(query));
    }
}
