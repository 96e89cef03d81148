/*
 * Loads the server endpoint and access token from a per-user JSON file. GetConfig returns null,
 * rather than throwing, when the file is absent, unparsable or lacks either value. GetConfigPath
 * chooses the folder by OS and creates it, so the caller can show that path even before the file
 * exists.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrivaBex.Console;

internal class Config
{
    public string Token { get; set; }
    public string Endpoint { get; set; }

    private bool Validate()
    {
        return !String.IsNullOrWhiteSpace(Token) && !String.IsNullOrWhiteSpace(Endpoint);
    }
    
    internal static Config GetConfig()
    {
        var path = GetConfigPath();
        if (!File.Exists(path)) return null;
        var str = File.ReadAllText(path);
        try
        {
            var config = JsonSerializer.Deserialize<Config>(str);
            // A JSON null literal deserializes to null, so the null-conditional stops this from
            // throwing. Under the default serializer options the keys must match Token and
            // Endpoint case-sensitively.
            return config?.Validate() == true ? config : null;
        }
        catch
        {
            return null;
        }
    }

    internal static string GetConfigPath()
    {
        var configFolder = Environment.OSVersion.Platform switch
        {
            PlatformID.Win32NT => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LORBERO", "KKT"),
            PlatformID.Unix => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lorbero", "kkt"),
            _ => throw new Exception("Unsupported OS")
        };
        Directory.CreateDirectory(configFolder);
        return Path.Combine(configFolder, "config.json");
    }
}
