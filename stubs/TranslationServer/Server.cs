// Stand-in for the DeepL and MyMemory web translation services: a small HTTP server on 127.0.0.1
// answering DeepL's POST /v2/translate and MyMemory's GET /get in their JSON forms. It "translates" by
// marking the text with the target language, e.g. "[DE] Text".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TranslationServer
{
    public sealed class Server : IDisposable
    {
        /// <summary>The target languages that the DeepL stand-in accepts; others get 400.</summary>
        private static readonly HashSet<string> DeepLTargets = new HashSet<string>
        {
            "AR", "BG", "CS", "DA", "DE", "EL", "EN-GB", "EN-US", "ES", "ET", "FI", "FR", "HU", "ID", "IT", "JA",
            "KO", "LT", "LV", "NB", "NL", "PL", "PT-BR", "PT-PT", "RO", "RU", "SK", "SL", "SV", "TR", "UK",
            "ZH-HANS", "ZH-HANT",
        };
        private static readonly Regex LangCode = new Regex("^[a-zA-Z]{2,3}(-[a-zA-Z]{2,4})?$");
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly HttpListener _listener = new HttpListener();

        public Server(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while(_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch(Exception) { return; }
                try { Answer(ctx); }
                catch(Exception e) { Reply(ctx.Response, 500, new { message = e.Message }); }
            }
        }

        private static void Answer(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            if(req.HttpMethod == "POST" && req.Url.AbsolutePath == "/v2/translate") DeepL(req, ctx.Response);
            else if(req.HttpMethod == "GET" && req.Url.AbsolutePath == "/get") MyMemory(req, ctx.Response);
            else Reply(ctx.Response, 404, new { message = "Not found" });
        }

        /// <summary>
        /// DeepL: {"text":[...],"target_lang":"DE"} with "Authorization: DeepL-Auth-Key KEY" gives
        /// {"translations":[{"text":"[DE] ..."}]}.
        /// </summary>
        private static void DeepL(HttpListenerRequest req, HttpListenerResponse res)
        {
            string auth = req.Headers["Authorization"] ?? "";
            // Any non-empty key is accepted in this stub, whereas the DeepL API answers 403 for a
            // key it does not know. Parameters other than text and target_lang, such as
            // source_lang, are never read here.
            if(!auth.StartsWith("DeepL-Auth-Key ") || auth.Substring(15).Trim().Length == 0)
            {
                Reply(res, 403, new { message = "Authorization failed: a DeepL-Auth-Key is required" });
                return;
            }
            using JsonDocument doc = JsonDocument.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd());
            JsonElement root = doc.RootElement;
            if(!root.TryGetProperty("text", out JsonElement texts) || texts.ValueKind != JsonValueKind.Array)
            {
                Reply(res, 400, new { message = "Parameter 'text' not specified." });
                return;
            }
            string target = root.TryGetProperty("target_lang", out JsonElement t) ? (t.GetString() ?? "").ToUpperInvariant() : "";
            if(!DeepLTargets.Contains(target))
            {
                Reply(res, 400, new { message = "Value for 'target_lang' not supported." });
                return;
            }
            var translations = new List<object>();
            foreach(JsonElement text in texts.EnumerateArray())
                translations.Add(new { text = Mark(target, text.GetString()) });
            Reply(res, 200, new { translations });
        }

        /// <summary>
        /// MyMemory: /get?q=TEXT&langpair=en|de[&de=EMAIL] gives
        /// {"responseData":{"translatedText":"[DE] ..."},"quotaFinished":false,"responseDetails":"","responseStatus":200};
        /// a bad request has its status and details in the same form.
        /// </summary>
        private static void MyMemory(HttpListenerRequest req, HttpListenerResponse res)
        {
            // The de address parameter is never read here; MyMemory uses it to raise the daily
            // quota.
            string q = req.QueryString["q"];
            string[] pair = (req.QueryString["langpair"] ?? "").Split('|');
            string details = string.IsNullOrEmpty(q) ? "NO QUERY SPECIFIED"
                : pair.Length != 2 || !LangCode.IsMatch(pair[0]) || !LangCode.IsMatch(pair[1]) ? "INVALID LANGUAGE PAIR SPECIFIED"
                : null;
            if(details != null)
                Reply(res, 200, new { responseData = new { translatedText = details }, quotaFinished = false, responseDetails = details, responseStatus = 403 });
            else
                Reply(res, 200, new { responseData = new { translatedText = Mark(pair[1], q) }, quotaFinished = false, responseDetails = "", responseStatus = 200 });
        }

        private static string Mark(string lang, string text) => "[" + lang.ToUpperInvariant() + "] " + text;

        private static void Reply(HttpListenerResponse res, int status, object body)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
