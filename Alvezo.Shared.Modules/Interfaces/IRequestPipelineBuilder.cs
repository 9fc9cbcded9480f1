/*
 * Collects request pipeline steps; the host applies them ordered by priority (steps of equal
 * priority in the order they were inserted), then maps the endpoint actions.
 */
using Alvezo.Shared.Modules.Enumerations;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Alvezo.Shared.Modules.Interfaces;

public interface IRequestPipelineBuilder
{
    void Insert(PipelinePriority priority, Action<IApplicationBuilder> action);
    void InsertEndpoint(Action<IEndpointRouteBuilder> action);
}
