using System.IO;
using Xunit;

namespace FenriVan.Tests
{
    /// <summary>A user's build of a solution whose folder holds the given scripts, through the stand-in Visual Studio.</summary>
    public class BuildEventsTests
    {
        static string Build(params (string File, string Script)[] scripts)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "Some.sln"), "");
            foreach (var (file, script) in scripts)
                File.WriteAllText(Path.Combine(folder, file), script);

            string buildPane = null;
            // Build runs on its own thread because Program.Build sets its own synchronization
            // context as that thread's UI context, which would otherwise replace the test
            // runner's.
            var uiThread = new System.Threading.Thread(() => buildPane = VisualStudio.Program.Build(Path.Combine(folder, "Some.sln")));
            uiThread.Start();
            uiThread.Join();
            return buildPane;
        }

        [Fact]
        public void PrebuildRunsWhenTheBuildBegins() =>
            Assert.Equal("_prebuild: first\r\n_prebuild: 2\r\n_postbuild: last\r\n",
                Build(("_postbuild.ps1", "'last'"), ("_prebuild.ps1", "'first'; 1 + 1")));

        [Fact]
        public void PostbuildRunsWhenTheBuildIsDone() =>
            Assert.Equal("_postbuild: done\r\n", Build(("_postbuild.ps1", "'done'")));

        [Fact]
        public void ErrorsAreWrittenUnderTheScriptFileName() =>
            Assert.Equal("_prebuild: out\r\n_prebuild.ps1: it broke\r\n",
                Build(("_prebuild.ps1", "'out'; Write-Error 'it broke'")));

        [Fact]
        public void NoScriptsRunsNothing() => Assert.Equal("", Build());
    }
}
