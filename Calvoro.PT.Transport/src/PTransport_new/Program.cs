/*
 * Creates an empty service collection and passes it to ConfigureServices, which registers nothing;
 * Main then returns.
 */
using Microsoft.Extensions.DependencyInjection;

namespace PTransport_new
{
    internal class Program
    {
        static void Main()
        {
            ServiceCollection services = [];
            ConfigureServices(services);
        }

        static void ConfigureServices(IServiceCollection services)
        {
        }
    }
}
