/*
 * Checks HasConnection against an HttpListener on localhost port 80. The result must be true while
 * the listener runs and false once it is closed.
 */
using System.Net;
using Xunit;

namespace Norviren.net.Installer.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectionIsThereWhileTheHostAnswersOnPort80()
        {
            const string url = "http://localhost/download";
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:80/");
            listener.Start();
            try
            {
                // Answers one request by closing an empty response. BeginGetContext is not called
                // again.
                listener.BeginGetContext(result => listener.EndGetContext(result).Response.Close(), null);
                Assert.True(S3DInstallHelper.HasConnection(url));
            }
            finally
            {
                listener.Close();
            }
            // Runs after Close, so nothing listens on port 80 any more.
            Assert.False(S3DInstallHelper.HasConnection(url));
        }
    }
}
