using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using UltimateSCM.Translation;
using UltimateSCM.Util;
using UnityEngine;
using Xunit;

namespace UltimateSCM.Tests
{
    /// <summary>
    /// Both translators' requests and replies go through UnityWebRequest to the translation stand-in,
    /// started in-process on a free 127.0.0.1 port that STANDIN_WEB_BASE points at.
    /// </summary>
    public class TranslatorTests
    {
        [Fact]
        public void BothTranslatorsGetTheStandInsTranslation()
        {
            using(StartServer())
            {
                Assert.Equal("[DE] Max speed", Translate(new DeepLTranslator("test-key:fx"), "Max speed", "de"));
                Assert.Equal("[PT-BR] Wood & stone", Translate(new MyMemoryTranslator("me@test"), "Wood & stone", "pt-BR"));
            }
        }

        [Fact]
        public void ErrorRepliesAndAStoppedServiceAreReported()
        {
            using(StartServer())
            {
                // DeepL has no Macedonian target and answers 400; MyMemory reports a bad pair in its JSON.
                Assert.Equal("DeepL tr_err_http 400 HTTP/1.1 400 Bad Request", Translate(new DeepLTranslator("test-key"), "Max speed", "mk"));
                Assert.StartsWith("MyMemory tr_err_status 403 ", Translate(new MyMemoryTranslator(""), "Max speed", "not a language"));
            }
            Assert.StartsWith("DeepL tr_err_http 0 ", Translate(new DeepLTranslator("test-key"), "Max speed", "de"));
        }

        private static TranslationServer.Server StartServer()
        {
            int port = TestHost.FreePort();
            Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", "http://127.0.0.1:" + port);
            return new TranslationServer.Server(port);
        }

        /// <summary>
        /// Runs the translator's coroutine, waiting on each web request, and gives the translation or
        /// the failure as TrError.ForLog shows it.
        /// </summary>
        private static string Translate(ITranslator translator, string text, string targetIso)
        {
            string got = null;
            IEnumerator run = translator.Translate(text, targetIso, ok => got = ok, fail => got = TrError.ForLog(fail));
            Stopwatch clock = Stopwatch.StartNew();
            while(run.MoveNext())
                while(run.Current is AsyncOperation op && !op.isDone && clock.Elapsed.TotalSeconds < 20) Thread.Sleep(5);
            return got;
        }
    }
}
