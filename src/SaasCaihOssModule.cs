/*
 * Registers this assembly's components with the ABP container by convention, then overwrites the
 * OSS options singleton with any values found in IConfiguration. Initialize must run before
 * PostInitialize, because the options class can only be resolved once it has been registered.
 * Since the options object is a singleton, the values set here are the ones the client service
 * reads later.
 */
using Abp.Dependency;
using Abp.Modules;
using System.Reflection;
using Microsoft.Extensions.Configuration;
namespace Saas.Caih.Oss
{
    [DependsOn(
        typeof(SaasModule)
        )]
    public class SaasCaihOssModule : AbpModule
    {
        protected readonly IConfiguration _appConfiguration;
        public SaasCaihOssModule(IConfiguration configuration)
        {
            _appConfiguration = configuration;
        }
        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(Assembly.GetExecutingAssembly());
        }
        public override void PostInitialize()
        {
            var ossOptions = IocManager.Resolve<SaasCaihOssOptions>();
            // Dotted keys become section paths, e.g. Caih.Oss.AccessKeyId becomes
            // Caih:Oss:AccessKeyId. A missing key reads as null, so the value taken from
            // AppSettings in the options constructor is kept.
            ossOptions.AccessKeyId = _appConfiguration[SaasCaihOssOptions.OssAccessKeyId.Replace(".", ":")] ?? ossOptions.AccessKeyId;
            ossOptions.AccessKeySecret = _appConfiguration[SaasCaihOssOptions.OssAccessKeySecret.Replace(".", ":")] ?? ossOptions.AccessKeySecret;
            ossOptions.Endpoint = _appConfiguration[SaasCaihOssOptions.OssEndpoint.Replace(".", ":")] ?? ossOptions.Endpoint;
            ossOptions.BucketName = _appConfiguration[SaasCaihOssOptions.OssBucketName.Replace(".", ":")] ?? ossOptions.BucketName;
            ossOptions.CallbackServer = _appConfiguration[SaasCaihOssOptions.OssCallbackServer.Replace(".", ":")] ?? ossOptions.CallbackServer;
            ossOptions.ProxyEndpoint = _appConfiguration[SaasCaihOssOptions.OssProxyEndpoint.Replace(".", ":")] ?? ossOptions.ProxyEndpoint;
        }
    }
}
