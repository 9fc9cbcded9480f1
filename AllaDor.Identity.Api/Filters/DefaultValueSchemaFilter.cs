/*
 * Copies a property's [DefaultValue] into its OpenAPI schema as the example value. This happens
 * only when the attribute value is not null and the schema is a concrete OpenApiSchema.
 */
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json.Nodes;

namespace MibeNex.Identity.Filters;

public class DefaultValueSchemaFilter : ISchemaFilter
{
    public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
    {
        if (!(context.MemberInfo is PropertyInfo propertyInfo))
        {
            return;
        }

        var defaultValueAttribute = propertyInfo
            .GetCustomAttribute<DefaultValueAttribute>();

        if (defaultValueAttribute?.Value is null)
        {
            return;
        }

        if (schema is OpenApiSchema openApiSchema)
        {
            // Only bool, int, long, double, float and string map to a JSON value. For example,
            // [DefaultValue(5)] gives the example 5, while a value of any other type sets Example
            // to null and replaces any example set earlier.
            openApiSchema.Example = defaultValueAttribute
                .Value switch
                {
                    bool value => JsonValue.Create(value),
                    int value => JsonValue.Create(value),
                    long value => JsonValue.Create(value),
                    double value => JsonValue.Create(value),
                    float value => JsonValue.Create(value),
                    string value => JsonValue.Create(value),
                    _ => null
                };
        }
    }
}
