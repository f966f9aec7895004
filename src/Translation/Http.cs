/*
 * Posts a JSON string as a coroutine with a 15-second timeout and passes the raw response body to
 * onOk. On failure onFail gets just the status code and error text, not a TrError string, so
 * callers must wrap it themselves.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine.Networking;

namespace UltimateSCM.Translation
{
    internal static class Http
    {
        public static IEnumerator PostJson(string url, string json, Action<string> onOk, Action<string> onFail)
        {
            using(UnityWebRequest www = new UnityWebRequest(url, "POST"))
            {
                www.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                www.downloadHandler = new DownloadHandlerBuffer();
                www.SetRequestHeader("Content-Type", "application/json");
                www.timeout = 15;
                yield return www.SendWebRequest();
                if(www.result != UnityWebRequest.Result.Success)
                    onFail(www.responseCode + " " + www.error);
                else
                    onOk(www.downloadHandler.text);
            }
        }
    }
}
