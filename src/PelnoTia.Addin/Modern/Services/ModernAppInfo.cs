using System.Reflection;

namespace PelnoTia.Addin.Modern.Services
{
    /// <summary>The add-in's own version (the assembly's, set by the project) and its update state.</summary>
    public static class ModernAppInfo
    {
        public static string InstalledModernVersion { get; } = typeof(ModernAppInfo).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// Split('+')[0] drops build metadata, so "2.4.1+abc123" shows as "2.4.1"; without the
        /// attribute the label falls back to InstalledModernVersion.
        /// </summary>
        public static string VersionLabel =>
            typeof(ModernAppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? InstalledModernVersion;

        /// <summary>Whether the suite registry answer last received offers a newer version of this add-in.</summary>
        public static bool RegistryOffersUpdate { get; internal set; }

        public static string UpdateStatusLabel => RegistryOffersUpdate ? "Nova versão disponível" : "Atualizado";
    }
}
