using System;
using System.Windows;
using System.Windows.Threading;
using JalviFen.App.Services;
using JalviFen.App.ViewModels;
using JalviFen.Core.Contracts;
using JalviFen.Core.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace JalviFen.App;

/// <summary>
/// The JalviFen.App entry point. Owns the .NET Generic Host, which gives
/// us <c>Microsoft.Extensions.DependencyInjection</c>, IConfiguration,
/// and the typed HttpClient factory with our BearerTokenHandler wired
/// in. XAML is compiled (partial class App + InitializeComponent).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until StartHost reaches Build; OnExit runs even when startup failed, so every use there
    /// goes through the null-conditional.
    /// </summary>
    private IHost? _host;

    public App()
    {
        // Log-only: this handler cannot keep the process alive, and the exception may not be an
        // Exception, in which case null is logged.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            DiagnosticLog.Write(args.ExceptionObject as Exception, "AppDomain.UnhandledException");

        DispatcherUnhandledException += (_, args) =>
        {
            DiagnosticLog.Write(args.Exception, "DispatcherUnhandledException");
            // Marking handled stops WPF's default crash, then Shutdown(-1) exits anyway with a
            // failure code instead of carrying on in an unknown state.
            args.Handled = true;
            Shutdown(-1);
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            StartHost();
        }
        catch (Exception ex)
        {
            // Any failure while building the host or opening the window lands here, so the app
            // never runs without a window.
            DiagnosticLog.Write(ex, nameof(OnStartup));
            Shutdown(-1);
        }
    }

    private void StartHost()
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
        });

        // The base file is required; local settings load after it and override matching keys.
        builder.Configuration.AddJsonFile("appsettings.json", optional: false, reloadOnChange: false);
        builder.Configuration.AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: false);

        ConfigureServices(builder.Services, builder.Configuration);

        _host = builder.Build();

        // Theme resources are applied before MainWindow is resolved, because its constructor
        // styles itself.
        _host.Services.GetRequiredService<ThemeManager>().Initialize();

        MainWindow window = _host.Services.GetRequiredService<MainWindow>();
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Best-effort cleanup: if the user closes JalviFen without disconnecting,
        // the tunnel is disconnected on the way out.
        try
        {
            // GetService rather than GetRequiredService: a missing registration yields null and
            // skips Disconnect instead of throwing during exit.
            _host?.Services.GetService<AtomVpnService>()?.Disconnect();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write(ex, "OnExit: best-effort Disconnect failed");
        }

        // Disposed after Disconnect so the VPN service is still alive while it runs.
        _host?.Dispose();
        base.OnExit(e);
    }

    private static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Checked before any registration, so a missing URL fails startup.
        string baseUrl = configuration["Backend:BaseUrl"]
            ?? throw new InvalidOperationException("Backend:BaseUrl is missing from appsettings.json.");

        services.AddSingleton<ThemeManager>();
        services.AddSingleton<ICredentialStore, DpapiCredentialStore>();
        services.AddSingleton<AtomVpnService>();

        // Add the bearer-handler explicitly rather than relying on a service-provider lambda so the DI
        // container is unambiguous about which handler instance is used per named client.
        services.AddTransient<BearerTokenHandler>();
        services.AddHttpClient<IBackendApiClient, BackendApiClient>(client => client.BaseAddress = new Uri(baseUrl))
            .AddHttpMessageHandler<BearerTokenHandler>();
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<MainWindow>();
    }
}
