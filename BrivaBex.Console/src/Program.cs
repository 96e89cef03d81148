/*
 * Console entry point. It prints the version for -v and allows a single running instance through a
 * named mutex. It then loops, waiting for a keypress between attempts, until the config is valid
 * and the device connection opens. After that it starts the websocket manager and awaits a
 * TaskCompletionSource for a close code and reason. Code 1 hands off to the updater; any other
 * non-zero code or non-null reason is shown as an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaBex.Console;

public static class Program
{
    private const ConsoleColor errorFontColor = ConsoleColor.Red;
    private const string version = "2403200";
    /// <summary>
    /// The Global\ prefix makes the mutex visible across Windows sessions.
    /// </summary>
    private const string mutexName = "Global\\dfd8859a-5621-4f5d-9a93-70e708809bde";
    /// <summary>
    /// Captured at startup so WriteError can restore the console colour after printing in red.
    /// </summary>
    private static ConsoleColor defaultFontColor;

    public static async Task Main(string[] args)
    {
        defaultFontColor = System.Console.ForegroundColor;

        if (args.Contains("-v"))
        {
            System.Console.WriteLine(version);
            return;
        }

        using var mutex = new Mutex(false, mutexName);
        // A zero timeout polls without blocking; false means another instance holds the mutex. The
        // using declaration keeps it held until Main ends.
        if (!mutex.WaitOne(0, false))
        {
            WriteErrorAndExit(Messages.AlreadyRunning);
            return;
        }

        Config config;
        while (true)
        {
            config = Config.GetConfig();
            if (config != null) break;
            WriteErrorAndRetry(Messages.ConfigError(Config.GetConfigPath()));
        }

        KktManager kktManager;
        try
        {
            kktManager = new KktManager(new KKT());
            Error err;
            while (true)
            {
                err = kktManager.OpenConnection();
                if (err == null) break;
                WriteErrorAndRetry(Messages.CannotConnectToKKT(err.ToString()));
            }
        }
        catch (Exception e)
        {
            // An exception from creating the device or opening it exits instead of retrying.
            WriteErrorAndExit(Messages.CannotConnectToKKT(e.Message));
            return;
        }

        var ws = new WsConnectionManager(kktManager);
        // Start receives this source; Main then waits on it for the close code and reason.
        var tcs = new TaskCompletionSource<(int, string)>();
        var errorStr = await ws.Start(config.Endpoint, config.Token, version, tcs);
        if (errorStr != null)
        {
            await ws.Stop();
            WriteErrorAndExit(errorStr);
            return;
        }

        var (code, reason) = await tcs.Task;

        // A zero code with a null reason ends Main quietly.
        if (code > 0 || reason != null)
        {
            await ws.Stop();
            if (code == 1)
            {
                RunUpdater();
                return;
            }

            // With a code of 2 and a null reason, WriteError prints "Unknown error".
            WriteErrorAndExit(reason);
        }
    }

    public static void WriteError(string message)
    {
        System.Console.ForegroundColor = errorFontColor;
        System.Console.WriteLine(message ?? "Unknown error");
        System.Console.ForegroundColor = defaultFontColor;
    }
    
    public static void WriteErrorAndExit(string message)
    {
        WriteError(message);
        System.Console.WriteLine("Press any key to exit...");
        System.Console.ReadKey(true);
        Environment.Exit(1);
    }
    
    public static void WriteErrorAndRetry(string message)
    {
        WriteError(message);
        System.Console.WriteLine("Press any key to retry or Ctrl-C to exit.");
        System.Console.ReadKey(true);
    }

    public static void RunUpdater()
    {
        var dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORBERO", "KKT");
        var updater = Path.Combine(dataPath, "launcher.exe");
        if (File.Exists(updater))
        {
            // The carets escape & and > so the outer cmd passes them on. The new window changes to
            // the data folder, waits 3 seconds, then runs the launcher.
            var processInfo = new ProcessStartInfo("cmd", $"/C start \"BrivaBex Updater\" cmd /C cd /D \"{dataPath}\" ^& timeout 3 ^>NUL ^& \"{updater}\"");
            var process = Process.Start(processInfo);
            process.WaitForExit();
            // This process exits once the outer cmd has started the updater window.
            Environment.Exit(0);
        }
        else
        {
            WriteErrorAndExit(Messages.NeedToUpdate);
        }
    }
}
