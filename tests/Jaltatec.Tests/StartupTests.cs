/*
 * Tests two startup checks: licence validation rejects a malformed key and reports no wholesale
 * flag, and the silent update check, run against a local HTTP server, returns the download url
 * only when the served version differs from the current one.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Jaltatec.Helpers;
using Xunit;

namespace Jaltatec.Tests
{
    public class StartupTests
    {
        [Fact]
        public void LicenceCheck_RefusesAKeyThatIsNotALicence()
        {
            Assert.False(LicenseManager.ValidateLicense("not-a-licence-key", "DEVICE-1", out _, out bool isWholesale));
            Assert.False(isWholesale);
            Assert.False(LicenseManager.ValidateCloudLicense("bm90LWEta2V5", "DEVICE-1", out _));
        }

        [Fact]
        public async Task SilentUpdateCheck_ReturnsTheDownloadOnlyForAnotherVersion()
        {
            using var listener = new HttpListener();
            // Binding to port 0 gets a free port, and the probe is stopped so that HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            string served = "";
            // The background loop answers every request with the current text of served, so the
            // test changes the reply by reassigning that variable between calls.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes(served);
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });

            var settings = Properties.Settings.Default;
            string original = settings.UpdateVersionFileUrl;
            try
            {
                // The update URL setting is pointed at the local server, and the finally block
                // puts back the previous value for other tests.
                settings["UpdateVersionFileUrl"] = prefix + "version.json";

                served = "{\"version\":\"9.9.9\",\"url\":\"http://127.0.0.1/setup.exe\"}";
                Assert.Equal("http://127.0.0.1/setup.exe", await UpdateManager.CheckForUpdates());

                served = $"{{\"version\":\"{UpdateManager.CurrentVersion}\",\"url\":\"http://127.0.0.1/setup.exe\"}}";
                Assert.Null(await UpdateManager.CheckForUpdates());

                listener.Stop();
                // With the listener stopped the request cannot be answered, and the check must
                // return null rather than throw.
                Assert.Null(await UpdateManager.CheckForUpdates());
            }
            finally
            {
                settings["UpdateVersionFileUrl"] = original;
            }
        }
    }
}
