using Microsoft.Extensions.DependencyInjection;
using NATS.Client.Core;
using Elladex.Nats;
using Elladex.Nats.Exceptions;
using Elladex.Nats.Models;
using Elladex.Nats.Plugins.Checker;
using Elladex.Nats.Plugins.ExpectedMessage;
using Elladex.Nats.Plugins.Message;
using Elladex.Nats.Plugins.Saga;

namespace Elladex.Nats.Plugins
{
    /// <summary>
    /// Wraps the IServiceCollection that plugin registrations are added to.
    /// </summary>
    public class NatsPluginsBuilder
    {
        public readonly IServiceCollection Services;
        public NatsPluginsBuilder(IServiceCollection serviceCollection)
        {
            Services = serviceCollection;
        }
    }
}
