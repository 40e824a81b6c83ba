using System.IO;
using Xunit;

namespace Tests
{
    public class SPVSExtensionTests
    {
        [Fact]
        public void StartTimerJobsStartsTheRelatedJobsByNameOrTitleAndThenFindsThemRunning()
        {
            using (var workspace = new Workspace())
            {
                string output = workspace.Run("SPVSExtension", "menu", "Start timer jobs");
                Assert.Contains("Verbose: Restarting timer job: job-immediate-alerts", output);
                Assert.Contains("Verbose: Restarting timer job: Workflow", output);
                Assert.Equal(2, Workspace.Count(output, "Verbose: Job started"));
                Assert.Equal(2, workspace.RunningJobs);

                output = workspace.Run("SPVSExtension", "step", "FenveVo.RestartTimerJobs");
                Assert.Equal(2, Workspace.Count(output, "Verbose: Job is already running, cannot be started"));
                Assert.Equal(2, workspace.RunningJobs);
            }
        }

        [Fact]
        public void StartTimerJobsReportsAJobThatTheFarmDoesNotHave()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run("SPVSExtension", "properties", "Related timer jobs=no-such-job");
                string output = workspace.Run("SPVSExtension", "step", "FenveVo.RestartTimerJobs");
                Assert.Contains("Verbose: Job not found", output);
                Assert.Equal(0, workspace.RunningJobs);
            }
        }

        [Fact]
        public void PropertiesAreShownThroughTheirConvertersAndReadBackInALaterRun()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run("SPVSExtension", "properties", "Related timer jobs= job-a ,job-b", @"IE cache file pattern=\.js$",
                    "IE cache file list=a.js", "IE cache delete rule=All from current site");

                string output = workspace.Run("SPVSExtension", "properties");
                Assert.Contains("Related timer jobs: job-a, job-b", output);
                Assert.Contains(@"IE cache file pattern: \.js$", output);
                Assert.Contains("IE cache file list: a.js", output);
                Assert.Contains("IE cache delete rule: All from current site", output);
                Assert.Contains("<IECacheDeleteRule>AllFromCurrentSite</IECacheDeleteRule>", File.ReadAllText(workspace.ProjectFile));
            }
        }
    }
}
