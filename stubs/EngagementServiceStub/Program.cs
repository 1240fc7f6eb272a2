/*
 * STAND-IN: a small working replacement for the outside engagement and usage service that
 * GainsightEngagementProvider talks to, which cannot be had on this machine. It is not that
 * service. It listens on http://127.0.0.1:<port>/ (the port is its first argument) and keeps and
 * prints every session, usage value, heartbeat, dismissal and close it receives. A session
 * without a product key is refused. Engagements are published with a POST to /engagements, or
 * read from a JSON array file given as the second argument, each with its text, width, height and
 * the usage value name that triggers it; a usage value of that name delivers the engagement, once,
 * to the session of the user who logged it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

namespace NationalInstruments.UDC.Engagement.Stubs
{
    /// <summary>
    /// Stand-in for the engagement and usage service.
    /// </summary>
    public static class Program
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private static readonly List<Dictionary<string, object>> Engagements = new List<Dictionary<string, object>>();
        private static readonly Dictionary<string, Dictionary<string, object>> Sessions = new Dictionary<string, Dictionary<string, object>>();
        private static readonly HashSet<string> Delivered = new HashSet<string>();

        /// <summary>
        /// Serves requests one at a time until the process is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length > 1)
            {
                foreach (Dictionary<string, object> engagement in Serializer.Deserialize<object[]>(File.ReadAllText(args[1])))
                {
                    Publish(engagement);
                }
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"listening {args[0]}");
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }

                var status = 200;
                object answer;
                try
                {
                    answer = Handle(context.Request.Url.AbsolutePath.Trim('/').Split('/'), Serializer.Deserialize<Dictionary<string, object>>(body));
                }
                catch (ArgumentException e)
                {
                    status = 400;
                    answer = new { error = e.Message };
                }
                catch (KeyNotFoundException e)
                {
                    status = 404;
                    answer = new { error = e.Message };
                }

                context.Response.StatusCode = status;
                using (var writer = new StreamWriter(context.Response.OutputStream))
                {
                    writer.Write(Serializer.Serialize(answer));
                }
            }
        }

        private static object Handle(string[] path, Dictionary<string, object> request)
        {
            if (path.Length == 1 && path[0] == "engagements")
            {
                return new { id = Publish(request) };
            }

            if (path.Length == 1 && path[0] == "sessions")
            {
                if (string.IsNullOrEmpty(request["productKey"] as string))
                {
                    throw new ArgumentException("A session needs a product key.");
                }

                var sessionId = Guid.NewGuid().ToString("N");
                Sessions[sessionId] = request;
                Console.WriteLine($"session {sessionId} {Serializer.Serialize(request)}");
                return new { sessionId };
            }

            if (path.Length != 3 || path[0] != "sessions" || !Sessions.TryGetValue(path[1], out var session) || session.ContainsKey("closed"))
            {
                throw new KeyNotFoundException($"No open session at /{string.Join("/", path)}.");
            }

            Console.WriteLine($"{path[2]} {path[1]} {Serializer.Serialize(request)}");
            switch (path[2])
            {
                case "usage":
                    var userId = session["userId"] as string;
                    var engagement = Engagements.FirstOrDefault(e => Equals(e["trigger"], request["name"]) && Delivered.Add($"{userId}/{e["id"]}"));
                    return new { engagement };
                case "heartbeat":
                case "dismiss":
                    return new { };
                case "close":
                    session["closed"] = true;
                    return new { };
                default:
                    throw new KeyNotFoundException($"No such call: {path[2]}.");
            }
        }

        private static int Publish(Dictionary<string, object> engagement)
        {
            engagement["id"] = Engagements.Count + 1;
            Engagements.Add(engagement);
            Console.WriteLine($"engagement {Serializer.Serialize(engagement)}");
            return Engagements.Count;
        }
    }
}
