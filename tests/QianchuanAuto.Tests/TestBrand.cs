using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CloudService;
using QianchuanAuto;
using Xunit;

// Forms and the process-wide brand state are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// Tests begin behind the brand check: the signed bundle cannot be made here, so the process is
    /// initialised through BrandRuntime.InitializeMigration with this test's own descriptor, whose
    /// service base points at the cloud stand-in on loopback.
    /// </summary>
    internal static class TestBrand
    {
        private static readonly object Sync = new object();
        private static CloudServer cloud;

        internal static string InstallDirectory { get; private set; }
        internal static string CloudBase { get { Ensure(); return cloud.BaseUrl.TrimEnd('/'); } }

        internal static void Ensure()
        {
            lock (Sync)
            {
                if (cloud != null) return;
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                cloud = new CloudServer(port);
                cloud.Start();
                InstallDirectory = Path.Combine(Path.GetTempPath(), "qa-install-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(InstallDirectory);
                BrandRuntime.InitializeMigration(InstallDirectory, new BrandDescriptor {
                    BrandId = "dorberel", AppId = "test-app", Name = "测试品牌", EnglishName = "TESTBRAND",
                    ApiBase = cloud.BaseUrl.TrimEnd('/'), UpdateEndpoint = cloud.BaseUrl + "v1/updates",
                    StorageVendor = "TestVendor", StorageProduct = "TestProduct",
                    LegacyIdentity = "Test.QianchuanAuto", PrimaryColor = "#1764FF", SecondaryColor = "#00B578",
                    Assets = new Dictionary<string, string> { { "logo-mark", Png() }, { "logo-sidebar", Png() } }
                });
            }
        }

        private static string Png()
        {
            using (var image = new Bitmap(16, 16))
            using (var stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(image)) graphics.Clear(Color.RoyalBlue);
                image.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
