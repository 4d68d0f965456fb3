/*
 * Registers the settings bound from configuration and the VNPTCA sign service as singletons, so
 * one service instance and its in-memory signer cache serve every request.
 */
using GALREVAN.SignService.Business;
using GALREVAN.SignService.Business.Configs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.Cache;

namespace GALREVAN.SignProvider.VNPTCA
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection RegisterVNPTCAComponents(this IServiceCollection services, IConfiguration configuration)
        {
            var setting = configuration.GetSection("SignSettings").Get<SignSettings>();
            services.AddSingleton(typeof(SignSettings), setting);

            var settingService = configuration.GetSection("SignServiceSettings").Get<SignServiceSettings>();
            services.AddSingleton(typeof(SignServiceSettings), settingService);

            // The same SignSettings section is bound a second time, into VNPTCASignSettings, which
            // the sign service takes in its constructor.
            var settingVNPTCASign = configuration.GetSection("SignSettings").Get<VNPTCASignSettings>();
            services.AddSingleton(typeof(VNPTCASignSettings), settingVNPTCASign);

            services.AddSingleton<ISignService, VNPTCALocalSignService>();
            return services;
        }
    }
}
