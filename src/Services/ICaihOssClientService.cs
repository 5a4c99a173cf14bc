using Saas.Aliyun.Oss.Dtos;
using Saas.Caih.Oss.Share;
using System;
using System.IO;
using System.Threading.Tasks;


namespace Saas.Caih.Oss.Services
{
    /// <summary>
    /// Caih OSS客户端服务接口
    /// </summary>
    public interface ICaihOssClientService
    {
        /// <summary>
        /// 删除OSS文件
        /// </summary>
        /// <param name="ossKey"></param>
        /// <returns></returns>
        Task DeleteObjectAsync(string ossKey);
        /// <summary>
        /// 获取一个外链的请求链接 (OSSAccessKeyId + Signature 方式)
        /// 使用外链方式返回URL（一般用于提供给前端进行访问）
        /// </summary>
        /// <param name="ossKey"></param>
        /// <param name="expireDate"></param>
        /// <returns>Url=$"OSSAccessKeyId:Signature"</returns>
        string GetObjectPresignedUri(string ossKey, DateTime expireDate);
        /// <summary>
        /// 返回上传参数 (OSSAccessKeyId + Signature 方式)
        /// 上传文件签名（给前端推送的签名）
        /// </summary>
        /// <param name="ossKey"></param>
        /// <param name="policyExpireDate"></param>
        /// <returns></returns>
        PolicyTokenDto PostFilePolicy(string ossKey, DateTime policyExpireDate, int? tenantId);
        /// <summary>
        /// 通过Post方式上传 (OSSAccessKeyId + Signature 方式)
        /// </summary>
        /// <param name="postObject"></param>
        /// <returns></returns>
        Task PostObjectAsync(PostObjectDto postObject);
        
        /// <summary>
        /// 获取OSS文件
        /// </summary>
        /// <param name="key">文件Key</param>
        /// <param name="authorization">授权签名</param>
        /// <returns></returns>
        Task<Stream> GetObjectAsync(string key, string authorization);
    }
}
