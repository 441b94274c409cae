/*
 * A command-line client for an HTTP service that handles its arguments strictly left to right, so
 * "-pin:" and "-server:" only affect commands that come after them. Each command fetches a session
 * id through GetSID, which caches the id in the static sid field and reuses it across commands.
 * Each command then sends one GET request to the service and reports the response through Logger
 * or stdout. Main starts with logging disabled, so nothing is written until a command calls
 * Logger.EnableLogging. A command that prints raw XML also turns off the logger's console echo,
 * and that setting stays in force for later commands.
 */
using System;
using System.Net;
using System.Xml;
using System.Threading;
using System.Security.Cryptography;
using NUtility;

namespace NScriptHelper
{
    class Program
    {
        /// <summary>
        /// Cached session id; stays null until a login succeeds, and is cleared by -pin: and -server:,
        /// so every command can call GetSID and skip work when it returns null.
        /// </summary>
        static string sid = null;
        /// <summary>
        /// Used as the plain-text PIN in the login hash; "-pin:" replaces it and clears sid, so the
        /// next command logs in again.
        /// </summary>
        static string pin = "0000";
        /// <summary>
        /// Base URL that every request path is appended to; "-server:" replaces it.
        /// </summary>
        static string server = "http://127.0.0.1:8866";

        /// <summary>
        /// Runs a two-step login: session.initiate returns a candidate sid and a salt, and
        /// session.login proves the PIN with a salted MD5 digest. The candidate is cached in sid
        /// only when the login reply contains the ok marker. On a refused login or any exception,
        /// sid stays null, so callers skip their work and the next call tries again.
        /// </summary>
        static String GetSID()
        {
            if (sid != null)
            {
                return sid;    // re-use when available
            }

            try
            {
                WebClient client = new WebClient();
                string xml = client.DownloadString(server + "/service?method=session.initiate&ver=1.0&device=scripthelper");

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);

                // A missing sid or salt node makes SelectSingleNode return null, and the resulting
                // NullReferenceException is reported by the catch below.
                String realSid = doc.SelectSingleNode("/rsp/sid").InnerText;
                String salt = doc.SelectSingleNode("/rsp/salt").InnerText;

                MD5CryptoServiceProvider hash = new MD5CryptoServiceProvider();
                // The PIN digest is rendered as uppercase hex with the dashes removed, and is
                // lowercased when the compound string is built.
                String pinHash = BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(pin))).Replace("-", "");
                String user = "";
                // With the empty user and the default PIN "0000", compound is ":" plus the
                // lowercase hex MD5 of "0000", then ":" plus the server's salt; its MD5 is sent in
                // uppercase hex.
                String compound = user.ToLower() + ":" + pinHash.ToLower() + ":" + salt;
                String md5Pass = BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(compound))).Replace("-", "");

                // Success is judged by a substring match on the raw reply, not by parsing the XML.
                if (client.DownloadString(server + "/service?method=session.login&sid=" + realSid + "&md5=" + md5Pass).Contains("<rsp stat=\"ok\">"))
                {
                    sid = realSid;
                }
                else
                {
                    Logger.EnableLogging();
                    Logger.Debug("Unable to login");
                }
            }
            catch (Exception ex)
            {
                Logger.EnableLogging();
                Logger.Error("Unable to login session: " + ex.ToString());
            }
            return sid;
        }

        /// <summary>
        /// Starts an EPG update and then polls its status once a second, logging each status text.
        /// The loop ends when a status reply lacks the ok marker or when the updating node reads
        /// "false". If the start request is refused, the raw reply is logged as an error.
        /// </summary>
        static void UpdateEPG()
        {
            sid = GetSID();
            if (sid != null)
            {
                Logger.EnableLogging();
                Logger.Debug("Starting EPG update...");
                try
                {
                    WebClient client = new WebClient();
                    string xml = client.DownloadString(server + "/services/service?method=system.epg.update&sid=" + sid);
                    if (xml.Contains("<rsp stat=\"ok\">"))
                    {
                        while (true)
                        {
                            xml = client.DownloadString(server + "/services/service?method=system.epg.status&sid=" + sid);
                            if (!xml.Contains("<rsp stat=\"ok\">"))
                            {
                                break;
                            }

                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(xml);
                            XmlNode updating = doc.SelectSingleNode("/rsp/updating");
                            Logger.Debug(doc.SelectSingleNode("/rsp/status").InnerText);

                            // A status reply without an updating node throws here, and the catch
                            // below ends the polling.
                            if (updating.InnerText == "false")
                            {
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        Logger.Error(xml);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Unexpected error updating EPG: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Fetches system.status and logs the raw XML, with console echo still on, so it appears on
        /// the console and in the log file.
        /// </summary>
        static void GetStatus()
        {
            sid = GetSID();
            if (sid != null)
            {
                // Main disables logging at startup, so this line is written only if an earlier
                // command has re-enabled it.
                Logger.Debug("Getting Status...");
                try
                {
                    WebClient client = new WebClient();
                    string xml = client.DownloadString(server + "/services/service?method=system.status&sid=" + sid);
                    Logger.EnableLogging();
                    Logger.Debug(xml);
                }
                catch (Exception ex)
                {
                    Logger.EnableLogging();
                    Logger.Error("Unexpected error updating EPG: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sends an arbitrary query to the service and prints the raw reply to stdout.
        /// </summary>
        static void GetService(string service)
        {
            // Only the recording. and channel. families get "method=" prepended, so
            // "recording.list" becomes "method=recording.list". Any other value must already be a
            // full query string, such as "method=system.status", because it is inserted unchanged.
            if (service.StartsWith("recording.") || service.StartsWith("channel."))
            {
                service = "method=" + service;
            }

            sid = GetSID();
            if (sid != null)
            {
                Logger.Debug("Getting Status...");
                try
                {
                    String asUrl = server + "/services/service?" + service + "&sid=" + sid;
                    WebClient client = new WebClient();
                    string xml = client.DownloadString(asUrl);
                    Logger.EnableLogging();
                    // Console echo is turned off so the XML is logged to the file but printed only
                    // once, by the Console.WriteLine below.
                    Logger.DisableConsoleOutput();
                    Logger.Debug(xml);
                    Console.WriteLine(xml);
                }
                catch (Exception ex)
                {
                    Logger.EnableLogging();
                    Logger.Error("Unexpected error with service: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Same flow as GetService, fixed to the recording list filtered to pending items.
        /// </summary>
        static void GetPending()
        {
            String asService = "method=recording.list&filter=pending";
            sid = GetSID();
            if (sid != null)
            {
                Logger.Debug("Getting Status...");
                try
                {
                    String asUrl = server + "/services/service?" + asService + "&sid=" + sid;
                    WebClient client = new WebClient();
                    string xml = client.DownloadString(asUrl);
                    Logger.EnableLogging();
                    Logger.DisableConsoleOutput();
                    Logger.Debug(xml);
                    Console.WriteLine(xml);
                }
                catch (Exception ex)
                {
                    Logger.EnableLogging();
                    Logger.Error("Unexpected error getting pending: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// The reply is discarded, so only exceptions such as network errors are reported.
        /// </summary>
        static void RemoveHistory()
        {
            String asService = "method=system.removehistory";
            sid = GetSID();
            if (sid != null)
            {
                Logger.Debug("Removing hisory...");
                try
                {
                    String asUrl = server + "/services/service?" + asService + "&sid=" + sid;
                    WebClient client = new WebClient();
                    client.DownloadString(asUrl);
                }
                catch (Exception ex)
                {
                    Logger.EnableLogging();
                    Logger.Error("Unexpected error removing history: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Reports "RECORDING" when the status XML contains a LiveTV or Recording element opening,
        /// and "NOT RECORDING" otherwise, on stdout and in the log. This is a plain substring test
        /// on the raw reply.
        /// </summary>
        static void GetIsInUse()
        {
            String asService = "method=system.status";
            sid = GetSID();
            if (sid != null)
            {
                Logger.Debug("Getting Status...");
                try
                {
                    String asUrl = server + "/services/service?" + asService + "&sid=" + sid;
                    WebClient client = new WebClient();
                    string xml = client.DownloadString(asUrl);

                    if (xml.Contains("<LiveTV") || xml.Contains("<Recording"))
                    {
                        Logger.EnableLogging();
                        Logger.DisableConsoleOutput();
                        Logger.Debug("RECORDING");
                        Console.WriteLine("RECORDING");
                    }
                    else
                    {
                        Logger.EnableLogging();
                        Logger.DisableConsoleOutput();
                        Logger.Debug("NOT RECORDING");
                        Console.WriteLine("NOT RECORDING");
                    }
                }
                catch (Exception ex)
                {
                    Logger.EnableLogging();
                    Logger.Error("Unexpected error getting status: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Deletes the recording with the given id; the reply is ignored and only exceptions are
        /// logged.
        /// </summary>
        static void CancelRecording(int oid)
        {
            String asService = "method=recording.delete&recording_id=" + oid.ToString();
            sid = GetSID();
            if (sid != null)
            {
                Logger.Debug("Getting Status...");
                try
                {
                    String asUrl = server + "/services/service?" + asService + "&sid=" + sid;
                    WebClient client = new WebClient();
                    client.DownloadString(asUrl);
                }
                catch (Exception ex)
                {
                    Logger.EnableLogging();
                    Logger.Error("Unexpected error cancelling recording: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Asks the service to rename a recording.
        /// </summary>
        static void Rename(string fromFile, string toFile)
        {
            // Both names are percent-escaped, so spaces, ampersands and similar characters cannot
            // break the query string.
            String asService = "method=recording.rename&from=" + Uri.EscapeDataString(fromFile) + "&to=" + Uri.EscapeDataString(toFile);
            sid = GetSID();
            if (sid != null)
            {
                Logger.Debug("Getting Status...");
                try
                {
                    String asUrl = server + "/services/service?" + asService + "&sid=" + sid;
                    WebClient client = new WebClient();
                    client.DownloadString(asUrl);
                }
                catch (Exception ex)
                {
                    Logger.EnableLogging();
                    Logger.Error("Unexpected error renaming recording recording: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Sets up the logger first, so that every command writes to logs\scripthelper.log with
        /// console echo and a flush after each line. It then handles each argument in order.
        /// </summary>
        static void Main(string[] args)
        {
            Logger.DisableLogging();
            Logger.SetLogFileName("logs\\scripthelper.log");
            Logger.EnableConsoleOutput();
            Logger.AutoFlush();
                        
            for(int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Matching is on a lowercased prefix, so "-PIN:1234" works, and a longer argument
                // such as "-statusx" still matches "-status".
                if (arg.ToLower().StartsWith("-pin:"))
                {
                    pin = arg.Substring(arg.IndexOf(":") + 1);
                    sid = null;
                }
                else if (arg.ToLower().StartsWith("-server:"))
                {
                    server = arg.Substring(arg.IndexOf(":") + 1);
                    if (!server.StartsWith("http"))
                    {
                        server = "http://" + server;
                    }
                    sid = null;
                }
                else if (arg.ToLower().StartsWith("-updateepg"))
                {
                    UpdateEPG();
                }
                else if (arg.ToLower().StartsWith("-status"))
                {
                    GetStatus();
                }
                else if (arg.ToLower().StartsWith("-removehistory"))
                {
                    RemoveHistory();
                }
                else if (arg.ToLower().StartsWith("-cancel:"))
                {
                    // A non-numeric id makes Int32.Parse throw, and nothing here catches it, so
                    // the run ends before any later arguments are handled.
                    CancelRecording(Int32.Parse(arg.Substring(arg.IndexOf(":") + 1)));
                }
                else if (arg.ToLower().StartsWith("-isinuse") || arg.ToLower().StartsWith("-isrecording"))
                {
                    GetIsInUse();
                }
                else if (arg.ToLower().StartsWith("-pending"))
                {
                    GetPending();
                }
                else if (arg.ToLower().StartsWith("-updaterecurring"))
                {
                    GetService("recording.recurring.update");
                }
                else if (arg.ToLower().StartsWith("-service:"))
                {
                    String service = arg.Substring(arg.IndexOf(":") + 1);
                    GetService(service);
                }
                else if (arg.ToLower().StartsWith("-rename"))
                {
                    // The two file names are the next two arguments. If fewer than two follow,
                    // indexing args throws and the run ends.
                    String fromFile = args[i + 1];
                    String toFile = args[i + 2];
                    Rename(fromFile, toFile);
                    i += 2; // skip the two file name args
                }
            }
        }
    }
}
