// Stand-in for the game's Discord bot web service (DiscordBotServiceWebRequest* in the game),
// a game server that cannot be had. It listens on localhost (http://localhost:8765/ unless the
// first argument names another prefix), records each match end posted to /post_match_end/v1 and
// prints its fields, answers /get_match_history/v1 (printing how many) with the matches whose
// winner and loser have both posted, and /get_news/v1 with the text of news.txt (or of the file
// the second argument names).
// Point the game at it with ARMADA_BOT_SERVICE_URL=http://localhost:8765.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace DiscordBotService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:8765/";
            string newsFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "news.txt");
            var matchEnds = new List<Dictionary<string, string>>();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Bot service stand-in listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                object answer;
                if (path == "/post_match_end/v1" && context.Request.HttpMethod == "POST")
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var fields = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
                        .Select(pair => pair.Split('=', 2))
                        .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "");
                    matchEnds.Add(fields);
                    Console.WriteLine("match end: " + string.Join(", ", fields.Select(f => f.Key + "=" + f.Value)));
                    answer = new { result = "ok" };
                }
                else if (path == "/get_match_history/v1")
                {
                    Console.WriteLine("match history asked: " + History(matchEnds).Count + " matches");
                    answer = new { count = History(matchEnds).Count, event_counter = matchEnds.Count, history = History(matchEnds) };
                }
                else if (path == "/get_news/v1")
                {
                    answer = new { result = File.Exists(newsFile) ? File.ReadAllText(newsFile).Trim() : "" };
                }
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>One entry per lobby for which a winner and a loser posted, in the order the matches ended.</summary>
        static List<Dictionary<string, string>> History(List<Dictionary<string, string>> matchEnds)
        {
            var history = new List<Dictionary<string, string>>();
            foreach (var match in matchEnds.Where(m => m.ContainsKey("lobby_id")).GroupBy(m => m["lobby_id"]))
            {
                var winner = match.FirstOrDefault(m => m.GetValueOrDefault("won") == "1");
                var loser = match.FirstOrDefault(m => m.GetValueOrDefault("won") == "0");
                if (winner != null && loser != null)
                    history.Add(new Dictionary<string, string> { { "winner", winner.GetValueOrDefault("player_name") }, { "loser", loser.GetValueOrDefault("player_name") } });
            }
            return history;
        }
    }
}
