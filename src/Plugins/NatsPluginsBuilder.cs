/*
 * Wraps the service collection so that plugin registration code can add services to it through one
 * builder object.
 */
using Microsoft.Extensions.DependencyInjection;
using NATS.Client.Core;
using Elladex.Nats;
using Elladex.Nats.Exceptions;
using Elladex.Nats.Models;

namespace Elladex.Nats.Plugins
{
    public class NatsPluginsBuilder
    {
        public readonly IServiceCollection Services;
        public NatsPluginsBuilder(IServiceCollection serviceCollection)
        {
            Services = serviceCollection;
        }
    }
}
