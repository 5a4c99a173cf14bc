using System;

namespace Saas.Aliyun.Oss.Dtos
{
    /// <summary>
    /// 上传文件签名（推给前端的签名）
    /// </summary>
    public class PolicyTokenDto
    {
        /// <summary>
        /// OSSAccessKeyId
        /// </summary>
        public virtual string OSSAccessKeyId { get; set; }

        /// <summary>
        /// OSS上文件Key
        /// </summary>
        public virtual string Key { get; set; }

        /// <summary>
        /// 上传的HOST
        /// </summary>
        public virtual string Host { get; set; }

        /// <summary>
        /// 签名过期时间
        /// </summary>
        public virtual DateTime Expire { get; set; }

        /// <summary>
        /// 签名
        /// </summary>
        public virtual string Signature { get; set; }
    }
}
