using System;
using System.Collections;

namespace UltimateSCM.Translation
{
    /// <summary>
    /// One machine-translation service. Translate runs as a coroutine and ends by calling exactly
    /// one of onOk (the translated text) or onFail (a TrError string).
    /// </summary>
    public interface ITranslator
    {
        /// <summary>The name the settings use, e.g. "DeepL".</summary>
        string Name { get; }
        /// <summary>The name shown to the player and put in front of its errors.</summary>
        string Label { get; }
        /// <summary>The longest text, in UTF-8 bytes, that one request may carry.</summary>
        int MaxBytes { get; }
        IEnumerator Translate(string text, string targetIso, Action<string> onOk, Action<string> onFail);
    }
}
