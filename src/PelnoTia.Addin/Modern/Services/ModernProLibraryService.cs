using System;

namespace PelnoTia.Addin.Modern.Services
{
    /// <summary>
    /// The one place every backend address and key of the add-in comes from:
    /// REVITBLOCKS_SUPABASE_URL / REVITBLOCKS_SUPABASE_ANON_KEY, else the project placeholders.
    /// </summary>
    public static class ModernProLibraryService
    {
        /// <summary>
        /// Read on every access, so a changed environment variable applies to later calls. The
        /// trailing '/' is trimmed because callers append paths that start with "/".
        /// </summary>
        public static string SupabaseUrl =>
            (Environment.GetEnvironmentVariable("REVITBLOCKS_SUPABASE_URL") ?? "https://YOUR_PROJECT_REF.supabase.co").TrimEnd('/');

        public static string SupabaseAnonKey =>
            Environment.GetEnvironmentVariable("REVITBLOCKS_SUPABASE_ANON_KEY") ?? "YOUR_SUPABASE_ANON_KEY";
    }
}
