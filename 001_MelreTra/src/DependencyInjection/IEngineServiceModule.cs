/*
 * Declares a module that adds services to an IServiceCollection, given an EngineServiceContext.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MelreTra.DependencyInjection;

public interface IEngineServiceModule
{
    void ConfigureServices(
        IServiceCollection services,
        EngineServiceContext context);
}
