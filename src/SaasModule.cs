using Abp.Modules;

namespace Saas
{
    /// <summary>
    /// Saas 基础模块（SaasCaihOssModule 依赖的模块）
    /// </summary>
    public class SaasModule : AbpModule
    {
    }
}
