/*
 * Describes one launchable Android activity and installs its apk on a device. An activity is built
 * from a manifest through four AndroidManifestParser lookups, plus an architecture the caller
 * supplies. InstallPackage decides whether adb must install by comparing three times: the device's
 * package time, the apk's write time and a marker file kept per apk and device. It then touches
 * that marker and returns an InstalledAndroidActivity. InstallPackageAsync runs the same work on a
 * thread-pool thread and hands either the result or the caught exception to the caller's delegate.
 * ParseXMLTree turns indented, letter-tagged tree text into an XML file, placing each element by
 * its indentation width.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using Microsoft.VisualStudio.VCProjectEngine;

namespace ApkLauncher.External
{
    public sealed class AndroidActivity
    {

        // Exception
        [ Serializable  ]
        internal sealed class XmlTreeParseException : InvalidOperationException
        {
            /// <summary>
            /// Thrown by ParseXMLTree when the indentation points to a parent that does not exist;
            /// being an InvalidOperationException, it is caught by handlers of that base type.
            /// </summary>
            internal XmlTreeParseException(string message) : base(message) {}
            /// <summary>
            /// Serialization constructor that the [Serializable] attribute needs so the exception
            /// can be rebuilt from serialized data.
            /// </summary>
            private XmlTreeParseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
        };


        /// <summary>
        /// DoWorkInstallPackageFunction calls this with (result, null) on success or (null,
        /// exception) on failure.
        /// </summary>
        public delegate void AndroidActivityInstalledHandler(InstalledAndroidActivity activity, Exception CauseWhyFailed);

        /// <summary>
        /// Bundles InstallPackageAsync's arguments into the single state object that
        /// ThreadPool.QueueUserWorkItem passes on; the struct is boxed when queued and unboxed in
        /// DoWorkInstallPackageFunction.
        /// </summary>
        private struct DoWorkInstallPackageArgs
        {
            internal AndroidDevice Device;
            internal AndroidActivityInstalledHandler Handler;
            internal string ApkPackage;
            internal string WorkingDir;
            internal AndroidActivity Activity;
        }

        /*
         * Private Variables
         */
        readonly private string PackageName;
        readonly private string ActivityName;
        readonly private int TargetSDKVersion;

        /// <summary>
        /// Arch comes from the caller of CreateActivityFromManifest, while LibName is read from the
        /// manifest.
        /// </summary>
        public readonly string Arch;
        public readonly string LibName;


        /*
         * Functions
         */

        // This is called when we wish to create a new Activity
        private AndroidActivity(string packageName, string activityName, int targetSDKVersion, string libName, string arch)
        {
            this.PackageName = packageName;
            this.TargetSDKVersion = targetSDKVersion;
            this.ActivityName = activityName;
            this.LibName = libName;
            this.Arch = arch;
        }

        /*
         * Installation Functions
         */
        private static void DoWorkInstallPackageFunction(object stateInfo)
        {
            // Runs on a thread-pool thread; any exception from InstallPackage is caught and
            // delivered through the handler instead of escaping the thread, where it would end the
            // process.
            DoWorkInstallPackageArgs args = (DoWorkInstallPackageArgs)stateInfo;
            InstalledAndroidActivity result;

            try
            {
                result = args.Activity.InstallPackage(args.Device, args.ApkPackage, args.WorkingDir);
            }
            catch (Exception e)
            {
               // InstallPackage method failed, communicate failure.
               args.Handler(null, e);
               // Returning here keeps the handler from being called a second time with a null
               // result.
               return;
            }
            args.Handler(result, null);
        }

        public void InstallPackageAsync(AndroidDevice device, string apkPackage, string workingDir, AndroidActivityInstalledHandler handler)
        {
            DoWorkInstallPackageArgs args = new DoWorkInstallPackageArgs() { Device = device, Handler = handler, ApkPackage = apkPackage, WorkingDir = workingDir, Activity = this };
            ThreadPool.QueueUserWorkItem(DoWorkInstallPackageFunction, args);
        }

        // Install the Package onto the selected device. 
        public InstalledAndroidActivity InstallPackage(AndroidDevice device, string apkPackage, string workingDir)
        {
            // Stays true, so adb installs, unless a check below shows the device copy is current;
            // a device time of zero ticks skips all checks.
            bool needInstall = true;
            // Trigger the installation based on the timeflags
            // First require the last modified time of the apk one the installation device
            DateTime deviceAPKTime = Internal.AdbFacade.AdbRetrieveModifiedTime(device, this.PackageName); 
            
            // Then the time of the last upload of the apk
            DateTime packageLastWriteTime = File.GetLastWriteTimeUtc(apkPackage);

            // Then the time of the last check.. Stored in a txt file in the temp directory
            string TempCheckFile = Path.Combine(workingDir, Internal.DebuggerConstants.TempDirectory, Path.GetFileName(apkPackage) + device._SerialNumber + ".txt");                

            // The marker name joins the apk file name and the device serial. For example, app.apk
            // on serial ABC123 gives app.apkABC123.txt under the working folder's temp directory,
            // so each apk and device pair keeps its own check time.
            if (deviceAPKTime.Ticks != 0)
            {
                // Year 1 with nonzero ticks means the device time could not be read. The marker
                // file then stands in for it, while the package is on the device: its write time
                // is when the last check happened.
                if (deviceAPKTime.Year == 1)
                {
                    // Next we compare our current time with the last check
                    if (File.Exists(TempCheckFile) && Internal.AdbFacade.AdbFetch3rdPartyPackageList(device).Contains(this.PackageName))
                    {
                        // Both times are read as UTC, so the local-time write made by
                        // SetLastWriteTime below still compares correctly.
                        DateTime lastCheckTime = File.GetLastWriteTimeUtc(TempCheckFile);

                        // We compare the time of the check with the time it was modified last
                        if (lastCheckTime > packageLastWriteTime)
                        {
                            // We dont need to upload the file as we have not rebuilt the apk since our last check
                            needInstall = false;
                        }
                    }
                }
                else
                {
                    // This is the case where the package is already installed on the device. 
                    // We compare the last modified for when it was installed & the package file
                    if (deviceAPKTime > packageLastWriteTime)
                    {
                        // Example: installed on the device at 10:05 and apk written at 10:00 means
                        // no install; an apk rebuilt at 10:10 is installed.
                        needInstall = false;
                    }
                }
            }

            if (needInstall)
            {
                // If AdbInstallPackage throws, the marker is not touched and, on the async path,
                // the handler receives the exception.
                Internal.AdbFacade.AdbInstallPackage(device, apkPackage);
            }

            // It is a persevered assumption that the working directory.. and therefore temporary will exist
            // Next we make sure that the tmp file exits and update the time        
            if (File.Exists(TempCheckFile) == false)
            {
                // File.Create gives the new marker the current time, and Dispose releases the
                // handle it opens; if the temp directory is missing, this throws
                // DirectoryNotFoundException.
                File.Create(TempCheckFile).Dispose();
            }
            else
            {
                // The marker is refreshed even when installation was skipped, so its time records
                // the latest check rather than the latest install.
                File.SetLastWriteTime(TempCheckFile, DateTime.Now);
            }

            // The target SDK version is not passed on; the installed activity gets the package,
            // activity, library name and architecture.
            return InstalledAndroidActivity.InternalCreateInstalledActivity(device, this.PackageName, this.ActivityName, this.LibName, this.Arch);
        }


        /*
         * General Functions
         */

        public static AndroidActivity CreateActivityFromManifest(string manifestXml, string arch)
        {
            // The string goes unchanged to each parser lookup, and the launcher passes a manifest
            // file path here; any parser exception propagates, and the launcher reports it as an
            // unparsable manifest.
            string packageName = Internal.AndroidManifestParser.GetPackageName(manifestXml);
            string activityName = Internal.AndroidManifestParser.GetActivityName(manifestXml);
            int targetSdkVersion = Internal.AndroidManifestParser.GetSdkVersion(manifestXml);
            string libName = Internal.AndroidManifestParser.GetLibName(manifestXml);

            return new AndroidActivity(packageName, activityName, targetSdkVersion, libName, arch);
        }

        /// <summary>
        /// Each line is split by regex into leading spaces (Level), a one-letter Type and its
        /// Content. N lines set the current namespace, E lines create elements placed by
        /// indentation, and A lines add attributes to the latest element. Only the root is written,
        /// after the whole stream is read.
        /// </summary>
        private static void ParseXMLTree(Stream xmlTree, string outFile)
        {   
            // Create the file where we should write the parse manifest file
            using(StreamWriter fileOut = new StreamWriter(outFile))
            {
                fileOut.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
                StreamReader filein = new StreamReader(xmlTree);
                // xmlns and xmlnsId hold the namespace and prefix from the latest N line;
                // currentElement and currentDepth track the last element so the next one can be
                // placed relative to it.
                System.Xml.Linq.XNamespace xmlns = null;
                string xmlnsId = "";
                System.Xml.Linq.XElement root = null;
                int rootDepth = 0;
                System.Xml.Linq.XElement currentElement = null;
                int currentDepth = 0;
                while (filein.EndOfStream == false)
                {
                    string line = filein.ReadLine();
                    // get the different parts
                    System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"(?<Level>( )*)(?<Type>[A-Z]): (?<Content>.*)(?: \(line=[0-9]+\))?", System.Text.RegularExpressions.RegexOptions.RightToLeft);
                    System.Text.RegularExpressions.Match match = re.Match(line);
                    if (match != null && match.Length > 0)
                    {
                        if (match.Groups["Type"].Value == "N")
                        {
                            // Its a new namespace
                            string ns_res = match.Groups["Content"].Value;
                            // Content of the form prefix=uri is split at the first '=' into prefix
                            // and namespace; without '=', the whole content becomes the namespace
                            // and the earlier prefix is kept.
                            if (ns_res.Contains('='))
                            {
                                xmlnsId = ns_res.Substring(0, ns_res.IndexOf('='));
                                ns_res = ns_res.Substring(ns_res.IndexOf('=') + 1);
                            }
                            xmlns = ns_res;
                        }
                        else if(match.Groups["Type"].Value == "E")
                        {
                            // it is an element
                            string element_name = match.Groups["Content"].Value;
                            element_name = element_name.Trim();
                            System.Xml.Linq.XElement element = new System.Xml.Linq.XElement(element_name);
                            int newDepth = match.Groups["Level"].Length;
                            
                            // Handle Root
                            if (root == null)
                            {
                                // Only the root gets an xmlns declaration, built from the latest
                                // namespace line seen before it.
                                element.Add(new System.Xml.Linq.XAttribute(System.Xml.Linq.XNamespace.Xmlns + xmlnsId, xmlns));
                                // Set this as the root
                                root = element;
                                rootDepth = newDepth;
                                // A root at indentation 0 would make the later division by
                                // rootDepth fail, so its step is taken as 1.
                                if (rootDepth == 0)
                                {
                                    rootDepth = 1;
                                }
                            }
                            else
                            {
                                // We not add it to the correct parent
                                if(newDepth > currentDepth)
                                {
                                    currentElement.Add(element);
                                }
                                else if(newDepth == currentDepth)
                                {
                                    // Equal depth means a sibling, so the element goes under the
                                    // previous element's parent; a sibling of the root has no
                                    // parent and is rejected.
                                    var t = currentElement.Parent;
                                    if (t == null)
                                    {
                                        throw new XmlTreeParseException("The current Element has a the same level as the current parent but there is not grandparent");
                                    }
                                    t.Add(element);
                                }
                                else if (newDepth < currentDepth)
                                {
                                    var t = currentElement;
                                    // rootDepth serves as the indentation per level. Example: with
                                    // the root at 2 spaces (rootDepth 2), moving from an element
                                    // at 6 to one at 4 gives (6-4)/2 = 1. The loop then runs for i
                                    // = 1 and 0, climbing two parents to the root, which becomes
                                    // the new element's parent.
                                    for (int i = (currentDepth - newDepth) / rootDepth; i >= 0; i--)
                                    {
                                        t = t.Parent;
                                        if (t == null)
                                        {
                                            throw new XmlTreeParseException("Found null parent when looking for correct grand parent");
                                        }
                                    }
                                    t.Add(element);
                                }
                            }
                            currentElement = element;
                            currentDepth = newDepth;
                        }
                        else if(match.Groups["Type"].Value == "A")
                        {
                            // It is a attribute
                            // Note: There is quite some output formatting going on here
                            System.Text.RegularExpressions.Regex re2 = new System.Text.RegularExpressions.Regex(@"(?<Name>.*)=(?:\(type (?<Type>0x[0-9]+)\))?(?<Value>.*)");
                            // Splits the attribute content into its Name, an optional (type 0x..)
                            // tag and the Value.
                            System.Text.RegularExpressions.Match match2 = re2.Match(match.Groups["Content"].Value);
                            if (match2 != null && match2.Length > 0)
                            {
                                string val = match2.Groups["Value"].Value;
                                string tidyVal = "";
                                if (match2.Groups["Type"].Length > 0)
                                {
                                    string type = match2.Groups["Type"].Value;
                                    // Example: type 0x10 with value 0x1a is read as hexadecimal
                                    // and written as 26. Type 0x12 becomes false for 0x0 and true
                                    // for any other value, and other types keep their raw text.
                                    if (type == "0x10")
                                    {
                                        int intval = Convert.ToInt32(val, 16);
                                        tidyVal = string.Format("{0}", intval);
                                    }
                                    else if (type == "0x12")
                                    {
                                        tidyVal = val != "0x0" ? "true" : "false";
                                    }
                                    else
                                    {
                                        tidyVal = val;
                                    }
                                }
                                else if (val.Contains("Raw"))
                                {
                                    // Without a type tag, everything from (Raw onward is dropped,
                                    // so "abc" (Raw: "abc") keeps "abc" followed by a space.
                                    tidyVal = val.Substring(0, val.IndexOf("(Raw"));
                                }
                                else
                                {
                                    tidyVal = val;
                                }
                                // One leading and one trailing quote are removed around a trim, so
                                // "abc" followed by a space ends as abc.
                                if (tidyVal.StartsWith("\""))
                                {
                                    tidyVal = tidyVal.Substring(1);
                                }
                                tidyVal = tidyVal.Trim();
                                if (tidyVal.EndsWith("\""))
                                {
                                    tidyVal = tidyVal.Substring(0, tidyVal.Length-1);
                                }
                                string name = match2.Groups["Name"].Value;
                                // The name loses everything up to its first colon and any (0x…)
                                // suffix, so android:label(0x…) becomes label. A name without a
                                // colon is kept whole, since IndexOf gives -1 and the substring
                                // starts at 0.
                                string tidyName = name.Substring(name.IndexOf(":") + 1);
                                if (tidyName.Contains("(0x"))
                                {
                                    tidyName = tidyName.Substring(0, tidyName.IndexOf("(0x"));
                                }
                                System.Xml.Linq.XAttribute attr = new System.Xml.Linq.XAttribute(tidyName, tidyVal);
                                // Only names that had a colon are placed in the current namespace.
                                if(name.Contains(":"))
                                {
                                    attr = new System.Xml.Linq.XAttribute(xmlns + tidyName, tidyVal);
                                }
                                // XElement.Add throws if the element already has an attribute with
                                // the same name.
                                currentElement.Add(attr);
                            }
                        }
                    }
                }
                // Writing the XElement emits its XML text; if no element line was seen, root is
                // null and only the declaration is written.
                fileOut.Write(root);
            }
        }

        public override string ToString()
        {
            return string.Format("Intent: {0}/{1}", PackageName, ActivityName);
        }
        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, so equal activities hash alike;
            // LibName and Arch take part in neither.
            return PackageName.GetHashCode() ^ ActivityName.GetHashCode() ^ TargetSDKVersion.GetHashCode();
        }
        public override bool Equals(Object obj)
        {
            AndroidActivity other = obj as AndroidActivity;
            if(other != null)
            {
                if(other.PackageName.Equals(this.PackageName) && other.ActivityName.Equals(this.ActivityName) && other.TargetSDKVersion == this.TargetSDKVersion)
                    return true;
            }
            return false;
        }

    }
}
