/*
 * The configuration phase, after the container is built: the application's services and the
 * request pipeline being laid out.
 */
namespace Alvezo.Shared.Modules.Interfaces;

public interface IServiceConfiguration
{
    IServiceProvider ApplicationServices { get; }
    IRequestPipelineBuilder RequestPipeline { get; }
}
