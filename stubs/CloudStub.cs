// Stand-in for the mower's cloud service: the REST calls that the bridge makes under /api/v1/,
// for one mower, on 127.0.0.1 only. Not the real service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Stubs
{
    public class CloudStub
    {
        public const string SerialNumber = "123456789";

        private readonly string m_user;
        private readonly string m_password;
        private readonly HttpListener m_listener = new HttpListener();
        private readonly HashSet<string> m_contextIds = new HashSet<string>();
        private readonly long m_startTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// State code of the mower: docked (258) at start, only PUT changes it.
        /// </summary>
        public int State { get; private set; } = 258;

        public CloudStub(string user, string password, int port)
        {
            m_user = user;
            m_password = password;
            m_listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/api/v1/", port));
        }

        public void Start()
        {
            m_listener.Start();
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                while (true)
                    Handle(m_listener.GetContext());
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Every context id given so far stops being valid, as after a context expiry.
        /// </summary>
        public void ExpireContexts()
        {
            lock (m_contextIds)
                m_contextIds.Clear();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string requestBody = new StreamReader(request.InputStream).ReadToEnd();
            string body = string.Empty;
            int status;
            lock (m_contextIds)
            {
                status = Answer(request, requestBody, ref body);
            }
            // Errors come with a body, as a real server's do.
            if (status >= 400)
                body = JsonSerializer.Serialize(new { status = status, message = ((HttpStatusCode)status).ToString() });
            Console.WriteLine(string.Format("Cloud: {0} {1} {2} -> {3}", request.HttpMethod, request.Url.AbsolutePath, requestBody, status));

            byte[] data = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        private int Answer(HttpListenerRequest request, string requestBody, ref string body)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/api/v1/authenticate")
            {
                string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m_user + ":" + m_password));
                if (request.Headers["Authorization"] != expected)
                    return 401;
                string contextId = Guid.NewGuid().ToString();
                m_contextIds.Add(contextId);
                body = JsonSerializer.Serialize(new { contextId = contextId, userId = m_user, alm_sn = SerialNumber });
                return 200;
            }

            if (path != "/api/v1/alms/" + SerialNumber + "/state")
                return 404;
            if (!m_contextIds.Contains(request.Headers["x-im-context-id"] ?? string.Empty))
                return 401;

            if (request.HttpMethod == "GET")
            {
                body = JsonSerializer.Serialize(new
                {
                    state = State,
                    mowed = 100,
                    mowed_ts = m_startTimestamp,
                    mapsvgcache_ts = m_startTimestamp,
                    map_update_available = false,
                    runtime = new
                    {
                        total = new { operate = 150, charge = 30 },
                        session = new { operate = 15, charge = 3 }
                    }
                });
                return 200;
            }

            if (request.HttpMethod == "PUT")
            {
                string command;
                try
                {
                    command = JsonDocument.Parse(requestBody).RootElement.GetProperty("state").GetString();
                }
                catch (Exception)
                {
                    return 400;
                }
                switch (command)
                {
                    case "mow":
                        State = 513;
                        return 200;
                    case "pause":
                        State = 517;
                        return 200;
                    case "returnToDock":
                        State = 769;
                        return 200;
                    default:
                        return 400;
                }
            }
            return 405;
        }
    }
}
