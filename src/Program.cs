/*
 * Runs a Windows Forms window and an ASP.NET Core web host in one process, with the host's log
 * lines shown in the window. Main creates the form, wires a LogService to the form's Log method,
 * builds the host, starts it on a separate thread once the form's handle exists, and stops it with
 * a bounded wait on ApplicationExit. The one static LogService is shared by Program.Log, Startup
 * and the request middleware, and is also registered in the host as ILogService. Startup sets up
 * MVC, a CORS policy for two fixed origins, and per-request logging.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using CertificateServer.Forms;
using CertificateServer.Services;

namespace CertificateServer
{
    public class Program
    {
        private static MainForm _mainForm;
        private static LogService _logService;
        private static IWebHost _host;

        public static void Log(string message)
        {
            // Messages sent before Main assigns the LogService are dropped by the
            // null-conditional.
            _logService?.Log(message);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Postavljanje stilova
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                
                // Kreiranje prozora
                _mainForm = new MainForm();
                // The LogService must exist and point at the form before the host is built,
                // because CreateHostBuilder registers this instance and Startup logs through it
                // during Build.
                _logService = new LogService();
                _logService.SetLogAction(_mainForm.Log);

                // Konfiguriranje web servera
                _host = CreateHostBuilder(args)
                    .Build();

                // Pokretanje web servera u background threadu nakon što se forma inicijalizira
                _mainForm.HandleCreated += (s, e) =>
                {
                    // Started from HandleCreated so the form has a window handle before the host
                    // writes log lines to it; Run blocks this thread until the host shuts down.
                    new System.Threading.Thread(() =>
                    {
                        try
                        {
                            // The Urls setting is read only for the log message; when it is unset
                            // the text falls back to the address shown.
                            var urls = _host.Services.GetRequiredService<IConfiguration>()["Urls"] 
                                ?? "http://localhost:5000";
                            
                            _logService.Log($"Server se pokreće na: {urls}");
                            
                            _logService.Log("Web server se pokreće...");
                            _host.Run();
                        }
                        catch (Exception ex)
                        {
                            // A failed start shows a dialog and closes the whole application
                            // instead of leaving the window without a server.
                            MessageBox.Show($"GREŠKA pri pokretanju web servera: {ex.Message}", 
                                "Greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            Application.Exit();
                        }
                    }).Start();
                };

                // Dodajemo handler za zatvaranje forme
                _mainForm.ApplicationExit += async (s, e) =>
                {
                    _logService.Log("Aplikacija se zatvara...");
                    if (_host != null)
                    {
                        var stopTask = _host.StopAsync();
                        // StopAsync races a 5-second delay; if stopping takes 7 s, the delay wins
                        // at 5 s, the timeout is logged and Application.Exit runs while the stop
                        // is still pending.
                        var timeoutTask = Task.Delay(5000); // 5 sekundi timeout

                        if (await Task.WhenAny(stopTask, timeoutTask) == timeoutTask)
                        {
                            _logService.Log("Timeout pri zatvaranju servera - forsirano zatvaranje");
                        }
                        else
                        {
                            _logService.Log("Server je uspješno zaustavljen");
                        }
                    }
                    Application.Exit();
                };

                _logService.Log("Windows Forms aplikacija je pokrenuta");
                
                // Pokretanje Windows Forms aplikacije
                Application.Run(_mainForm);
            }
            catch (Exception ex)
            {
                // Catches failures from form creation, host Build and the message loop.
                MessageBox.Show($"GREŠKA: {ex.Message}\n\nStack trace:\n{ex.StackTrace}", 
                    "Kritična greška", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Console logging is kept only in Development, and the host's startup status messages are
        /// suppressed.
        /// </summary>
        public static IWebHostBuilder CreateHostBuilder(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
                .ConfigureLogging((context, logging) =>
                {
                    logging.ClearProviders();
                    if (context.HostingEnvironment.IsDevelopment())
                    {
                        logging.AddConsole();
                    }
                })
                .ConfigureServices(services =>
                {
                    // Registers the instance Main created, so services resolving ILogService write
                    // to the form.
                    services.AddSingleton<ILogService>(_logService);
                })
                .UseStartup<Startup>()
                .SuppressStatusMessages(true);
    }

    public class Startup
    {
        public Startup(IConfiguration configuration, Microsoft.AspNetCore.Hosting.IHostingEnvironment env)
        {
            Configuration = configuration;
            _env = env;
        }

        public IConfiguration Configuration { get; }
        private readonly Microsoft.AspNetCore.Hosting.IHostingEnvironment _env;

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddMvc();
            
            // CORS
            services.AddCors(options =>
            {
                options.AddPolicy("AllowPdfPotpisnik", builder =>
                {
                    // Only these origins get allow headers from the CORS middleware; any header
                    // and method is permitted for them.
                    builder.WithOrigins(
                            "http://localhost:3000",                 // Lokalni frontend
                            "https://www.signing-frontend.example"   // Produkcijski frontend
                        )
                        .AllowAnyHeader()
                        .AllowAnyMethod();
                });
            });

            // Registriramo SignatureService
            services.AddSingleton<CertificateServer.Services.SignatureService>();

            // Onemogući pretjerano logging
            if (!_env.IsDevelopment())
            {
                services.AddLogging(logging =>
                {
                    logging.ClearProviders();
                });
            }

            // Runs during host Build, so it reaches the form through the LogService set up in
            // Main.
            Program.Log("Servisi su konfigurirani");
        }

        public void Configure(IApplicationBuilder app, Microsoft.AspNetCore.Hosting.IHostingEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                Program.Log("Aplikacija je pokrenuta u Development modu");
            }
            else
            {
                Program.Log("Aplikacija je pokrenuta u Production modu");
            }

            // CORS mora biti prije UseMvc
            app.Use(async (context, next) =>
            {
                // Logs origins outside the two listed ones but always calls next, so the request
                // still goes on to UseCors and MVC; this list must match the policy in
                // ConfigureServices.
                var origin = context.Request.Headers["Origin"].ToString();
                if (!string.IsNullOrEmpty(origin) && 
                    origin != "http://localhost:3000" && 
                    origin != "https://www.signing-frontend.example")
                {
                    Program.Log($"CORS: Odbijen zahtjev s {origin}");
                }
                await next();
            });

            app.UseCors("AllowPdfPotpisnik");

            app.Use(async (context, next) =>
            {
                // Times each request around the rest of the pipeline; a request taking 250.4 ms is
                // logged as 250ms by the F0 format.
                var start = DateTime.UtcNow;
                Program.Log($"Zahtjev: {context.Request.Method} {context.Request.Path}");
                
                await next();
                
                var duration = DateTime.UtcNow - start;
                Program.Log($"Odgovor: {context.Response.StatusCode} ({duration.TotalMilliseconds:F0}ms)");
            });

            // MVC runs last, inside the CORS and timing middleware.
            app.UseMvc();

            Program.Log("Web server je konfiguriran i spreman za rad");
        }
    }
}
