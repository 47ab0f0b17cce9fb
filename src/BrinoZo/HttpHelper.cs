/*
 * Checks internet reachability by fetching a check URL over HTTP, optionally from a given local
 * source address, and comparing the reply body with expected text. ConnectTest passes the
 * Microsoft check URL and its expected text to SendReceive. SendReceive returns true only on a
 * match and otherwise sorts the failure into the out InternetState, calling CanResolve to tell a
 * captive portal (the name still resolves) from an unreachable host.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using ServiceOS.NetworkSvc;
using utilities;
using System.IO;
using System.Net.Sockets;

namespace BrinoZo
{
    class HttpHelper
    {
        /// <summary>
        /// HttpWebRequest.Timeout is in milliseconds, so requests give up after 20 seconds.
        /// </summary>
        private const int RequestTimeout = 20000;

        private const string TorritixDetectCaptiveWebSite = 
            "https://updates.example/tools/internetcheck/connection.txt";
        // Microsoft detect Catpive portal address is "http://www.msftconnecttest.com/connecttest.txt" or IP as 13.107.4.52" 
        private const string MicrosoftDetectCaptiveWebSite = 
            "http://www.msftconnecttest.com/connecttest.txt";

        private const string TorritixSuccessContent = "I am online";
        /// <summary>
        /// Compared with the whole body, ignoring case, so any other page, such as a portal login
        /// page, fails the check.
        /// </summary>
        private const string MicrosoftSuccessContent = "Microsoft Connect Test";
        private const string MicrosoftWebSiteStaticIP = "13.107.4.52";
        public static string GetTorritixDetectCaptiveURL()
        {
            return TorritixDetectCaptiveWebSite;
        }

        /// <summary>
        /// Test Microsoft Website's connectivity
        /// </summary>
        /// <param name="internetState">ref out parameter to capture internet state</param>
        /// <param name="src">ref to the interface ip</param>
        /// <returns></returns>
        public static bool ConnectTest(out InternetState internetState, IPAddress src = null)
        {
            return SendReceive(out internetState, MicrosoftDetectCaptiveWebSite, MicrosoftSuccessContent, src);
        }

        /// <summary>
        /// Returns true for a 200 or 206 reply whose body equals content, or for any such reply
        /// when content is empty. For example, a login page sent with 200 gives false and PORTAL, a
        /// 407 gives LIMITED, and a timeout gives UNKNOWN.
        /// </summary>
        public static bool SendReceive(out InternetState internetState, string host, string content = "", IPAddress src = null)
        {
            bool status = false;
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            // The out value must be set on every path, and UNKNOWN stays for a success and for
            // failures that no branch classifies.
            internetState = InternetState.UNKNOWN;

            try
            {
                // This is a process-wide setting, and it is set again on every call.
                ServicePointManager.DefaultConnectionLimit = 200;
                request = (HttpWebRequest)WebRequest.Create(host);
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727)";
                // The service point, and so its bind delegate, is shared by every request to the
                // same host, so each request sets the delegate, and a request without a source
                // clears it. Connections are grouped by source address, so none is reused from
                // another source.
                request.ConnectionGroupName = src?.ToString();
                request.ServicePoint.BindIPEndPointDelegate = null;
                if(src!=null)
                {
                    request.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, retryCount) =>
                        {
                            // Calls 0 to 5 bind to src; from the seventh call on the delegate no
                            // longer supplies it.
                            if (retryCount > 5)
                            {
                                return null; // no needs more retry
                            }
                            // Port 0 lets the OS pick a free local port on the src address.
                            return new IPEndPoint(src, 0);
                        };
                }
                request.Timeout = RequestTimeout;
                // Error status codes make GetResponse throw a WebException, so they are handled in
                // the catch block, not in the else branch below.
                response =(HttpWebResponse) request.GetResponse();
                if ((response != null) &&
                    (response.StatusCode == HttpStatusCode.OK ||
                     response.StatusCode == HttpStatusCode.PartialContent))
                {
                    if(!string.IsNullOrEmpty(content))
                    {
                        StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                        // ReadToEnd takes the whole body, so even an extra trailing newline makes
                        // it differ from content.
                        if ((sr.ReadToEnd()).Equals(content, StringComparison.CurrentCultureIgnoreCase))
                        {
                            status = true;
                        }
                        else
                        {
                            status = false;
                            internetState = InternetState.PORTAL;
                        }
                        sr.Close();
                    }
                    else
                    {
                        status = true;
                    }
                }
                else
                {
                    // A non-OK reply while the host name still resolves is taken to mean traffic
                    // is held at a portal.
                    if (HttpHelper.CanResolve(host))
                    {
                        //connect to internet, but to cloud, internet is restricted 
                        internetState = InternetState.PORTAL;
                    }
                }
            }
            catch (WebException e)
            {
                Utils.Log.Debug("Exception raises up when get http response from " + host + " with message: " + e.Message);
                status = false;
                // A timeout skips the DNS check and leaves the state UNKNOWN.
                if (e.Status != WebExceptionStatus.Timeout)
                {
                    // e.Response is null when no HTTP reply arrived, as on a refused connection,
                    // so those cases fall through to CanResolve.
                    response = (HttpWebResponse)e.Response;
                    if ((response != null) && (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired))
                    {
                        internetState = InternetState.LIMITED;
                    }
                    else
                    {
                        if (HttpHelper.CanResolve(host))
                        {
                            internetState = InternetState.PORTAL;
                        }
                    }
                }
            }
            catch (Exception ez)
            {
                // Any other exception leaves status false and the state UNKNOWN.
                Utils.Log.Debug("Exception raises up when get IP address:" + ez.Message);
            }
            finally
            {
                // The response, also one taken from an error, holds its connection until closed.
                response?.Close();
            }
            return status;
        }

        /// <summary>
        /// True when host parses as an IP literal, or when it is an absolute URI whose host name
        /// resolves to at least one address. A relative string makes the Uri constructor throw,
        /// which gives false.
        /// </summary>
        public static bool CanResolve(string host)
        {
            bool status = false;
            IPAddress ip = null;
            try
            {
                // An IP literal is accepted without any DNS lookup.
                if (!(IPAddress.TryParse(host, out ip)))
                {
                    Uri hostAddr = new Uri(host);
                    IPAddress[] address = Dns.GetHostAddresses(hostAddr.Host);
                    if (address.Length != 0)
                    {
                        ip = address[0];
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Log.Debug("Exception raises up when get IP address:" + e.Message);
            }
            // ip is set either by the parse or by the first DNS result.
            if (ip != null)
            {
                status = true;
            }
            Utils.Log.Debug("Get IP address result:" + status);
            return status;
        }
    }
}
