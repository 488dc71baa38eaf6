/*
 * Checks the AI calls of LantadexAPI against the server from ServerFixture: reports laid out from
 * the object a prompt names, completions and images, transcription and scanning of an upload, the
 * errors these calls throw, and the refusals for users who lack a right. The constructor's client
 * is the fixture's default user, which holds every AI right. The rights test asks the fixture for
 * clients of other users.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelnoRex.Tests
{
    public class AiTests : IClassFixture<ServerFixture>
    {
        private ServerFixture _server;
        private LantadexAPI _api;

        public AiTests(ServerFixture aServer)
        {
            _server = aServer;
            _api = aServer.Api();
        }

        /// <summary>
        /// An empty text gives an empty upload, which the transcription and scanning calls refuse.
        /// </summary>
        private static MemoryStream Upload(string aText)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(aText));
        }

        [Fact]
        public void AiReportsLayOutTheObjectThePromptNames()
        {
            // The server picks the first object of Shop whose name the prompt contains, ignoring
            // case, which is Turnover for all three prompts. The Xls layout is the same cells as
            // tab-separated lines, with the column names first.
            string lTable = "<table><tr><td>Month</td><td>Total</td></tr><tr><td>January</td><td>1200</td></tr><tr><td>February</td><td>950</td></tr></table>";

            Assert.Equal(lTable, Encoding.UTF8.GetString(_api.GetAiReport("Shop", "turnover by month").ToArray()));
            Assert.Equal(lTable, _api.GetAiReportAsHtml("Shop", "Top #2 months of Turnover"));
            Assert.Equal("Month\tTotal\nJanuary\t1200\nFebruary\t950", Encoding.UTF8.GetString(_api.GetAiReportAsXls("Shop", "Turnover").ToArray()));
        }

        [Fact]
        public void CallOpenAiAnswersFromThePromptAndEngine()
        {
            // The answer is the engine, the number of space-separated words and then the prompt.
            // The third prompt holds a '/', which the server reads past by taking the engine and
            // key from the end, and it counts 4 words because only spaces split it. DALLE gives a
            // data address of a PNG.
            Assert.Equal("gpt read 3 words: who is Ada", _api.CallOpenAi("who is Ada", LantadexOpenAiEngine.GPT));
            Assert.Equal("davinci read 1 words: hello", _api.CallOpenAi("hello", LantadexOpenAiEngine.Davinci));
            Assert.Equal("gpt read 4 words: is 1/2 #1? yes", _api.CallOpenAi("is 1/2 #1? yes", LantadexOpenAiEngine.GPT));
            Assert.StartsWith("data:image/png;base64,iVBOR", _api.CallOpenAi("a lamp", LantadexOpenAiEngine.DALLE));
        }

        [Fact]
        public void GetAudioScriptTranscribesTheUpload()
        {
            Assert.Equal("Order two lamps", _api.GetAudioScript(Upload("Order two lamps")));
        }

        [Fact]
        public void ScanningFillsTheTemplateFromTheDocument()
        {
            // this template's base64 holds a '/', which the server reads past
            string lTemplate = "{\"Name\":\"?\",\"City\":\"?\",\"Phone\":\"?\"}";
            // Each key is filled, trimmed, from a 'Key: value' line anywhere in the text. So line
            // order, CRLF endings, a leading line or no space after the colon make no difference.
            // Phone has no line and stays empty.
            string lExpected = "{\"Name\":\"Ada\",\"City\":\"Oslo\",\"Phone\":\"\"}";

            Assert.Equal(lExpected, _api.GetImageAsJson(Upload("Name: Ada\nCity: Oslo\n"), "Shop", lTemplate));
            Assert.Equal(lExpected, _api.GetPdfAsJson(Upload("Invoice\r\nName: Ada\r\nCity:Oslo"), "Shop", lTemplate));
            Assert.Equal(lExpected, _api.GetDocumentAsJson(Upload("City: Oslo\nName: Ada"), "Shop", "Customers", lTemplate));
        }

        [Fact]
        public void AiCallsThrowTheServicesErrors()
        {
            // The server puts 'ERROR: ' before its thrown messages, hence Contains. Empty prompts
            // and uploads are answered as ERROR texts, which the API throws with that text as the
            // message.
            Assert.Contains("The prompt names no object of Shop", Assert.Throws<Exception>(() => _api.GetAiReportAsHtml("Shop", "invoices")).Message);
            Assert.Throws<Exception>(() => _api.CallOpenAi("", LantadexOpenAiEngine.GPT));
            Assert.Equal("ERROR: The upload is empty", Assert.Throws<Exception>(() => _api.GetAudioScript(Upload(""))).Message);
            Assert.Equal("ERROR: The upload is empty", Assert.Throws<Exception>(() => _api.GetPdfAsJson(Upload(""), "Shop", "{}")).Message);
        }

        [Fact]
        public void AiCallsNeedTheirRights()
        {
            // guest has none of the AI rights and writer lacks AiImages, and each refusal names
            // the right it needs.
            LantadexAPI lGuest = _server.Api("guest", "guest");
            LantadexAPI lWriter = _server.Api("writer", "words");

            Assert.Equal("No permission to use AiReports services", Assert.Throws<Exception>(() => lGuest.GetAiReport("Shop", "Turnover")).Message);
            Assert.Equal("No permission to use AiAssistant services", Assert.Throws<Exception>(() => lGuest.CallOpenAi("hello", LantadexOpenAiEngine.GPT)).Message);
            Assert.Equal("No permission to use AiImages services", Assert.Throws<Exception>(() => lWriter.CallOpenAi("a lamp", LantadexOpenAiEngine.DALLE)).Message);
            Assert.Equal("No permission to use AiScanner services", Assert.Throws<Exception>(() => lGuest.GetImageAsJson(Upload("Name: Ada"), "Shop", "{}")).Message);
            Assert.Equal("No permission to use AiTranscription services", Assert.Throws<Exception>(() => lGuest.GetAudioScript(Upload("hello"))).Message);
        }
    }
}
