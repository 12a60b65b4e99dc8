/*
 * Reads single string values out of an Android manifest XML file. Each public helper passes the
 * private constructor a LINQ query over the loaded document. The constructor loads the file, runs
 * the query and keeps only the first result, throwing if the file is missing or the query returns
 * nothing. GetSdkVersion then converts its string result to an integer.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;

namespace ApkLauncher.Internal
{
    internal struct AndroidManifestParser
    {
        #region Delegates

        private delegate IEnumerable<string> linqInvocationDelegateStrings(XDocument xml);

        #endregion

        #region Fields (readonly)

        private readonly string _StringItem;

        #endregion

        #region Constructors (internal)

        /// <summary>
        /// Rejects a missing file before loading and an empty query result after it, so _StringItem
        /// is always the first match whenever construction succeeds.
        /// </summary>
        private AndroidManifestParser(string manifestXml, linqInvocationDelegateStrings invokeLinqExpression)
        {
            if (!File.Exists(manifestXml))
            {
                string description = string.Format("AndroidManifestParser :: The Manifest File ( {0} ) could not be found on the File System", manifestXml);
                throw new InvalidOperationException(description);
            }

            var doc = XDocument.Load(manifestXml);
                        
            var enumStrings = invokeLinqExpression(doc);
            if (enumStrings.Count() <= 0)
            {
                throw new InvalidOperationException("AndroidManifestParser :: the item could not be extracted from the manifest");
            }

            _StringItem = enumStrings.First();
        }

        #endregion

        #region Methods (internal, static)

        internal static string GetPackageName(string manifestXml)
        {
            AndroidManifestParser parser = new AndroidManifestParser(manifestXml, delegate(XDocument xml)
            {
                // Reads the package attribute of each manifest element. With a normal manifest
                // there is one, holding the application id.
                return from item in xml.Descendants("manifest").Attributes("package")
                    select item.Value;
            }
            );

            return parser._StringItem;
        }

        internal static string GetActivityName(string manifestXml)
        {
            AndroidManifestParser parser = new AndroidManifestParser(manifestXml, delegate(XDocument xml) {
                // Matching on LocalName accepts the namespaced android:name attribute. The first
                // activity's name is returned, in document order.
                return
                    from item in (from item1 in xml.Descendants("manifest").Descendants("application").Descendants("activity").Attributes()
                                  where item1.Name.LocalName == "name"
                                  select item1)
                    select item.Value;
            }
            );

            return parser._StringItem;
        }

        /// <summary>
        /// A minSdkVersion such as "9" returns 9, and a non-integer value returns -1. A missing
        /// attribute makes the constructor throw instead of returning -1.
        /// </summary>
        internal static int GetSdkVersion(string manifestXml)
        {
            AndroidManifestParser parser = new AndroidManifestParser(manifestXml, delegate(XDocument xml) {
                return
                    from item in (from item1 in xml.Descendants("manifest").Descendants("uses-sdk").Attributes()
                                  where item1.Name.LocalName == "minSdkVersion"
                                  select item1)
                    select item.Value;
            }
            );

            int sdkVersion = 0;
            if(Int32.TryParse(parser._StringItem, out sdkVersion))
                return sdkVersion;

            return -1;
        }

        internal static string GetLibName(string manifestXml)
        {
            AndroidManifestParser parser = new AndroidManifestParser(manifestXml, delegate(XDocument xml) {
                // Takes the value attribute of the first meta-data element found under any
                // activity, whatever that meta-data's name is.
                return
                    from item in (from item1 in xml.Descendants("manifest").Descendants("application").Descendants("activity").Descendants("meta-data").Attributes()
                                  where item1.Name.LocalName == "value"
                                  select item1)
                    select item.Value;
            }
            );

            return parser._StringItem;
        }

        #endregion
    }
}
