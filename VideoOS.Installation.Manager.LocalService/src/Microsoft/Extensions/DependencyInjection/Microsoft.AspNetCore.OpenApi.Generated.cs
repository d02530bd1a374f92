namespace Microsoft.Extensions.DependencyInjection
{
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.OpenApi;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.Configuration;
    using Swashbuckle.AspNetCore.SwaggerGen;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.OpenApi;

    using System;
    using System.Xml.Serialization;
    using VideoOS.Installation.Manager.LocalService;

    internal static class SwaggerSetup
    {
        /// <summary>
        /// Returns the same collection so registrations can be chained.
        /// </summary>
        internal static IServiceCollection SetupSwagger(this IServiceCollection services)
        {
            // The "Bearer" name in the security definition and in the requirement's reference must
            // stay identical, or the requirement refers to no scheme. The scope list is empty
            // because HTTP bearer schemes carry no scopes, and the requirement covers every
            // operation in the document.
            services.AddSwaggerGen(options =>
            {
                // The two documents the Swagger UI lists: controllers by their GroupName, hubs
                // through their SignalRHub attributes. (SignalRSwaggerGen 4.8.0's document filter
                // does not load with Swashbuckle 10, so the hubs document stays empty until a
                // SignalRSwaggerGen built for it is available.)
                var title = $"{VideoOS.Installation.Manager.Core.Oem.OemManager.BrandName} {VideoOS.Installation.Manager.Core.Oem.OemManager.ProductName}";
                options.SwaggerDoc("controllers", new Microsoft.OpenApi.OpenApiInfo { Title = title + " - Web API", Version = "v1" });
                options.SwaggerDoc("hubs", new Microsoft.OpenApi.OpenApiInfo { Title = title + " - SignalR", Version = "v1" });

                //Let Swagger know how to handle our DateOnly type
                options.MapType<DateOnly>(() => new Microsoft.OpenApi.OpenApiSchema
                {
                    Type = Microsoft.OpenApi.JsonSchemaType.String
                });

                //Set security definition
                options.AddSecurityDefinition("Bearer", new Microsoft.OpenApi.OpenApiSecurityScheme
                {
                    Description = """
            JWT Authorization header using the Bearer scheme. \r\n\r\n 
            Enter 'Bearer' [space] and then your token in the text input below.
            \r\n\r\nExample: "Bearer 12345abcdef"
            """,
                    Type = Microsoft.OpenApi.SecuritySchemeType.Http,
                    Scheme = "Bearer"
                });

                //Set security requirements
                options.AddSecurityRequirement(document => new Microsoft.OpenApi.OpenApiSecurityRequirement
                {
                    { new Microsoft.OpenApi.OpenApiSecuritySchemeReference("Bearer", document), new List<string>() }
                });
            });
            return services;
        }
    }
}
