/*
 * Checks text against a remote word filter and reports whether it came back unchanged. Filter
 * starts a coroutine that posts the text as JSON, waits up to 15 seconds, and compares the
 * service's replacement string with the input. The endpoint and key come from configuration in the
 * first instance's Awake; with no URL, every string passes.
 */
using Jalvavel;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Class encapsulating access to the CleanSpeak service.
/// </summary>
public class WordFilter : MonoBehaviour
{
    public enum Results
    {
        Passed,
        Filtered,
        Error,
    }

    struct Content
    {
        public string content;
    }

    struct Request
    {
        public string Str;
        public System.Action<Results, string> OnResult;
    }

    struct Filtered
    {
        public string replacement;
    }

    string url;
    string apiKey;
    Dictionary<string, string> headers;

    public static WordFilter Inst { get; private set; }

    void Awake()
    {
        if (Inst == null)
        {
            Inst = this;

            var config = Jalvavel.Config.Root.Child("cleanspeak");
            url = config.Str("url", string.Empty);
            apiKey = config.Str("apiKey", string.Empty);
            // The API key is sent as the Authorization header on every request.
            headers = new Dictionary<string, string>() { { "Authorization", apiKey }, { "Content-Type", "application/json" } };
        }
    }

    public void Filter(string str, System.Action<Results, string> onResult)
    {
        StartCoroutine(ProcessRequest(str, onResult));
    }

    IEnumerator ProcessRequest(string strToTest, System.Action<Results, string> onResult)
    {
        // With no configured URL, filtering is off and the original text is passed back at once.
        if (string.IsNullOrEmpty(url))
        {
            onResult(Results.Passed, strToTest);
            yield break;
        }

        var contentJson = JsonConvert.SerializeObject(new Content() { content = strToTest });

        // Passing body bytes makes WWW send a POST; the using block disposes the request even
        // after a timeout.
        using (WWW www = new WWW(url + "/content/item/filter", Encoding.UTF8.GetBytes(contentJson), headers))
        {
            // Polls once per frame and gives up after 15 seconds of wall-clock time.
            var timeOut = DateTime.Now + new TimeSpan(0, 0, 15);

            while (!www.isDone)
            {
                if (timeOut < DateTime.Now)
                    break;

                yield return null;
            }

            if (www.isDone && string.IsNullOrEmpty(www.error))
            {
                Elog<WordFilter>.Spam(www.text);
                try
                {
                    var result = JsonConvert.DeserializeObject<Filtered>(www.text);
                    Elog<WordFilter>.Spam(result.replacement);

                    // Any change by the service means Filtered; for example, "abc" returned as
                    // "***" reports Filtered with "***". A null replacement throws here and ends
                    // up as Error.
                    var outcome = result.replacement.Equals(strToTest) ? Results.Passed : Results.Filtered;
                    onResult(outcome, result.replacement);
                }
                catch
                {
                    // An unparsable response or a missing replacement field reports Error with no
                    // text.
                    onResult(Results.Error, null);
                }

                yield break;
            }

            // Reached on a transport error, or when the deadline passed before the request
            // finished.
            Elog<WordFilter>.Warning("Failed: " + ((www.isDone) ? www.error : "timeout"));
            onResult(Results.Error, null);
        }

    }
}
