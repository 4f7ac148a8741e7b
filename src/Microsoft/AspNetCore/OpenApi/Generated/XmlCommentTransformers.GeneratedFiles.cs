/*
 * Fills OpenAPI operation and schema text from documentation entries held in
 * SwaggerComponentDocumentationCache, looked up by a normalized documentation id built from a
 * method, a type or a property. The operation transformer finds the handler method, applies its
 * summary, remarks, parameter, return and response comments, then makes a second pass over
 * model-bound property parameters. The schema transformer applies a type's comment, then lets a
 * property's comment override it. Example strings pass through the Parse extension, which accepts
 * JSON or falls back to a quoted string. AddXmlCommentTransformers registers both transformers on
 * OpenApiOptions.
 */
namespace Microsoft.AspNetCore.OpenApi.Generated
{
    using System;
    using Core.Api.Swagger;
    using MO = Microsoft.OpenApi;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.2.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.2.0")]
    file sealed class XmlOpenApiOperationTransformer : global::Microsoft.AspNetCore.OpenApi.IOpenApiOperationTransformer
    {
        public System.Threading.Tasks.Task TransformAsync(MO.OpenApiOperation operation, global::Microsoft.AspNetCore.OpenApi.OpenApiOperationTransformerContext context, System.Threading.CancellationToken cancellationToken)
        {
            // Controller actions expose their MethodInfo directly; for other endpoints the method
            // is taken from endpoint metadata, and SingleOrDefault throws if more than one
            // MethodInfo is present.
            var operationDescriptor = context.Description.ActionDescriptor switch
            {
                global::Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor controllerActionDescriptor => controllerActionDescriptor.MethodInfo,
                _ => context.Description.ActionDescriptor.EndpointMetadata.OfType<System.Reflection.MethodInfo>().SingleOrDefault()
            };
            if (operationDescriptor is null)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            // The cache key is the normalized documentation id of the handler method, so the cache
            // must be filled with ids normalized the same way.
            if (SwaggerComponentDocumentationCache.Cache.TryGetValue(SwaggerDocTransformer.NormalizeDocId(SwaggerDocTransformer.CreateDocumentationId(operationDescriptor)), out var commentAttributes))
            {
                if (commentAttributes.Summary is not null)
                {
                    operation.Summary = commentAttributes.Summary;
                }
                if (commentAttributes.Description is not null)
                {
                    operation.Description = commentAttributes.Description;
                }
                // Remarks are assigned after Description, so when both exist the remarks text is
                // the one that remains.
                if (commentAttributes.Remarks is not null)
                {
                    operation.Description = commentAttributes.Remarks;
                }

                // Handle known parameter types.
                if (commentAttributes.Parameters is { Count: > 0 })
                {
                    foreach (var parameterComment in commentAttributes.Parameters)
                    {
                        var parameterInfo = operationDescriptor.GetParameters().SingleOrDefault(info => info.Name == parameterComment.Name);

                        // Matching is by exact name, and SingleOrDefault throws if the operation
                        // lists two parameters with the same name.
                        var parameter = operation.Parameters?.SingleOrDefault(parameter => parameter.Name == parameterComment.Name);
                        if (parameter is not null)
                        {
                            var concreteParameter = UnwrapOpenApiParameter(parameter);
                            concreteParameter.Description = parameterComment.Description;
                            if (parameterComment.Example is string example)
                            {
                                concreteParameter.Example = example.Parse();
                            }
                            // Deprecated is copied even when false, which clears any flag set
                            // earlier on the same parameter object.
                            concreteParameter.Deprecated = parameterComment.Deprecated;
                            continue;
                        }
                        else if (operation.RequestBody is { } requestBody)
                        {
                            // A documented parameter with no matching operation parameter is
                            // treated as the request body, so when several are unmatched the last
                            // one's description wins.
                            requestBody.Description = parameterComment.Description;
                            if (parameterComment.Example is string bodyExample)
                            {
                                // The example is parsed again for each media type, so every
                                // content entry gets its own JSON node instead of sharing one.
                                foreach (var content in requestBody.Content?.Values ?? [])
                                {
                                    content.Example = bodyExample.Parse();
                                }
                            }
                        }
                    }
                }

                // Handle single return type.
                if (commentAttributes.Returns is { } returns &&
                    operation.Responses?.Count == 1)
                {
                    // Returns text is applied only when the operation has exactly one response,
                    // since there is no code to choose among several.
                    operation.Responses.First().Value.Description = returns;
                }
                // Handle multiple status codes return type.
                if (commentAttributes.Responses is { Count: > 0 } &&
                    operation.Responses?.Count > 0)
                {
                    foreach (var response in operation.Responses)
                    {
                        var xmlResponse = commentAttributes.Responses.SingleOrDefault(xmlResponse => xmlResponse.Code == response.Key);
                        if (xmlResponse is not null)
                        {
                            response.Value.Description = xmlResponse.Description;
                        }
                    }
                }
            }

            // Handle known parameter types.
            foreach (var parameter in context.Description.ParameterDescriptions)
            {
                if (parameter.ModelMetadata is { MetadataKind: global::Microsoft.AspNetCore.Mvc.ModelBinding.Metadata.ModelMetadataKind.Property, ContainerType: not null, PropertyName: not null } propertyParameter)
                {
                    var parameterId = SwaggerDocTransformer.CreateDocumentationId(propertyParameter.ContainerType, propertyParameter.PropertyName);
                    if (SwaggerComponentDocumentationCache.Cache.TryGetValue(SwaggerDocTransformer.NormalizeDocId(parameterId), out var propertyComment))
                    {
                        var parameterInfo = operation.Parameters?.SingleOrDefault(p => p.Name == propertyParameter.Name);

                        // Summary and Value are joined with a newline, for example "Page size" and
                        // "Defaults to 10" give "Page size\nDefaults to 10"; if Summary is empty,
                        // Value alone is used.
                        var description = propertyComment.Summary;
                        if (!string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(propertyComment.Value))
                        {
                            description = description + "\n" + propertyComment.Value;
                        }
                        else if (string.IsNullOrEmpty(description))
                        {
                            description = propertyComment.Value;
                        }

                        // When no operation parameter has the property's name, the text goes to
                        // the request body instead, as in the first pass.
                        if (parameterInfo is { })
                        {
                            // Unwrap references before setting the description
                            var concreteParameter = UnwrapOpenApiParameter(parameterInfo);
                            if (concreteParameter is not null)
                            {
                                concreteParameter.Description = description;

                                if (propertyComment.Examples?.FirstOrDefault() is string example)
                                {
                                    concreteParameter.Example = example.Parse();
                                }
                            }
                        }
                        else if (operation.RequestBody is { } requestBody)
                        {
                            requestBody.Description = description;

                            if (propertyComment.Examples?.FirstOrDefault() is string bodyExample)
                            {
                                foreach (var content in requestBody.Content?.Values ?? [])
                                {
                                    content.Example = bodyExample.Parse();
                                }
                            }
                        }
                    }
                }
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// A resolved reference returns its target, so edits land on the shared parameter
        /// component; an unresolved reference or any other type throws InvalidOperationException.
        /// </summary>
        private static MO.OpenApiParameter UnwrapOpenApiParameter(MO.IOpenApiParameter sourceParameter)
        {
            return sourceParameter switch
            {
                MO.OpenApiParameterReference { Target: MO.OpenApiParameter parameter } => parameter,
                MO.OpenApiParameterReference { Target: null } parameterRef => throw new System.InvalidOperationException("The input schema must be an OpenApiParameter or OpenApiParameterReference."),
                MO.OpenApiParameter parameter => parameter,
                _ => throw new System.InvalidOperationException("The input schema must be an OpenApiParameter or OpenApiParameterReference.")
            };
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.2.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.2.0")]
    file sealed class XmlOpenApiSchemaTransformer : global::Microsoft.AspNetCore.OpenApi.IOpenApiSchemaTransformer
    {
        public System.Threading.Tasks.Task TransformAsync(MO.OpenApiSchema schema, global::Microsoft.AspNetCore.OpenApi.OpenApiSchemaTransformerContext context, System.Threading.CancellationToken cancellationToken)
        {
            // Type-level comments are keyed by the CLR type the schema was generated for.
            var descriptorId = SwaggerDocTransformer.CreateDocumentationId(context.JsonTypeInfo.Type);
            if (SwaggerComponentDocumentationCache.Cache.TryGetValue(SwaggerDocTransformer.NormalizeDocId(descriptorId), out var topLevelTypeComment))
            {
                // Summary is assigned even when null, which clears any description already on the
                // schema.
                schema.Description = topLevelTypeComment.Summary;

                if (topLevelTypeComment.Examples?.FirstOrDefault() is string example)
                {
                    schema.Example = example.Parse();
                }
            }

            // Only properties backed by a PropertyInfo are looked up; the property comment then
            // overrides the type-level text set above.
            if (context.JsonPropertyInfo is { } propertyInfo && propertyInfo.AttributeProvider is System.Reflection.PropertyInfo memberInfo &&
                SwaggerComponentDocumentationCache.Cache.TryGetValue(SwaggerDocTransformer.NormalizeDocId(SwaggerDocTransformer.CreateDocumentationId(memberInfo)), out var propertyComments))
            {
                var description = propertyComments.Summary;
                if (!string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(propertyComments.Value))
                {
                    description = description + "\n" + propertyComments.Value;
                }
                else if (string.IsNullOrEmpty(description))
                {
                    description = propertyComments.Value;
                }

                // A non-empty "x-schema-id" metadata value marks the schema as one that carries an
                // id, and then the property text is stored in metadata instead of on the schema.
                var isReferenceMode = schema.Metadata is not null
                    && schema.Metadata.TryGetValue("x-schema-id", out var schemaId)
                    && !string.IsNullOrEmpty(schemaId as string);

                if (!isReferenceMode)
                {
                    schema.Description = description;
                    if (propertyComments.Examples?.FirstOrDefault() is string propertyExample)
                    {
                        schema.Example = propertyExample.Parse();
                    }
                }
                else
                {
                    // Empty descriptions are not stored, so an earlier "x-ref-description" entry
                    // is left alone in that case.
                    if (!string.IsNullOrEmpty(description))
                    {
                        schema.Metadata!["x-ref-description"] = description;
                    }
                    if (propertyComments.Examples?.FirstOrDefault() is string propertyExample)
                    {
                        schema.Metadata!["x-ref-example"] = propertyExample.Parse();
                    }
                }
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.2.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.2.0")]
    file static class XmlOpenApiStringExtensions
    {
        /// <summary>
        /// Turns example text into a JSON node: null gives null, valid JSON such as 42 or {"a":1}
        /// is parsed as written, and other text such as hello becomes the JSON string "hello".
        /// </summary>
        public static System.Text.Json.Nodes.JsonNode? Parse(this string? json)
        {
            if (json is null)
            {
                return null;
            }
            try
            {
                return System.Text.Json.Nodes.JsonNode.Parse(json);
            }
            catch (System.Text.Json.JsonException)
            {
                try
                {
                    // Only double quotes are escaped, so text that still isn't a valid JSON
                    // string, such as one holding a\q or a raw newline, fails here and yields
                    // null.
                    return System.Text.Json.Nodes.JsonNode.Parse($"\"{json.Replace("\"", "\\\"")}\"");
                }
                catch (System.Text.Json.JsonException)
                {
                    return null;
                }
            }
        }
    }
}

namespace Microsoft.AspNetCore.OpenApi.Generated
{
    /// <summary>Joins the file-local XML-comment transformers above to an OpenAPI document.</summary>
    public static class XmlCommentTransformerRegistration
    {
        /// <summary>
        /// Adds the schema transformer, then the operation transformer, and returns the options so
        /// calls can be chained.
        /// </summary>
        public static global::Microsoft.AspNetCore.OpenApi.OpenApiOptions AddXmlCommentTransformers(this global::Microsoft.AspNetCore.OpenApi.OpenApiOptions options)
        {
            options.AddSchemaTransformer(new XmlOpenApiSchemaTransformer());
            return options.AddOperationTransformer(new XmlOpenApiOperationTransformer());
        }
    }
}
