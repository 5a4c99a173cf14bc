/*
 * Checks that each Caih:Oss setting lands in the same-named SaasCaihOssOptions property and that
 * the client interface resolves to CaihOssClientService. It needs no server, since nothing is
 * sent.
 */
using Saas.Caih.Oss.Services;
using System.Collections.Generic;
using Xunit;

namespace Saas.Caih.Oss.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void Boot_binds_settings_and_resolves_the_client()
        {
            using var bootstrapper = ModuleBoot.Start(new Dictionary<string, string>
            {
                ["Caih:Oss:AccessKeyId"] = "id",
                ["Caih:Oss:AccessKeySecret"] = "secret",
                ["Caih:Oss:Endpoint"] = "oss.example",
                ["Caih:Oss:BucketName"] = "bucket",
                ["Caih:Oss:CallbackServer"] = "callback",
                ["Caih:Oss:ProxyEndpoint"] = "proxy"
            });
            var options = bootstrapper.IocManager.Resolve<SaasCaihOssOptions>();
            // Every setting has a distinct value, so two bindings swapped between properties would
            // fail the comparison.
            Assert.Equal(new[] { "id", "secret", "oss.example", "bucket", "callback", "proxy" },
                new[] { options.AccessKeyId, options.AccessKeySecret, options.Endpoint, options.BucketName, options.CallbackServer, options.ProxyEndpoint });
            Assert.IsType<CaihOssClientService>(bootstrapper.IocManager.Resolve<ICaihOssClientService>());
        }
    }
}
