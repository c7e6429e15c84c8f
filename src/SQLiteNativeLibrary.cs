using System;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TempReportDBWindows
{
    // System.Data.SQLite asks for the native "e_sqlite3"; the SQLite3 Multiple Ciphers build ("sqlite3mc")
    // serves it instead, so that the connection string's Password encrypts RFComm.db.
    static class SQLiteNativeLibrary
    {
#pragma warning disable CA2255 // a library's initializer is what points System.Data.SQLite at sqlite3mc
        /// <summary>
        /// A module initializer runs before any type of this assembly is used, so the resolver is
        /// in place before the first connection opens.
        /// </summary>
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Initialize()
        {
            // Only one resolver can be set per assembly; a second call throws
            // InvalidOperationException.
            NativeLibrary.SetDllImportResolver(typeof(SQLiteConnection).Assembly, (name, assembly, searchPath) =>
            {
                if (name == "e_sqlite3")
                    return NativeLibrary.Load("sqlite3mc", assembly, searchPath);
                // Zero hands every other library name back to the default lookup.
                return IntPtr.Zero;
            });
        }
    }
}
