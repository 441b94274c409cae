// A stand-in for the recording server, for running and testing NScriptHelper. It answers the
// server's XML web service from the state file it is started on, kept in memory; it records nothing.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace RecordingServer
{
    class Program
    {
        static string pin = "0000";
        static XmlDocument state = new XmlDocument();
        /// <summary>
        /// Salt of each initiated session id, and the session ids that have signed in.
        /// </summary>
        static Dictionary<string, string> salts = new Dictionary<string, string>();
        static HashSet<string> signedIn = new HashSet<string>();
        /// <summary>
        /// Channels that the running EPG update has still to do; null until an update is started.
        /// </summary>
        static Queue<string> epgChannels = null;

        static void Main(string[] args)
        {
            string port = "8866";
            string data = "server.xml";
            foreach (string arg in args)
            {
                if (arg.ToLower().StartsWith("-port:"))
                {
                    port = arg.Substring(arg.IndexOf(":") + 1);
                }
                else if (arg.ToLower().StartsWith("-pin:"))
                {
                    pin = arg.Substring(arg.IndexOf(":") + 1);
                }
                else if (arg.ToLower().StartsWith("-data:"))
                {
                    data = arg.Substring(arg.IndexOf(":") + 1);
                }
            }
            state.Load(data);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                NameValueCollection query = context.Request.QueryString;
                string path = context.Request.Url.AbsolutePath;
                string line = path;
                foreach (string key in query.AllKeys)
                {
                    line += " " + key + "=" + query[key];
                }
                Console.WriteLine(line);

                string xml = path == "/service" || path == "/services/service" ? Answer(query) : Fail("Unknown path " + path);
                byte[] body = Encoding.UTF8.GetBytes(xml);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string Answer(NameValueCollection query)
        {
            string method = query["method"];
            string sid = query["sid"];
            if (method == "session.initiate")
            {
                string newSid = Guid.NewGuid().ToString("N");
                salts[newSid] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLower();
                return Ok("<sid>" + newSid + "</sid><salt>" + salts[newSid] + "</salt>");
            }
            if (method == "session.login")
            {
                if (sid != null && salts.ContainsKey(sid) && Md5(":" + Md5(pin).ToLower() + ":" + salts[sid]).Equals(query["md5"], StringComparison.OrdinalIgnoreCase))
                {
                    signedIn.Add(sid);
                    return Ok("");
                }
                return Fail("Login failed");
            }
            if (sid == null || !signedIn.Contains(sid))
            {
                return Fail("Session not signed in");
            }

            string answer = "";
            switch (method)
            {
                case "system.status":
                    foreach (XmlElement recording in state.SelectNodes("/server/recording[@status='recording']"))
                    {
                        XmlElement element = state.CreateElement("Recording");
                        element.SetAttribute("id", recording.GetAttribute("id"));
                        element.SetAttribute("name", recording.GetAttribute("name"));
                        answer += element.OuterXml;
                    }
                    foreach (XmlElement livetv in state.SelectNodes("/server/livetv"))
                    {
                        XmlElement element = state.CreateElement("LiveTV");
                        element.SetAttribute("channel", livetv.GetAttribute("channel"));
                        answer += element.OuterXml;
                    }
                    return Ok(answer);
                case "recording.list":
                    string filter = query["filter"];
                    foreach (XmlElement recording in state.SelectNodes("/server/recording"))
                    {
                        if (filter == null || filter == "all" || recording.GetAttribute("status") == filter)
                        {
                            answer += recording.OuterXml;
                        }
                    }
                    return Ok("<recordings>" + answer + "</recordings>");
                case "channel.list":
                    foreach (XmlElement channel in state.SelectNodes("/server/channel"))
                    {
                        answer += channel.OuterXml;
                    }
                    return Ok("<channels>" + answer + "</channels>");
                case "recording.delete":
                    XmlElement deleted = Find("recording", "id", query["recording_id"]);
                    if (deleted == null)
                    {
                        return Fail("No recording " + query["recording_id"]);
                    }
                    state.DocumentElement.RemoveChild(deleted);
                    return Ok("");
                case "recording.rename":
                    XmlElement renamed = Find("recording", "name", query["from"]);
                    if (renamed == null)
                    {
                        return Fail("No recording named " + query["from"]);
                    }
                    renamed.SetAttribute("name", query["to"]);
                    return Ok("");
                case "system.removehistory":
                    XmlNodeList completed = state.SelectNodes("/server/recording[@status='completed']");
                    for (int i = completed.Count - 1; i >= 0; i--)
                    {
                        state.DocumentElement.RemoveChild(completed[i]);
                    }
                    return Ok("");
                case "recording.recurring.update":
                    return Ok("");
                case "system.epg.update":
                    epgChannels = new Queue<string>();
                    foreach (XmlElement channel in state.SelectNodes("/server/channel"))
                    {
                        epgChannels.Enqueue(channel.GetAttribute("name"));
                    }
                    return Ok("");
                case "system.epg.status":
                    if (epgChannels == null)
                    {
                        return Ok("<updating>false</updating><status>No EPG update started</status>");
                    }
                    if (epgChannels.Count == 0)
                    {
                        return Ok("<updating>false</updating><status>EPG update complete</status>");
                    }
                    return Ok("<updating>true</updating><status>Updating EPG for " + SecurityElement.Escape(epgChannels.Dequeue()) + "</status>");
            }
            return Fail("Unknown method " + method);
        }

        static XmlElement Find(string name, string attribute, string value)
        {
            foreach (XmlElement element in state.SelectNodes("/server/" + name))
            {
                if (element.GetAttribute(attribute) == value)
                {
                    return element;
                }
            }
            return null;
        }

        static string Md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(text)));
        }

        static string Ok(string content)
        {
            return "<rsp stat=\"ok\">" + content + "</rsp>";
        }

        static string Fail(string message)
        {
            return "<rsp stat=\"fail\"><err msg=\"" + SecurityElement.Escape(message) + "\"/></rsp>";
        }
    }
}
