/*
 * Registers controllers and views with Newtonsoft JSON and maps attribute-routed controllers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace blabels
{
    public class Startup
    {
        /// <summary>
        /// Static, process-wide and unsynchronized; tests assign it directly.
        /// </summary>
        public static string token;

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllersWithViews().AddNewtonsoftJson();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
