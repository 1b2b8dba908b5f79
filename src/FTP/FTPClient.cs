/*
 * Performs FTP listing, renaming, directory creation, deletion, download and upload against one
 * server given by IpAddress and Port. Connect must run first: it builds the credentials that
 * CheckCredential asserts and that every request reuses. Listing, working-directory, rename, mkdir
 * and delete go through a fresh FtpWebRequest each time, while downloads and uploads share the
 * single WebClient h. Remote paths get a leading slash before a URI is built, and most operations
 * catch their errors, logging them and returning false or nothing.
 */
using System;
using System.Net;
using System.Net.Cache;
using System.Collections.Generic;
using System.IO;

using TORDAFEN.NET.Utils;
using TORDAFEN.NET.Logging;
using Environment = System.Environment;

namespace TORDAFEN.NET.FTP
{
    public class FTPClient
    {
        const string PATH_SEPARATOR = "/";
        const string PATH_ROOT = "//";
        const string PATH_GET_INIT_DIR_FAIL = "??";
        public const string ANONYMOUS = "Anonymous";
        public string User { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string Password { get; set; }
        static Logger logger = Logger.GetLogger();

        ICredentials credentials;
        /// <summary>
        /// Serializes delete, download and upload on one instance; the other operations do not take
        /// it.
        /// </summary>
        readonly object lock1 = new object();
        /// <summary>
        /// Carries the credentials, proxy and cache policy for downloads and uploads only.
        /// </summary>
        WebClient h = new WebClient();

        public FTPClient()
        {
            User = ANONYMOUS;
            Password = string.Empty;
            IpAddress = "127.0.0.1";
            Port = 21;
            // A null proxy makes WebClient connect directly rather than look up a system proxy.
            h.Proxy = null;
            /* avoid freeze */
            h.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        }

        /// <summary>
        /// Affects only the WebClient transfers; requests made with WebRequest.Create keep their
        /// default proxy.
        /// </summary>
        public IWebProxy Proxy
        {
            get { return h.Proxy; }
            set { h.Proxy = value; }
        }
        private void CheckCredential()
        {
            Assert.NotNull(credentials, "Need connect");
        }
        public void Connect()
        {
            // Only the log line depends on the anonymous name; the credentials are built the same
            // way, with an empty password by default.
            if (User.Equals(ANONYMOUS))
                logger.I("FTP connect with anonymous user");
            credentials = new NetworkCredential(User, Password);
            h.Credentials = credentials;
        }

       
        private Uri GetRemoteUri(string fileOrDir)
        {
            return new Uri("ftp://" + IpAddress + ":" + Port + fileOrDir);
        }
        public List<string> ListDirectory(string dir)
        {
            CheckCredential();
            dir = this._adjust_remote_path(dir);
            var req = (FtpWebRequest)WebRequest.Create(GetRemoteUri(dir));
            req.Credentials = credentials;
            req.Method = WebRequestMethods.Ftp.ListDirectory;
            String[] aa;
            // The name-list reply is split on CR and LF with empty entries dropped, so each
            // element is one name.
            using (FtpWebResponse res = (FtpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(res.GetResponseStream()))
                aa = sr.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> rr = new List<string>();
            foreach (var a in aa)
            {
                if (a.Length < 1)
                {
                    continue;
                }
                rr.Add(a);
            }
            return rr;
        }
        public string GetInitDirectory()
        {
            CheckCredential();
            try
            {
                // Sends PWD for the login directory; the path is taken from between double quotes
                // in the reply status text by StringUtils.Substring.
                var req = (FtpWebRequest)WebRequest.Create(GetRemoteUri(PATH_SEPARATOR));
                req.Credentials = credentials;
                req.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
                String s;
                using (FtpWebResponse res = (FtpWebResponse)req.GetResponse())
                    s = res.StatusDescription;
                s = StringUtils.Substring(s, "\"", "\"");
                return s;
            }
            catch (Exception e)
            {
                // Any failure returns the "??" marker, which _logging_remote_path checks before
                // prefixing.
                logger.E("FTP GetInitDirectory Fail {0}", e.Message);
                return PATH_GET_INIT_DIR_FAIL;
            }
        }
        public bool ChangeFileName(string curr, string change)
        {
            try
            {
                curr = _adjust_remote_path(curr);
                var logging_curr_remote_path = _logging_remote_path(curr);
                logger.I("FTP rename ready [{0} > {1}]", logging_curr_remote_path, change);

                var req = (FtpWebRequest)WebRequest.Create(GetRemoteUri(curr));
                req.Credentials = credentials;
                // RenameTo is sent as given, without the leading-slash normalization applied to
                // curr.
                req.RenameTo = change;
                req.Method = WebRequestMethods.Ftp.Rename;
                req.GetResponse().Close();

                logger.I("FTP rename succeed [{0} > {1}]", logging_curr_remote_path, change);

                return true;
            }
            catch (Exception e)
            {
                // Failures are logged at info level and reported only through the false result.
                logger.I("FTP rename failed [{0} > {1}], {2}", curr, change, e.Message);
                return false;
            }
        }
        public void MakeDirectory(String dir)
        {
            CheckCredential();
            // Normalization runs outside the try, so a null dir throws to the caller.
            dir = this._adjust_remote_path(dir);
            Uri remoteUri = null;
            try
            {
                remoteUri = GetRemoteUri(dir);
                var logging_dir = this._logging_remote_path(dir);

                var req = (FtpWebRequest)WebRequest.Create(remoteUri);
                req.Credentials = credentials;
                req.Method = WebRequestMethods.Ftp.MakeDirectory;
                using (FtpWebResponse response = (FtpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    sr.ReadToEnd();

                logger.I("FTP Make Dir Success {0}", logging_dir);

            }
            catch (WebException e)
            {
                // Server refusals arrive as WebException and are logged at debug level only; the
                // caller gets no result either way.
                logger.D("FTP Make Dir [{0}] Fail:{1}", dir, e.Message);
            }
            catch (Exception e)
            {
                logger.E(e);
            }
        }
        public void DeleteFile(string remote)
        {
            CheckCredential();
            lock (lock1)
            {
                try
                {
                    remote = this._adjust_remote_path(remote);
                    var logging_remote = this._logging_remote_path(remote);

                    logger.I("FTP Delete Ready {0}", logging_remote);

                    var remoteUri = GetRemoteUri(remote);

                    var req = (FtpWebRequest)WebRequest.Create(remoteUri);
                    req.Credentials = credentials;
                    req.Method = WebRequestMethods.Ftp.DeleteFile;
                    using (FtpWebResponse response = (FtpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                        sr.ReadToEnd();

                    // Logs the request URI, not the working-directory-based path built above.
                    logger.I("FTP Delete Success {0}",remoteUri);

                    return;
                }
                catch (WebException e)
                {
                    logger.W("FTP Delete File [{0}] Fail:{1}", remote, e.Message);
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }

        /// <summary>
        /// Uses the same string as both the remote path and the local file path.
        /// </summary>
        [Obsolete("Use DownloadFile(remotePath, localPath")]
        public void DownloadFile(string fileName) => this.DownloadFile(fileName, fileName);

        public void DownloadFile(string remotePath, string localPath)
        {
            this.CheckCredential();
            lock (lock1)
            {
                try
                {
                    remotePath = this._adjust_remote_path(remotePath);
                    var logging_remote = this._logging_remote_path(remotePath);

                    logger.I("FTP Download Ready   [{0} > {1}]", logging_remote, localPath);
                    long l1 = SwUtils.T;
                    var remoteUri = this.GetRemoteUri(remotePath);
                    // WebClient writes the response to localPath; any failure, including a missing
                    // remote file, is logged and swallowed, with no result for the caller.
                    this.h.DownloadFile(remoteUri, localPath);

                    logger.I("FTP Download Success [{0} > {1}] {2}", logging_remote, localPath, SwUtils.F(l1));
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }
        /// <summary>
        /// Returns true once WebClient has sent the whole file, false after any logged exception.
        /// </summary>
        public bool UploadFile(string remotePath, string localPath)
        {
            CheckCredential();
            lock (lock1)
            {
                try
                {
                    remotePath = this._adjust_remote_path(remotePath);
                    var logging_remote = this._logging_remote_path(remotePath);

                    logger.I("FTP Upload Ready   [{0} > {1}]", localPath, logging_remote);
                    long l1 = SwUtils.T;
                    var remoteUri = GetRemoteUri(remotePath);
                    h.UploadFile(remoteUri, localPath);
                    logger.I("FTP Upload Success [{0} > {1}] {2}", localPath, logging_remote, SwUtils.F(l1));
                    return true;
                }
                catch (Exception e)
                {
                    logger.E(e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Prefixes a slash when missing: "a.txt" becomes "/a.txt", while "/a.txt" is unchanged.
        /// </summary>
        private string _adjust_remote_path(string s) => s.StartsWith(FTPClient.PATH_SEPARATOR) ? s : FTPClient.PATH_SEPARATOR + s;

        private string _logging_remote_path(string remote)
        {
            string logging_remote = remote;
            if (!remote.StartsWith(PATH_ROOT))
            {
                string current_ftp_directory = this.GetInitDirectory();
                if (!current_ftp_directory.Equals(PATH_GET_INIT_DIR_FAIL))
                {
                    logging_remote = current_ftp_directory + remote;
                }
            }
            return "ftp://" + IpAddress + ":" + Port + logging_remote;
        }

        public void UploadFileAsync(string remotePath, string localPath)
        {
            CheckCredential();

            lock (lock1)
            {
                try
                {
                    remotePath = this._adjust_remote_path(remotePath);
                    var logging_remote = this._logging_remote_path(remotePath);

                    var remoteUri = GetRemoteUri(remotePath);
                    // Only starts the upload and returns; completion and transfer errors are not
                    // observed here, and the shared WebClient allows one operation at a time, so
                    // this upload must finish before the next download or upload.
                    h.UploadFileAsync(remoteUri, localPath);

                    logger.I("FTP Upload FileAsync Request {0} > {1}", localPath, logging_remote);
                }
                catch (Exception e)
                {
                    logger.E(e);
                }
            }
        }
        public override string ToString()
        {
            // The password is never written; a fixed mask is shown in its place.
            return String.Format("FTPClient '{0}/{1}' '{2}:{3}'", IpAddress, Port, User, "****");
        }

    }
}
