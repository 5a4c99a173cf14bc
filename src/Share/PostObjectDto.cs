using System.IO;

namespace Saas.Caih.Oss.Share {
    /// <summary>
    /// 向OSS上传文件
    /// </summary>
    public class PostObjectDto
    {
        /// <summary>
        /// OSS上文件Key
        /// </summary>
        public virtual string Key { get; set; }

        /// <summary>
        /// Authorization 签名
        /// </summary>
        public virtual string Authorization { get; set; }

        /// <summary>
        /// fileName上传文件名
        /// </summary>
        public virtual string Content_Disposition { get; set; }

        /// <summary>
        /// 租户ID
        /// </summary>
        public virtual string x_oss_meta_tenant { get; set; }
        /// <summary>
        /// 文件流
        /// </summary>
        public virtual Stream fileStream { get; set; }
    }
}
