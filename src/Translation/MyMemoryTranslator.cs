/*
 * Translates text from English through the MyMemory GET API as a coroutine. Success depends on
 * both the HTTP result and fields in the JSON body: responseStatus must be "200" and quotaFinished
 * must not be true. Returned text is HTML-decoded before onOk is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using UnityEngine;
using UnityEngine.Networking;
using UltimateSCM.Util;
namespace UltimateSCM.Translation
{
	public sealed class MyMemoryTranslator : ITranslator
	{
		private readonly string _email;
		public MyMemoryTranslator(string email)
		{
			_email = (email ?? "").Trim();
		}
		public string Name => "MyMemory";
		public string Label => "MyMemory";
		public int MaxBytes => 450;
		public IEnumerator Translate(string text, string targetIso, Action<string> onOk, Action<string> onFail)
		{
			// The source language is fixed to English, so any target starting with "en" (such as
			// "en" or "en-GB", in any case) fails at once.
			if(targetIso.StartsWith("en", StringComparison.OrdinalIgnoreCase))
			{
				onFail(TrError.Make(Label, "tr_err_same_lang"));
				yield break;
			}
			// The langpair is escaped as a whole, so "en|de" is sent as "en%7Cde".
			string url = "https://api.mymemory.translated.net/get?q=" + TrError.Esc(text)
				+ "&langpair=" + Uri.EscapeDataString("en|" + targetIso);
			// The email is sent only when it contains "@". Otherwise the request goes without it.
			if(_email.Contains("@")) url += "&de=" + Uri.EscapeDataString(_email);
			using(UnityWebRequest www = UnityWebRequest.Get(url))
			{
				www.timeout = 15;
				yield return www.SendWebRequest();
				if(www.result != UnityWebRequest.Result.Success)
					onFail(TrError.Make(Label, "tr_err_http", www.responseCode + " " + www.error));
				else
				{
					string translated = null;
					string error = null;
					try
					{
						Dictionary<string, object> d = MiniJson.ParseObject(www.downloadHandler.text);
						// The status may arrive as a number or a string, and invariant conversion
						// turns both into "200". A null parse result gives "", which takes the
						// error branch.
						string status = Convert.ToString(d?["responseStatus"], CultureInfo.InvariantCulture);
						// Only a real boolean true counts as an exhausted quota.
						bool quotaFinished = d != null && d.TryGetValue("quotaFinished", out object qf) && qf is bool qb && qb;
						// The text is read before the status check, but any error set below still
						// takes priority over it.
						translated = (d?["responseData"] as Dictionary<string, object>)?["translatedText"] as string;
						if(status != "200")
						{
							object details = d != null && d.TryGetValue("responseDetails", out object rd) ? rd : "";
							error = TrError.Make(Label, "tr_err_status", status + " " + details?.ToString());
						}
						else if(quotaFinished)
							error = TrError.Make(Label, "tr_err_quota");
					}
					catch(Exception e) { error = TrError.Make(Label, "tr_err_invalid", e.Message); }
					// Errors are checked first, then an empty result. Entities are decoded last,
					// so "&#39;" becomes an apostrophe.
					if(error != null) onFail(error);
					else if(string.IsNullOrWhiteSpace(translated)) onFail(TrError.Make(Label, "tr_err_empty"));
					else onOk(WebUtility.HtmlDecode(translated));
				}
			}
		}
	}
}
