/*
 * Registers a CORS policy named "CorsPolicy" that allows any origin, method and header; it applies
 * only where the app uses that policy name.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;

namespace DalbeVel.Extensions
{
    public static class ServiceExtensions
    {
      
        public static void ConfigureCors(this IServiceCollection services) =>
            services.AddCors(options =>
            {
                 options.AddPolicy( "CorsPolicy", builder => builder
                                        .AllowAnyOrigin()
                                        .AllowAnyMethod()
                                        .AllowAnyHeader());
            });


    }
}
