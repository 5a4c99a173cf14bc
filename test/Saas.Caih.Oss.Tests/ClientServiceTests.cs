/*
 * Boots the module against the CaihOssStandIn server and runs the client's upload, download,
 * delete, presigned-link and upload-policy paths, checking the bytes and the server's error
 * messages. Each test boots its own container, while the server's objects live across the class,
 * so every test uses its own keys. Tests that also boot with Proxy set show which host the client
 * names in links and policies, and that requests still reach the server.
 */
using Abp;
using Saas.Caih.Oss.Services;
using Saas.Caih.Oss.Share;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Saas.Caih.Oss.Tests
{
    public class ClientServiceTests : IClassFixture<CaihOssStandIn>
    {
        /// <summary>
        /// Nothing listens here. The name is only compared against hosts the client produces, and
        /// links naming it are fetched with the server's host swapped in.
        /// </summary>
        private const string Proxy = "proxy.localhost:1";
        /// <summary>
        /// The non-ASCII text and the '+' make a byte-for-byte round trip fail on any text
        /// re-encoding.
        /// </summary>
        private static readonly byte[] Bytes = Encoding.UTF8.GetBytes("Caih OSS 文件 + bytes");
        private readonly CaihOssStandIn _standIn;
        private readonly string _host;

        public ClientServiceTests(CaihOssStandIn standIn)
        {
            _standIn = standIn;
            // Bucket first, as the server checks the first label of the Host, e.g.
            // "saas.localhost:5123".
            _host = $"saas.{standIn.Settings["Caih:Oss:Endpoint"]}";
        }

        private static CaihOssClientService Client(AbpBootstrapper bootstrapper)
        {
            return (CaihOssClientService)bootstrapper.IocManager.Resolve<ICaihOssClientService>();
        }

        private static Task Upload(ICaihOssClientService oss, string key, string authorization)
        {
            return oss.PostObjectAsync(new PostObjectDto { Key = key, Authorization = authorization, Content_Disposition = "a.txt", x_oss_meta_tenant = "1", fileStream = new MemoryStream(Bytes) });
        }

        /// <summary>
        /// 15 分钟后、签名含 '+' 的过期时间
        /// </summary>
        private static DateTime PlusSigned(CaihOssClientService oss)
        {
            var expire = DateTime.Now.AddMinutes(15);
            // The expiry moves by 1 ms until the Base64 signature holds a '+'. The server reads
            // Authorization from the query as a form value, where an unescaped '+' turns into a
            // space, so downloads with this expiry pass only if the client escapes it.
            while (!oss.Signature(expire).Contains('+'))
            {
                expire = expire.AddMilliseconds(1);
            }
            return expire;
        }

        private static async Task<byte[]> Download(CaihOssClientService oss, string key, DateTime expire)
        {
            // GetObjectAsync takes the whole "AccessKeyId:Signature" value.
            using var stream = await oss.GetObjectAsync(key, oss.AuthorizationSignature(expire));
            using var bytes = new MemoryStream();
            await stream.CopyToAsync(bytes);
            return bytes.ToArray();
        }

        [Fact]
        public async Task Upload_then_download_returns_the_same_bytes()
        {
            using var bootstrapper = _standIn.Boot();
            var oss = Client(bootstrapper);
            await Upload(oss, "docs/a.txt", oss.AuthorizationSignature(DateTime.Now.AddMinutes(15)));
            Assert.Equal(Bytes, await Download(oss, "docs/a.txt", PlusSigned(oss)));
        }

        [Fact]
        public async Task Download_failures_carry_the_stand_in_message()
        {
            using var bootstrapper = _standIn.Boot();
            var oss = Client(bootstrapper);
            await Upload(oss, "docs/b.txt", oss.AuthorizationSignature(DateTime.Now.AddMinutes(15)));
            // ThrowsAsync<Exception> matches only the exact type, so the client must throw a plain
            // Exception whose message carries the server's XML message.
            var missing = await Assert.ThrowsAsync<Exception>(() => Download(oss, "docs/never.txt", DateTime.Now.AddMinutes(15)));
            // An expiry a minute in the past decrypts to a time before now, which the server
            // refuses as expired.
            var expired = await Assert.ThrowsAsync<Exception>(() => Download(oss, "docs/b.txt", DateTime.Now.AddMinutes(-1)));
            // This Base64 value doesn't decrypt to a number under the test secret, so the server
            // answers SignatureDoesNotMatch.
            var wrong = await Assert.ThrowsAsync<Exception>(() => oss.GetObjectAsync("docs/b.txt", "test-key-id:AAAAAAAAAAAAAAAAAAAAAA=="));
            Assert.Contains("The specified key does not exist.", missing.Message);
            Assert.Contains("The signature has expired.", expired.Message);
            Assert.Contains("The signature you provided does not match.", wrong.Message);
        }

        [Theory]
        [InlineData(null)]
        [InlineData(Proxy)]
        public async Task Delete_removes_the_object(string proxyEndpoint)
        {
            using var bootstrapper = _standIn.Boot(proxyEndpoint);
            var oss = Client(bootstrapper);
            // The '/' levels and the space exercise path escaping, since the server unescapes the
            // raw path once to get the key.
            await Upload(oss, "docs/deleted/c d.txt", oss.AuthorizationSignature(DateTime.Now.AddMinutes(15)));
            await oss.DeleteObjectAsync("docs/deleted/c d.txt");
            var gone = await Assert.ThrowsAsync<Exception>(() => Download(oss, "docs/deleted/c d.txt", DateTime.Now.AddMinutes(15)));
            Assert.Contains("The specified key does not exist.", gone.Message);
        }

        [Fact]
        public async Task Presigned_link_names_its_host_and_fetches_the_object()
        {
            using var bootstrapper = _standIn.Boot();
            using var proxied = _standIn.Boot(Proxy);
            var oss = Client(bootstrapper);
            await Upload(oss, "docs/d.txt", oss.AuthorizationSignature(DateTime.Now.AddMinutes(15)));
            var expire = PlusSigned(oss);
            var direct = new Uri(oss.GetObjectPresignedUri("docs/d.txt", expire));
            var viaProxy = new Uri(Client(proxied).GetObjectPresignedUri("docs/d.txt", expire));
            // A direct link names bucket.endpoint. With ProxyEndpoint set, the link names the
            // proxy instead.
            Assert.Equal((_host, Proxy), (direct.Authority, viaProxy.Authority));
            using var http = new HttpClient();
            Assert.Equal(Bytes, await http.GetByteArrayAsync($"http://{_host}{direct.PathAndQuery}"));
            // The proxied link's path and query work unchanged against the server's host, so its
            // signature doesn't depend on which host the link names.
            Assert.Equal(Bytes, await http.GetByteArrayAsync($"http://{_host}{viaProxy.PathAndQuery}"));
        }

        [Fact]
        public async Task Upload_policy_names_its_host_and_its_signature_is_accepted()
        {
            using var bootstrapper = _standIn.Boot();
            using var proxied = _standIn.Boot(Proxy);
            var oss = Client(bootstrapper);
            var expire = DateTime.Now.AddMinutes(15);
            var policy = oss.PostFilePolicy("docs/e.txt", expire, 1);
            // Expire is returned exactly as passed, and Host follows the same bucket.endpoint rule
            // as presigned links.
            Assert.Equal((_host, "docs/e.txt", expire), (policy.Host, policy.Key, policy.Expire));
            Assert.Equal(Proxy, Client(proxied).PostFilePolicy("docs/e.txt", expire, 1).Host);
            // The policy's id and signature, joined with ':', pass as an upload Authorization, so
            // the policy uses the same expiry signature as requests.
            await Upload(oss, policy.Key, $"{policy.OSSAccessKeyId}:{policy.Signature}");
            Assert.Equal(Bytes, await Download(oss, "docs/e.txt", expire));
        }
    }
}
