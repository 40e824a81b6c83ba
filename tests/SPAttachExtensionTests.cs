/*
 * Exercises the SPAttachExtension commands end to end through a Workspace, with each test in its
 * own workspace that is disposed at the end. Properties are written by one Run and read by a later
 * one, and menu items and steps are run by their names. The checks read the printed status lines,
 * the project file and the processes Workspace reports as running. The tests start the worker,
 * timer and host processes themselves, so each one sets up the processes its command should find
 * or miss.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SPAttachExtensionTests
    {
        [Fact]
        public void StartTimerJobsStartsARelatedJobFoundByItsNameAndNoneMissingOrRunning()
        {
            using (var workspace = new Workspace())
            {
                // The job list is set in one Run and the menu command runs in a later one, so the
                // command sees the value only if it is kept between runs.
                workspace.Run("SPAttachExtension", "properties", "Related timer jobs=job-workflow");
                string output = workspace.Run("SPAttachExtension", "menu", "Start timer jobs");
                Assert.Contains("Status: Restarting timer job: job-workflow", output);
                Assert.Contains("Status: Job started", output);
                Assert.Equal(1, workspace.RunningJobs);

                // Immediate Alerts is added beside the already running job-workflow. The test
                // expects two Job not started lines and no start, so neither a running job nor one
                // this name does not find is started, and the count stays at one.
                workspace.Run("SPAttachExtension", "properties", "Related timer jobs=job-workflow, Immediate Alerts");
                output = workspace.Run("SPAttachExtension", "step", "Restart timer jobs");
                Assert.Equal(2, Workspace.Count(output, "Status: Job not started"));
                Assert.DoesNotContain("Status: Job started", output);
                Assert.Equal(1, workspace.RunningJobs);
            }
        }

        [Fact]
        public void RelatedTimerJobsIsSetReadBackInALaterRunAndCleared()
        {
            using (var workspace = new Workspace())
            {
                workspace.Run("SPAttachExtension", "properties", "Related timer jobs=job-a, job-b");
                Assert.Contains("Related timer jobs: job-a, job-b", workspace.Run("SPAttachExtension", "properties"));

                // An empty value clears the list: it is saved as an empty element, and a later
                // start prints no Restarting timer job line at all.
                workspace.Run("SPAttachExtension", "properties", "Related timer jobs=");
                Assert.Contains("<RelatedTimerJobs></RelatedTimerJobs>", File.ReadAllText(workspace.ProjectFile));
                Assert.DoesNotContain("Restarting timer job:", workspace.Run("SPAttachExtension", "menu", "Start timer jobs"));
            }
        }

        [Fact]
        public void AttachToW3wpAttachesTheWorkerProcessOfTheSitesApplicationPool()
        {
            using (var workspace = new Workspace())
            {
                // A worker with no command line gives process ID 0 and nothing is attached, so no
                // Debugger text appears.
                Workspace.StartWorkerProcessWithoutCommandLine();
                string output = workspace.Run("SPAttachExtension", "menu", "Attach debugger to W3WP");
                Assert.Contains("Status: Application pool process ID: 0", output);
                Assert.DoesNotContain("Debugger", output);

                // Only once a worker for SharePoint - 80 runs is its ID reported and the debugger
                // attached to the w3wp.exe path that InBin gives.
                int id = Workspace.StartWorkerProcess("SharePoint - 80");
                output = workspace.Run("SPAttachExtension", "menu", "Attach debugger to W3WP");
                Assert.Contains("Status: Application pool name: SharePoint - 80", output);
                Assert.Contains($"Status: Application pool process ID: {id}", output);
                Assert.Contains($"Debugger: attached to {Workspace.InBin("w3wp.exe")} (ID {id})", output);
                Assert.Contains("Status: Debugger attached to W3WP process", output);
            }
        }

        [Fact]
        public void AttachToOwsTimerAndVsspHost4AttachTheirProcessesAndNoOther()
        {
            using (var workspace = new Workspace())
            {
                int owsTimer = Workspace.Start(Workspace.InBin("OWSTIMER.EXE"));
                int vsspHost = Workspace.Start(Workspace.InBin("vssphost4.exe"));
                // OWSTIMER is attached through the menu and vssphost4 through a step, and both
                // outputs are joined before the checks.
                string output = workspace.Run("SPAttachExtension", "menu", "Attach debugger to OWSTIMER")
                    + workspace.Run("SPAttachExtension", "step", "Attach to vssphost4");
                Assert.Contains($"Debugger: attached to {Workspace.InBin("OWSTIMER.EXE")} (ID {owsTimer})", output);
                Assert.Contains("Status: Debugger attached to OWSTIMER process", output);
                Assert.Contains($"Debugger: attached to {Workspace.InBin("vssphost4.exe")} (ID {vsspHost})", output);
                Assert.Contains("Status: Debugger attached to vssphost4.exe process", output);

                // With the placeholders ended and only the process from
                // StartElevenCharacterProcess running, attaching to OWSTIMER must print no
                // Debugger text, so that process is not taken for the timer.
                Workspace.EndPlaceholders();
                Workspace.StartElevenCharacterProcess();
                Assert.DoesNotContain("Debugger", workspace.Run("SPAttachExtension", "menu", "Attach debugger to OWSTIMER"));
            }
        }

        [Fact]
        public void RecycleW3wpReplacesTheWorkerProcessOfTheSitesApplicationPool()
        {
            using (var workspace = new Workspace())
            {
                int before = Workspace.StartWorkerProcess("SharePoint - 80");
                Assert.Contains("Verbose: IIS application pool recycled", workspace.Run("SPAttachExtension", "menu", "Recycle W3WP"));
                // The new worker does not appear at once, so the test waits for exactly one
                // w3wp.exe before comparing its ID with the old one.
                Workspace.Await(() => Workspace.Running("w3wp.exe").Length == 1);
                Assert.NotEqual(before, Workspace.Running("w3wp.exe").Single());
            }
        }

        [Fact]
        public void RestartOwsTimerRestartsTheTimerService()
        {
            using (var workspace = new Workspace())
            {
                Assert.Contains("Status: OWSTIMER service restarted", workspace.Run("SPAttachExtension", "menu", "Restart OWSTIMER"));
                int started = Workspace.Running("OWSTIMER.EXE").Single();

                // Running the same restart as a step must replace the process the menu left
                // running, which shows as a new ID.
                Assert.Contains("Status: OWSTIMER service restarted", workspace.Run("SPAttachExtension", "step", "Restart OWSTIMER"));
                Assert.NotEqual(started, Workspace.Running("OWSTIMER.EXE").Single());
            }
        }
    }
}
