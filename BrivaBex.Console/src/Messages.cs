/*
 * Holds the console's user-facing texts, most written as an English line and a Russian line joined
 * by \r\n. ConnectionAlreadyStarted and ConnectionEstablished are English only.
 */
namespace BrivaBex.Console;

internal static class Messages
{
    internal const string AlreadyRunning = "This app is already running.\r\nПриложение уже запущено.";
    internal const string NeedToUpdate = "The app is not up to date. Please update the app.\r\nВерсия устарела. Обновите приложение.";
    internal const string ConnectionAlreadyStarted = "Connection already started.";
    internal const string ConnectionEstablished = "Connection established.";
    internal const string HostNotFound = "Cannot connect to the server. Check your Internet connection.\r\nНе удалось подключиться к серверу. Проверьте подключение к Интернету.";
    internal const string Unathorized = "Cannot connect to the server. Invalid token. Update the config file and restart the app.\r\nНе удалось подключиться к серверу. Неверный токен. Обновите конфигурационный файл и перезапустите приложение";

    /// <summary>
    /// The file name appears only in the English line.
    /// </summary>
    internal static string ConfigError(string fileName) =>
        $"Cannot read config file \"{fileName}\".\r\nОшибка чтения файла конфигурации.";

    /// <summary>
    /// The device's own error text comes first, followed by both language lines.
    /// </summary>
    internal static string CannotConnectToKKT(string error) =>
        $"{error}\r\nCannot connect to the KKT.\r\nНе удалось подключиться к ККТ.";

    internal static string CannotConnectToServer() =>
        "Cannot connect to the server.\r\nНе удалось подключиться к серверу.";
    
    /// <summary>
    /// Puts the given error above the parameterless text, so the shared wording lives in one place.
    /// </summary>
    internal static string CannotConnectToServer(string error) =>
        $"{error}\r\n{CannotConnectToServer()}";
}
