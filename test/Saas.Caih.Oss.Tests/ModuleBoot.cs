/*
 * Loads SaasCaihOssModule from an in-memory settings dictionary the way a host does, registering
 * IConfiguration before Initialize. Each call gets a fresh IocManager, so two bootstrappers can
 * live side by side, as in the proxy tests, and the caller disposes each one.
 */
using Abp;
using Abp.Dependency;
using Castle.MicroKernel.Registration;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;

namespace Saas.Caih.Oss.Tests
{
    /// <summary>
    /// 按 ABP 宿主的方式加载 SaasCaihOssModule
    /// </summary>
    public static class ModuleBoot
    {
        public static AbpBootstrapper Start(IDictionary<string, string> settings)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
            var bootstrapper = AbpBootstrapper.Create<SaasCaihOssModule>(options => options.IocManager = new IocManager());
            bootstrapper.IocManager.IocContainer.Register(Component.For<IConfiguration>().Instance(configuration));
            bootstrapper.Initialize();
            return bootstrapper;
        }
    }
}
