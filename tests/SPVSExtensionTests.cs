/*
 * Drives the SPVSExtension commands through Workspace runs of menu items, FenveVo steps and
 * property settings, and checks the Verbose and Action lines they print. The tests cover timer
 * jobs, debugger attachment, worker recycling and the timer service. They also fill the IE cache
 * with the URLs below and check which ones ClearIECache deletes. That outcome depends on the file
 * list, the file pattern and the delete rule, each set as a property in one run and used in the
 * next.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SPVSExtensionTests
    {
        // The second is longer than the first, so the cache's enumeration has to grow its buffer.
        private const string SiteScript = "http://localhost/sites/dev/app.js";
        private const string SiteStyle = "http://localhost/sites/dev/Style_Library/en-us/Themable/site.css";
        /// <summary>
        /// The page matches neither the file list nor the .css pattern used below, so only the
        /// delete rule can remove it.
        /// </summary>
        private const string SitePage = "http://localhost/sites/dev/default.aspx";
        /// <summary>
        /// Ends in app.js like SiteScript but has another port and path, so it counts as another
        /// site and stays unless the rule ignores the site.
        /// </summary>
        private const string OtherSiteScript = "http://localhost:2013/_layouts/15/app.js";
        /// <summary>
        /// Not a URI; it stays in the cache even when the list names APP.js.
        /// </summary>
        private const string NotAUri = "app.js";

        [Fact]
        public void StartTimerJobsStartsTheRelatedJobsByNameOrTitleAndThenFindsThemRunning()
        {
            using (var workspace = new Workspace())
            {
                // No properties are set, so the two jobs started come from the defaults: one line
                // names job-immediate-alerts and the other Workflow.
                string output = workspace.Run("SPVSExtension", "menu", "Start timer jobs");
                Assert.Contains("Verbose: Restarting timer job: job-immediate-alerts", output);
                Assert.Contains("Verbose: Restarting timer job: Workflow", output);
                Assert.Equal(2, Workspace.Count(output, "Verbose: Job started"));
                Assert.Equal(2, workspace.RunningJobs);

                // Run again as a step, the command finds both jobs already running, says so twice
                // and starts nothing more.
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
                // A job name the farm lacks prints Job not found and leaves no job running.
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
                // The spaces around job-a and ,job-b are dropped, and the later run shows the
                // names joined by a comma and a space.
                workspace.Run("SPVSExtension", "properties", "Related timer jobs= job-a ,job-b", @"IE cache file pattern=\.js$",
                    "IE cache file list=a.js", "IE cache delete rule=All from current site");

                string output = workspace.Run("SPVSExtension", "properties");
                Assert.Contains("Related timer jobs: job-a, job-b", output);
                Assert.Contains(@"IE cache file pattern: \.js$", output);
                Assert.Contains("IE cache file list: a.js", output);
                Assert.Contains("IE cache delete rule: All from current site", output);
                // The rule is shown by its display text but stored in the project file as
                // AllFromCurrentSite.
                Assert.Contains("<IECacheDeleteRule>AllFromCurrentSite</IECacheDeleteRule>", File.ReadAllText(workspace.ProjectFile));
            }
        }

        [Fact]
        public void AttachToW3wpAttachesTheWorkerProcessOfTheSitesApplicationPool()
        {
            using (var workspace = new Workspace())
            {
                // The worker with no command line and the Central Administration worker both run,
                // yet the ID stays 0 and the attach fails, so neither is taken for the SharePoint
                // - 80 worker.
                Workspace.StartWorkerProcessWithoutCommandLine();
                Workspace.StartWorkerProcess("SharePoint Central Administration v4");
                string output = workspace.Run("SPVSExtension", "menu", "Attach debugger to W3WP");
                Assert.Contains("Action: Application pool name: SharePoint - 80", output);
                Assert.Contains("Action: Application pool process ID: 0", output);
                Assert.Contains("Action: Failed to attach to W3WP process", output);

                int id = Workspace.StartWorkerProcess("SharePoint - 80");
                output = workspace.Run("SPVSExtension", "menu", "Attach debugger to W3WP");
                Assert.Contains($"Action: Application pool process ID: {id}", output);
                Assert.Contains($"Debugger: attached to {Workspace.InBin("w3wp.exe")} (ID {id})", output);
                Assert.Contains("Action: Debugger attached to W3WP process", output);
            }
        }

        [Fact]
        public void AttachToOwsTimerAndVsspHost4AttachTheirProcessesAndReportOnesNotRunning()
        {
            using (var workspace = new Workspace())
            {
                int owsTimer = Workspace.Start(Workspace.InBin("OWSTIMER.EXE"));
                int vsspHost = Workspace.Start(Workspace.InBin("vssphost4.exe"));
                string output = workspace.Run("SPVSExtension", "menu", "Attach debugger to OWSTIMER")
                    + workspace.Run("SPVSExtension", "menu", "Attach debugger to VSSPHOST4")
                    + workspace.Run("SPVSExtension", "step", "FenveVo.AttachToVsspHost4");
                Assert.Contains($"Debugger: attached to {Workspace.InBin("OWSTIMER.EXE")} (ID {owsTimer})", output);
                Assert.Contains("Verbose: Debugger attached to owstimer.exe process", output);
                Assert.Equal(2, Workspace.Count(output, $"Debugger: attached to {Workspace.InBin("vssphost4.exe")} (ID {vsspHost})"));
                Assert.Equal(2, Workspace.Count(output, "Verbose: Debugger attached to vssphost4.exe process"));

                // After the placeholders end, the eleven-character process is not taken for
                // owstimer.exe: a failure line is printed and nothing is attached.
                Workspace.EndPlaceholders();
                Workspace.StartElevenCharacterProcess();
                output = workspace.Run("SPVSExtension", "menu", "Attach debugger to OWSTIMER");
                Assert.Contains("Verbose: Failed to attach to owstimer.exe process", output);
                Assert.DoesNotContain("Debugger: attached", output);
            }
        }

        [Fact]
        public void RecycleW3wpReplacesTheWorkerProcessOfTheSitesApplicationPool()
        {
            using (var workspace = new Workspace())
            {
                int centralAdministration = Workspace.StartWorkerProcess("SharePoint Central Administration v4");
                int site = Workspace.StartWorkerProcess("SharePoint - 80");
                // Only the site's worker is recycled. After waiting for two workers again, Central
                // Administration keeps its ID and the site's old ID is gone.
                Assert.Contains("Verbose: IIS application pool recycled", workspace.Run("SPVSExtension", "menu", "Recycle W3WP"));

                Workspace.Await(() => Workspace.Running("w3wp.exe").Length == 2);
                int[] workers = Workspace.Running("w3wp.exe");
                Assert.Equal(2, workers.Length);
                Assert.Contains(centralAdministration, workers);
                Assert.DoesNotContain(site, workers);
            }
        }

        [Fact]
        public void RestartOwsTimerRestartsTheTimerService()
        {
            using (var workspace = new Workspace())
            {
                // The timer is started here, so the menu restart must end this process and leave a
                // new one, and the step must then replace that one too.
                int before = Workspace.Start(Workspace.InBin("OWSTIMER.EXE"));
                Assert.Contains("Action: OWSTIMER service restarted", workspace.Run("SPVSExtension", "menu", "Restart OWSTIMER"));
                int after = Workspace.Running("OWSTIMER.EXE").Single();
                Assert.NotEqual(before, after);

                Assert.Contains("Action: OWSTIMER service restarted", workspace.Run("SPVSExtension", "step", "FenveVo.RestartOwsTimer"));
                Assert.NotEqual(after, Workspace.Running("OWSTIMER.EXE").Single());
            }
        }

        [Fact]
        public void ClearIECacheDeletesTheSitesFilesThatThePropertiesSelectAndKeepsTheRest()
        {
            using (var workspace = new Workspace())
            {
                workspace.Cache(NotAUri, SiteScript, SiteStyle, SitePage, OtherSiteScript);
                // With the properties at their defaults, no file is deleted and all five URLs
                // stay.
                Assert.Contains("Verbose: Number of files deleted from IE cache: 0", workspace.Run("SPVSExtension", "step", "FenveVo.ClearIECache"));
                Assert.Equal(5, workspace.CachedUrls().Length);

                // APP.js still selects SiteScript although its case differs, and the .css pattern
                // selects SiteStyle. OtherSiteScript also ends in app.js but is on another site
                // and stays, as does NotAUri. That gives 2 deletions and three survivors in their
                // cached order.
                workspace.Run("SPVSExtension", "properties", "IE cache file list=APP.js", @"IE cache file pattern=\.css$");
                string output = workspace.Run("SPVSExtension", "step", "FenveVo.ClearIECache");
                Assert.Contains($"Verbose: Deleting file from IE cache: '{SiteScript}'", output);
                Assert.Contains($"Verbose: Deleting file from IE cache: '{SiteStyle}'", output);
                Assert.Contains("Verbose: Number of files deleted from IE cache: 2", output);
                Assert.Equal(new[] { NotAUri, SitePage, OtherSiteScript }, workspace.CachedUrls());
            }
        }

        [Theory]
        [InlineData("All from current site", OtherSiteScript)]
        [InlineData("No site specific", SitePage)]
        public void ClearIECacheFollowsTheDeleteRuleAgainstTheSiteUrl(string rule, string kept)
        {
            using (var workspace = new Workspace())
            {
                // Under All from current site, the three dev URLs go, the page included though
                // neither the list nor the pattern selects it, and OtherSiteScript stays. Under No
                // site specific, app.js and .css match on any site, so OtherSiteScript goes with
                // SiteScript and SiteStyle and only SitePage stays. Both rules delete 3.
                workspace.Cache(SiteScript, SiteStyle, SitePage, OtherSiteScript);
                workspace.Run("SPVSExtension", "properties", "IE cache file list=app.js", @"IE cache file pattern=\.css$", $"IE cache delete rule={rule}");
                Assert.Contains("Verbose: Number of files deleted from IE cache: 3", workspace.Run("SPVSExtension", "step", "FenveVo.ClearIECache"));
                Assert.Equal(new[] { kept }, workspace.CachedUrls());
            }
        }
    }
}
