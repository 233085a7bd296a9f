/*
 * Client for the meeting service's JSON HTTP API. Every request carries the stored user name and
 * password, plus optional proxy settings. Reads go through Get, GetString or GetStream, the
 * exception report goes through Post, and all of them build their request in GetRequest, which
 * resolves a relative path against the base URL. Error statuses become NotFoundException,
 * AuthorizationFailedException or InvalidOperationException, though each path maps a different
 * set. The static constructor installs a certificate check for the whole process. It accepts a
 * server only when the certificate has no policy errors and its subject organization matches a
 * fixed name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Seldadex.Outlook.Common.ServiceModel;
using Seldadex.Outlook.Common.ServiceModel.Exceptions;

namespace Seldadex.Outlook.Common
{
    public class ServiceClient
    {
        private readonly string _url;
        private readonly string _userName;
        private readonly SecureString _password;
        /// <summary>
        /// Compared, ignoring case, with the O= part of the server certificate subject in
        /// ValidateServerCertificate.
        /// </summary>
        private const string ServerCertificateOrganization = "Seldadex AS";
        private readonly string _userAgent;
        const string UserAgentFormat = "seldadex/outlook-plugin v.{0}";
        private readonly bool _useProxy;
        private readonly string _proxyAddress;
        private readonly int _proxyPort;
        private readonly string _proxyUserName;
        private readonly string _proxyPassword;
        /// <summary>
        /// Milliseconds for HttpWebRequest.Timeout: 30 seconds for normal calls, 3 seconds for the
        /// quick room lookup.
        /// </summary>
        private const int DefaultRequestTimeoutMs = 30000;
        private const int SmallRequestTimeoutMs = 3000;
        private static readonly NLog.Logger Logger;

        static ServiceClient()
        {
            Logger = NLog.LogManager.GetCurrentClassLogger();
            // ServicePointManager's callback is global, so from the first use of this type it
            // decides certificate acceptance for every HTTPS request in the process, not only this
            // client's.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }

        /// <summary>
        /// Only stores settings; nothing is contacted until a request is built, and the same
        /// SecureString is reused for every request.
        /// </summary>
        public ServiceClient(string userName, SecureString password, bool useProxy, string proxyAddress, int proxyPort, string proxyUserName, string proxyPassword, string url = "https://outlook-api.meetings.example/api/outlook-plugin/v1/")
        {
            _url = url;
            _userName = userName;
            _password = password;
            _useProxy = useProxy;
            _proxyAddress = proxyAddress;
            _proxyPort = proxyPort;
            _proxyUserName = proxyUserName;
            _proxyPassword = proxyPassword;
            // Only the major assembly version goes into the user agent, e.g. version 3.2.1 yields
            // "seldadex/outlook-plugin v.3".
            var version = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString(CultureInfo.InvariantCulture);
            _userAgent = string.Format(UserAgentFormat, version);
        }

        /// <summary>
        /// Sends the unhandled exception to the Seldadex AS website.
        /// </summary>
        /// <param name="file">The content of the add-in's log file.</param>
        /// <param name="message">The exception message.</param>
        /// <param name="userName">The Seldadex service username.</param>
        /// <param name="osVersion">The Windows version.</param>
        /// <param name="outlookVersion">The Windows Outlook version.</param>
        /// <param name="pluginVersion">The version of the Seldadex plugin for Outlook.</param>
        public void SendException(
            string file, 
            string message, 
            string userName, 
            string osVersion, 
            string outlookVersion, 
            string pluginVersion, 
            string stacktrace)
        {
            var exceptionReport = new ServiceModel.Exception
                {
                    File = file,
                    Message = message,
                    UserName = userName,
                    OsVersion = osVersion,
                    OutlookVersion = outlookVersion,
                    PluginVersion = pluginVersion,
                    Stacktrace = stacktrace
                };
            // Any failure in Post propagates to the caller; a WebException is also logged there.
            Post(exceptionReport, "exception");
        }

        /// <summary>
        /// Gets the latest software pushed.
        /// </summary>
        public LatestSoftware GetLatestSoftware()
        {
            return Get<LatestSoftware>("latest-software", DefaultRequestTimeoutMs);
        }

        /// <summary>
        /// Both public room lookups use this endpoint and differ only in timeout.
        /// </summary>
        private VideoMeetingRoom GetDefaultVideoMeetingRoom(int timeout = DefaultRequestTimeoutMs)
        {
            return Get<VideoMeetingRoom>("vmrs/default", timeout);
        }

        /// <summary>
        /// Gets VMR details with small timeout. 
        /// </summary>
        public VideoMeetingRoom GetVideoMeetingRoomQuick()
        {
            return GetDefaultVideoMeetingRoom(SmallRequestTimeoutMs);
        }

        /// <summary>
        /// Gets VMR details with default timeout.
        /// </summary>
        public VideoMeetingRoom GetVideoMeetingRoom()
        {
            return GetDefaultVideoMeetingRoom(DefaultRequestTimeoutMs);
        }

        /// <summary>
        /// Gets the branding details.
        /// </summary>
        public Branding GetBranding()
        {
            return Get<Branding>("branding", DefaultRequestTimeoutMs);
        }

        /// <summary>
        /// Gets the terms of service.
        /// </summary>
        public string GetTermsOfService(Branding branding)
        {
            // The terms value is used as the request path: an absolute URL replaces the base, and
            // a relative one resolves under it. branding and its ServiceDescription must be
            // non-null.
            var tos = GetString(branding.ServiceDescription.TermsOfService, DefaultRequestTimeoutMs);
            if (tos != null)
            {
                // Example: "a\nb" becomes "a\r\nb" on Windows, so text controls show the break.
                tos = tos.Replace("\n", Environment.NewLine);
            }
            return tos;
        }

        /// <summary>
        /// Gets the change log.
        /// </summary>
        /// <param name="latestSoftware">The latest software.</param>
        public string GetChangeLog(LatestSoftware latestSoftware)
        {
            // latestSoftware must be non-null; its ChangeLog value is resolved as a path exactly
            // like the terms of service.
            var changeLog = GetString(latestSoftware.ChangeLog, DefaultRequestTimeoutMs);
            if (changeLog != null)
            {
                changeLog = changeLog.Replace("\n", Environment.NewLine);
            }
            return changeLog;
        }

        /// <summary>
        /// Gets the image.
        /// </summary>
        /// <param name="uri">The URI.</param>
        public Image GetImage(string uri)
        {
            Stream stream = GetStream(uri);
            // Image.FromStream needs its stream for the image's lifetime; GetStream returns an
            // in-memory copy, so the HTTP response can already be closed.
            return stream == null ? null : Image.FromStream(stream);
        }

        private Stream GetStream(string uri)
        {
            try
            {
                using (var response = GetRequest(uri, DefaultRequestTimeoutMs).GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var stream = new MemoryStream();
                        // Copying into a MemoryStream and rewinding it lets the using block
                        // dispose the response while the caller still reads from position 0.
                        response.GetResponseStream().CopyTo(stream);
                        stream.Seek(0, SeekOrigin.Begin);
                        return stream;
                    }
                    
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        Logger.Error("Got status code 404. Uri={0}", uri);
                        throw new NotFoundException("Resource not found");
                    }

                    Logger.Error("Got unsupported status code {0}. Uri={1}", response.StatusCode, uri);
                    throw new InvalidOperationException(string.Format("Error. Got unsupported status code {0}", response.StatusCode));
                }
            }
            catch (WebException webException)
            {
                // HttpWebRequest reports error statuses by throwing WebException, so a 401 arrives
                // here. Unlike in GetString, a 404 reported this way is rethrown unchanged.
                if (webException.Response != null && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized)
                {
                    Logger.Error("Got status code 401. Uri={0}", uri);
                    throw new AuthorizationFailedException("Wrong user name or password");
                }
                throw;
            }
        }

        /// <summary>
        /// Serializes the request as indented JSON and sends it as UTF-8; any status other than 200
        /// is a failure.
        /// </summary>
        private void Post(object request, string uri)
        {
            var req = GetRequest(uri, DefaultRequestTimeoutMs);
            req.ContentType = "application/json";
            req.Method = "POST";

            byte[] data = Encoding.UTF8.GetBytes(request.ToJson());
            // Set from the encoded byte count, which exceeds the string length once non-ASCII
            // characters appear.
            req.ContentLength = data.Length;

            try
            {
                using (var stream = req.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (var response = req.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            Logger.Error("Got status code 401. Uri={0}", uri);
                            throw new AuthorizationFailedException("Wrong user name or password");
                        }

                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            Logger.Error("Got status code 404. Uri={0}", uri);
                            throw new NotFoundException("Resource not found");
                        }
                        Logger.Error("Got unsupported status code {0}. Uri={1}", response.StatusCode, uri);
                        throw new InvalidOperationException(string.Format("Error. Got unsupported status code {0}", response.StatusCode));
                    }
                }

            }
            catch (WebException webException)
            {
                // Only WebException is logged here, including error statuses that HttpWebRequest
                // throws that way; the typed exceptions thrown in the try pass through unlogged.
                Logger.ErrorException("Cannot send error report", webException);
                throw;
            }
        }

        /// <summary>
        /// Returns default(TResponse), null for the model classes, when GetString yields null;
        /// otherwise Newtonsoft.Json parses the body and any parse error propagates.
        /// </summary>
        private TResponse Get<TResponse>(string uri, int timeout = DefaultRequestTimeoutMs)
        {
            var result = GetString(uri, timeout);
            if (result == null)
            {
                return default(TResponse);
            }

            return result.FromJson<TResponse>();
        }

        /// <summary>
        /// Reads the whole body as text through StreamReader's default UTF-8 decoding; returns null
        /// only when the response is not an HttpWebResponse.
        /// </summary>
        private string GetString(string uri, int timeout = DefaultRequestTimeoutMs)
        {
            try
            {
                using (var response = GetRequest(uri, timeout).GetResponse() as HttpWebResponse)
                {
                    if (response != null)
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            var responseStream = response.GetResponseStream();
                            var streamReader = new StreamReader(responseStream);
                            return streamReader.ReadToEnd();
                        }

                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            Logger.Error("Got status code 404. Uri={0}", uri);
                            throw new NotFoundException("Resource not found");
                        }

                        Logger.Error("Got unsupported status code {0}. Uri={1}", response.StatusCode, uri);
                        throw new InvalidOperationException(string.Format("Error. Got unsupported status code {0}", response.StatusCode));
                    }
                    // Reached only when the cast to HttpWebResponse produced null.
                    return null;
                }
            }
            catch (WebException webException)
            {
                // 401 and 404 error responses become typed exceptions; timeouts, connection
                // failures and other statuses rethrow the original WebException.
                if (webException.Response != null)
                {
                    if (((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Logger.Error("Got status code 401. Uri={0}", uri);
                        throw new AuthorizationFailedException("Wrong user name or password");
                    }
                    if (((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.NotFound)
                    {
                        Logger.Error("Got status code 404. Uri={0}", uri);
                        throw new NotFoundException("Resource not found");
                    }
                }
                throw;
            }
        }

        private HttpWebRequest GetRequest(string uri, int timeout = DefaultRequestTimeoutMs)
        {
            // The base must end in a slash to keep its last segment. With a base ending in "/v1/",
            // "branding" becomes ".../v1/branding". A base ending in "/v1" would give
            // ".../branding" instead.
            var absoluteUri = new Uri(new Uri(_url, UriKind.Absolute), uri);
            var request = WebRequest.Create(absoluteUri) as HttpWebRequest;
            request.Headers.Clear();
            request.Timeout = timeout;
            request.UserAgent = _userAgent;

            request.Accept = "application/json";
            // Credentials go through the platform's authentication handling, so they are offered
            // when the server challenges rather than as a fixed header.
            request.Credentials = new NetworkCredential(_userName, _password);

            // Without UseProxy the request keeps the default system proxy; with it, the configured
            // host, port and proxy credentials replace it.
            if (_useProxy)
            {
                var proxy = new WebProxy(_proxyAddress, _proxyPort);
                proxy.Credentials = new NetworkCredential(_proxyUserName, _proxyPassword);
                request.Proxy = proxy;
            }
            return request;
        }

        /// <summary>
        /// Any SSL policy error rejects the connection outright; a clean certificate still needs a
        /// matching organization.
        /// </summary>
        private static bool ValidateServerCertificate(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                var organization = GetOrganization(certificate);
                return organization != null && organization.ToLower() == ServerCertificateOrganization.ToLower();
            }
            return false;
        }

        private static string GetOrganization(X509Certificate certificate)
        {
            try
            {
                // Example: "CN=host, O=Example Org, C=NO" splits into three parts and yields
                // "Example Org"; a part whose value itself holds "=" splits into more than two
                // pieces and is skipped.
                var parts = certificate.Subject.Split(',');

                foreach (var part in parts)
                {
                    // Trimming is important. 
                    // Subject looks like .... , O=NORDUnet, OU=CAIA, CN=2012-A : 23155 , ....
                    // NORDUnet and 2012-A : 23155 are surrounded by space
                    var keyValue = part.Trim().Split('=').ToList();
                    if (keyValue.Count == 2 && keyValue[0] == "O")
                    {
                        return keyValue[1];
                    }
                }
            }
            catch (NullReferenceException)
            {
                
            }
            return null;
        }
    }
}
