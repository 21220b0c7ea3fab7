/*
 * Binds the SQLite C functions used here under one library name, and a static constructor teaches
 * the runtime to resolve that name to the operating system's own SQLite. The constructor runs
 * before the first call to any of these methods, so the resolver is in place before any native
 * load is attempted.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Valberix.Core;

/// <summary>The SQLite of the platform, never anything this project ships: <c>winsqlite3</c>
/// on Windows and the <c>libsqlite3</c> files on Linux and macOS.</summary>
internal static partial class StateSqlite
{
    /// <summary>
    /// The resolver matches only this string, and every import attribute spells it out; an import
    /// naming anything else gets the runtime's default probing instead.
    /// </summary>
    private const string Library = "Valberix.SystemSqlite";

    static StateSqlite()
    {
        NativeLibrary.SetDllImportResolver(
            typeof(StateSqlite).Assembly,
            (name, assembly, search) =>
            {
                if (name != Library)
                {
                    // Returning zero leaves any other library name to the runtime's normal search.
                    return 0;
                }
                if (OperatingSystem.IsWindows())
                {
                    // A full path from the system directory, so a copy of the library beside the
                    // program is never picked up.
                    return NativeLibrary.Load(
                        Path.Combine(Environment.SystemDirectory, "winsqlite3.dll"));
                }
                if (OperatingSystem.IsMacOS())
                {
                    return NativeLibrary.Load("/usr/lib/libsqlite3.dylib");
                }
                // Loads by the versioned file name through the safe search directories only; a
                // missing library makes the load throw rather than return zero.
                return NativeLibrary.Load(
                    "libsqlite3.so.0", assembly, DllImportSearchPath.SafeDirectories)!;
            });
    }

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_open_v2(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        out nint db, int flags, nint vfs);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_close(nint db);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_exec(
        nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql,
        nint callback, nint context, nint errmsg);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial nint sqlite3_errmsg(nint db);

    /// <summary>
    /// A negative length makes SQLite read the text up to its terminating zero.
    /// </summary>
    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_prepare_v2(
        nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int length,
        out nint statement, nint tail);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_finalize(nint statement);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_reset(nint statement);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_clear_bindings(nint statement);

    /// <summary>
    /// The UTF-8 copy of the value lives only for this call, so the destroy argument must tell
    /// SQLite to make its own copy.
    /// </summary>
    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_bind_text(
        nint statement, int index,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int length, nint destroy);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_bind_double(nint statement, int index, double value);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_bind_int64(nint statement, int index, long value);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_step(nint statement);

    /// <summary>
    /// The returned text belongs to SQLite and stays valid only until the statement is stepped,
    /// reset or finalized.
    /// </summary>
    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial nint sqlite3_column_text(nint statement, int column);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial long sqlite3_column_int64(nint statement, int column);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_stmt_status(nint statement, int op, int reset);

    [LibraryImport("Valberix.SystemSqlite")]
    internal static partial int sqlite3_total_changes(nint db);
}
