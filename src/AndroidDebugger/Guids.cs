/*
 * Holds GUID constants for the Android debug engine, port supplier, project configuration and the
 * C++ and Java languages as string constants, with Guid fields parsed from three of them.
 */
namespace AndroidDebugger {
    using System;

    /// <summary>
    /// This class holds all external GUIDs.
    /// </summary>
    internal class Guids {
        /// <summary>
        /// The string forms can be used where only constants are allowed, such as attribute
        /// arguments, which a Guid value cannot be.
        /// </summary>
        public const string guidAndroidDebugEngineCLSIDString = "9922AC69-44FD-44C3-80FD-882114F71379";
        public const string guidAndroidDebugEngineCOMString = "98706FBC-89B9-4E31-BFE4-48CB27728F08";
        public const string guidAndroidDebugEngineAttribString = "5887F58F-3B7F-401d-95CE-A7BADA1E4D7D";
        public const string guidAndroidPortSupplierCLSIDString = "C2C237B6-A5F3-4A29-BCED-249D7BD712B2";
        public const string guidAndroidPortSupplierCOMString = "14A2EE07-73BB-4F8F-8C2F-5B2DB7A88E71";
        
        public const string guidAndroidProjectCfgCLSIDString = "2BC88742-618D-46B2-B65D-67AC990E3215";

        /// <summary>
        /// Parsed when the class is initialized, so a malformed string would make the first use of
        /// the class throw.
        /// </summary>
        public static readonly Guid guidAndroidDebugEngineCOM = new Guid(guidAndroidDebugEngineCOMString);

        public const string cppLanguageString = "6FF2A061-10C5-450E-A6EA-45467E376F31";
        public static readonly Guid cppLanguageGuid = new Guid(cppLanguageString);

        public const string javaLanguageString = "3B0B8504-CB38-4CA8-9CC3-F33424358357";
        public static readonly Guid javaLanguageGuid = new Guid(javaLanguageString);
    }
}
