/*
 * The service role's poll, as AgentWindowsService's timer runs it, against the stand-in API
 * server and the stubs/cmd.exe stand-in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;
using Xunit;

namespace BelreLix.Tests
{
    public class ServiceTests
    {
        private static List<string> PollAndCollectLog()
        {
            var lines = new List<string>();
            Action<string> collect = lines.Add;
            Logger.LogWritten += collect;
            try { new AgentWindowsService().Poll(); }
            finally { Logger.LogWritten -= collect; }
            return lines;
        }

        [Fact]
        public void PollRunsPendingCommandsAndReportsTheirResults()
        {
            using (var server = new ApiServer())
            {
                string id = new ApiClient(server.Url).Register("pc", "Acme Dental", "Front Desk");
                TestHost.SaveConfig(server.Url, id);
                server.Post($"/api/agents/{id}/commands", "{\"command\": \"echo hello\"}");
                server.Post($"/api/agents/{id}/commands", "{\"command\": \"echo broken >&2 && exit 3\"}");

                var log = PollAndCollectLog();

                var results = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(
                    server.Get($"/api/agents/{id}/results"));
                Assert.Equal(2, results.Count);
                Assert.Equal(0, results[0]["exitCode"]);
                Assert.Equal("hello", ((string)results[0]["output"]).Trim());
                Assert.Equal(3, results[1]["exitCode"]);
                Assert.Equal("broken", ((string)results[1]["output"]).Trim());
                Assert.Contains(log, l => l.Contains("[Warning]") && l.Contains("exited with code 3"));
                // Each command is handed out once, so the next poll runs nothing.
                Assert.Empty(PollAndCollectLog());
            }
        }

        [Fact]
        public void UnregisteredAgentRunsNothingAndSaysSo()
        {
            TestHost.ClearConfig();
            var log = PollAndCollectLog();
            Assert.Single(log);
            Assert.Contains("[Warning] Agent is not registered", log[0]);
        }

        [Fact]
        public void FailedPollIsLoggedAsAnError()
        {
            TestHost.SaveConfig("http://127.0.0.1:" + TestHost.FreePort(), "id-4711");
            var log = PollAndCollectLog();
            Assert.Single(log);
            Assert.Contains("[Error] Poll failed: ", log[0]);
        }
    }
}
