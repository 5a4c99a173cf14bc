/*
 * Runs stubs/CaihOss as a child "dotnet CaihOss.dll" process on a free loopback port and blocks
 * until that port accepts connections. Settings is both the child's command-line configuration and
 * the base of every Boot, so the client and the server share one key id, secret, bucket and
 * endpoint. As an xunit class fixture, one server serves all the tests of a class, and Dispose
 * kills it.
 */
using Abp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Saas.Caih.Oss.Tests
{
    /// <summary>
    /// 在子进程中启动 stubs/CaihOss（Caih OSS 的替身），测试结束时停止
    /// </summary>
    public class CaihOssStandIn : IDisposable
    {
        private readonly Process _process;

        public Dictionary<string, string> Settings { get; }

        public CaihOssStandIn()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped only to learn that port
            // and free it for the child.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The secret is 16 UTF-8 bytes, a length the server's AES accepts as a key.
            Settings = new Dictionary<string, string>
            {
                ["Caih:Oss:AccessKeyId"] = "test-key-id",
                ["Caih:Oss:AccessKeySecret"] = "test-secret-16by",
                ["Caih:Oss:BucketName"] = "saas",
                ["Caih:Oss:Endpoint"] = $"localhost:{port}"
            };
            var arguments = new List<string> { Path.Combine(AppContext.BaseDirectory, "CaihOss.dll"), "--urls", $"http://localhost:{port}", "--Logging:LogLevel:Default=Warning" };
            // Each setting becomes a command-line configuration argument, such as
            // --Caih:Oss:BucketName=saas.
            arguments.AddRange(Settings.Select(setting => $"--{setting.Key}={setting.Value}"));
            _process = Process.Start(new ProcessStartInfo("dotnet", arguments));
            // The loop tries every 100 ms and returns on the first connection. Once 30 s have
            // passed or the child has exited, the filter no longer matches and the SocketException
            // escapes the constructor.
            for (var waited = 0; ; waited += 100)
            {
                try
                {
                    using var client = new TcpClient("localhost", port);
                    return;
                }
                catch (SocketException) when (waited < 30000 && !_process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// 以替身的设置加载模块，可另设 ProxyEndpoint
        /// </summary>
        public AbpBootstrapper Boot(string proxyEndpoint = null)
        {
            // The copy leaves Settings untouched. A null proxyEndpoint still adds the key.
            return ModuleBoot.Start(new Dictionary<string, string>(Settings) { ["Caih:Oss:ProxyEndpoint"] = proxyEndpoint });
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
