/*
 * Persists the signed-in session as one JSON file under the local application data folder. Save
 * writes the tokens, expiry values and email, Load reads them back or returns null when the file
 * is absent, and Clear deletes the file. Nothing is cached in memory: every call rebuilds the path
 * and goes to disk.
 */
using System;
using System.IO;
using System.Text.Json;
using PelnoTia.Addin.Modern.Models;

namespace PelnoTia.Addin.Modern.Services
{
    /// <summary>The saved session of both panels, in %LOCALAPPDATA%\RevitBlocksPro\ModernTemp\Session.</summary>
    public class ModernSessionStore
    {
        private static string SessionPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RevitBlocksPro", "ModernTemp", "Session", "session.json");

        public void Save(ModernAuthSession session, string email)
        {
            // CreateDirectory builds the whole folder chain and does nothing if it already exists,
            // so the first Save works on a fresh machine.
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));
            // WriteAllText replaces any earlier session in full.
            File.WriteAllText(SessionPath, JsonSerializer.Serialize(new ModernStoredSession
            {
                AccessToken = session.AccessToken,
                RefreshToken = session.RefreshToken,
                ExpiresAt = session.ExpiresAt,
                ExpiresIn = session.ExpiresIn,
                UserEmail = email
            }));
        }

        public ModernStoredSession Load()
        {
            return File.Exists(SessionPath)
                ? JsonSerializer.Deserialize<ModernStoredSession>(File.ReadAllText(SessionPath))
                : null;
        }

        public void Clear()
        {
            if (File.Exists(SessionPath))
                File.Delete(SessionPath);
        }
    }
}
