using System;
using System.Net;
using System.Text;
using WelmeTec;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The class fixture keeps one agent for all these tests, so they share its log.
    /// </summary>
    public class AgentTests : IClassFixture<ConsoleAgent>
    {
        [Fact]
        public void AliveAnswersOne()
        {
            // The answer text is compared byte for byte, including the space after the comma.
            Assert.Equal("{\"success\":1, \"results\":1}", Agent.Get("cmd=alive").Item2);
        }

        [Fact]
        public void GetVersionGivesTheAssemblyVersion()
        {
            string version = typeof(PSManager).Assembly.GetName().Version.ToString();
            Assert.Equal("{\"success\":1, \"results\":\"" + version + "\"}", Agent.Get("cmd=getversion").Item2);
        }

        [Fact]
        public void CmdletAnswersWhatItWrote()
        {
            Assert.Equal("{\"success\":1, \"results\":\"a b\"}", Agent.Get("cmd=Convert-StringToJSON&Value=a%20b").Item2);
            // The query is URL-decoded as UTF-8, so %C3%AB must arrive as one character.
            Assert.Equal("{\"success\":1, \"results\":\"Zo\u00eb\"}", Agent.Get("cmd=Convert-StringToJSON&Value=Zo%C3%AB").Item2);
        }

        [Fact]
        public void FailingCmdletAndUnknownCommandAnswerTheirMessage()
        {
            Assert.Equal("{\"success\":0, \"results\":\"Cannot process command because of one or more missing mandatory " +
                         "parameters: Condition.\"}", Agent.Get("cmd=Find-OneDBRecord&CollectionName=c").Item2);
            Assert.Equal("{\"success\":0, \"results\":\"The term 'Get-Nothing' is not recognized as the name of a cmdlet, " +
                         "function, script file, or operable program.\"}", Agent.Get("cmd=Get-Nothing").Item2);
            // The condition decodes to {"a": "x, an unterminated string, and the parser's quote
            // comes back escaped.
            Assert.Equal("{\"success\":0, \"results\":\"End of file in JSON string. '\\\"x'.\"}",
                         Agent.Get("cmd=Find-DBRecords&CollectionName=c&Condition=%7B%22a%22%3A%20%22x").Item2);
        }

        [Fact]
        public void RequestWithoutCommandIsRejected()
        {
            Tuple<HttpStatusCode, string> answer = Agent.Get("alive=1");
            // A request without cmd gets an empty body, and the rejection shows only in the log.
            Assert.Equal("", answer.Item2);
            Assert.Contains("No command. Request rejected!", Agent.Log);
        }

        [Fact]
        public void OnlyTheStandInAccountIsServed()
        {
            // The right credentials plus one character must still be refused.
            string wrong = Convert.ToBase64String(Encoding.UTF8.GetBytes(Agent.Credentials + "x"));
            Assert.Equal(HttpStatusCode.Unauthorized, Agent.Get("cmd=alive", "").Item1);
            Assert.Equal(HttpStatusCode.Unauthorized, Agent.Get("cmd=alive", "Basic").Item1);
            Assert.Equal(HttpStatusCode.Unauthorized, Agent.Get("cmd=alive", "Basic " + wrong).Item1);
            Assert.Equal(HttpStatusCode.OK, Agent.Get("cmd=alive").Item1);
        }

        [Fact]
        public void PasswordArgumentIsHiddenInTheLog()
        {
            Agent.Get("cmd=Convert-StringToJSON&password=Hidden123");
            // The password is masked both in the query form and in the name:value form.
            Assert.Contains("password=******", Agent.Log);
            Assert.Contains("password:******", Agent.Log);
            Assert.DoesNotContain("Hidden123", Agent.Log);
        }
    }
}
