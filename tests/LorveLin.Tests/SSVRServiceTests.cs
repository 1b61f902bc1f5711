/*
 * Checks that SSVRService returns the list and settings bodies exactly as served, and returns null
 * for an empty address or a port where nothing listens. The first test starts a local HttpListener
 * and answers requests on a background task, choosing each body by request path, while the service
 * calls run on the test thread. FreePort supplies each test's port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LorveLin.Service;
using Xunit;

namespace LorveLin.Tests
{
    public class SSVRServiceTests
    {
        [Fact]
        public void ListAndSettingsAnswersAreReturnedAsServed()
        {
            // HttpListener prefixes must end with a slash; the service calls below add the list
            // and settings paths after it.
            string prefix = "http://127.0.0.1:" + FreePort() + "/ssvr/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var served = Task.Run(() =>
            {
                // The loop answers exactly two requests, one for each service call below: the path
                // /ssvr/list gets the list body and any other path gets the settings body.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/ssvr/list"
                        ? "{\"status\":\"success\",\"message\":null,\"data\":[]}"
                        : "{\"name\":\"Harbour\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            var service = new SSVRService();

            string list = service.GetCameraListResponse(prefix + "list?&mode=last");
            string settings = service.GetCameraSettingsResponse(prefix + "harbour/settings");

            // The 5000 ms wait makes the test fail instead of hang if a request never arrives, and
            // the listener is stopped only after both answers are written.
            Assert.True(served.Wait(5000));
            listener.Stop();
            Assert.Equal("{\"status\":\"success\",\"message\":null,\"data\":[]}", list);
            Assert.Equal("{\"name\":\"Harbour\"}", settings);
        }

        [Fact]
        public void NoAnswerGivesNull()
        {
            var service = new SSVRService();
            // Nothing is started on this port, so both calls below get no answer and must return
            // null.
            string closed = "http://127.0.0.1:" + FreePort() + "/ssvr/";

            Assert.Null(service.GetCameraListResponse(""));
            Assert.Null(service.GetCameraSettingsResponse(""));
            Assert.Null(service.GetCameraListResponse(closed + "list?&mode=last"));
            Assert.Null(service.GetCameraSettingsResponse(closed + "harbour/settings"));
        }

        private static int FreePort()
        {
            // Port 0 lets the system assign an unused loopback port, and the probe stops at once
            // so the test can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
