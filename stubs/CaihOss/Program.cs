// Stand-in for the Caih OSS service, which can't be had here: a small server that keeps the objects in memory for the
// life of the process and checks each request's Authorization as CaihOssClientService signs it. Not the real service.
using Microsoft.AspNetCore.Http.Features;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.CreateBuilder(args).Build();
var oss = app.Configuration.GetSection("Caih:Oss");
var objects = new ConcurrentDictionary<string, byte[]>();

app.MapPost("/", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    var file = form.Files["file"];
    if (Denied(context, form["Authorization"].ToString()) is { } denied)
    {
        return denied;
    }
    if (file is null || string.IsNullOrEmpty(form["key"]))
    {
        return Error(400, "InvalidArgument", "The form needs a key and a file.");
    }
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    objects[form["key"].ToString()] = bytes.ToArray();
    return Results.NoContent();
});
app.MapGet("/{**key}", (HttpContext context) =>
    Denied(context, Authorization(context)) ?? (objects.TryGetValue(Key(context), out var bytes)
        ? Results.Bytes(bytes, "application/octet-stream")
        : NoSuchKey()));
app.MapDelete("/{**key}", (HttpContext context) =>
    Denied(context, Authorization(context)) ?? (objects.TryRemove(Key(context), out _) ? Results.NoContent() : NoSuchKey()));
app.Run();

// The key as the client sent it: the raw path, unescaped once, so that an escaped '/' stands in the key as '/'.
string Key(HttpContext context)
{
    var target = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
    var query = target.IndexOf('?');
    return Uri.UnescapeDataString(query < 0 ? target[1..] : target[1..query]);
}

// Authorization from the query string, decoded as a form value: an unescaped '+' of the Base64 becomes a space.
string Authorization(HttpContext context)
{
    return context.Request.Query["Authorization"].ToString();
}

// Checks the bucket (the first label of the Host) and "AccessKeyId:Signature", the signature being the expiry in Unix
// milliseconds, AES (ECB, PKCS7) encrypted with the UTF-8 bytes of the AccessKeySecret, in Base64.
IResult? Denied(HttpContext context, string authorization)
{
    if (context.Request.Host.Host.Split('.')[0] != oss["BucketName"])
    {
        return Error(404, "NoSuchBucket", "The specified bucket does not exist.");
    }
    var parts = authorization.Split(':');
    if (parts.Length != 2 || parts[0] != oss["AccessKeyId"])
    {
        return Error(403, "InvalidAccessKeyId", "The AccessKeyId you provided does not exist.");
    }
    string plain;
    try
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(oss["AccessKeySecret"] ?? "");
        plain = Encoding.UTF8.GetString(aes.DecryptEcb(Convert.FromBase64String(parts[1]), PaddingMode.PKCS7));
    }
    catch (Exception e) when (e is FormatException or CryptographicException)
    {
        plain = "";
    }
    if (!long.TryParse(plain, out var expires))
    {
        return Error(403, "SignatureDoesNotMatch", "The signature you provided does not match.");
    }
    return expires < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        ? Error(403, "AccessDenied", "The signature has expired.")
        : null;
}

IResult NoSuchKey() => Error(404, "NoSuchKey", "The specified key does not exist.");

IResult Error(int status, string code, string message) => Results.Content(
    $"<Error><Code>{code}</Code><Message>{message}</Message></Error>", "application/xml",
    statusCode: status);
