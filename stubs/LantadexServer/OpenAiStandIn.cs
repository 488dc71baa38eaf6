// Stand-in for the OpenAI service that the Lantadex server calls for its AI jobs, which cannot be had here.
// It has no model: each answer is computed from the request alone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TelnoRex.Stubs
{
    public class OpenAiStandIn
    {
        // davinci and gpt: a text made from the prompt and the engine
        public string Complete(string aPrompt, string aEngine)
        {
            int lWords = aPrompt.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
            return aEngine + " read " + lWords + " words: " + aPrompt;
        }

        // dalle: the address of a blank PNG
        public string Image()
        {
            return "data:image/png;base64," + LantadexServer.Placeholder();
        }

        public string Transcribe(byte[] aAudio)
        {
            return Encoding.UTF8.GetString(aAudio);
        }

        // Each key of the template from a "Key: value" line of the text; the others stay empty.
        public JObject Scan(JObject aTemplate, string aText)
        {
            JObject lResult = new JObject();
            foreach (JProperty lKey in aTemplate.Properties())
            {
                Match lLine = Regex.Match(aText, "^" + Regex.Escape(lKey.Name) + @":\s*(.*?)\s*$", RegexOptions.Multiline);
                lResult[lKey.Name] = lLine.Success ? lLine.Groups[1].Value : "";
            }
            return lResult;
        }

        // The first of the names that the prompt names, or null.
        public string Choose(IEnumerable<string> aNames, string aPrompt)
        {
            return aNames.FirstOrDefault(n => aPrompt.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
