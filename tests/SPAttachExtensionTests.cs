using Xunit;

namespace Tests
{
    public class SPAttachExtensionTests
    {
        [Fact]
        public void StartTimerJobsStartsARelatedJobFoundByItsName()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run("SPAttachExtension", "properties", "Related timer jobs=job-workflow");
                string output = workspace.Run("SPAttachExtension", "menu", "Start timer jobs");
                Assert.Contains("Status: Restarting timer job: job-workflow", output);
                Assert.Contains("Status: Job started", output);
                Assert.Equal(1, workspace.RunningJobs);

                workspace.Run("SPAttachExtension", "step", "Restart timer jobs");
                Assert.Equal(1, workspace.RunningJobs);
            }
        }

        [Fact]
        public void RelatedTimerJobsIsShownSetAndReadBackInALaterRun()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run("SPAttachExtension", "properties", "Related timer jobs=job-a, job-b");
                Assert.Contains("Related timer jobs: job-a, job-b", workspace.Run("SPAttachExtension", "properties"));
            }
        }
    }
}
