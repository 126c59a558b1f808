using System;
using System.Collections.Generic;
using System.IO;

namespace TelraRo
{
    /// <summary>The tokens of a sign-in.</summary>
    internal class Tokens
    {
        public string AccessToken;
        public string RefreshToken;

        /// <summary>
        /// There is an access token. Whether it has expired is the service's to judge, so an
        /// expired token still counts here and gets its refresh tried.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(AccessToken);
    }

    /// <summary>
    /// Stored sign-in and export preferences: JSON files in an "EvsaVio" folder under the user's
    /// application-data folder.
    /// </summary>
    internal static class Settings
    {
        private static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaVio");

        private static string TokensFile => Path.Combine(Folder, "tokens.json");
        private static string PreferencesFile => Path.Combine(Folder, "preferences.json");

        /// <summary>The stored tokens, or null when none are stored.</summary>
        public static Tokens LoadTokens()
        {
            var stored = Read(TokensFile);
            if (stored.Count == 0) return null;
            return new Tokens
            {
                AccessToken = Json.GetString(stored, "access_token", null),
                RefreshToken = Json.GetString(stored, "refresh_token", null)
            };
        }

        public static void SaveTokens(Tokens tokens)
        {
            Write(TokensFile, new Dictionary<string, object>
            {
                { "access_token", tokens.AccessToken },
                { "refresh_token", tokens.RefreshToken }
            });
        }

        public static void ClearTokens()
        {
            if (File.Exists(TokensFile)) File.Delete(TokensFile);
        }

        /// <summary>The saved preferences; empty when nothing is stored or the file can't be read.</summary>
        public static IDictionary<string, object> LoadPreferences()
        {
            return Read(PreferencesFile);
        }

        public static void SavePreferences(IDictionary<string, object> preferences)
        {
            Write(PreferencesFile, preferences);
        }

        private static IDictionary<string, object> Read(string path)
        {
            try { return Json.Parse(File.ReadAllText(path)); }
            catch { return new Dictionary<string, object>(); }
        }

        private static void Write(string path, IDictionary<string, object> values)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(path, Json.Serialize(values));
        }
    }
}
