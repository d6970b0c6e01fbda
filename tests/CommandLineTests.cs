/*
 * xUnit checks for the command line reader, the extraction of the embedded installer, the payload
 * record's parser and the exit code of each failure kind. The extraction tests run Extractor on
 * PayloadStore's stream in a fresh temporary folder that is removed afterwards. The record tests
 * start from one valid JSON text and break a single field per case.
 */
using System;
using System.IO;
using Syrero.Setup.Engine;
using Syrero.Setup.Logic;
using Xunit;

namespace Syrero.Setup.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void SilentLineWithQuotedLogAndFolderWithSpaces()
        {
            // AfterProgram drops the quoted path and both spaces after it. Lowercase /s still
            // matches, the quotes around the log path vanish, and /D= keeps the space in its
            // folder.
            Options o = Args.Parse(Args.AfterProgram("\"C:\\Users\\ana\\Descărcări\\Syrero Cowork Setup.exe\"  /s /LOG=\"C:\\my logs\\r.txt\" /D=D:\\Programe\\Syrero Cowork"));
            Assert.Empty(o.Problems);
            Assert.True(o.Silent);
            Assert.Equal("C:\\my logs\\r.txt", o.LogFile);
            Assert.Equal("D:\\Programe\\Syrero Cowork", o.Folder);
        }

        [Fact]
        public void AfterProgramDropsABareProgramPath()
        {
            // Three spaces after a bare path are trimmed, and with no arguments nothing is left.
            Assert.Equal("/VERIFY", Args.AfterProgram("Setup.exe   /VERIFY"));
            Assert.Equal("", Args.AfterProgram("Setup.exe"));
        }

        [Fact]
        public void HelpAndAnUnknownOption()
        {
            Options o = Args.Parse("/? /bogus");
            Assert.True(o.Help);
            Assert.Single(o.Problems);
            Assert.Contains("/bogus", o.Problems[0]);
        }

        [Fact]
        public void DeveloperOptionsAndTheirProblems()
        {
            // --at keeps its value as text, comma included, while --scales splits 1,1.5 into two
            // numbers.
            Options o = Args.Parse("--render all --out \"C:\\out put\" --scales 1,1.5 --phase 0.35 --at 10,20 --no-launch");
            Assert.Empty(o.Problems);
            Assert.Equal("all", o.RenderWhat);
            Assert.Equal("C:\\out put", o.RenderOut);
            Assert.Equal(new[] { 1.0, 1.5 }, o.RenderScales);
            Assert.Equal(0.35, o.RenderPhase);
            Assert.Equal("10,20", o.At);
            Assert.True(o.NoLaunch);

            // Each line checks one problem: --render without --out, a valued option with nothing
            // after it, a scale of 0, and a value that is not a number.
            Assert.Contains("--out", Args.Parse("--render all").Problems[0]);
            Assert.Contains("--check", Args.Parse("--check").Problems[0]);
            Assert.Contains("0", Args.Parse("--render all --out x --scales 1,0").Problems[0]);
            Assert.Contains("abc", Args.Parse("--progress abc").Problems[0]);
        }

        [Fact]
        public void VerifyFindsTheEmbeddedInstallerIntact()
        {
            PayloadInfo info = PayloadStore.Info();
            Assert.False(PayloadStore.IsPlaceholder);
            ExtractResult r = Extract(info);
            Assert.True(r.Ok);
            Assert.Equal(info.Sha256, r.Sha256);
        }

        [Fact]
        public void VerifyReportsAMismatchAgainstAnotherHash()
        {
            PayloadInfo info = PayloadStore.Info();
            // Any other well-formed hash should make Extractor report a mismatch rather than
            // success.
            info.Sha256 = new string('0', 64);
            ExtractResult r = Extract(info);
            Assert.False(r.Ok);
            Assert.True(r.Mismatch);
        }

        private static ExtractResult Extract(PayloadInfo info)
        {
            // A fresh folder per call keeps runs apart. The finally block deletes it with its
            // contents even when Extractor throws.
            string folder = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                return Extractor.Run(PayloadStore.Open(), Path.Combine(folder, "installer.exe"), info, null);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private const string Hash = "2d9bf71587dd022e13bf98d3e480bf077eeb6567862b83affe7d715723ad94ff";
        /// <summary>
        /// A complete record with every required key but neither built nor installedBytes. Its
        /// bytes value of 5 passes the above-zero check.
        /// </summary>
        private const string Good = "{ \"name\": \"Syrero Cowork\", \"version\": \"0.2.0\", \"file\": \"s.exe\", \"bytes\": 5, \"sha256\": \"" + Hash
            + "\", \"exe\": \"Syrero Cowork.exe\", \"folderName\": \"Syrero Cowork\", \"registryKey\": \"k\" }";

        [Fact]
        public void RecordWithoutTheOptionalKeysReadsAsEmpty()
        {
            PayloadInfo p = PayloadInfo.Parse(Good);
            Assert.Equal("", p.Built);
            Assert.Equal(0, p.InstalledBytes);
        }

        /// <summary>
        /// The first row removes the sha256 pair with its trailing comma so the JSON stays valid.
        /// The second blanks name to a space, and the third sets bytes to 0.
        /// </summary>
        [Theory]
        [InlineData("\"sha256\": \"" + Hash + "\", ", "", "sha256")]
        [InlineData("\"name\": \"Syrero Cowork\"", "\"name\": \" \"", "name is empty")]
        [InlineData("\"bytes\": 5", "\"bytes\": 0", "bytes")]
        public void RecordThatIsNotValidThrows(string find, string with, string reason)
        {
            FormatException e = Assert.Throws<FormatException>(() => PayloadInfo.Parse(Good.Replace(find, with)));
            Assert.Contains(reason, e.Message);
        }

        [Fact]
        public void TextThatIsNoRecordThrows()
        {
            // The first text fails inside the serializer. The second parses to a null object and
            // fails the null check.
            Assert.Throws<FormatException>(() => PayloadInfo.Parse("not json"));
            Assert.Throws<FormatException>(() => PayloadInfo.Parse("null"));
        }

        [Fact]
        public void ExitCodeOfEachKind()
        {
            // The array is indexed by each kind's numeric value, so it has to follow FailureKind's
            // order and size.
            int[] codes = { 0, 10, 11, 12, 13, 14, 15, 16, 17 };
            foreach (FailureKind k in Enum.GetValues(typeof(FailureKind)))
            {
                Assert.Equal(codes[(int)k], ExitCodes.For(k));
            }
        }
    }
}
