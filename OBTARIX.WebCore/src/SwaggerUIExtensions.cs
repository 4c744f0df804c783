/*
 * Publishes interactive API documentation when SwaggerConfig is enabled. AddSwagger queues two
 * actions on the WebApp. The first configures document generation while services are registered.
 * The second, added to Pipelines, serves the JSON documents and the UI once the app is built. Both
 * read the same document set from OpenApiGroup.OpenApiInfos, and the three schema filters rewrite
 * enum descriptions, long number types and date examples during generation.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace OBTARIX.WebCore
{
    /// <summary>
    /// Swagger注册
    /// </summary>
    public static class SwaggerUIExtensions
    {
        /// <summary>
        /// Swagger UI
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static WebApp AddSwagger(this WebApp app)
        {

           app.AddServices((x, c) =>
           {
               // The enabled flag is checked separately here and in the pipeline action, so
               // turning it off skips both generation and the UI.
               var swaggerConfig = c.GetConfig<SwaggerConfig>();
               if (!swaggerConfig.Enabled)
               {
                   return;
               }
               x.AddSwaggerGen(setup =>
               {
                   //添加注释
                   foreach (var path in Directory.GetFiles(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "*.xml").ToArray())
                   {
                       // Every XML file next to the entry assembly is loaded, so each project
                       // whose documentation file is copied to the output contributes its
                       // summaries.
                       setup.IncludeXmlComments(path, false);
                   }

                   // An ApiKey scheme sends the typed value unchanged in the Authorization header,
                   // so the user must type the Bearer prefix as well. The requirement below makes
                   // the UI attach it to every call.
                   OpenApiSecurityScheme securityScheme = new OpenApiSecurityScheme()
                   {
                       Description = "请输入带有Bearer的Token，形如 “Bearer {Token}” ",
                       Name = "Authorization",
                       Type = SecuritySchemeType.ApiKey,
                       In = ParameterLocation.Header
                   };
                   setup.AddSecurityDefinition("OAuth2", securityScheme);
                   setup.AddSecurityRequirement(document => new OpenApiSecurityRequirement { [new OpenApiSecuritySchemeReference("OAuth2", document)] = [] });
                   setup.SupportNonNullableReferenceTypes();
                   setup.SchemaFilter<EnumSchemaFilter>();
                   setup.SchemaFilter<LongToStringSchemaFilter>();
                   setup.SchemaFilter<LocalDateTimeSchemaFilter>();
                   foreach (var item in OpenApiGroup.OpenApiInfos)
                   {
                       setup.SwaggerDoc(item.Key, item.Value);
                   }
               });

           });

            app.Pipelines.Add((x, c) =>
            {
                var swaggerConfig = c.GetConfig<SwaggerConfig>();
                if (!swaggerConfig.Enabled)
                {
                    return;
                }
                x.UseSwagger()
                .UseSwaggerUI(i =>
                {
                   
                    foreach (var item in OpenApiGroup.OpenApiInfos)
                    {
                        // The path matches the default UseSwagger route
                        // /swagger/{documentName}/swagger.json, so each key points at the document
                        // registered under that name above.
                        i.SwaggerEndpoint($"/swagger/{item.Key}/swagger.json", item.Value.Title);
                    }
                    
                    // Keeps the entered token across page reloads.
                    i.EnablePersistAuthorization();
                }); ;
            });
            return app;
        }
    }

    /// <summary>
    /// 将 C# 枚举的备注显示到 Swagger 的枚举选项中
    /// </summary>
    internal class EnumSchemaFilter : ISchemaFilter
    {
        public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type.IsEnum)
            {
                var sb = new StringBuilder();
                // Each enum member becomes one line of the form Name(description)=value; for enum
                // Status { Active = 1 } the line begins Active( and ends )=1, and the joined lines
                // replace any earlier description.
                Enum.GetNames(context.Type).ToList().ForEach(name =>
                {
                    var item = (Enum)Enum.Parse(context.Type, name);
                    var info = $"{name}({item.GetDescription("未知")})={Convert.ToInt64(Enum.Parse(context.Type, name))}";
                    sb.AppendLine(info);
                });
                schema.Description = sb.ToString();

            }

        }
    }

    /// <summary>
    /// 将 DateTime 类型显示为当前时间
    /// </summary>
    internal class LocalDateTimeSchemaFilter : ISchemaFilter
    {
        public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type == typeof(DateTime) || context.Type == typeof(DateTime?))
            {
                if (schema is OpenApiSchema oschema)
                {
                    // The example is the server's local time when the schema is generated,
                    // formatted yyyy-MM-dd HH:mm:ss; only concrete OpenApiSchema instances are
                    // changed.
                    oschema.Example = JsonValue.Create(DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
        }
    }

    /// <summary>
    /// 处理 System.Int64 类型为 string 显示
    /// </summary>
    internal class LongToStringSchemaFilter : ISchemaFilter
    {
        public void Apply(IOpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type == typeof(long) || context.Type == typeof(long?))
            {
                if (schema is OpenApiSchema oschema)
                {
                    // Documenting long as a string with no int64 format tells clients to treat the
                    // value as text, since JavaScript numbers lose precision above 2^53; only the
                    // schema changes, not how values are serialized.
                    oschema.Type = JsonSchemaType.String;
                    oschema.Format = null;
                }
            }
        }
    }

}
