/*
 * Stand-in for the CMS host, EPiServer.Validation: context validators, their errors and the service
 * that runs every registered validator of an instance and context type.
 */
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Validation;

public enum ValidationErrorSeverity { Error }

public class ValidationError
{
    public string ErrorMessage { get; set; } = "";
    public string? PropertyName { get; set; }
    public ValidationErrorSeverity Severity { get; set; }
}

public interface IContextValidate<TInstance, TContext>
{
    IEnumerable<ValidationError> Validate(TInstance instance, TContext context);
}

public interface IContextValidationService
{
    IEnumerable<ValidationError> Validate<TInstance, TContext>(TInstance instance, TContext context);
}

/// <summary>Validators are resolved when used, as they may depend on services that use this one.</summary>
public class ContextValidationService(IServiceProvider serviceProvider) : IContextValidationService
{
    public IEnumerable<ValidationError> Validate<TInstance, TContext>(TInstance instance, TContext context) =>
        serviceProvider.GetServices<IContextValidate<TInstance, TContext>>().SelectMany(v => v.Validate(instance, context)).ToList();
}
