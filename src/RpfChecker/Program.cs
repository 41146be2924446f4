/*
 * Scans folders for RPF archives and loose resource files, validates them with the selected check
 * options, and exits with the number of errors found. Loose files are checked first on the main
 * thread. Each top-level archive is then scanned on the main thread by CheckRpf and CheckPack,
 * while nested archives found inside it are queued on checkQueue and extracted and scanned by
 * worker tasks. Workers never load packs themselves: RequestPack and RequestPackResource queue
 * names that the main thread services in ProcessPackRequests, which also unloads archives once
 * their PackFileHolder reference count reaches zero. fileCount grows as nested archives are found,
 * processed counts each finished file, and the main thread keeps servicing requests until the two
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;

using RSG.ManagedRage;
using RSG.Base.Logging;
using RSG.Base.Logging.Universal;
using RSG.Base.OS;
using RSG.Base.IO;

using RageBindings;

namespace RpfChecker
{
    class Program
    {
        /// <summary>
        /// Pack file names that worker threads are waiting for the main thread to load. The list is
        /// also its own lock, and an entry is removed once the main thread has tried to load it,
        /// which is what releases the waiting worker.
        /// </summary>
        public static System.Collections.Generic.List<string> pack_request = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Pending pack resource loads, each stored as the pack file name, a colon, then the
        /// resource name; guarded by locking the list itself.
        /// </summary>
        public static System.Collections.Generic.List<string> pack_resource_request = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Shares one opened Packfile between the scan of its entries and any worker actions
        /// extracting nested archives from it; the Packfile is disposed when the last reference is
        /// released.
        /// </summary>
        public class PackFileHolder
        {
            /// <summary>
            /// Starts with no references; both CheckRpf overloads set refCount to 1 in their object
            /// initializer, which is the scan's own reference.
            /// </summary>
            public PackFileHolder()
            {
                refCount = 0;
                mainCompleted = false;
            }

            // Thread-safe atomic Increment and Decrement
            public int IncRef() { return (System.Threading.Interlocked.Increment(ref refCount)); }
            /// <summary>
            /// Releases one reference and disposes the Packfile when the count falls to zero, so
            /// whichever of the scanning thread or the last nested extraction finishes later does
            /// the disposal. A top-level holder is also unloaded by ProcessPackRequests once it
            /// sees a zero count.
            /// </summary>
            public int DecRef() 
            {
                int refvalue = System.Threading.Interlocked.Decrement(ref refCount);
                if(refvalue == 0)
                {
                    pf.Dispose();
                }
                return (refvalue);
            }
            public String filename;
            public Packfile pf;
            /// <summary>
            /// Counts the scan in progress plus one per queued nested archive; ProcessPackRequests
            /// reads it to decide when to unload.
            /// </summary>
            public int refCount;
            /// <summary>
            /// Set under the holder's lock once CheckPack has gone through every entry.
            /// </summary>
            public bool mainCompleted;
            /// <summary>
            /// Paths of nested archives queued for extraction and not yet extracted; guarded by
            /// locking the holder.
            /// </summary>
            public System.Collections.Generic.List<string> extracted = new System.Collections.Generic.List<string>();

            // Parent filename if this rpf is inside one
            public System.String parent_filename = null;
        }
        /// <summary>
        /// Top-level holders still waiting to be unloaded; only the main thread adds or removes
        /// entries, in CheckRpf and ProcessPackRequests.
        /// </summary>
        private static System.Collections.Generic.List<PackFileHolder> processing = new List<PackFileHolder>();
        /// <summary>
        /// Total files to check: archives and loose files found on disk, plus one for each nested
        /// archive discovered during scanning.
        /// </summary>
        private static Int32 fileCount = 0;
        /// <summary>
        /// Files finished so far; when it equals fileCount the main thread stops servicing pack
        /// requests and shuts the workers down.
        /// </summary>
        private static Int32 processed = 0;
        /// <summary>
        /// Errors counted across loose files, archives and nested archives; becomes the exit code
        /// when no exception set one.
        /// </summary>
        private static Int32 totalErrors = 0;

        /// <summary>
        /// Number of worker tasks taking nested-archive actions from checkQueue.
        /// </summary>
        private static int maxThreads = 1;

        /// <summary>
        /// Optional name pattern from -grep; matching files on disk and archive entries are only
        /// logged, not checked.
        /// </summary>
        private static RSG.Base.IO.Wildcard grep = null;

        // Thread-safe queues to lock checking functions.
        private static BlockingCollection<Action> checkQueue = new BlockingCollection<Action>();

        /// <summary>
        /// Worker tasks, awaited after checkQueue is marked complete.
        /// </summary>
        private static List<Task> tasks = new List<Task>();

        internal static IUniversalLog Log = null;

        /// <summary>
        /// Managed thread id of the thread running RpfChecker. RequestPack and RequestPackResource
        /// compare against it to decide whether to load directly or queue the request.
        /// </summary>
        private static int mainthread_id = 0;

        /// <summary>
        /// Runs on process exit, including the Environment.Exit calls in the error handlers: shuts
        /// down logging and opens the universal log viewer on the application log file.
        /// </summary>
        static void OnProcessExit(object sender, EventArgs e)
        {
            RSG.Base.Logging.LogFactory.ApplicationShutdown();
            RSG.Base.Logging.LogFactory.ShowUniversalLogViewer(RSG.Base.Logging.LogFactory.ApplicationLogFilename);
        }

        /// <summary>
        /// Formats a byte count with a binary suffix and one decimal. place is the whole power of
        /// 1024, so 1536 gives place 1 and 1.5KB. Zero is handled separately because its logarithm
        /// is undefined. The largest ulong gives place 6, the last suffix, so the index stays in
        /// range.
        /// </summary>
        static string BytesToString(ulong byteCount)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB
            if (byteCount == 0)
                return "0" + suffix[0];
            int place = Convert.ToInt32(Math.Floor(Math.Log(byteCount, 1024)));
            // Rounding can reach 1024 within a place: 1048575 bytes gives place 1 and prints
            // 1024KB.
            double num = Math.Round(byteCount / Math.Pow(1024, place), 1);
            return num.ToString() + suffix[place];
        }


        /// <summary>
        /// Initialises the Rage libraries, runs the checker and returns its result as the exit
        /// code. An exception escaping the checker returns its HResult instead, and the DLL is shut
        /// down either way.
        /// </summary>
        static int Main(string[] args)
        {
            int ret = 0;

            try
            {
                RSG.ManagedRage.cRage.Init();
                Rage.InitDll();

                ret = RpfChecker(args);
            }
            catch (Exception e)
            {
                ret = e.HResult;
            }
            finally
            {
                Rage.ShutdownDll();
            }

            return ret;
        }

        /// <summary>
        /// Parses the command line, gathers the files, runs loose-file checks, then scans archives
        /// with worker support. Returns the error count, 1 when help is printed, or an exception's
        /// HResult.
        /// </summary>
        static int RpfChecker(string[] args)
        {
            int ret = 0;
            LogFactory.Initialize("Logs", true);
            Log = LogFactory.CreateUniversalLog("RPFChecker");
            LogFactory.CreateApplicationConsoleLogTarget();
            // Registered before any work, so the log is shut down and shown however the process
            // ends.
            AppDomain.CurrentDomain.ProcessExit += new System.EventHandler(OnProcessExit);

            // Each CheckOption pairs a switch with a wildcard for file names and a resource
            // version from RageBindings. These are the options that -all selects; the remaining
            // LongOptions control the run.
            LongOption[] long_options = new LongOption[] {

                new LongOption("help"    , LongOption.ArgType.None      , "Prints help message"),
                new CheckGeometryOption("drawable", LongOption.ArgType.None, "Check drawables", "*.?dr", RageBindings.RageResource.Versions.GetDrawable()),
                new CheckGeometryOption("fragment", LongOption.ArgType.None, "Check fragments", "*.?ft", RageBindings.RageResource.Versions.GetFragment()),
                new CheckGeometryOption("drawdict", LongOption.ArgType.None, "Check drawdicts", "*.?dd", RageBindings.RageResource.Versions.GetDrawdict()),    
                new CheckBVHOption("bvh", LongOption.ArgType.None, "Check bvhs", "*.?bvh", RageBindings.RageResource.Versions.GetBVH()),   
                new CheckOption("txd", LongOption.ArgType.None, "Check txds", "*.?td", RageBindings.RageResource.Versions.GetTxd()),
                new CheckOption("anim", LongOption.ArgType.None, "Check anims", "*.?cd", RageBindings.RageResource.Versions.GetAnim()),
                new CheckOption("bound", LongOption.ArgType.None, "Check bounds", "*.?bn", RageBindings.RageResource.Versions.GetBound()),
                new CheckOption("boundsdictionary", LongOption.ArgType.None, "Check boundsdictionarys", "*.?bd", RageBindings.RageResource.Versions.GetBoundsdictionary()),
                new CheckOption("blendshape", LongOption.ArgType.None, "Check blendshapes", "*.?bs", RageBindings.RageResource.Versions.GetBlendshape()),
                new CheckOption("cloth", LongOption.ArgType.None, "Check cloths", "*.?ld", RageBindings.RageResource.Versions.GetCloth()),
                new CheckOption("pmdictionary", LongOption.ArgType.None, "Check pmdictionarys", "*.?pm", RageBindings.RageResource.Versions.GetPmdictionary()),
                new CheckOption("expressionsdictionary", LongOption.ArgType.None, "Check expressionsdictionarys", "*.?ed", RageBindings.RageResource.Versions.GetExpressionsdictionary()),
                new CheckOption("fxlist", LongOption.ArgType.None, "Check fxlists", "*.?pt", RageBindings.RageResource.Versions.GetFxlist()),
                new CheckOption("meta", LongOption.ArgType.None, "Check metas", "*.?mt", RageBindings.RageResource.Versions.GetMeta()),
                new CheckOption("mapdata", LongOption.ArgType.None, "Check mapdatas", "*.?map", RageBindings.RageResource.Versions.GetMapdata()),
                new CheckOption("maptypes", LongOption.ArgType.None, "Check maptypess", "*.?typ", RageBindings.RageResource.Versions.GetMaptypes()),
                new CheckOption("network_def", LongOption.ArgType.None, "Check network_defs", "*.?rf", RageBindings.RageResource.Versions.GetNetwork_def()),
                new CheckOption("posematcher", LongOption.ArgType.None, "Check posematchers", "*.?pdb", RageBindings.RageResource.Versions.GetPosematcher()),
                new CheckOption("navmesh", LongOption.ArgType.None, "Check navmeshs", "*.?nv", RageBindings.RageResource.Versions.GetNavmesh()),
                new CheckOption("navnodes", LongOption.ArgType.None, "Check navnodess", "*.?hn", RageBindings.RageResource.Versions.GetNavnodes()),
                new CheckOption("script", LongOption.ArgType.None, "Check scripts", "*.?sc", RageBindings.RageResource.Versions.GetScript()),
                new CheckOption("audmesh", LongOption.ArgType.None, "Check audmeshs", "*.?am", RageBindings.RageResource.Versions.GetAudmesh()),
                new CheckOption("placements", LongOption.ArgType.None, "Check placementss", "*.?pl", RageBindings.RageResource.Versions.GetPlacements()),
                new CheckOption("paths", LongOption.ArgType.None, "Check pathss", "*.?nd", RageBindings.RageResource.Versions.GetPaths()),
                new CheckOption("vehiclerecording", LongOption.ArgType.None, "Check vehiclerecordings", "*.?vr", RageBindings.RageResource.Versions.GetVehiclerecording()),
                new CheckOption("waypointrecording", LongOption.ArgType.None, "Check waypointrecordings", "*.?wr", RageBindings.RageResource.Versions.GetWaypointrecording()),
                new CheckOption("manifest", LongOption.ArgType.None, "Check manifests", "*.?mf", RageBindings.RageResource.Versions.GetManifest()),
                new CheckOption("heightmesh", LongOption.ArgType.None, "Check heightmeshs", "*.?nh", RageBindings.RageResource.Versions.GetHeightmesh()),
                new CheckOption("framefilterdictionary", LongOption.ArgType.None, "Check framefilterdictionarys", "*.?fd", RageBindings.RageResource.Versions.GetFramefilterdictionary()),
                new CheckOption("text_database", LongOption.ArgType.None, "Check text_databases", "*.?ldb", RageBindings.RageResource.Versions.GetText_database()),
                new LongOption("all", LongOption.ArgType.None, "Check all files"),
                new LongOption("ignore", LongOption.ArgType.Required, "All the files that should be ignored, pass a .txt."),
                new LongOption("grep", LongOption.ArgType.Required, "Finds files matching a pattern."),
                new LongOption("sizes", LongOption.ArgType.None, "Colates sizes for given check options per rpf"),
                new LongOption("all_threads", LongOption.ArgType.None, "Use all available threads"),
                new LongOption("num_threads", LongOption.ArgType.Required, "Set the number of threads to use, 1 by default"),
            };

            LogFactory.ApplicationLog.Message("Running RpfChecker");
            string commandLine = "Supplied args: " + string.Join(" ", args);
            LogFactory.ApplicationLog.Message(commandLine);
            LogFactory.ApplicationLog.Message("Logging to: {0}", Path.GetFullPath(LogFactory.ApplicationLogFilename));
            // Underlines the header with '=' to the length of the command line message.
            LogFactory.ApplicationLog.Message("".PadRight(commandLine.Length, '='));

            Getopt options = new Getopt(args, long_options, true);
            // Help is printed when asked for or when no switches are given; paths alone are
            // trailing options, not switches, so they still show help.
            if (true == options.HasOption("help") || 0 == options.Options.Count)
            {
                LogFactory.ApplicationLog.Message("printing help message:");
                LogFactory.ApplicationLog.Message("===================================");
                // Pads every option name to the longest one plus four so the descriptions line up.
                int width = 0;
                foreach (LongOption opt in long_options)
                {
                    if (opt.Longopt.Length > width)
                        width = opt.Longopt.Length;
                }

                foreach (LongOption opt in long_options)
                {
                    LogFactory.ApplicationLog.Message("-{0} {1}", opt.Longopt.PadRight(width + 4), opt.Description);
                }

                LogFactory.ApplicationLog.Message("===================================");
                LogFactory.ApplicationLog.Message("example: RpfChecker -txd x:\\gta5\\build\\ x:\\gta5\\titleupdate\\");

                return 1;
            }

            string[] ignores = null;

            if (options.HasOption("ignore"))
            {
                string ignore_file = options["ignore"] as string;
                if ((null != ignore_file) && (File.Exists(ignore_file)))
                {
                    // Split with no separators breaks the file on whitespace, so patterns may be
                    // one per line or space separated; each token becomes a Wildcard below.
                    ignores = File.ReadAllText(ignore_file).Split();
                }
                else
                {
                    // A missing ignore file only warns; the run continues with nothing ignored.
                    LogFactory.ApplicationLog.Warning("Could not find -ignore file: {0}", ignore_file);
                }
            }

            if (options.HasOption("grep"))
            {
                grep = new Wildcard(options["grep"] as string);
            }

            if (options.HasOption("sizes"))
            {
                // Static flag on CheckOption; the size report near the end reads each option's
                // rpfsizes table.
                CheckOption.storesizes = true;
            }

            if (options.HasOption("all_threads"))
            {
                // One core is left free, presumably for the main thread, which services pack
                // requests, but at least one worker is kept for nested archives.
                maxThreads = Math.Max(1, System.Environment.ProcessorCount - 1);
            }
            else if (options.HasOption("num_threads"))
            {
                int threads = 1;
                // An unparsable value leaves maxThreads at its default of 1.
                if (Int32.TryParse(options["num_threads"] as string, out threads))
                {
                    maxThreads = threads;
                }
            }

            LogFactory.ApplicationLog.Message("Using " + maxThreads + " thread/s.");

            if (0 == ret)
            {
                // We want to know which is the UI thread so we can do the
                // processing queue. It's a problem with rage and it's LINQ.
                mainthread_id = Thread.CurrentThread.ManagedThreadId;

                Stopwatch watch = new Stopwatch();
                watch.Start();
                // Saved because CheckPack overwrites the console title with progress, and restored
                // at the end.
                string original_title = Console.Title;

                List<string> files = new List<string>();

                List<string> greps = new List<string>();
                // Selects the CheckOption switches given on the command line, or every one of them
                // when -all is present.
                List<CheckOption> checkOpts = long_options.OfType<CheckOption>().Where(a => a is CheckOption && (options.HasOption(a.Longopt) || options.HasOption("all"))).ToList();

                // loop through supplied paths, adding rpfs.
                foreach (string path in options.TrailingOptions)
                {
                    LogFactory.ApplicationLog.Message("Finding all RPFs in {0}", path);
                    string fullpath = Path.GetFullPath(path);
                    // Archives are found recursively under each path; a file under two overlapping
                    // paths is added twice.
                    string[] rpfs = Directory.GetFiles(fullpath, "*.rpf", SearchOption.AllDirectories);
                    files.AddRange(rpfs);

                    foreach (CheckOption opt in checkOpts)
                    {
                        // An option whose version is -1 gets no loose files from disk, though its
                        // wildcard still applies to archive entries in CheckPack.
                        if (opt.version != -1)
                        {
                            opt.files.AddRange(Directory.GetFiles(fullpath, opt.wc.GetPattern(), SearchOption.AllDirectories));
                        }
                    }

                    if (null != grep)
                    {
                        greps.AddRange(Directory.GetFiles(fullpath, grep.GetPattern(), SearchOption.AllDirectories));
                    }
                }

                // Remove ignores
                if (null != ignores)
                {
                    List<Wildcard> ignore_patterns = new List<Wildcard>();
                    foreach (string ignore_pattern in ignores)
                    {
                        ignore_patterns.Add(new Wildcard(ignore_pattern));
                    }

                    // Each pattern is removed from the archive list, from every option's loose
                    // file list, and from the grep results.
                    foreach (Wildcard pattern in ignore_patterns)
                    {
                        files.RemoveAll(file => pattern.IsMatch(file));

                        foreach (CheckOption opt in checkOpts)
                        {
                            if (opt.version != -1)
                            {
                                opt.files.RemoveAll(file => pattern.IsMatch(file));
                            }
                        }

                        greps.RemoveAll(file => pattern.IsMatch(file));
                    }
                }


                // Display greps
                foreach (string grepfile in greps)
                {
                    LogFactory.ApplicationLog.Message("Found file matching pattern {0} {1}", grep.GetPattern(), grepfile);
                }

                processed = 0;
                // The starting total is archives plus loose files; nested archives are added later
                // as CheckPack finds them.
                fileCount = files.Count;
                foreach (CheckOption opt in checkOpts)
                {
                    fileCount += opt.files.Count;
                }

                LogFactory.ApplicationLog.Message("{0} found.", fileCount);

                //Check the files that do not require manipulating an rpf.
                foreach (CheckOption opt in checkOpts)
                {
                    foreach (var filename in opt.files)
                    {
                        // Loose files are checked one at a time on the main thread before any
                        // worker exists. Each failed check adds one error, and each file, passing
                        // or not, counts as processed.
                        RSG.ManagedRage.File.ResourceInfo resInfo = new RSG.ManagedRage.File.ResourceInfo(filename);

                        // Check if we should just load the resource.
                        if (false == opt.IsValid(resInfo))
                        {
                            totalErrors++;
                        }

                        resInfo.Dispose();
                        processed++;
                    }
                }

                try
                {
                    // Spin off worker threads.
                    for (int i = 0; i < maxThreads; ++i)
                    {
                        // Each worker takes actions until the queue is completed and empty. After
                        // CompleteAdding, Take on an empty queue throws, and the outer catch turns
                        // that into a normal end of the task. An exception from an action itself
                        // ends the whole process with its HResult.
                        tasks.Add(RageBindings.InteropTask.Run(
                            () =>
                            {
                                try
                                {
                                    while (!checkQueue.IsCompleted)
                                    {
                                        Action action = checkQueue.Take();
                                        try
                                        {
                                            action();
                                        }
                                        catch (Exception e)
                                        {
                                            ret = e.HResult;
                                            Console.WriteLine(e.Message + "\n" + e.StackTrace);
                                            Environment.Exit(ret);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // Ignore.
                                }
                            }));
                    }

                    foreach (string filename in files)
                    {
                        try
                        {
                            foreach (CheckOption opt in checkOpts)
                            {
                                // Resets each option's tested flag before every top-level archive.
                                opt.tested = false;
                            }

                            // Top-level archives are scanned on the main thread one after another;
                            // nested archives inside them go to the workers.
                            CheckRpf(filename, options, checkOpts);
                        }
                        catch (Exception e)
                        {
                            LogFactory.ApplicationLog.ToolException(e, "Error reading RPF: {0}", filename);
                            ret = e.HResult;
                            Console.WriteLine(e.Message + "\n" + e.StackTrace);
                            Environment.Exit(ret);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogFactory.ApplicationLog.ToolException(e, "Unhandled exception");
                    ret = e.HResult;
                    Console.WriteLine(e.Message + "\n" + e.StackTrace);
                    Environment.Exit(ret);
                }


                // Keeps servicing worker pack and resource requests and retiring finished holders
                // until every file, nested ones included, has been counted as processed.
                // Thread.Sleep(0) yields the rest of the time slice between passes.
                while (processed != fileCount)
                {
                    ProcessPackRequests();
                    Thread.Sleep(0);
                }

                // Complete adding and wait for
                // outstanding checks to complete.
                checkQueue.CompleteAdding();
                Task.WhenAll(tasks.ToArray()).Wait();

                // When nothing threw, the exit code is the number of errors found, nested
                // archives included.
                if (0 == ret)
                    ret = totalErrors;

                if (options.HasOption("sizes"))
                {
                    // Flush the log first.
                    LogFactory.FlushApplicationLog();

                    // For each option, sums sizes and file counts over its rpfsizes entries and
                    // tracks the keys with the largest and smallest size; options with no entries
                    // print nothing.
                    foreach (CheckOption opt in checkOpts)
                    {
                        string largest = null;
                        string smallest = null;
                        UInt64 size = 0;
                        UInt64 count = 0;

                        foreach (var sizes in opt.rpfsizes)
                        {
                            size += sizes.Value.size;
                            count += sizes.Value.number;
                            if (largest == null || sizes.Value.size > opt.rpfsizes[largest].size)
                            {
                                largest = sizes.Key;
                            }
                            if (smallest == null || sizes.Value.size < opt.rpfsizes[smallest].size)
                            {
                                smallest = sizes.Key;
                            }
                        }

                        if (largest != null && smallest != null)
                        {
                            System.Collections.Generic.List<string> sizeout = new System.Collections.Generic.List<string>();
                            sizeout.Add("-----------------------------------------");
                            sizeout.Add(opt.Longopt + " Size Information:");
                            sizeout.Add("-----------------------------------------");
                            sizeout.Add(String.Format("Found {0} {1} files in {2} packs", count, opt.Longopt, opt.rpfsizes.Count));
                            sizeout.Add("Smallest: " + BytesToString(opt.rpfsizes[smallest].size) + " --> " + smallest);
                            sizeout.Add("Biggest: " + BytesToString(opt.rpfsizes[largest].size) + " --> " + largest);
                            // The average is the integer division of total bytes by file count.
                            sizeout.Add("Average: " + BytesToString(size / count));
                            sizeout.Add("Total: " + BytesToString(size));

                            foreach (string output in sizeout)
                            {
                                // Flushing the log line by line so that it doesn't take up so much memory.
                                LogFactory.ApplicationLog.Message(output);
                                LogFactory.FlushApplicationLog();
                                Thread.Sleep(0);
                            }
                        }
                    }
                    LogFactory.ApplicationLog.Message("-----------------------------------------");
                    LogFactory.FlushApplicationLog();
                    Thread.Sleep(0);
                }

                watch.Stop();
                LogFactory.ApplicationLog.Message(String.Format("Time taken: {0}, {1} files processed", watch.Elapsed.ToString(@"mm\:ss\.ff"), processed));


                Console.Title = original_title;

                // Holds the process for 120 seconds before returning the exit code.
                System.Threading.Thread.Sleep(120000);

            }
            return ret;
        }

        /// <summary>
        /// Ensures a pack is loaded and returns true at once if it already is. On the main thread
        /// it loads directly. On a worker it queues the name once, spins until ProcessPackRequests
        /// has taken it off the list, then reports whether the load succeeded.
        /// </summary>
        public static bool RequestPack(string in_filename)
        {
            if (!RageResource.Packed.IsLoaded(in_filename))
            {
                // If we don't know who is calling this we might be mixing up the main thread
                // and the worker threads and get spurious results.
                if (mainthread_id == Thread.CurrentThread.ManagedThreadId)
                {
                    return RageResource.Packed.Load(in_filename);
                }
                else
                {
                    lock (pack_request)
                    {
                        if (false == pack_request.Contains(in_filename))
                        {
                            pack_request.Add(in_filename);
                        }
                    }

                    // The main thread removes the name after its load attempt, even a failed one,
                    // so the IsLoaded result below is what tells success.
                    while (true)
                    {
                        lock (pack_request)
                        {
                            if (false == pack_request.Contains(in_filename))
                            {
                                return RageResource.Packed.IsLoaded(in_filename);
                            }
                        }
                        Thread.Sleep(0);
                    }
                }
            }
            return (true);
        }

        /// <summary>
        /// Loads a resource from an already loaded pack, and returns false without trying if the
        /// pack is not loaded. The main thread loads directly and returns that result. A worker
        /// queues a key and returns true once the main thread has consumed the list, whatever the
        /// load returned.
        /// </summary>
        public static bool RequestPackResource(string in_filename, string in_resourcename)
        {
            if (RageResource.Packed.IsLoaded(in_filename))
            {
                // If we don't know who is calling this we might be mixing up the main thread
                // and the worker threads and get spurious results.
                if (mainthread_id == Thread.CurrentThread.ManagedThreadId)
                {
                    return RageBindings.RageResource.Packed.LoadResource(in_filename, in_resourcename);
                }
                else
                {
                    lock (pack_resource_request)
                    {
                        // The key joins file and resource with a colon, so two workers asking for
                        // the same resource share one entry.
                        if (false == pack_resource_request.Contains(in_filename + ":" + in_resourcename))
                        {
                            pack_resource_request.Add(in_filename + ":" + in_resourcename);
                        }
                    }

                    while (true)
                    {
                        lock (pack_resource_request)
                        {
                            if (false == pack_resource_request.Contains(in_filename + ":" + in_resourcename))
                            {
                                return true;
                            }
                        }
                        Thread.Sleep(0);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks every entry of one archive: queues nested archives for the workers, runs each
        /// matching check option, and logs grep hits. Returns false if any check failed.
        /// </summary>
        private static bool CheckPack(PackFileHolder ph, Getopt options, System.Collections.Generic.List<CheckOption> opts)
        {
            bool ok = true;
            bool check_rpf_pack = true;
            // Options that already failed in this archive, so each option adds at most one to
            // totalErrors per archive however many entries fail.
            System.Collections.Generic.HashSet<CheckOption> errored = new System.Collections.Generic.HashSet<CheckOption>();
            Packfile pf = ph.pf;
            foreach (PackEntry packEntry in pf.Entries)
            {
                if ((check_rpf_pack) && (packEntry.Name.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase)))
                {
                    // One reference per nested archive keeps the Packfile open until its
                    // extraction action has run, even after this scan has released its own
                    // reference.
                    ph.IncRef();

                    String rpfName = packEntry.Path + "/" + packEntry.Name;
                    // Read now, because packEntry is disposed at the end of this loop, before a
                    // worker runs the extraction.
                    string fn = packEntry.Name;
                    lock (ph)
                    {
                        ph.extracted.Add(rpfName);
                    }
                    // Raises the total so the main thread's wait loop also waits for this nested
                    // archive.
                    Interlocked.Increment(ref fileCount);

                    Action action = new Action(() =>
                    {
                        byte[] data;
                        // Workers extract from the shared Packfile one at a time.
                        lock (pf)
                        {
                            data = pf.Extract(rpfName);
                        }

                        lock (ph)
                        {
                            ph.extracted.Remove(rpfName);
                        }
                        // An empty extraction skips the nested scan, so processed is incremented
                        // here instead; the stream overload of CheckRpf increments it itself.
                        if (data.Length != 0)
                        {
                            using (MemoryStream stream = new MemoryStream(data))
                            {
                                // Passes the current archive's name as parent, so grep hits inside
                                // show one level of nesting as parent > child.
                                CheckRpf(stream, fn, options, opts, ph.filename);
                            }
                        }
                        else
                        {
                            Interlocked.Increment(ref processed);
                        }
                        // Releases this action's reference; if the scan and every other nested
                        // action are done, this disposes the parent Packfile.
                        ph.DecRef();
                        return;
                    });
                    checkQueue.Add(action);
                }
                foreach (CheckOption opt in opts)
                {
                    // An option runs only on entries whose name matches its wildcard, and its
                    // check receives the holder as well as the entry.
                    if ((opt.wc.IsMatch(packEntry.Name) && (false == opt.IsValid(packEntry, ph))))
                    {
                        if (false == errored.Contains(opt))
                        {
                            Interlocked.Increment(ref totalErrors);
                            errored.Add(opt);
                            ok = false;
                        }
                    }
                }

                if ((null != grep) && (grep.IsMatch(packEntry.Name)))
                {
                    if (ph.parent_filename == null)
                    {
                        LogFactory.ApplicationLog.Message("Found file matching pattern {0} {1} ({2}\\{3})",
                            grep.GetPattern(),
                            ph.filename,
                            packEntry.Path, packEntry.Name);
                    }
                    else
                    {
                        LogFactory.ApplicationLog.Message("Found file matching pattern {0} {1} ({2}\\{3})",
                            grep.GetPattern(),
                            ph.parent_filename + " > " + ph.filename,
                            packEntry.Path, packEntry.Name);
                    }
                }
                packEntry.Dispose();
            }

            // Shows progress as processed/total in the console title; the total can grow while
            // nested archives are still being found.
            Console.Title = string.Format("{0}/{1}", processed, fileCount);

            return ok;
        }

        /// <summary>
        /// Main-thread service loop. Each pass loads queued packs while fewer than 8 are loaded,
        /// performs every queued resource load, then unloads and drops any top-level holder whose
        /// count reached zero. It returns after retiring at least one holder or when none are
        /// pending, so a call blocks while the current archive still has nested work outstanding.
        /// </summary>
        private static void ProcessPackRequests()
        {
            while (true)
            {
                {
                    int max = 8;
                    // Example: with 6 packs loaded, queued names are loaded until the count
                    // reaches 8; the names tried are removed, and the rest wait for a later pass.
                    if (RageResource.Packed.NumLoaded() < max)
                    {
                        lock (pack_request)
                        {
                            List<string> loaded = new List<string>();
                            foreach (string filename in pack_request)
                            {
                                loaded.Add(filename);
                                RageResource.Packed.Load(filename);
                                if (RageResource.Packed.NumLoaded() >= max)
                                {
                                    break;
                                }
                            }
                            foreach (string filename in loaded)
                            {
                                pack_request.Remove(filename);
                            }
                        }
                    }
                    else
                    {
                        LogFactory.ApplicationLog.Message("Full: " + RageResource.Packed.NumLoaded());
                    }
                }

                lock (pack_resource_request)
                {
                    foreach (string filename in pack_resource_request)
                    {
                        // Splitting at the last colon keeps a drive letter colon in the file part,
                        // so x:\a.rpf:b gives x:\a.rpf and b.
                        int index = filename.LastIndexOf(':');
                        if (-1 != index)
                        {
                            RageResource.Packed.LoadResource(filename.Substring(0, index), filename.Substring(index + 1));
                        }
                    }
                    // Clearing the list is what releases every worker waiting in
                    // RequestPackResource.
                    pack_resource_request.Clear();
                }


                // Only top-level holders are in this list; nested ones are disposed by DecRef
                // alone and never unloaded here.
                List<PackFileHolder> complete = processing.Where(a => a.refCount == 0).ToList();

                if (complete.Count > 0)
                {
                    foreach (PackFileHolder ph in complete)
                    {

                        RageResource.Packed.Unload(ph.filename);
                        processing.Remove(ph);
                    }
                    break;
                }
                else if (processing.Count == 0)
                {
                    break;
                }
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Scans one archive file on disk from the main thread. It first calls ProcessPackRequests,
        /// which waits until the previous top-level archive has been retired, so only one top-level
        /// holder is in processing at a time. The holder starts with one reference for this scan,
        /// released after CheckPack, and processed is incremented exactly once however the load
        /// ends.
        /// </summary>
        private static bool CheckRpf(string filename, Getopt options, System.Collections.Generic.List<CheckOption> opts)
        {
            ProcessPackRequests();

            bool ret = true;
            Packfile pf = new Packfile();
            PackFileHolder ph = null;

            try
            {
                if (pf.Load(filename))
                {
                    ph = new PackFileHolder() { filename = filename, pf = pf, refCount = 1 };
                    // Registered so ProcessPackRequests unloads it once the scan and all its
                    // nested extractions have released their references.
                    processing.Add(ph);
                    CheckPack(ph, options, opts);
                    lock (ph)
                    {
                        ph.mainCompleted = true;
                    }
                    ph.DecRef();
                }
                else
                {
                    // A load that returns false is logged and the file is counted as processed,
                    // but totalErrors is not increased.
                    LogFactory.ApplicationLog.Error("Failed to load RPF: {0}", filename);
                    pf.Dispose();
                    ret = false;
                }
            }
            catch (Exception e)
            {
                // The error counts, and the scan's reference is released so that
                // ProcessPackRequests can retire the holder.
                LogFactory.ApplicationLog.ToolException(e, "Error reading RPF: {0}", filename);
                Interlocked.Increment(ref totalErrors);
                ret = false;
                if (null != ph)
                {
                    ph.DecRef();
                }
                else
                {
                    pf.Dispose();
                }
            }

            Interlocked.Increment(ref processed);

            return ret;
        }

        /// <summary>
        /// Scans a nested archive from memory on a worker thread. Its holder is not added to
        /// processing, so it is disposed only through DecRef, and archives nested deeper are queued
        /// again by CheckPack with this archive's name as their parent. Exceptions are not caught
        /// here, so one reaches the worker's handler, which exits the process.
        /// </summary>
        private static bool CheckRpf(System.IO.Stream stream, string filename, Getopt options, System.Collections.Generic.List<CheckOption> opts, string parent_filename = null)
        {
            bool ret = true;
            Packfile pf = new Packfile();
            if (pf.Load(stream, filename))
            {
                PackFileHolder ph = new PackFileHolder() { filename = filename, pf = pf, refCount = 1, parent_filename = parent_filename };
                CheckPack(ph, options, opts);
                lock (ph)
                {
                    ph.mainCompleted = true;
                }
                ph.DecRef();
            }
            else
            {
                LogFactory.ApplicationLog.Error("Failed to load RPF: {0}", filename);
                pf.Dispose();
                ret = false;
            }
            Interlocked.Increment(ref processed);

            return ret;
        }
    }
}
