/*
 * Registers the application layer's services. It wires MediatR with the validation step, every
 * validator, AutoMapper with one profile, and two scoped services. Program.cs calls it before the
 * infrastructure registrations.
 */
using System.Reflection;
using FluentValidation;
using MeldaRo.Application.Common.Behaviours;
using MeldaRo.Application.Common.Mappings;
using MeldaRo.Application.Services;
using MeldaRo.Application.Services.AI;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRo.Application;

public static class DependencyInjection
{
    /// <summary>
    /// MediatR handlers with the validation pipeline, the validators, AutoMapper and the AI
    /// analyzer factory.
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        var assembly = Assembly.GetExecutingAssembly();

        services.AddMediatR(cfg =>
        {
            cfg.RegisterServicesFromAssembly(assembly);
            // The open generic behaviour wraps every MediatR request, so validators run before
            // each handler.
            cfg.AddOpenBehavior(typeof(ValidationBehaviour<,>));
        });
        // includeInternalTypes also registers validators declared internal.
        services.AddValidatorsFromAssembly(assembly, includeInternalTypes: true);
        services.AddAutoMapper(cfg => cfg.AddProfile<MappingProfile>());
        // Scoped, so each request scope gets its own instance.
        services.AddScoped<AiAnalyzerFactory>();
        services.AddScoped<LicenseGrantService>();

        return services;
    }
}
