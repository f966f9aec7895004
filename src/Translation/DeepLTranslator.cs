/*
 * Translates one text through the DeepL v2 API as a coroutine and reports through callbacks, with
 * failures encoded by TrError. The key comes from the constructor, or from a built-in key unpacked
 * at runtime when none is given. The key's suffix chooses between the free and paid hosts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Networking;
using UltimateSCM.Util;
namespace UltimateSCM.Translation
{
    public sealed class DeepLTranslator : ITranslator
    {
		private const string Packed = "<DEEPL_API_KEY_PACKED>";
		private const string Pad = "USCM/Valheim/ConfigPanel";
		/// <summary>
		/// Decodes the Base64 constant, XORs byte i with Pad[i % Pad.Length] and reads the result
		/// as UTF-8. Any decoding failure returns an empty string, which makes Translate fail
		/// before sending a request.
		/// </summary>
		public static string BuiltInKey
		{
			get
			{
				try
				{
					byte[] b = Convert.FromBase64String(Packed);
					for(int i = 0; i < b.Length; i++) b[i] ^= (byte)Pad[i % Pad.Length];
					return Encoding.UTF8.GetString(b);
				}
				catch { return ""; }
			}
		}
		private readonly string _key;
		public DeepLTranslator(string key)
		{
			// A null or blank key falls back to the built-in key, and the chosen key is trimmed
			// either way.
			_key = (string.IsNullOrWhiteSpace(key) ? BuiltInKey : key).Trim();
		}
		public string Name => "DeepL";
		public string Label => "DeepL";
		public int MaxBytes => 4500;
		public IEnumerator Translate(string text, string targetIso, Action<string> onOk, Action<string> onFail)
		{
			if(_key.Length == 0) { onFail(TrError.Make(Label, "tr_err_http", "no key")); yield break; }
			// Keys ending in ":fx" in any letter case go to the free endpoint, and all others go
			// to the paid one.
			string domain = _key.EndsWith(":fx", StringComparison.OrdinalIgnoreCase)
				? "api-free.deepl.com" : "api.deepl.com";
			string url = "https://" + domain + "/v2/translate";
			// DeepL takes text as an array, so the single string is wrapped in a one-element list.
			string body = MiniJson.Serialize(new Dictionary<string, object> { ["text"] = new List<object> { text }, ["target_lang"] = TargetCode(targetIso) }, false);
			using(UnityWebRequest www = new UnityWebRequest(url, "POST"))
			{
				www.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
				www.downloadHandler = new DownloadHandlerBuffer();
				www.SetRequestHeader("Content-Type", "application/json");
				www.SetRequestHeader("Authorization", "DeepL-Auth-Key " + _key);
				www.timeout = 15;
				yield return www.SendWebRequest();
				if(www.result != UnityWebRequest.Result.Success)
				{
					// Status 456 maps to the quota message. Every other failure reports the status
					// code and Unity's error text.
					onFail(www.responseCode == 456
						? TrError.Make(Label, "tr_err_quota") : TrError.Make(Label, "tr_err_http", www.responseCode + " " + www.error));
					yield break;
				}
				string translated = null;
				try
				{
					// The declared return type is a Dictionary, so a missing "translations" or
					// "text" key throws KeyNotFoundException, and the catch reports that as an
					// invalid response.
					Dictionary<string, object> d = MiniJson.ParseObject(www.downloadHandler.text);
					var ts = d?["translations"] as List<object>;
					var first = ts != null && ts.Count > 0 ? ts[0] as Dictionary<string, object> : null;
					translated = first?["text"] as string;
				}
				catch(Exception e) { onFail(TrError.Make(Label, "tr_err_invalid", e.Message)); yield break; }
				if(string.IsNullOrWhiteSpace(translated)) onFail(TrError.Make(Label, "tr_err_empty")); else onOk(translated);
			}
		}
		/// <summary>
		/// Five codes get explicit DeepL variants, and any other code keeps its part before the
		/// first hyphen, upper-cased. For example, "de-AT" becomes "DE".
		/// </summary>
		internal static string TargetCode(string iso)
		{
			switch(iso)
			{
				case "en": return "EN-US";
				case "pt-BR": return "PT-BR";
				case "pt-PT": return "PT-PT";
				case "zh-CN": return "ZH-HANS";
				case "zh-TW": return "ZH-HANT";
				default: return iso.Split('-')[0].ToUpperInvariant();
			}
		}
    }
}
