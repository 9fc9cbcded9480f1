#pragma warning disable OPENAPI001

using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Annotations;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Net;
using System.Text.RegularExpressions;

namespace MibeNex.Identity.Filters;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public class SwaggerGenericResponseAttribute : Attribute
{
    public readonly string TypeName;
    public readonly HttpStatusCode StatusCode;

    public SwaggerGenericResponseAttribute(string typeName, HttpStatusCode statusCode)
    {
        TypeName = typeName;
        StatusCode = statusCode;
    }
}

public class GenericTypeOperationFilter : IOperationFilter
{
    const string typeNamePattern = @"{typename(\d*)}";

    /// <summary>
    /// This filter replaces the generic type names in the OperationId and Summary of the swagger operation 
    /// with the name of the generic type argument. This is done to avoid having to specify the OperationId 
    /// and Summary for each generic type argument in the SwaggerOperation attribute.
    /// 
    /// This:
    /// <example>
    /// Code:
    /// [SwaggerOperation(OperationId = "GetPermitted_{typename0}_forUser")]
    /// [SwaggerOperation(OperationId = "Set_{typename0}_forUser")]
    /// 
    /// Becomes:
    /// 
    /// GetPermitted_SecuredModuleEntity_forUser
    /// Set_SecurableModuleEntity_forUser
    /// </example>
    /// </summary>
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        Type? controllerType = context.MethodInfo.DeclaringType;

        if (controllerType == null)
            return;

        if (controllerType.IsGenericType)
        {
            for (int i = 0; i < controllerType.GenericTypeArguments.Length; i++)
            {
                var argument = controllerType.GenericTypeArguments[i];

                var swaggerOperationAtt = context.MethodInfo.GetCustomAttributes(true)
                                                    .OfType<SwaggerOperationAttribute>()
                                                    .FirstOrDefault();
                if (swaggerOperationAtt != null)
                {
                    operation.OperationId = operation.OperationId?.Replace($"{{typename{i}}}", argument.Name);
                    operation.Summary = operation.Summary?.Replace($"{{typename{i}}}", argument.Name);

                    foreach (var respElement in operation.Responses ?? [])
                    {
                        respElement.Value.Description = respElement.Value.Description?.Replace($"{{typename{i}}}", argument.Name);
                    }
                }
            }

            var swaggerResponseAttributes = context.MethodInfo.GetCustomAttributes(true).OfType<SwaggerGenericResponseAttribute>();

            foreach (var swaggerResponseAttribute in swaggerResponseAttributes)
            {
                if (string.IsNullOrEmpty(swaggerResponseAttribute.TypeName))
                {
                    continue;
                }

                // Extract the expected type argument index from the attribute's TypeName, e.g. {typename0}
                var match = Regex.Match(swaggerResponseAttribute.TypeName, typeNamePattern);

                if (match == null || !(match.Groups?.Count >= 2))
                {
                    continue;
                }

                if (!int.TryParse(match.Groups[1]?.Value, out var index))
                {
                    continue;
                }

                var specificType = controllerType.GenericTypeArguments[int.Parse(match.Groups[1].Value)];

                // Check if the requested type is a List
                if (swaggerResponseAttribute.TypeName.StartsWith("list<"))
                {
                    specificType = typeof(List<>).MakeGenericType(specificType);
                }

                // Generate OpenAPISchema for specific type
                var specificSchema = context.SchemaGenerator.GenerateSchema(specificType, context.SchemaRepository);

                // Apply SwaggerResponseAttribute content to operation

                //OpenApiResponses only can contain IOpenApiReference, but OpenApiResponse could be allowed
                //That is also the reason operation.Responses.ContainsKey(routeStatusCode) is used and not TryGetValue
                var routeStatusCode = ((int)swaggerResponseAttribute.StatusCode).ToString();
                if (operation.Responses?.ContainsKey(routeStatusCode) == true &&
                        operation.Responses[routeStatusCode] is OpenApiResponse responseToFix)
                {
                    //This will fix the issue, but then a OpenApiResponse instead of IOpenApiReference will be created
                    responseToFix.Content = new Dictionary<string, OpenApiMediaType>()
                    {
                        ["application/json"] = new OpenApiMediaType
                        {
                            Schema = specificSchema
                        }
                    };
                    continue;
                }
            }
        }
    }
}
