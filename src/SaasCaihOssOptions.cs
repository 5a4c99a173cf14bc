/*
 * Holds the Caih OSS connection settings as a container singleton. The constructor seeds each
 * setting from ConfigurationManager.AppSettings under the Caih.Oss.* keys and falls back to an
 * empty string; the module may overwrite these values afterwards. Two derived properties turn the
 * settings into routing decisions: UseProxy and Host, which the client service combines to choose
 * its target address.
 */
using Abp.Configuration.Startup;
using Abp.Dependency;
using System.Configuration;

namespace Saas.Caih.Oss
{
    public class SaasCaihOssOptions : ISingletonDependency
    {
        public const string Provider = "Caih";

        /// <summary>
        /// These dotted keys are read as they stand from AppSettings; the module converts them to
        /// colon paths for IConfiguration.
        /// </summary>
        internal const string OssAccessKeyId = "Caih.Oss.AccessKeyId";
        internal const string OssAccessKeySecret = "Caih.Oss.AccessKeySecret";
        internal const string OssEndpoint = "Caih.Oss.Endpoint";
        internal const string OssCallbackServer = "Caih.Oss.CallbackServer";
        internal const string OssProxyEndpoint = "Caih.Oss.ProxyEndpoint";
        internal const string OssBucketName = "Caih.Oss.BucketName";

        public IAbpStartupConfiguration AbpStartupConfiguration { get; }

        public SaasCaihOssOptions(IAbpStartupConfiguration abpStartupConfiguration)
        {
            AbpStartupConfiguration = abpStartupConfiguration;
            // Each getter reads only its own key, so the order of these assignments does not
            // matter, and an absent key leaves the property empty rather than null.
            AccessKeyId = GetDefaultAccessKeyId();
            AccessKeySecret = GetDefaultAccessKeySecret();
            Endpoint = GetDefaultEndpoint();
            BucketName = GetDefaultBucketName();
            CallbackServer = GetDefaultCallbackServer();
            ProxyEndpoint = GetDefaultProxyEndpoint();

        }
        private string GetDefaultBucketName()
        {
            return ConfigurationManager.AppSettings[OssBucketName] ?? "";
        }
        private string GetDefaultCallbackServer()
        {
            return ConfigurationManager.AppSettings[OssCallbackServer] ?? "";
        }
        protected virtual string GetDefaultEndpoint()
        {
            return ConfigurationManager.AppSettings[OssEndpoint] ?? "";
        }
        protected virtual string GetDefaultAccessKeySecret()
        {
            return ConfigurationManager.AppSettings[OssAccessKeySecret] ?? "";
        }

        protected virtual string GetDefaultAccessKeyId()
        {
            return ConfigurationManager.AppSettings[OssAccessKeyId] ?? "";
        }

        protected virtual string GetDefaultProxyEndpoint()
        {
            return ConfigurationManager.AppSettings[OssProxyEndpoint] ?? "";
        }

        public virtual string AccessKeyId { get; set; }
        public virtual string AccessKeySecret { get; set; }
        public virtual string Endpoint { get; set; }
        public virtual string BucketName { get; set; }

        public virtual string CallbackServer { get; set; }

        public virtual string ProxyEndpoint { get; set; }

        /// <summary>
        /// 是否使用代理
        /// </summary>
        public virtual bool UseProxy
        {
            get
            {
             // An empty or whitespace-only ProxyEndpoint counts as no proxy, so the empty-string
             // default turns the proxy off.
             return   !string.IsNullOrWhiteSpace(ProxyEndpoint);
            }
        }

        /// <summary>
        /// 真实上传OSS的HOST
        /// </summary>
        public virtual string Host
        {
            get
            {
                // Joins bucket and endpoint into a virtual-host name, e.g. BucketName files and
                // Endpoint ep give files.ep; with both empty the result is a lone dot.
                return $"{BucketName}.{Endpoint}";
            }
        }
    }
}
