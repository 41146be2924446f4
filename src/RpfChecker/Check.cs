/*
 * Command-line options that each validate one kind of resource, either as a loose file or as an
 * entry inside a pack file. The base check compares a resource's Version with the expected one,
 * where -1 accepts any. For pack entries that pass, and while the static storesizes flag is on, it
 * also adds the entry's consumed size and a count to a per-pack total. CheckGeometryOption and
 * CheckBVHOption take the platform character from the first letter of the extension and pair files
 * only when it is 'z' or 'p'. Geometry that the native DLL reports as having BVH content needs a
 * matching BVH file, and a BVH needs a fragment or drawable beside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using RSG.Base.IO;
using RSG.Base.Logging;
using RSG.Base.OS;
using RSG.ManagedRage.File;

using RageBindings;

namespace RpfChecker
{
    class CheckOption : LongOption
    {
        public List<String> files = new List<String>();
        public Wildcard wc;
        public int version;
        public bool tested = false;

        /// <summary>
        /// Static, so one switch covers every option instance, while each instance keeps its own
        /// rpfsizes table.
        /// </summary>
        public static bool storesizes = false;

        public class Info
        {
            public UInt64 size, number;
        }

        /// <summary>
        /// Keyed by the outermost pack file name and only touched under the lock in ColateInfo.
        /// </summary>
        public Dictionary<String, Info> rpfsizes = new Dictionary<String, Info>();

        /// <summary>
        /// Platform characters for which BVH pairing is checked; entries for any other platform
        /// skip the pairing in both directions.
        /// </summary>
        protected char[] bvh_platforms = { 'z', 'p' };

        public CheckOption(string longopt, ArgType optarg, string desc, string wc, int version)
            : base(longopt, optarg, desc)
        {
            this.wc = new Wildcard(wc);
            this.version = version;
        }

        public virtual bool IsValid(ResourceInfo info)
        {
            // An expected version of -1 disables the check; otherwise any mismatch is an error,
            // logged under the option's long name.
            if (info.Version != version && version!=-1)
            {
                LogFactory.ApplicationLog.Error("{0} version {1} expected {2}: {3} ", this.Longopt, info.Version, version, info.Path);
                return false;
            }

            return true;
        }

        public virtual bool IsValid(RSG.ManagedRage.PackEntry info, Program.PackFileHolder holder)
        {
            if (info.Version != version && version != -1)
            {
                // A non-null parent_filename means the pack sits inside another pack, so the log
                // shows the pair as parent > child.
                if (holder.parent_filename == null)
                {
                    LogFactory.ApplicationLog.Error("{0} version {1} expected {2}: {3} ({4}\\{5})", this.Longopt, info.Version, version, holder.filename, info.Path, info.Name);
                }
                else
                {
                    LogFactory.ApplicationLog.Error("{0} version {1} expected {2}: {3} ({4}\\{5})", this.Longopt, info.Version, version, holder.parent_filename+" > "+holder.filename, info.Path, info.Name);
                }
                return false;
            }

            // Each entry that passes the version check is totalled here, once.
            ColateInfo(info, holder);

            return true;
        }

        /// <summary>
        /// Example: two entries with consumed sizes 100 and 250 in inner.rpf, nested in outer.rpf,
        /// both land under outer.rpf, giving size 350 and number 2.
        /// </summary>
        protected void ColateInfo(RSG.ManagedRage.PackEntry info, Program.PackFileHolder holder)
        {
            if (storesizes)
            {
                // The lock turns the check-then-insert and both increments into one step, so
                // concurrent callers neither lose an addition nor create the Info entry twice.
                lock (rpfsizes)
                {
                    String rpf_filename = (holder.parent_filename == null ? holder.filename : holder.parent_filename);

                    if (!rpfsizes.ContainsKey(rpf_filename))
                    {
                        rpfsizes[rpf_filename] = new Info();
                    }

                    rpfsizes[rpf_filename].size += info.ConsumedSize;
                    ++rpfsizes[rpf_filename].number;
                }
            }
        }

    }

    class CheckGeometryOption : CheckOption
    {
        public CheckGeometryOption(string longopt, ArgType optarg, string desc, string wc, int version)
            : base(longopt, optarg, desc, wc, version)
        {
        }

        public override bool IsValid(ResourceInfo info)
        {
            bool ret = base.IsValid(info);

            String fn = System.IO.Path.GetFileNameWithoutExtension(info.Path);
            String dirname = System.IO.Path.GetDirectoryName(info.Path);
            // Requires at least one character after the dot: dir\a.zdr gives 'z' and the BVH name
            // dir\a.zbvh. A path without an extension makes this index throw.
            char platform = System.IO.Path.GetExtension(info.Path)[1];
            String bvh_filename = dirname + "\\" + fn + "." + platform + "bvh";
            // Drawable dictionaries pair with a name ending in bvhd instead, so a.zdd looks for
            // a.zbvhd.
            if (Longopt == "drawdict")
            {
                bvh_filename += "d";
            }

            // The DLL is only consulted when the version passed and no sibling file exists, so
            // loose files with a BVH already on disk never reach native code.
            if (ret && bvh_platforms.Contains(platform) && !System.IO.File.Exists(bvh_filename))
            {
                RageResource.Loose.Load(info.Path);
                // A missing BVH file is an error only when the loaded resource reports BVH
                // content. Unload runs in both cases, so the resource is not left loaded.
                if (RageResource.Loose.HasBVH(info.Path))
                {
                    LogFactory.ApplicationLog.Error("No BVH for {0}", info.Path);
                    ret = false;
                }
                RageResource.Loose.Unload(info.Path);
            }

            return ret;
        }

        public override bool IsValid(RSG.ManagedRage.PackEntry info, Program.PackFileHolder holder)
        {
            String file_path = info.Path + "\\" + info.Name;
            // The base call also adds this entry to the size totals when storesizes is on.
            bool ret = base.IsValid(info, holder);

            char platform = System.IO.Path.GetExtension(file_path)[1];
            if (bvh_platforms.Contains(platform))
            {
                String fn = System.IO.Path.GetFileNameWithoutExtension(file_path);
                // Built as "path\name", the form the entries are compared in below.
                String bvh_filename = info.Path + "\\" + fn + "." + platform + "bvh";
                if (Longopt == "drawdict")
                {
                    bvh_filename += "d";
                }

                bool found_bvh = false;
                // Scans every entry of the same pack once per checked entry; only a BVH in the
                // same pack and folder counts as a match.
                foreach (RSG.ManagedRage.PackEntry rpfinfo in holder.pf.Entries)
                {
                    String entry_path = rpfinfo.Path + "\\" + rpfinfo.Name;
                    if (rpfinfo != null && entry_path == bvh_filename)
                    {
                        found_bvh = true;
                        break;
                    }
                }

                if(!found_bvh && ret)
                {
                    // A top-level pack is mounted under its own name and a nested one through its
                    // parent, with the entry path passed unchanged in both cases.
                    if (holder.parent_filename == null)
                    {
                        if (Program.RequestPack(holder.filename))
                        {
                            file_path = holder.filename + "(" + info.Path + "\\" + info.Name + ")";
                            // If the pack mounts but the entry cannot be requested, ret stays true
                            // and nothing is logged.
                            if (Program.RequestPackResource(holder.filename, info.Path + "\\" + info.Name))
                            {
                                // Negated: an entry that reports BVH content while no BVH sits
                                // beside it in the pack fails.
                                ret = !RageResource.Packed.HasBvh(holder.filename, info.Path + "\\" + info.Name);
                            }
                        }
                        else
                        {
                            LogFactory.ApplicationLog.Error("Failed to mount {0}", holder.filename);
                        }
                    }
                    else
                    {
                        if (Program.RequestPack(holder.parent_filename))
                        {
                            file_path = holder.parent_filename + " > "+ holder.filename + "(" + info.Path + "\\" + info.Name + ")";
                            if (Program.RequestPackResource(holder.parent_filename, info.Path + "\\" + info.Name))
                            {
                                ret = !RageResource.Packed.HasBvh(holder.parent_filename, info.Path + "\\" + info.Name);
                            }
                        }
                        else
                        {
                            LogFactory.ApplicationLog.Error("Failed to mount {0}", holder.parent_filename);
                        }
                    }

                    if (!ret)
                    {
                        LogFactory.ApplicationLog.Error("No BVH for {0}", file_path);
                    }
                }
            }

            return ret;
        }
    }

    class CheckBVHOption : CheckOption
    {
        public CheckBVHOption(string longopt, ArgType optarg, string desc, string wc, int version)
            : base(longopt, optarg, desc, wc, version)
        {
        }

        public override bool IsValid(ResourceInfo info)
        {
            // Unlike the geometry check, the pairing below runs whatever the version result was,
            // so one file can log both errors.
            bool ret = base.IsValid(info);

            String fn = System.IO.Path.GetFileNameWithoutExtension(info.Path);
            String dirname = System.IO.Path.GetDirectoryName(info.Path);
            char platform = System.IO.Path.GetExtension(info.Path)[1];
            // For dir\a.zbvh: fn is a and platform is 'z', so either dir\a.zft or dir\a.zdr
            // satisfies the check.
            String ft = dirname + "\\" + fn + "." + platform + "ft";
            String dr = dirname + "\\" + fn + "." + platform + "dr";

            if (bvh_platforms.Contains(platform) && !System.IO.File.Exists(ft) && !System.IO.File.Exists(dr))
            {
                LogFactory.ApplicationLog.Error("BVH has no fragment or drawable {0}", info.Path);
                ret = false;
            }

            return ret;
        }

        public override bool IsValid(RSG.ManagedRage.PackEntry info, Program.PackFileHolder holder)
        {
            string file_path = info.Path + "\\" + info.Name;
            bool ret = base.IsValid(info, holder);

            char platform = System.IO.Path.GetExtension(file_path)[1];

            if (bvh_platforms.Contains(platform))
            {
                String fn = System.IO.Path.GetFileNameWithoutExtension(file_path);
                String ft = info.Path + "\\" + fn + "." + platform + "ft";
                String dr = info.Path + "\\" + fn + "." + platform + "dr";

                bool found_valid = false;
                // Either a fragment or a drawable entry in the same pack and folder is enough, and
                // the first match ends the scan.
                foreach (RSG.ManagedRage.PackEntry rpfinfo in holder.pf.Entries)
                {
                    String entry_path = rpfinfo.Path + "\\" + rpfinfo.Name;
                    if (rpfinfo != null)
                    {
                        if (entry_path == ft || entry_path == dr)
                        {
                            found_valid = true;
                            break;
                        }
                    }
                }

                // No native call is made here: absence from the pack's entry list alone fails the
                // BVH.
                if(!found_valid)
                {
                    if (holder.parent_filename == null)
                    {
                        file_path = holder.filename + "(" + info.Path + "\\" + info.Name + ")";
                    }
                    else
                    {
                        file_path = holder.parent_filename + " > "+ holder.filename + "(" + info.Path + "\\" + info.Name + ")";
                    }
                    LogFactory.ApplicationLog.Error("BVH has no fragment or drawable {0}", file_path);
                    ret = false;
                }
            }

            return ret;
        }
    }
}
