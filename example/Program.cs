// Example host: does an ABP host's part for SaasCaihOssModule, then runs one of the client's operations from its arguments.
using Abp;
using Castle.MicroKernel.Registration;
using Microsoft.Extensions.Configuration;
using Saas.Caih.Oss;
using Saas.Caih.Oss.Services;
using Saas.Caih.Oss.Share;

// Any exception, including a failed request, a missing appsettings.json or a bad tenant number, is
// reported by its message alone with exit code 1.
try
{
    // Environment variables are added after the JSON file, so a variable such as
    // Caih__Oss__BucketName overrides the file's Caih:Oss:BucketName.
    var configuration = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json")
        .AddEnvironmentVariables()
        .Build();
    using var bootstrapper = AbpBootstrapper.Create<SaasCaihOssModule>();
    // IConfiguration goes into the container before Initialize, the same order ModuleBoot uses
    // when it loads the module.
    bootstrapper.IocManager.IocContainer.Register(Component.For<IConfiguration>().Instance(configuration));
    bootstrapper.Initialize();
    var oss = bootstrapper.IocManager.Resolve<ICaihOssClientService>();
    // One expiry, 15 minutes from now in local time, serves the upload and download authorization,
    // the presigned link and the policy.
    var expire = DateTime.Now.AddMinutes(15);
    // The cast throws if another implementation is registered. The "AccessKeyId:Signature" value
    // is built for every command, even those that don't send it.
    var authorization = ((CaihOssClientService)oss).AuthorizationSignature(expire);
    switch (args)
    {
        // tenant collects whatever follows the file, and only its first element is used, so
        // "upload k a.txt 7 x" sends tenant "7" and no tenant sends "".
        case ["upload", var key, var file, .. var tenant]:
            await using (var stream = File.OpenRead(file))
            {
                await oss.PostObjectAsync(new PostObjectDto { Key = key, fileStream = stream, x_oss_meta_tenant = tenant.FirstOrDefault() ?? "", Content_Disposition = Path.GetFileName(file), Authorization = authorization });
            }
            break;
        case ["download", var key, var file]:
            await using (var stream = await oss.GetObjectAsync(key, authorization))
            await using (var output = File.Create(file))
            {
                await stream.CopyToAsync(output);
            }
            break;
        case ["delete", var key]:
            await oss.DeleteObjectAsync(key);
            break;
        case ["url", var key]:
            Console.WriteLine(oss.GetObjectPresignedUri(key, expire));
            break;
        case ["policy", var key, .. var tenant]:
            // A tenant that isn't an integer makes int.Parse throw, giving exit code 1. With no
            // tenant argument, null is passed.
            var policy = oss.PostFilePolicy(key, expire, tenant.Length > 0 ? int.Parse(tenant[0]) : null);
            Console.WriteLine(string.Join(Environment.NewLine, policy.OSSAccessKeyId, policy.Key, policy.Host, policy.Expire, policy.Signature));
            break;
        default:
            // Any other verb or argument count ends up here, exiting with 2.
            Console.Error.WriteLine("usage: upload <key> <file> [tenant] | download <key> <file> | delete <key> | url <key> | policy <key> [tenant]");
            return 2;
    }
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
