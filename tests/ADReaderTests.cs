/*
 * Exercises the ADReader program end to end by invoking its assembly entry point with argument
 * arrays, then checking the captured console text and the list file written in the working folder.
 * The constructor creates a fresh random temporary folder and makes it the current directory.
 * Dispose restores console output and the directory, then deletes the folder with everything the
 * program wrote. Run swaps Console.Out for a StringWriter around each call, and ListFile reads the
 * result back line by line. The switch tests pass /simulate, while the directory tests run without
 * it.
 */
using System;
using System.IO;
using Xunit;

namespace ADReaderTests
{
    /// <summary>
    /// Runs ADReader.exe through its entry point with the console captured and the current folder
    /// a fresh temporary folder. The tests share both, so they stay in this one class and never run
    /// in parallel. The directory tests need the stand-in from stubs/start-directory.sh.
    /// </summary>
    public class ADReaderTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the directory from
        /// before the switch to the temporary folder.
        /// </summary>
        private readonly string _oldDirectory = Environment.CurrentDirectory;
        private readonly TextWriter _oldOut = Console.Out;
        /// <summary>
        /// A new random name per test instance keeps each test's files apart, which checks like
        /// Assert.Empty on the folder depend on.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ADReaderTests()
        {
            Directory.CreateDirectory(this._dir);
            Environment.CurrentDirectory = this._dir;
        }

        public void Dispose()
        {
            // If Run threw before resetting output, this stops later tests from writing into that
            // test's StringWriter.
            Console.SetOut(this._oldOut);
            // The directory is switched back before the delete because the process's current
            // directory cannot be removed on Windows.
            Environment.CurrentDirectory = this._oldDirectory;
            Directory.Delete(this._dir, true);
        }

        private string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Main is static, so the target is null, and the args array is wrapped in an object[]
            // because Invoke expects one element per parameter of Main.
            typeof(ADReader.ADReader).Assembly.EntryPoint.Invoke(null, new object[] { args });
            // An exception from Invoke skips this line, which leaves the restore to Dispose.
            Console.SetOut(this._oldOut);
            return output.ToString();
        }

        private string[] ListFile(string name = "admaillist.csv")
        {
            return File.ReadAllLines(Path.Combine(this._dir, name));
        }

        #region switches
        [Fact]
        public void HelpSwitchesPrintUsageAndWriteNoFile()
        {
            // Every help form is combined with /simulate, and the folder must stay empty after
            // each one, so help has to end the run before any write.
            foreach (string arg in new[] { "?", "/?", "/h", "/HELP" })
            {
                string output = this.Run("/simulate", arg);
                Assert.StartsWith("Usage:", output);
                Assert.Contains("/key=[property]", output);
                Assert.DoesNotContain("entries written", output);
                Assert.Empty(Directory.GetFiles(this._dir));
            }
        }

        [Fact]
        public void SimulateStripsPrefixesSkipsX400AndDropsDuplicates()
        {
            string output = this.Run("/simulate");
            Assert.Equal(new[] { "test_1@test.test", "test_2@test.test", "test_3@test.test" }, this.ListFile());
            Assert.Contains("entries written: 3", output);
        }

        [Fact]
        public void DebugTracesEveryValue()
        {
            string output = this.Run("/simulate", "/debug");
            Assert.StartsWith("starting process..", output);
            // Debug lines show the raw value, then "=>", then the value that will be stored.
            Assert.Contains(" check: smtp:test_2@test.test => test_2@test.test", output);
            Assert.Contains("skipping duplicated value", output);
            Assert.Contains("skipping X400: - value", output);
            Assert.EndsWith("done." + Environment.NewLine, output);
        }

        [Fact]
        public void OtherKeyStoresValuesVerbatim()
        {
            this.Run("/simulate", "/key=mail");
            // The table's duplicate check ignores case, so "SMTP:test_3" is dropped after "smtp:test_3".
            Assert.Equal(new[] { "test_1@test.test", "smtp:test_2@test.test", "smtp:test_3@test.test", "X400:blabla /cn:whatsoever" }, this.ListFile());
        }

        [Fact]
        public void MissingPathPrintsTheErrorAndWritesNothing()
        {
            // The folder is under the test's own directory but is never created.
            string output = this.Run("/simulate", "/path=" + Path.Combine(this._dir, "missing"));
            Assert.Contains("DirectoryNotFoundException", output);
            Assert.Contains("entries written: 0", output);
        }

        [Fact]
        public void LibraryCallAppendsDelimiterAndOverwritesOnSecondWrite()
        {
            ADReader.ADReader reader = new ADReader.ADReader("proxyaddresses", "(proxyaddresses=*)", "list.txt", this._dir, ";");
            reader.Simulate = true;
            reader.WriteFile();
            // The second write must replace the file, so three lines are expected rather than six.
            reader.WriteFile();
            // The ";" passed to the constructor ends up at the end of each written line.
            Assert.Equal(new[] { "test_1@test.test;", "test_2@test.test;", "test_3@test.test;" }, this.ListFile("list.txt"));
        }
        #endregion

        #region directory
        [Fact]
        public void DefaultRunExportsTheDirectoryAddresses()
        {
            string output = this.Run();
            Assert.Equal(new[] { "alice@example.com", "alice.example@example.com", "bob@example.com" }, this.ListFile());
            Assert.Contains("entries written: 3", output);
        }

        [Fact]
        public void KeyFilterPathAndFileSwitchesAreUsed()
        {
            // FullName gives an absolute path for /path, while ListFile below joins the relative
            // "out" path to the test folder.
            string folder = Directory.CreateDirectory(Path.Combine(this._dir, "out")).FullName;
            this.Run("/key=mail", "/filter=(mail=*)", "/path=" + folder, "/file=mail.txt");
            Assert.Equal(new[] { "alice@example.com", "bob@example.com", "carol@example.com" }, this.ListFile(Path.Combine("out", "mail.txt")));
        }

        [Fact]
        public void FilterMatchingNothingWritesNoFile()
        {
            // No entry matches this filter, so no file may appear.
            string output = this.Run("/filter=(mail=nobody@example.com)");
            Assert.Contains("no entries found", output);
            Assert.Contains("entries written: 0", output);
            Assert.Empty(Directory.GetFiles(this._dir));
        }

        [Fact]
        public void MalformedFilterPrintsTheError()
        {
            string output = this.Run("/filter=((");
            // Only the word "Exception" is checked, not a particular exception type.
            Assert.Contains("Exception", output);
            Assert.Contains("no entries found", output);
        }
        #endregion
    }
}
