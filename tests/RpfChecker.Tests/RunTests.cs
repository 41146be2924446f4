/*
 * Runs the built checker as a separate process in throwaway folders and asserts on its console
 * lines and exit code. Runner makes a unique temp folder and starts the program there. WholeRun
 * builds a tree of loose resource files and ZIP archives, some nested, broken or corrupted, then
 * runs one full check over it; xUnit shares that single run with every WholeRunTests fact through
 * the class fixture. ShortRunTests start their own short runs. Expected lines are rebuilt from the
 * fixture's absolute paths, so they must match the printed text exactly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using Xunit;

namespace RpfChecker.Tests
{
    /// <summary>
    /// Runs the built RpfChecker.exe under mono, as the README starts it, in a folder of its own.
    /// </summary>
    public static class Runner
    {
        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so every run gets a fresh folder
            // and never sees another run's files.
            string dir = Path.Combine(Path.GetTempPath(), "rpfchecker-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Only standard output is captured; standard error goes to the test runner's own console
        /// and is never asserted on.
        /// </summary>
        public static (string[] lines, int exitCode) Run(string dir, string args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RpfChecker.exe");
            // The exe path is quoted so a base directory with spaces stays one argument; args is
            // passed as given, so callers do their own quoting.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Makes mono ignore case in paths and accept the backslashes the program puts in
            // paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // All output is read before WaitForExit; waiting first could block forever once
                // the pipe buffer fills.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Empty entries are removed, so the trailing newline leaves no blank last line and
                // blank output lines are never seen by the tests.
                return (output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries), process.ExitCode);
            }
        }
    }

    /// <summary>
    /// One whole run over a small tree, shared by the tests below: a whole run holds its console
    /// open two minutes before it exits.
    /// </summary>
    public class WholeRun
    {
        public string Data;
        public string[] Lines;
        public int ExitCode;

        /// <summary>
        /// The magic, then version and flags in the machine's byte order, which
        /// BitConverter.ToInt32 reads back the same way, then 64 zero bytes of body.
        /// </summary>
        static byte[] Resource(int version, uint flags = 0)
        {
            return Encoding.ASCII.GetBytes("RSC7").Concat(BitConverter.GetBytes(version)).Concat(BitConverter.GetBytes(flags)).Concat(new byte[64]).ToArray();
        }

        /// <summary>
        /// The archive is disposed before ToArray so its central directory is written; ToArray
        /// still works on the MemoryStream the archive closed.
        /// </summary>
        static byte[] Archive(params (string name, byte[] data)[] entries)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var entry in entries)
                    {
                        using (Stream s = zip.CreateEntry(entry.name).Open())
                        {
                            s.Write(entry.data, 0, entry.data.Length);
                        }
                    }
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Versions chosen so each rule has a failing and a passing case: .ytd must be 13, and a
        /// z-platform drawable or fragment with flags 1 needs a .zbvh beside it.
        /// </summary>
        public WholeRun()
        {
            string dir = Runner.NewFolder();
            Data = Path.Combine(dir, "data");
            string loose = Path.Combine(Data, "loose");
            string packs = Path.Combine(Data, "packs");
            Directory.CreateDirectory(loose);
            Directory.CreateDirectory(packs);
            File.WriteAllBytes(Path.Combine(loose, "old.ytd"), Resource(12));
            File.WriteAllBytes(Path.Combine(loose, "good.ytd"), Resource(13));
            File.WriteAllBytes(Path.Combine(loose, "skip.ytd"), Resource(12));
            File.WriteAllBytes(Path.Combine(loose, "car.zdr"), Resource(165, 1));
            File.WriteAllBytes(Path.Combine(loose, "ok.zdr"), Resource(165, 1));
            File.WriteAllBytes(Path.Combine(loose, "ok.zbvh"), Resource(1));
            File.WriteAllBytes(Path.Combine(loose, "dict.zdd"), Resource(165, 1));
            File.WriteAllBytes(Path.Combine(loose, "dict.zbvhd"), Resource(1));
            File.WriteAllBytes(Path.Combine(loose, "plain.ydr"), Resource(165, 1));
            File.WriteAllBytes(Path.Combine(loose, "lonely.zbvh"), Resource(1));
            // Nested under sub/ in main.rpf, so it is reached only by opening one archive from
            // inside another.
            byte[] inner = Archive(("bad.ytd", Resource(12)), ("deep.ydr", Resource(165)));
            File.WriteAllBytes(Path.Combine(packs, "main.rpf"), Archive(
                ("models/car.zdr", Resource(165, 1)), ("models/car.zbvh", Resource(1)),
                ("models/nobvh.zdr", Resource(165, 1)), ("root.ytd", Resource(12)), ("root2.ytd", Resource(11)),
                ("a.ydr", Resource(165)), ("sub/inner.rpf", inner)));
            // Not a ZIP at all, so loading it fails outright rather than partway.
            File.WriteAllBytes(Path.Combine(packs, "broken.rpf"), Encoding.ASCII.GetBytes("not an archive"));
            // The first entry's compressed data starts with an invalid deflate block.
            byte[] corrupt = Archive(("x.ytd", Resource(13)));
            // A ZIP local header is 30 fixed bytes, with the name length at offset 26 and the
            // extra-field length at 28, so this indexes the first data byte; for "x.ytd" (5 bytes)
            // and an extra field of E bytes it is 35 + E. 0xFF sets the final-block bit and the
            // reserved block type 11, which any inflater rejects.
            corrupt[30 + BitConverter.ToUInt16(corrupt, 26) + BitConverter.ToUInt16(corrupt, 28)] = 0xFF;
            File.WriteAllBytes(Path.Combine(packs, "corrupt.rpf"), corrupt);
            // Blank lines give empty patterns, which must drop nothing.
            File.WriteAllText(Path.Combine(dir, "ignore.txt"), "*skip*\n\n\n");

            (Lines, ExitCode) = Runner.Run(dir, "-all -sizes -grep *.ydr -ignore ignore.txt -num_threads 2 data");
        }

        /// <summary>
        /// Builds the absolute path the program is expected to print for a loose file.
        /// </summary>
        public string Loose(string name)
        {
            return Path.Combine(Data, "loose", name);
        }

        public string Pack(string name)
        {
            return Path.Combine(Data, "packs", name);
        }
    }

    public class WholeRunTests : IClassFixture<WholeRun>
    {
        private readonly WholeRun run;

        public WholeRunTests(WholeRun run)
        {
            this.run = run;
        }

        [Fact]
        public void LooseFilesAreCheckedAgainstTheExpectedVersion()
        {
            // The expected line ends with a space after the path; Contains on a string array needs
            // the whole line to match.
            Assert.Contains("Error: txd version 12 expected 13: " + run.Loose("old.ytd") + " ", run.Lines);
            Assert.DoesNotContain(run.Lines, l => l.Contains("good.ytd"));
        }

        [Fact]
        public void LooseGeometryNeedingABvhHasOne()
        {
            Assert.Contains("Error: No BVH for " + run.Loose("car.zdr"), run.Lines);
            // A companion beside it, .?bvhd for a drawdict, and platforms other than z and p pass.
            Assert.DoesNotContain(run.Lines, l => l.Contains("ok.zdr") || l.Contains("dict.zdd") || l.Contains("No BVH for " + run.Loose("plain.ydr")));
        }

        [Fact]
        public void LooseBvhHasAFragmentOrDrawable()
        {
            Assert.Contains("Error: BVH has no fragment or drawable " + run.Loose("lonely.zbvh"), run.Lines);
            Assert.DoesNotContain(run.Lines, l => l.Contains("ok.zbvh"));
        }

        [Fact]
        public void ArchiveEntriesAreChecked()
        {
            // In C# "\\" is one backslash: an entry at the archive root has an empty folder, so it
            // prints as (\root.ytd).
            Assert.Contains("Error: txd version 12 expected 13: " + run.Pack("main.rpf") + " (\\root.ytd)", run.Lines);
            // A BVH not in the archive is asked of the native library through the pack requests.
            Assert.Contains("Error: No BVH for " + run.Pack("main.rpf") + "(models\\nobvh.zdr)", run.Lines);
            // Companions in a folder of the archive are found.
            Assert.DoesNotContain(run.Lines, l => l.Contains("car.zdr)") || l.Contains("car.zbvh)"));
            Assert.Contains("Error: Failed to load RPF: " + run.Pack("broken.rpf"), run.Lines);
            Assert.Contains(run.Lines, l => l.StartsWith("Error: Error reading RPF: " + run.Pack("corrupt.rpf") + ": "));
        }

        [Fact]
        public void NestedArchivesAreCheckedOnAWorker()
        {
            // A nested archive is named as the outer path, " > ", then the inner file name, before
            // the entry.
            Assert.Contains("Error: txd version 12 expected 13: " + run.Pack("main.rpf") + " > inner.rpf (\\bad.ytd)", run.Lines);
        }

        [Fact]
        public void GrepFindsFilesAndEntries()
        {
            Assert.Contains("Found file matching pattern *.ydr " + run.Loose("plain.ydr"), run.Lines);
            Assert.Contains("Found file matching pattern *.ydr " + run.Pack("main.rpf") + " (\\a.ydr)", run.Lines);
            Assert.Contains("Found file matching pattern *.ydr " + run.Pack("main.rpf") + " > inner.rpf (\\deep.ydr)", run.Lines);
        }

        [Fact]
        public void IgnoredPathsAreDropped()
        {
            Assert.DoesNotContain(run.Lines, l => l.Contains("skip.ytd"));
        }

        [Fact]
        public void SizesTotalEachPassingEntryOnce()
        {
            // car.zdr, nobvh.zdr and a.ydr, and deep.ydr of the nested archive under its outer one.
            Assert.Contains("Found 4 drawable files in 1 packs", run.Lines);
            Assert.Contains("Found 1 bvh files in 1 packs", run.Lines);
        }

        [Fact]
        public void ThreadCountIsTaken()
        {
            Assert.Contains("Using 2 thread/s.", run.Lines);
        }

        [Fact]
        public void EveryLineIsLoggedAndTheLogHandedOn()
        {
            string log = run.Lines.Single(l => l.StartsWith("Logging to: ")).Substring("Logging to: ".Length);
            // Every line but the last must equal the log file, since the viewer line is printed
            // after the log is closed.
            Assert.Equal(run.Lines.Take(run.Lines.Length - 1), File.ReadAllLines(log));
            Assert.Equal("Log viewer: " + log, run.Lines.Last());
        }

        [Fact]
        public void ExitCodeCountsEveryErrorNestedOnesIncluded()
        {
            // Loose: old.ytd, car.zdr, lonely.zbvh; main.rpf: txd (root.ytd and root2.ytd count
            // once), drawable; inner.rpf: txd; corrupt.rpf.
            Assert.Equal(7, run.ExitCode);
        }
    }

    public class ShortRunTests
    {
        [Fact]
        public void HelpListsEveryOption()
        {
            var (lines, exitCode) = Runner.Run(Runner.NewFolder(), "-help");
            // Asking for help ends the run with exit code 1.
            Assert.Equal(1, exitCode);
            // Counts lines that start with a lowercase option name followed by spaces and a
            // capitalised description; 37 is the number of options the program lists.
            Assert.Equal(37, lines.Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, "^-[a-z_]+ +[A-Z]")));
            Assert.Contains(lines, l => l.StartsWith("-num_threads ") && l.EndsWith("Set the number of threads to use, 1 by default"));
            Assert.Contains(lines, l => l.StartsWith("example: RpfChecker -txd "));
        }

        [Fact]
        public void MissingIgnoreFileIsWarnedAndAnExceptionEndsTheRun()
        {
            // The target folder does not exist, so the search for archives throws after the
            // missing ignore file has only been warned about.
            var (lines, exitCode) = Runner.Run(Runner.NewFolder(), "-txd -ignore missing.txt nowhere");
            Assert.Contains("Warning: Could not find -ignore file: missing.txt", lines);
            Assert.Contains("Finding all RPFs in nowhere", lines);
            // DirectoryNotFoundException's HResult, 0x80070003, of which the process exit code keeps the low byte.
            Assert.Equal(3, exitCode);
        }
    }
}
