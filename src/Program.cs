/*
 * Runs one KSeF session from the command line. It reads an optional date range from the arguments
 * and loads settings from a .env file beside the binaries, then authenticates once. It then checks
 * the attachment permission, sends exported invoices and, when enabled, downloads invoices, all
 * over one HttpClient and one token set. A step that fails logs a fatal entry and returns its own
 * exit code, so later steps are skipped. Anything not handled by a step, including bad arguments
 * or failed authentication, reaches the outer handler, which shows the console, prints the message
 * and waits before returning UnknownError.
 */
using System.Globalization;
using KsefAPI.Configuration;
using KsefAPI.Logging;
using KsefAPI.Services.Ksef;
using Serilog;
using System.Runtime.InteropServices;

namespace KsefAPI
{
    internal class Program
    {
        /// <summary>
        /// ShowWindow command value that activates and displays the window.
        /// </summary>
        private const int SW_SHOW = 5;
        private const int SW_HIDE = 0;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);


        /// <summary>
        /// Lets an error be read when the process has no visible console. On Windows it creates a
        /// console if none is attached, or shows the existing one; on other systems it does
        /// nothing.
        /// </summary>
        private static void EnsureConsoleVisible()
        {
            if (!OperatingSystem.IsWindows())
                return;

            var hwnd = GetConsoleWindow();

            // A zero handle means no console is attached, so one is created and the method returns
            // at once.
            if (hwnd == IntPtr.Zero)
            {
                AllocConsole();
                return;
            }

            ShowWindow(hwnd, SW_SHOW);
        }

        private static async Task<int> Main(string[] args)
        {
            // A console-only logger is set up first, so errors from argument parsing and
            // configuration loading are still written even though they happen before
            // LoggerConfigurator runs.
            Log.Logger = new LoggerConfiguration()
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
            try
            {
                // Parsed before anything else, so a bad argument throws ArgumentException into the
                // outer catch and ends with UnknownError before any network call.
                var parameters = ReadParameters(args);

                var config = LoadConfiguration();
                LoggerConfigurator.Configure(config.BaseDirPath);

                Log.Information("");
                Log.Information("--- Start komunikacji z KSeF  ---");
                // One client and one token set are shared by all three steps below; the client is
                // disposed when the try block is left.
                using var httpClient = CreateHttpClient(config.BaseUrl);
                // Authentication has no step-level catch; its failures reach the outer catch and
                // return UnknownError.
                var tokens = await AuthService.GetAccessTokenAsync(httpClient, config);
                // 1) sprawdzenie uprawnienia do wysyłki faktur z załącznikami
                try
                {
                    // The check runs only when a connector path is configured; otherwise it is
                    // skipped and sending goes ahead.
                    if (!string.IsNullOrWhiteSpace(config.ApiConnectorPath))
                    {
                        var hasPermission = await KsefInvoicesService.CheckAttachmentPermissionAndSaveToIniAsync(
                            httpClient,
                            tokens,
                            config.ApiConnectorPath);

                        Log.Information(
                            "Uprawnienie do wysyłki faktur z załącznikami: {Status}",
                            hasPermission ? "TAK" : "NIE");
                    }
                }
                catch (KsefAPI.Ksef.Invoices.KsefForbiddenException)
                {
                    // Ignorujemy brak uprawnienia do załączników; wysyłka faktur bez załączników może działać.
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Nie udało się sprawdzić uprawnienia do wysyłki faktur z załącznikami ani zapisać wyniku do pliku INI.");
                    return ApplicationExitCodes.AttachmentPermissionCheckFailed; // nie udało się sprawdzić uprawnienia do wysyłki faktur z załącznikami
                }

                // 2) wysyłanie faktur z .xml z pliku EXPORTS do KSeF API
                try
                {
                    // Always runs; a failure returns ExportFailed, so the download step is then
                    // never reached.
                    await InvoiceProcessingService.SendAllInvoicesFromExportsInBatchAsync(
                            httpClient,
                            tokens,
                            config.BaseDirPath);
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Wysyłka faktur do KSeF nie powiodła się.");
                    return ApplicationExitCodes.ExportFailed;
                }

                // 3) pobierane faktury z KSeF API do IMPORTS
                if (config.DownloadInvoices)
                {
                    try
                    {
                        // DateTo stays null unless two arguments were given; with no arguments
                        // DateFrom is today.
                        await InvoiceProcessingService.DownloadInvoicesPackageToImportAsync(
                            httpClient,
                            tokens,
                            config.BaseDirPath,
                            config.AutoGeneratePdf,
                            parameters.DateFrom,
                            parameters.DateTo);
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Import faktur z KSeF nie powiódł się.");
                        return ApplicationExitCodes.ImportFailed;
                    }
                }
                return ApplicationExitCodes.Success;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Application error");
                // After an unexpected error the console is shown before the message is written to
                // it, and held for 5 seconds, so the message can be read.
                EnsureConsoleVisible();
                Console.Error.WriteLine(ex.Message); 
                Console.WriteLine();
                await Task.Delay(5000);
                return ApplicationExitCodes.UnknownError;
            }
            finally
            {
                // Runs on every return path, including the early exits of each step, so every run
                // ends with this marker and a flushed log.
                Log.Information("--- Koniec komunikacji z KSeF ---");
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Accepts zero, one or two dates in exact yyyy-MM-dd form with invariant culture. No
        /// arguments gives (today, null) and one gives (that date, null). Two give (from, to),
        /// where equal dates are allowed but a to-date before the from-date throws. Three or more
        /// arguments throw.
        /// </summary>
        private static ProgramParameters ReadParameters(string[] args)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);

            return args.Length switch
            {
                0 => new ProgramParameters(today, null),

                1 =>
                    DateOnly.TryParseExact(args[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateFrom)
                        ? new ProgramParameters(dateFrom, null)
                        : throw new ArgumentException("Niepoprawny format daty. Wymagany format: yyyy-MM-dd [yyyy-MM-dd]"),

                2 =>
                    !DateOnly.TryParseExact(args[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from1) ||
                    !DateOnly.TryParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to1)
                        ? throw new ArgumentException("Niepoprawny format daty. Wymagany format: yyyy-MM-dd [yyyy-MM-dd]")
                        : to1 < from1
                            ? throw new ArgumentException("Data końcowa nie może być wcześniejsza niż data początkowa.")
                            : new ProgramParameters(from1, to1),

                _ => throw new ArgumentException("Za dużo parametrów. Użyj: app.exe [dateFrom] [dateTo]")
            };
        }

        private static AppConfiguration LoadConfiguration()
        {
            // The .env file is looked up next to the application binaries, not in the working
            // directory, so starting from another folder reads the same file.
            var envPath = Path.Combine(AppContext.BaseDirectory, ".env");
            return AppConfigurationLoader.Load(envPath);
        }

        private static HttpClient CreateHttpClient(string baseUrl)
        {
            // Every request passes through HttpLoggingHandler before the default handler, and
            // BaseAddress lets the services use relative paths. A malformed or relative base URL
            // makes the Uri constructor throw, which ends in the outer catch.
            var httpClient = new HttpClient(new HttpLoggingHandler(new HttpClientHandler()))
            {
                BaseAddress = new Uri(baseUrl)
            };

            return httpClient;
        }

        private sealed record ProgramParameters(DateOnly DateFrom, DateOnly? DateTo);

        /// <summary>
        /// The values Main returns.
        /// </summary>
        public static class ApplicationExitCodes
        {
            /// <summary>
            /// Returned when an exception reaches the outer catch in Main.
            /// </summary>
            public const int UnknownError = -1;
            public const int Success = 0;
            public const int ImportFailed = 1;
            public const int ExportFailed = 2;
            public const int AttachmentPermissionCheckFailed = 3;
        }
    }
}
