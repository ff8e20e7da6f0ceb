using System;
using System.IO;

namespace TimeTracking.Model.DB
{
    /// <summary>
    /// Location of the local SQLite database: a file in the program's base directory.
    /// </summary>
    public static class DBPathProvider
    {
        public static string DBFullPath => Path.Combine(AppContext.BaseDirectory, "TimeTracking.db");
    }
}
