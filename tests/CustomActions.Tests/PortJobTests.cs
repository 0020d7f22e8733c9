/*
 * Checks the port custom actions by holding TCP ports with listeners and, for GetPort, by writing
 * the registry key of an earlier install under HKLM. The actions report through Session
 * properties: TCPPORT for the chosen port, and PORTFREE for CheckPort, which reads the wanted port
 * from CustomActionData. Listeners are stopped and the key tree is deleted in finally blocks, so a
 * failing action does not leave a port or a key behind for the next test.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DBConnect;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;
using static CustomActionsTests.Support;

namespace CustomActionsTests
{
    public class PortJobTests
    {
        static TcpListener Hold(int port)
        {
            // Listening on all addresses blocks the port for every interface; port 0 lets the
            // system pick a free one.
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            return listener;
        }

        [Fact]
        public void GetFreePortSkipsAPortInUse()
        {
            TcpListener held = Hold(443);
            Session session = new Session();
            try
            {
                CustomActions.GetFreePort(session);
            }
            finally
            {
                held.Stop();
            }

            int port = int.Parse(session["TCPPORT"]);
            Assert.True(port > 443);
            // Start throws if the port is taken, so listening on the reported port and stopping
            // again proves it was free.
            Hold(port).Stop();
        }

        /// <summary>
        /// GetPort while the key of an earlier install is there, with the given Port value or none.
        /// </summary>
        static string GetPortWithKey(string port)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\belritro GmbH\belritro"))
            {
                // With a null port the key exists but has no Port value.
                if (port != null)
                {
                    key.SetValue("Port", port);
                }
            }
            Session session = new Session();
            try
            {
                CustomActions.GetPort(session);
            }
            finally
            {
                // Deletes the parent key too, so the next call starts with no key at all.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\belritro GmbH");
            }
            return session["TCPPORT"];
        }

        [Fact]
        public void GetPortTakesThePortOfAnEarlierInstall()
        {
            Assert.Equal("8443", GetPortWithKey("8443"));
            // A key without a Port value falls back to 443, the same as having no key below.
            Assert.Equal("443", GetPortWithKey(null));

            Session withoutKey = new Session();
            CustomActions.GetPort(withoutKey);
            Assert.Equal("443", withoutKey["TCPPORT"]);
        }

        [Fact]
        public void CheckPortAcceptsAFreePortAndOffersTheNextForATakenOne()
        {
            TcpListener held = Hold(0);
            string taken = ((IPEndPoint)held.LocalEndpoint).Port.ToString();
            try
            {
                Session session = SessionWith(taken);
                // The taken port draws one dialog, and the action offers a higher port in TCPPORT.
                Assert.Equal(1, AnsweringDialogs(DialogResult.OK, () => CustomActions.CheckPort(session)));
                Assert.Equal("NO", session["PORTFREE"]);
                Assert.True(int.Parse(session["TCPPORT"]) > int.Parse(taken));

                Session offered = SessionWith(session["TCPPORT"]);
                Assert.Equal(0, AnsweringDialogs(DialogResult.OK, () => CustomActions.CheckPort(offered)));
                Assert.Equal("YES", offered["PORTFREE"]);
                Assert.Equal(session["TCPPORT"], offered["TCPPORT"]);
            }
            finally
            {
                held.Stop();
            }

            Session notANumber = SessionWith("44x");
            // Nothing answers dialogs here, so the action must open none for a value that is not a
            // number; it also sets neither property.
            CustomActions.CheckPort(notANumber);
            Assert.Equal("", notANumber["PORTFREE"]);
            Assert.Equal("", notANumber["TCPPORT"]);
        }
    }
}
