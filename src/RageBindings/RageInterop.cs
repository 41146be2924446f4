/*
 * Declares P/Invoke bindings into the native RageToolInterop.dll and a helper for running work
 * that uses them on the thread pool. Rage holds calls that take no arguments and return nothing.
 * RageResource groups three sets of calls: those that take a loose file path, those that take a
 * pack file name plus an entry name, and parameterless ones that return one int per resource kind.
 * Every string argument is marshalled as a null-terminated ANSI char pointer, and every bool
 * return as a 4-byte Win32 BOOL. InteropTask.Run calls Rage.SetAllocator on the worker thread
 * before the supplied action, so the action's native calls come after it on that same thread.
 */
using System;
using System.Threading.Tasks;

namespace RageBindings
{
    /// <summary>
    /// Each extern here binds by its EntryPoint string, not by the C# method name. The C# names can
    /// be renamed freely, but each EntryPoint must match an export of the DLL exactly. A mismatch
    /// only shows up at the first call, as EntryPointNotFoundException.
    /// </summary>
    public class Rage
    {
        /// <summary>
        /// No parameters and no return value, so nothing is marshalled and CharSet has no effect.
        /// The DLL is located and loaded on the first call to any extern in this file, not at
        /// program start, so a missing DLL surfaces there as DllNotFoundException.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "init_dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern void InitDll();

        [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "shutdown_dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern void ShutdownDll();

        /// <summary>
        /// InteropTask.Run calls this at the start of every task, on the pool thread that then runs
        /// the action. Threads that reach the DLL by other means do not get this call unless they
        /// make it themselves.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "set_allocator", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern void SetAllocator();
    }

    /// <summary>
    /// Has no access modifier, so it is internal: its nested classes are declared public but cannot
    /// be reached from outside this assembly.
    /// </summary>
    class RageResource
    {
        /// <summary>
        /// Calls that name a resource by its loose file path. CheckGeometryOption uses them as a
        /// Load, HasBVH, Unload sequence around one query, passing the same path string each time.
        /// </summary>
        public class Loose
        {
            /// <summary>
            /// The return attribute makes the marshaller read a 32-bit BOOL, where any nonzero
            /// value becomes true. The path is copied into a temporary ANSI buffer for the duration
            /// of the call, so characters outside the current ANSI code page may be replaced before
            /// the DLL sees them.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "load_resource", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
            public static extern bool Load([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string filename);
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "unload_resource", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
            public static extern bool Unload([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string filename);
            /// <summary>
            /// In CheckGeometryOption a true result fails the resource when no BVH file sits beside
            /// it on disk.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "has_bvh", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
            public static extern bool HasBVH([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string filename);
        }

        /// <summary>
        /// Calls that take a pack file name, optionally with an entry inside it named as path\name,
        /// the form CheckGeometryOption builds from a PackEntry's Path and Name.
        /// </summary>
        public class Packed
        {
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "load_pack", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
            public static extern bool Load([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string filename);
            /// <summary>
            /// Two strings, each marshalled on its own as ANSI. The second is the entry's path
            /// inside the pack named by the first.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "load_pack_resource", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
            public static extern bool LoadResource([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string filename, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string resourcename);
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "is_pack_loaded", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
            public static extern bool IsLoaded([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string filename);
            /// <summary>
            /// Returns a plain 32-bit int with no marshalling attributes, like every int-returning
            /// call in this file.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "num_packs_loaded", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int NumLoaded();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "unload_pack", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
            public static extern bool Unload([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string filename);
            /// <summary>
            /// CheckGeometryOption calls this only after the pack and the entry have both been
            /// requested through Program, and negates the result to decide validity.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "entry_has_bvh", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
            public static extern bool HasBvh([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string filename, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string entryname);
        }

        /// <summary>
        /// Parameterless getters, each bound to its own export and returning a native int. A getter
        /// whose export is missing fails only when that getter is first called, so the others keep
        /// working.
        /// </summary>
        public class Versions
        {
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_drawable_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetDrawable();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_bvh_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetBVH();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_fragment_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetFragment();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_drawdict_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetDrawdict();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_txd_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetTxd();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_anim_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetAnim();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_bound_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetBound();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_boundsdictionary_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetBoundsdictionary();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_blendshape_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetBlendshape();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_cloth_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetCloth();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_pmdictionary_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetPmdictionary();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_expressionsdictionary_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetExpressionsdictionary();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_fxlist_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetFxlist();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_meta_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetMeta();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_mapdata_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetMapdata();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_maptypes_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetMaptypes();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_network_def_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetNetwork_def();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_posematcher_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetPosematcher();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_navmesh_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetNavmesh();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_navnodes_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetNavnodes();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_script_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetScript();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_audmesh_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetAudmesh();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_placements_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetPlacements();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_paths_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetPaths();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_vehiclerecording_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetVehiclerecording();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_waypointrecording_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetWaypointrecording();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_manifest_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetManifest();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_heightmesh_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetHeightmesh();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_framefilterdictionary_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetFramefilterdictionary();
            [System.Runtime.InteropServices.DllImport("RageToolInterop.dll", EntryPoint = "get_text_database_version", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern int GetText_database();
        }
    }

    public class InteropTask : System.Threading.Tasks.Task
    {
        /// <summary>
        /// Hands the action straight to Task's constructor, which creates an unstarted task. This
        /// path neither calls SetAllocator nor logs failures; only Run does.
        /// </summary>
        public InteropTask(System.Action ac): base(ac) {}

        /// <summary>
        /// Any exception thrown by the action is logged and faults the returned task, so callers
        /// waiting on it see the error.
        /// </summary>
        public static Task Run(System.Action ac)
        {
            // Returns the task created by Task.Run, already queued on the thread pool, not an
            // InteropTask instance.
            return Task.Run(() =>
            { 
                try
                {
                    // Placed inside the lambda, before ac(), so it runs on the pool thread that
                    // executes the action; called in Run itself, it would run on the caller's
                    // thread instead. If SetAllocator throws, the catch logs that and ac never
                    // runs.
                    Rage.SetAllocator();
                    ac();
                }
                catch(System.Exception e)
                {
                    RSG.Base.Logging.LogFactory.ApplicationLog.ToolException(e, "Task failed");
                    // Using throw; rather than throw e keeps the original stack trace. Awaiting
                    // the task rethrows the exception directly, while Wait() wraps it in an
                    // AggregateException.
                    throw;
                }
    });
        }
    }
}
