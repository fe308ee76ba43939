// Stand-in for Slack's and Teams' incoming webhooks and for the MantisBT pages that ActionMantis uses.
// Usage: dotnet WebStub.dll <port> <mantis user> <mantis password> <mantis project>...
// A POST of JSON to any other path is a webhook post (400 when the body is no JSON); the *.php pages
// are Mantis': login.php with the one account given, a session cookie, my_view_page.php listing the
// projects, set_project.php, bug_report_page.php with a fresh bug_report_token, and bug_report.php,
// which checks the token and files the bug. Each post and each bug is printed and kept: GET /kept
// answers them as a JSON array of {"path", "body"}.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebStub
{
    public class Program
    {
        private static readonly JArray _kept = new JArray();
        private static readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        private static string[] _args;

        public static void Main(string[] args)
        {
            _args = args;
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
            listener.Start();
            Console.WriteLine("listening on {0}", listener.Prefixes.First());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                string answer;
                if (path.EndsWith(".php"))
                {
                    answer = Mantis(context, Path.GetFileName(path), HttpUtility.ParseQueryString(body));
                }
                else if (context.Request.HttpMethod == "GET")
                {
                    answer = _kept.ToString();
                }
                else
                {
                    try
                    {
                        Keep(path, JToken.Parse(body));
                        answer = "ok";
                    }
                    catch (JsonReaderException)
                    {
                        context.Response.StatusCode = 400;
                        answer = "invalid_payload";
                    }
                }
                byte[] data = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        private static void Keep(string path, JToken body)
        {
            Console.WriteLine("{0} {1}", path, body);
            _kept.Add(new JObject { ["path"] = path, ["body"] = body });
        }

        private static string Mantis(HttpListenerContext context, string page, NameValueCollection form)
        {
            string session = context.Request.Cookies["MANTIS_STRING_COOKIE"]?.Value;
            if (page == "login.php")
            {
                if (form["username"] == _args[1] && form["password"] == _args[2])
                {
                    session = Guid.NewGuid().ToString("N");
                    _tokens[session] = null;
                    context.Response.AppendCookie(new Cookie("MANTIS_STRING_COOKIE", session, "/"));
                    return "logged in";
                }
                return "<form action=\"login.php\" method=\"post\"><input name=\"username\"/><input name=\"password\"/></form>";
            }
            if (session == null || !_tokens.ContainsKey(session))
            {
                context.Response.StatusCode = 403;
                return "login required";
            }
            switch (page)
            {
                case "my_view_page.php":
                    return "<select name=\"project_id\" class=\"input-sm\">"
                        + string.Concat(_args.Skip(3).Select((name, i) => string.Format("<option value=\"{0}\">{1}</option>", i + 1, name)))
                        + "</select>";
                case "set_project.php":
                    return "project set";
                case "bug_report_page.php":
                    _tokens[session] = Guid.NewGuid().ToString("N");
                    return string.Format("<input type=\"hidden\" name=\"bug_report_token\" value=\"{0}\"/>", _tokens[session]);
                case "bug_report.php":
                    if (_tokens[session] == null || form["bug_report_token"] != _tokens[session])
                    {
                        context.Response.StatusCode = 400;
                        return "invalid token";
                    }
                    _tokens[session] = null;
                    Keep("/bug_report.php", new JObject
                    {
                        ["project_id"] = form["project_id"],
                        ["category_id"] = form["category_id"],
                        ["summary"] = form["summary"],
                        ["description"] = form["description"],
                    });
                    return "bug filed";
            }
            context.Response.StatusCode = 404;
            return "not found";
        }
    }
}
