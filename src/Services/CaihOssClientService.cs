/*
 * Talks to the Caih OSS storage over HTTP and produces the authorization strings it accepts. A
 * signed request carries an Authorization query value of the form AccessKeyId:Signature, where
 * Signature is the AES encryption of the expiry time, using the shared options singleton.
 * Presigned links and upload policies hand such values to callers, while download, upload and
 * delete call the storage themselves. Failures become Exception instances whose message carries
 * the XML Error Message when one is returned, and otherwise the HTTP status.
 */
using Abp.Dependency;
using Saas.Aliyun.Oss.Dtos;
using Saas.Caih.Oss.Share;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Saas.Caih.Oss.Services
{
    public class  CaihOssClientService : ICaihOssClientService, ISingletonDependency
    {
        /// <summary>
        /// This one client is reused by every download and upload call on the singleton;
        /// DeleteObjectAsync creates its own instead.
        /// </summary>
        private readonly HttpClient _httpClient;
        protected readonly SaasCaihOssOptions ossOptions;
        
        protected virtual string Bucket => ossOptions.BucketName;
        protected virtual string OSSAccessKeyId => ossOptions.AccessKeyId;
        protected virtual string ProxyEndpoint => ossOptions.ProxyEndpoint;
        protected virtual bool UseProxy => ossOptions.UseProxy;
        /// <summary>
        /// The address handed to callers in policies and presigned links: the proxy endpoint when
        /// one is configured, otherwise bucket.endpoint.
        /// </summary>
        protected virtual string Host
        {
            get
            {
                if (UseProxy)
                {
                    return ProxyEndpoint;
                }
                return ossOptions.Host;
            }
        }
        public CaihOssClientService(SaasCaihOssOptions ossOptions)
        {
            _httpClient = new HttpClient();
            this.ossOptions = ossOptions;
        }
        /// <summary>
        /// 获取OSS文件
        /// </summary>
        /// <param name="key">文件Key</param>
        /// <param name="authorization">授权签名</param>
        /// <returns></returns>
        public virtual async Task<Stream> GetObjectAsync(string key, string authorization)
        {
           // Uses the bucket host from the options directly rather than the proxy-aware Host
           // property. Escaping keeps characters such as + / = in the caller's Base64 signature
           // intact inside the query.
           var url = $"http://{ossOptions.Host}/{key}?Authorization={Uri.EscapeDataString(authorization)}";
            try
            {
                var response = await _httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    // 尝试获取错误详情
                    var errorContent = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrWhiteSpace(errorContent))
                    {
                        // A body that is not XML makes Parse throw, and the general catch below
                        // rewraps that exception with its own prefix.
                        var xmlError = XDocument.Parse(errorContent);
                        var error = xmlError.XPathSelectElement("Error");
                        if (error != null)
                        {
                            var code = error.Element("Code")?.Value;
                            var message = error.Element("Message")?.Value;
                            throw new Exception($"文件下载Caih OSS 失败,{message}");
                        }
                    }
                    // Exceptions thrown inside this try block, including the ones built above,
                    // also pass through the general catch, so callers see the 文件下载Caih OSS: prefix
                    // in front of them.
                    throw new Exception($"文件下载Caih OSS 失败,{response.StatusCode}");
                }
                var stream = await response.Content.ReadAsStreamAsync();
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                return stream;
            }
            catch (System.Threading.Tasks.TaskCanceledException ex)
            {
                // HttpClient 超时或操作被取消
                if (ex.CancellationToken.IsCancellationRequested)
                {
                    throw new Exception("Caih OSS 文件下载 请求被取消。");
                }
                else
                {
                    throw new Exception("Caih OSS 文件下载 超时。");
                }
                
            }
            catch (Exception ex)
            {
                throw new Exception($"文件下载Caih OSS:{ex.Message}");
            }
        }
        
        /// <summary>
        /// 通过Post方式上传 (OSSAccessKeyId + Signature 方式)
        /// AccessKeyId方式已经不建议使用，AccessKeyId/AccessKeySecret 仅在配置服务端代理的时候使用
        /// 文件没有关闭链接
        /// </summary>
        /// <param name="postObject"></param>
        /// <returns></returns>
        public virtual async Task PostObjectAsync(PostObjectDto postObject)
        {
            // 确保流的位置在开头
            postObject.fileStream.Seek(0, System.IO.SeekOrigin.Begin);
            
            // 准备表单数据
            var form = new MultipartFormDataContent();
            // 添加文件
            form.Add(new StreamContent(postObject.fileStream), "file", "name.pdf");
            // The stream was rewound above, so it must support seeking. The file part always
            // carries the name name.pdf, and nothing here disposes the form or stream, so the
            // caller keeps ownership of it.
            form.Add(new StringContent(postObject.Key), "key");
            form.Add(new StringContent(postObject.x_oss_meta_tenant), "x-oss-meta-tenant");
            form.Add(new StringContent(postObject.Authorization), "Authorization");
            form.Add(new StringContent(postObject.Content_Disposition), "Content-Disposition");

            try
            {
                // 上传文件
                var response = await _httpClient.PostAsync($"http://{ossOptions.Host}", form);
                // 检查上传是否成功
                if (!response.IsSuccessStatusCode)
                {
                    // 尝试获取错误详情
                    var errorContent = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrWhiteSpace(errorContent))
                    {
                        var xmlError = XDocument.Parse(errorContent);
                        var error = xmlError.XPathSelectElement("Error");
                        if (error != null)
                        {
                            var code = error.Element("Code")?.Value;
                            var message = error.Element("Message")?.Value;
                            throw new Exception($"文件上传Caih OSS 失败,{message}");
                        }
                    }
                    throw new Exception($"文件上传Caih OSS 失败,{response.StatusCode}");
                }
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient 超时或操作被取消
                if (ex.CancellationToken.IsCancellationRequested)
                {
                    throw new Exception("Caih OSS 文件上传 请求被取消。" );
                }
                else
                {
                    throw new Exception("Caih OSS 文件上传 超时。");
                }

            }
            catch (Exception ex)
            {
                // TaskCanceledException is matched by the earlier catch; everything else,
                // including the messages built in the try block, gets this prefix.
                throw new Exception($"文件上传Caih OSS:{ex.Message}");
            }
        }
        /// <summary>
        /// 上传文件签名（推给前端的签名）
        /// </summary>
        /// <param name="ossKey"></param>
        /// <param name="policyExpireDate"></param>
        /// <returns></returns>
        public PolicyTokenDto PostFilePolicy(string ossKey, DateTime policyExpireDate, int? tenantId)
        {
            // The signature depends only on the expiry date and the secret, not on the key or the
            // tenant, and Host here follows the proxy setting.
            return new PolicyTokenDto
            {
                OSSAccessKeyId = OSSAccessKeyId,
                Key = ossKey,
                Host = Host,
                Expire = policyExpireDate,
                Signature = Signature(policyExpireDate)
            };
        }

        /// <summary>
        /// 获取一个外链的请求链接 (OSSAccessKeyId + Signature 方式)
        /// 使用外链方式返回URL（一般用于提供给前端进行访问）
        /// 使用场景：
        /// 1、前端因为SAAS安全限制不能传递链接，就可以采用此方案，
        /// </summary>
        /// <param name="ossKey"></param>
        /// <param name="expireDate"></param>
        /// <returns>Url=$"OSSAccessKeyId:Signature"</returns>
        public string GetObjectPresignedUri(string ossKey, DateTime expireDate)
        {
            var auth = AuthorizationSignature(expireDate);
            // Unlike the upload and download calls, this link uses https and the proxy-aware Host,
            // and ossKey is inserted without escaping.
            return $"https://{Host}/{ossKey}?Authorization={Uri.EscapeDataString(auth)}";
        }

        /// <summary>
        /// Returns the access key id, a colon, then the Base64 signature; this is the value signed
        /// requests put in Authorization.
        /// </summary>
        public string AuthorizationSignature(DateTime expireDate) {
            return ossOptions.AccessKeyId + ":" + Signature(expireDate);
        }

        /// <summary>
        /// 返回签名
        /// </summary>
        /// <param name="expireDate"></param>
        /// <returns></returns>
        public string Signature(DateTime expireDate)
        {
            // A DateTime of Local or Unspecified kind is read with the local offset and a Utc one
            // as UTC, so the same clock value with different kinds yields different timestamps.
            var date = new DateTimeOffset(expireDate);
            // 转换为Unix时间戳（以毫秒为单位）
            long unixTimeStampInMilliseconds = date.ToUnixTimeMilliseconds();
           // The plaintext is the decimal millisecond count, e.g. a 13-digit count is 13 UTF-8
           // bytes, padded by PKCS7 to one 16-byte block and encoded as 24 Base64 characters.
           return EncryptAES(unixTimeStampInMilliseconds.ToString(), Encoding.UTF8.GetBytes(ossOptions.AccessKeySecret));
        }

        protected static string EncryptAES(string plainText, byte[] key)
        {
            using var aesAlg = Aes.Create();
            // The key is the raw UTF-8 bytes of the secret, so the secret must encode to 16, 24 or
            // 32 bytes or this assignment throws.
            aesAlg.Key = key;
            aesAlg.Mode = CipherMode.ECB;
            aesAlg.Padding = PaddingMode.PKCS7;
            var encryptor = aesAlg.CreateEncryptor();
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
        }

        /// <summary>
        /// 删除OSS文件
        /// </summary>
        /// <param name="ossKey"></param>
        /// <returns></returns>
        public async Task DeleteObjectAsync(string ossKey)
        {
            // Each delete creates and disposes a fresh client. A non-success status makes
            // EnsureSuccessStatusCode throw HttpRequestException, without any XML error parsing.
            using (HttpClient client = new HttpClient())
            {
                if (UseProxy)
                {
                    // Under a proxy the whole key is escaped, so a slash in it becomes %2F and the
                    // key stays a single path segment.
                    ossKey = Uri.EscapeDataString(ossKey);
                }
                // The signature expires fifteen minutes after the local current time.
                var authorization = AuthorizationSignature(DateTime.Now.AddMinutes(15));
                string url = $"http://{ossOptions.Host}/{ossKey}?Authorization={Uri.EscapeDataString(authorization)}";
                (await client.DeleteAsync(url)).EnsureSuccessStatusCode();
            }
        }
    }
}
