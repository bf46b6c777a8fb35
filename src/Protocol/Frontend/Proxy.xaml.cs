/*
 * Builds the web proxy for outgoing requests from either the system proxy settings or a manually
 * entered server, port and optional credentials. The constructor pre-fills the server and port
 * boxes from the system proxy. GetProxy reads the radio button and fields on each call and
 * replaces the stored proxy. The port box accepts only numeric keystrokes.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DocumentationDownloadTool.Protocol.Frontend
{
    /// <summary>
    /// Interaction logic for Proxy.xaml
    /// </summary>
    public partial class Proxy : UserControl
    {
        /// <summary>
        /// Holds the proxy last built; each successful GetProxy call overwrites it.
        /// </summary>
        IWebProxy webproxy;

        public Proxy()
        {
            InitializeComponent();
            webproxy = WebRequest.GetSystemWebProxy();
            // When the system proxy does not apply to this URI, GetProxy returns the URI itself,
            // so the boxes then show its host and port 80.
            Uri systemProxyAddress = webproxy.GetProxy(new Uri("http://www.vendor-site.example"));
            tbxProxyPort.Text = systemProxyAddress.Port.ToString();
            tbxProxyServer.Text = systemProxyAddress.Host;
            IsExpanded = false;
        }

        public bool IsExpanded
        {
            get;
            set;
        }

        public bool UseProxy
        {
            get
            {
                return rbtnManualProxySettings.IsChecked.Value;
            }
        }

        public IWebProxy GetProxy()
        {
            if (UseProxy)
            {
                int port;
                // Rejects empty fields, non-numeric text and ports above IPEndPoint.MaxPort; for
                // example, "70000" parses but fails the last check.
                if (tbxProxyServer.Text.Trim().Length == 0 || tbxProxyPort.Text.Trim().Length == 0 || !int.TryParse(tbxProxyPort.Text, out port) || port > IPEndPoint.MaxPort)
                {
                    MessageBox.Show("Please specify proxy address and proxy port");
                    // No proxy is returned, so the caller does not connect with the earlier one.
                    return null;
                }
                else
                {
                    webproxy = new WebProxy(tbxProxyServer.Text, port);
                    if (tbxUserName.Text != string.Empty)
                    {
                        string Domain = null;
                        string UserName = tbxUserName.Text;
                        // "CORP\alice" yields domain "CORP" and user "alice"; any segments after
                        // the second are ignored.
                        if (tbxUserName.Text.Contains('\\'))
                        {
                            Domain = tbxUserName.Text.Split('\\')[0];
                            UserName = tbxUserName.Text.Split('\\')[1];
                        }
                        string Passwort = tbxUserPassword.Password;
                        webproxy.Credentials = new NetworkCredential(UserName, Passwort, Domain); 
                    }
                }
            }
            else
            {
                // Without manual settings, the system proxy is used with the current user's
                // default credentials.
                webproxy = WebRequest.GetSystemWebProxy();
                webproxy.Credentials = CredentialCache.DefaultCredentials;
            }
            return webproxy;
        }

        private void tbxProxyPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Char.IsNumber accepts any Unicode numeric character, so the int.TryParse check in
            // GetProxy still has to reject text that is not a valid port.
            if (e.Text.All(Char.IsNumber))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }

            base.OnPreviewTextInput(e);
        }
    }
}
