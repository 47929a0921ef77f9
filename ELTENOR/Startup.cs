using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using ELTENOR.Database.Client;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.DAL.Client.Interface.Concrete;

using ELTENOR.Client.Helpers;
using ELTENOR.Client.Services;
using ELTENOR.Filters;
using ELTENOR.Shared.Services;
using ELTENOR.Shared.Services.Concrete;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using Sentry.Serilog;
using System.Collections.Generic;
using ELTENOR.Database.Client.Entities;
using ELTENOR.Automapper;
using ELTENOR.Helpers;
using ELTENOR.Services;
using ELTENOR.Sinks;

namespace ELTENOR
{
    public class Startup
    {
        /// <summary>
        /// This is a static field, so it stays 0 until something assigns it.
        /// </summary>
        public static int LocalServerPort;
        public static string LogDirectory;

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            // These are static values set from configuration here, so they are in place before
            // ConfigureServices creates any DatabaseContext.
            DatabaseContext.EnableDebugLogging = Configuration.GetValue<bool>("EnableDebugLogging", false);
            DatabaseContext.ConnectionString = Configuration.GetConnectionString("DefaultConnection");
            DatabaseContext.AppEncryptionKey = Configuration.GetValue<string>("Security:ApplicationEncryptionKey");
            DatabaseContext.PredictableIvString = Configuration.GetValue<string>("Security:PredictableIvString");
            DatabaseContext.PredictableSaltString = Configuration.GetValue<string>("Security:PredictableSaltString");
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Add services to configure default logging behaviour
            services.AddLogging(configure =>
            {
                configure.AddConsole();
            });

            // Additional Configurations
            services.Configure<KestrelServerOptions>(options =>
            {
                // int.MaxValue is 2,147,483,647 bytes, one byte under 2 GiB.
                options.Limits.MaxRequestBodySize = int.MaxValue; // 2GB
            });

            services.Configure<FormOptions>(x =>
            {
                x.ValueLengthLimit = int.MaxValue;
                x.MultipartBodyLengthLimit = int.MaxValue; // In case of multipart
                x.MultipartHeadersLengthLimit = int.MaxValue;
            });

            services.Configure<CookiePolicyOptions>(options =>
            {
                // This lambda determines whether user consent for non-essential cookies is needed for a given request.
                options.CheckConsentNeeded = context => false;
                options.MinimumSameSitePolicy = SameSiteMode.None;
            });


            // Initialise Database Context And Load Encryption Keys
            var dataContextFactory = new DatabaseContext.DataContextFactory(Configuration);
            // Encryption is loaded before Seed. From here on, every Settings.Single lookup throws
            // if its key row is absent or duplicated.
            var databaseContext = dataContextFactory.CreateDbContext(null);
            databaseContext.LoadDatabaseEncryption();
            databaseContext.Seed();

            // Initialise Database Context
            string ConnectionString = Configuration.GetConnectionString("DefaultConnection");

            // "Host=" is tested first, so a string containing both words selects PostgreSQL. A
            // missing connection string makes Contains throw.
            if (ConnectionString.Contains("Host=", StringComparison.OrdinalIgnoreCase))
            {
                // PostgreSQL Driver
                services.AddDbContext<DatabaseContextPostgres>(
                    options => options.UseNpgsql(ConnectionString),
                    ServiceLifetime.Transient,
                    ServiceLifetime.Transient);
            }
            else if (ConnectionString.Contains("Server=", StringComparison.OrdinalIgnoreCase))
            {
                // SQL Server Driver
                services.AddDbContext<DatabaseContextMssql>(
                    options => options.UseSqlServer(ConnectionString, sqlOptions => 
                    {
                        // Up to 10 retries, with a maximum delay of 60 seconds between them.
                        sqlOptions.EnableRetryOnFailure(10, TimeSpan.FromSeconds(60), null); 
                        // The value is in seconds, so each command may run for up to five minutes.
                        sqlOptions.CommandTimeout(300); // The 300 is quickly avoiding the issue. Its not sensible value.
                    }), 
                ServiceLifetime.Transient, ServiceLifetime.Transient);
            }
            else
            {
                throw new Exception("Unknown database engine. Ensure connection string contains Host for Postgres or Server for Microsoft SQL Server");
            }

            // Add Entity Framework Unit Of Work Dependancies
            services.AddScoped<IUnitOfWork, UnitOfWork>();

            // Register the Swagger generator, defining 1 or more Swagger documents
            services.AddSwaggerGen(c =>
            {
                // The "v1" name must match the "/swagger/v1/swagger.json" path given to
                // UseSwaggerUI in Configure.
                c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo { Title = "Nimbus API", Version = "v1" });

                c.AddSecurityDefinition("X-API-USER", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                {
                    Description = "API Key authentication",
                    Name = "X-API-USER",
                    In = Microsoft.OpenApi.Models.ParameterLocation.Header,
                    Type = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey,
                    Scheme = "X-API-USER"
                });

                // Add a filter to exclude partial views from appearing in the swashbuckle file
                c.DocInclusionPredicate((_, api) => !string.IsNullOrWhiteSpace(api.GroupName));

                // Use controller-level grouping for the controllers
                c.TagActionsBy(api => api.GroupName);

                // Insert Security
                c.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement {
                    {
                        new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                        {
                            // This Id must equal the name passed to AddSecurityDefinition above,
                            // or the requirement points at nothing.
                            Reference = new Microsoft.OpenApi.Models.OpenApiReference
                            {
                                Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                                Id = "X-API-USER" 
                            },
                            Scheme = "oauth2",
                            Name = "X-API-USER",
                            In = Microsoft.OpenApi.Models.ParameterLocation.Header
                        },
                        new List<string>()
                    }});
            });

            // ADD ATLAS HTTP CLIENT
            services.AddScoped<IAtlasClient, AtlasClient>();

            // Configure Default Services For MVC (UseMvc needs endpoint routing off since ASP.NET Core 3)
            services.AddMvc(options => options.EnableEndpointRouting = false).SetCompatibilityVersion(CompatibilityVersion.Version_2_1).AddSessionStateTempDataProvider();
            services.AddSession();
            // TryAdd leaves any earlier IHttpContextAccessor registration in place.
            services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            
            // Create Settings That Are Used When Publishing Our Profile
            ChangeSetting("Hostname", Environment.MachineName, false);
            ChangeSetting("OperatingSystem", Environment.OSVersion.ToString(), false);
            ChangeSetting("ProcessorType", RuntimeInformation.ProcessArchitecture.ToString(), false);
            ChangeSetting("WanIP", NetworkHelper.GetWANIPAddress(), false);
            ChangeSetting("LocalIP", NetworkHelper.GetLocalIPAddress(), false);
            // Unlike the settings above, this also replaces DefaultValue. GetCustomAttribute
            // returns null when the assembly has no file version attribute, and reading Version
            // would then throw.
            ChangeSetting("AppVersion", typeof(Program).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version, true);

            // Check to see if a post install package exists. If it does we will update settings accordingly
            PostInstallUpdate();

            // Initialise Sentry If No Debugger Is Attached
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                // Determine if sentry is enabled or not
                string isSentryEnabled = databaseContext.Settings.Single(m => m.Key == "EnableSentry").Value;

                //Check if Sentry is enabled
                if (Convert.ToBoolean(isSentryEnabled))
                {
                    // Get the sentry DSN
                    string sentryDsn = databaseContext.Settings.Single(m => m.Key == "SentryDsn").Value;
                    Log.Information("Sentry Logging Enabled to > {0} <", sentryDsn);

                    // Create base scope values
                    string endpointIdentifier = databaseContext.Settings.Single(m => m.Key == "EndpointId").Value;
                    string environment = databaseContext.Settings.Single(m => m.Key == "Environment").Value;
                    // This instance is captured by BeforeSend, so the tags show this tracked
                    // object's values. The LegalName change further down goes through the same
                    // context and instance.
                    var myProfile = databaseContext.Profiles.SingleOrDefault(m => m.IsMyProfile == true);

                    // Needed to override default log level
                    Log.Logger = new LoggerConfiguration().WriteTo.Logger(Log.Logger, LogEventLevel.Verbose).WriteTo.Sentry(o =>
                    {
                        // Your DSN can be found at https://sentry.io/settings/<your organization>/projects/<app service name>/keys/
                        o.Dsn = new Sentry.Dsn(sentryDsn);

                        // Breadcrumbs capture messages as an action occurs that may help set the stage prior to an exception occurring.
                        o.MinimumBreadcrumbLevel = LogEventLevel.Information;

                        // Exception events are issues (errors/warnings) captured by Sentry
                        o.MinimumEventLevel = LogEventLevel.Error;

                        // Set the software version as the Release within Sentry
                        o.Release = this.GetType().Assembly.GetName().Version.ToString();

                        // Sentry has three eniroments: Production, Staging and Development. Bugs are sent to the appropriate group.
                        // When set, for example, to Staging, any issues will be sent to the Staging bug tracking group within Sentry.
                        o.Environment = environment;

                        // Enable reacting to the contents of the (to-be) sent event payload before it is sent, if given. Scrubbing of event data is possible by modifying details of the event.
                        // Returning null will cancel sending the event. Here, rather than cancelling the sending of the event, we just remove the contents that would otherwise be sent.
                        o.BeforeSend = @event =>
                        {
                            // Gather Through Values From DB If Not Already Set
                            string MainContactEmailAddress = (String.IsNullOrEmpty(myProfile.MainContactEmailAddress) ) ? "[No Email Address]" : myProfile.MainContactEmailAddress;
                            // Example: a first name with an empty last name gives just the first
                            // name, because Trim drops the trailing space. Only when both are
                            // empty is "[No Main Contact]" used.
                            string MainContactName = (String.IsNullOrEmpty(myProfile.MainContactFirstName ) && String.IsNullOrEmpty(myProfile.MainContactLastName)) ? "[No Main Contact]" : (myProfile.MainContactFirstName + " " + myProfile.MainContactLastName).Trim();
                            string LegalName = (String.IsNullOrEmpty(myProfile.LegalName) ) ? "[No Legal Name]" : myProfile.LegalName;
                            string TradingName = (String.IsNullOrEmpty(myProfile.TradingName) ) ? "[No Trading Name]" : myProfile.TradingName;
                            string MainContactMobileNumber = (String.IsNullOrEmpty(myProfile.MainContactMobileNumber) ) ? "[No Mobile Contact Number]" : myProfile.MainContactMobileNumber;

                            // As per request all Sentry logs should contain the following tags:
                            @event.SetTag("Endpoint Identifier", endpointIdentifier);
                            @event.SetTag("Main Contact Name", MainContactName);
                            @event.SetTag("Trading Name", TradingName);
                            @event.SetTag("Legal Name", LegalName);
                            @event.SetTag("Main Contact Mobile Number", MainContactMobileNumber);
                            @event.SetTag("Main Contact Email Address", MainContactEmailAddress);

                            // Returning the event keeps it going to Sentry. Returning null would
                            // drop it.
                            return @event;
                        };
                    }).CreateLogger();
                }
            }

            // Determine If Auditing Is Enabled
            var isAuditingEnabled = databaseContext.Settings.Single(m => m.Key == "EnableDatabaseLogging").Value;
            // Convert.ToBoolean accepts "true" or "false" in any case. A null value gives false,
            // and any other text throws FormatException. The audit sink is layered over whatever
            // Log.Logger is at this point, including the Sentry logger built above.
            if (Convert.ToBoolean(isAuditingEnabled)) {
                // Get Auditing Levels
                var auditingLoggingLevels = databaseContext.Settings.Single(m => m.Key == "DatabaseLoggingLevels").Value;

                // Needed to override default log level
                Log.Logger = new LoggerConfiguration().WriteTo.Logger(Log.Logger, LogEventLevel.Verbose).WriteTo.CustomAuditLogSink(auditingLoggingLevels).CreateLogger();
            }

            // Set Settings Table For Running Server Port, This Will Be Used By
            // Outbound Connections From Our Core Framework Services -> To Do Port Validation
            var myPort = databaseContext.Settings.Single(m => m.Key == "RunningServerPort");
            // LocalServerPort is static, so it stores 0 if nothing assigned it before
            // ConfigureServices ran.
            myPort.Value = LocalServerPort.ToString();
            databaseContext.SaveChanges();

            // Determine If Profile Is Empty
            var localProfile = databaseContext.Profiles.Single(m => m.IsMyProfile == true);

            // Once this is set to "Unknown" the name is no longer empty, so this branch runs at
            // most once for a given profile.
            if (String.IsNullOrEmpty(localProfile.LegalName))
            {
                // Inform Log File
                Serilog.Log.Warning("Legal Name is null or empty. Legal name will now be set to 'Unknown' and profile will be hidden from the global address book.");

                // Set Profile Legal Name To Unknown And Hide From Address Book
                localProfile.LegalName = "Unknown";
                localProfile.HideInPublicAddressBook = true;
                databaseContext.SaveChanges();
            }

            // Initialise Automapper
            var autoMapperConfiguration = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<AutoMapperProfileConfiguration>();
                // Only maps declared in the profile exist. Mapping any other type pair throws when
                // Map is called.
                cfg.CreateMissingTypeMaps = false;
                cfg.ValidateInlineMaps = false;
            });
            var mapper = autoMapperConfiguration.CreateMapper();
            // A single mapper instance is shared by every consumer.
            services.AddSingleton(mapper);

            // Empty Temporary Work Direcory If We Find It
            var workingDirectory = databaseContext.Settings.Single(m => m.Key == "WorkingDirectory").Value;
            if (Directory.Exists(workingDirectory))
            {
                // This runs on every start, before ClearInflightFiles marks unfinished
                // transactions as failed.
                FileHelper.ClearFolder(workingDirectory);
            }

            // Before Our Services Start Up, We Must Set To Failed Any Transactions
            // That Didnt Finish Before The System Was Shutdown As They No-longer Exist
            ClearInflightFiles(databaseContext);

            // Dependancy injection of custom services - these will run on boot as background processes.

            // Resolve Private Network Configuration
            bool enablePrivateNetwork = Convert.ToBoolean(databaseContext.Settings.Single(m => m.Key == "EnablePrivateNetwork").Value);
            
            // Start Private Networking Services If Private Network Is Enabled
            if (enablePrivateNetwork)
            {
                // Check Tunnel Mode - Older Versions Use ICMP Pings To Keep Connections Alive. This Is No
                // Longer Actually Needed As Cloudflare Will Reconnect Any Dead Tunnels, However The ICMP Pings Are Left
                // For Our Hybrid Tunnels To Be Safe And Avoid Having To Refactor It
                bool UseLegacyTunnelMode = Configuration.GetValue<bool>("UseLegacyTunnelMode", false);

                if (UseLegacyTunnelMode)
                {
                    services.AddSingleton<IHostedService, CloudflareServiceLegacy>();
                }
                else
                {
                    services.AddSingleton<IHostedService, CloudflareService>();
                }
                
                // Tokens are validated only when the private network is enabled.
                services.AddSingleton<IHostedService, ValidateTokensService>();
            }
            
            // Base Transports (To And From Hotfolder System)
            services.AddSingleton<IHostedService, FilePickupService>();
            services.AddSingleton<IHostedService, FolderManagementService>();

            // Atlas Services
            services.AddSingleton<IHostedService, ProfilePublishService>();
            services.AddSingleton<IHostedService, AtlasDelayedCallService>();

            // Configuration Profile Services
            services.AddSingleton<IHostedService, LiteAccountPublishService>();
            services.AddSingleton<IHostedService, ProfileUpdateService>();
            services.AddSingleton<IHostedService, LoopbackConnectionCheckService>();
            services.AddSingleton<IHostedService, FormPublishService>();
            services.AddSingleton<IHostedService, HealthCheckPublishService>();
            services.AddSingleton<IHostedService, HealthStatusService>();
            
            // Failsafe
            services.AddSingleton<IHostedService, FailsafeService>();
            
            // Controller MVC Filters
            services.AddScoped<AuthActionFilter>();
            services.AddScoped<LocalConnectionOnlyActionFilter>();
            services.AddScoped<ApiAuthActionFilter>();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, Microsoft.AspNetCore.Hosting.IHostingEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Home/Error");
            }

            // Prevent Cache Issues Because Some Browsers Seem To Ignore Norecycle - https://stackoverflow.com/questions/6511094/asp-net-mvc-3-stopping-form-resubmission-on-browser-backbutton/6511414#6511414
            app.Use(async (httpContext, next) =>
            {
                // The header is set before next() because headers can no longer change once the
                // response body has started.
                httpContext.Response.Headers["Cache-Control"] = "no-cache";
                await next();
            });

            // Enable middleware to serve generated Swagger as a JSON endpoint.
            app.UseSwagger();

            // Enable middleware to serve swagger-ui (HTML, JS, CSS, etc.), specifying the Swagger JSON endpoint.
            app.UseSwaggerUI(c => { c.SwaggerEndpoint("/swagger/v1/swagger.json", "Nimbus API V1"); });

            app.UseHttpsRedirection();
            app.UseStaticFiles();
            app.UseCookiePolicy();
            // Session must come before UseMvc so that controllers and the session TempData
            // provider can reach it.
            app.UseSession();

            // CORS is placed before UseMvc so its headers are applied to controller responses.
            app.UseCors(options => options.AllowAnyOrigin().AllowAnyHeader());

            // Inject Broken Middleware
            app.UseExceptionHandler(errorApp =>
            {
                // This handler is registered after the one above, so it sits nearer MVC and
                // handles controller exceptions first. The outer handler only sees exceptions from
                // the middleware between the two.
                errorApp.Run(async context =>
                {
                    var exceptionHandlerFeature = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
                    var exception = exceptionHandlerFeature.Error;

                    Serilog.Log.Error(exception, "Unhandled Exception");

                    // Only Seems To Help If We Write To Console - We Have Seen This Before?
                    System.Console.WriteLine(exception.ToString());
                });
            });

            app.UseMvc(routes =>
            {
                // With the defaults, "/" resolves to Dashboard.Index and id is optional.
                routes.MapRoute(
                    name: "default",
                    template: "{controller=Dashboard}/{action=Index}/{id?}");
            });
        }

        private void ClearInflightFiles(DatabaseContext dbContext)
        {
            Log.Information("Setting Pending Transactions To Failed");

            // Any() and the foreach each run this query against the database. Every message with
            // no CompletedAt gets the same UTC time and the FAILED status, and all are saved
            // together.
            var pendingTransactions = dbContext.TransactedMessages.Where(m => m.CompletedAt == null);
            if (!pendingTransactions.Any())
            {
                return;
            }

            // A "FAILED" status row must exist exactly once, or Single throws. This lookup is only
            // reached when at least one message is pending.
            int failedStatusId = dbContext.Statuses.Single(m => m.Value == "FAILED").Id;
            foreach (var transaction in pendingTransactions)
            {
                transaction.CompletedAt = DateTime.UtcNow;
                transaction.StatusId = failedStatusId;
            }

            dbContext.SaveChanges();
        }

        /// <summary>
        /// The file is read from the folder holding the executing assembly. It is deleted only
        /// after every update succeeds. After a failure it stays in place and is processed again on
        /// the next start.
        /// </summary>
        private static void PostInstallUpdate()
        {
            // Build File Path
            string postInstallFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PostInstall.ini");

            // Check To See If File Exists
            if (!File.Exists(postInstallFile)) return;

            // Inform Log File
            Log.Information("Post Install File Found At {0}", postInstallFile);

            // Read Configuration File
            var data = File.ReadAllLines(postInstallFile).Where(m => m.Contains("="))
                .Select(s => s.Split(new[] { '=' }, 2))
                .ToDictionary(key => key[0].Trim(), value => value[1].Trim());
            
            // Process File
            try
            {
                // Process Directory Updates
                if (data.ContainsKey("DropDirectory"))
                {
                    // The ini key DropDirectory maps to the FileDropDirectory setting, and
                    // PickupDirectory maps to FilePickupDirectory. Their names differ.
                    ChangeSetting("FileDropDirectory", data["DropDirectory"]);
                }

                // Process Directory Updates
                if (data.ContainsKey("PickupDirectory"))
                {
                    ChangeSetting("FilePickupDirectory", data["PickupDirectory"]);
                }

                // Process Working Directory Updates
                if (data.ContainsKey("WorkingDirectory"))
                {
                    ChangeSetting("WorkingDirectory", data["WorkingDirectory"]);
                }

                // Zero Token If New Install - Mitigates Careless Security Issues And Allows New Installs To Get Back Online Easier
                if (data.ContainsKey("InstallType"))
                {
                    // Only an InstallType of "INSTALL", in any case, blanks the token pair. Any
                    // other value leaves the tokens as they are.
                    if (data["InstallType"].Equals("INSTALL", StringComparison.OrdinalIgnoreCase))
                    {
                        // The default-value log line shows "(Not Set)" for these empty values.
                        ChangeSetting("ServiceTokenSecret", "");
                        ChangeSetting("ServiceTokenClientId", "");
                    }
                }

                // Set Central Server Id From PostInstall.ini
                if (data.ContainsKey("CentralServerId"))
                {
                    ChangeSetting("CentralServerId", data["CentralServerId"]);
                }

                // Set Private Network Shared Service Token From PostInstall.ini
                if (data.ContainsKey("SharedServiceTokenClientId"))
                {
                    ChangeSetting("SharedServiceTokenClientId", data["SharedServiceTokenClientId"]);
                }
                
                // Set Private Network Shared Service Token Secret From PostInstall.ini
                if (data.ContainsKey("SharedServiceTokenSecret"))
                {
                    ChangeSetting("SharedServiceTokenSecret", data["SharedServiceTokenSecret"]);
                }
                
                // Set Private Network Domain Name From PostInstall.ini
                if (data.ContainsKey("PrivateNetworkDomain"))
                {
                    ChangeSetting("PrivateNetworkDomain", data["PrivateNetworkDomain"]);
                }

                // Set Upgrade Information URL From PostInstall.ini
                if (data.ContainsKey("UpgradeInformationUrl"))
                {
                    ChangeSetting("UpgradeInformationUrl", data["UpgradeInformationUrl"]);
                }

                // Set Enviroment From PostInstall.ini
                if (data.ContainsKey("Environment"))
                {
                    ChangeSetting("Environment", data["Environment"]);
                }

                // Set Enable Rules Engine From PostInstall.ini
                if (data.ContainsKey("EnableRulesEngine"))
                {
                    ChangeSetting("EnableRulesEngine", data["EnableRulesEngine"]);
                }

                // Update The Superlite Download Path From PostInstall.ini
                if (data.ContainsKey("SuperliteDownloadPath"))
                {
                    ChangeSetting("SuperliteDownloadPath", data["SuperliteDownloadPath"]);
                }

                // Process Profile Updates
                if (data.ContainsKey("ProfileLegalName"))
                {
                    Log.Information(" >> Processing Profile");
                    // Every one of these nine keys must be present once ProfileLegalName is. A
                    // missing one throws KeyNotFoundException, which the catch below handles, so
                    // the file is kept. Settings already written above stay saved, because each
                    // ChangeSetting commits on its own.
                    ChangeProfileDetails(data["ProfileLegalName"], data["ProfileTradingName"], data["ProfileOfficePhone"], data["ProfileOfficeEmail"], data["ProfileEndpointName"], data["ContactFirstName"], data["ContactLastName"], data["ContactEmail"], data["ContactPhone"]);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not update local settings\\profile based on post install file. Exiting post install process.");
                return;
            }

            // Remove PostInstall File
            try
            {
                // This is reached only when the try above completed without throwing.
                File.Delete(postInstallFile);
                Log.Information("Post Install Processing Finished Successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not remove post install file. This should be removed manually.");
            }
        }

        private static void ChangeSetting(string key, string value, bool overrideDefault = true) 
        {
            // Secrecy is decided by the key name alone, so ServiceTokenSecret and
            // SharedServiceTokenSecret are masked but ServiceTokenClientId is logged in full.
            bool isSecret = key.Contains("Secret", StringComparison.OrdinalIgnoreCase);
            // An empty secret is logged as-is rather than "(Hidden)", so clearing a token stays
            // visible in the log.
            Log.Information(" >> Updating > {0} < to > {1}", key, (isSecret && !String.IsNullOrEmpty(value)) ? "(Hidden)" : value);

            using (var dbContext = new DatabaseContext.DataContextFactory(null).CreateDbContext(null))
            {
                // Each call opens its own context and saves at once. Single throws if the key row
                // is missing.
                var settingEntry = dbContext.Settings.Single(m => m.Key == key);
                settingEntry.Value = value;

                // With overrideDefault false, only Value changes and DefaultValue keeps its seeded
                // value.
                if (overrideDefault) {

                    // Example: an empty old default and a new secret are logged as "(Not Set)" and
                    // "(Hidden)".
                    string existingValue = settingEntry.DefaultValue;
                    if (String.IsNullOrEmpty(existingValue)) {
                        existingValue = "(Not Set)";
                    }
                    else if (isSecret) {
                        existingValue = "(Hidden)";
                    }

                    string newValue = value;
                    if (String.IsNullOrEmpty(newValue)) {
                        newValue = "(Not Set)";
                    }
                    else if (isSecret) {
                        newValue = "(Hidden)";
                    }

                    Log.Information("Changing Default Value For Setting > {0} < From > {1} < To > {2} <", key, existingValue, newValue);
                    settingEntry.DefaultValue = value;
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Every field is overwritten, even with empty strings. The endpoint name is stored in
        /// Description.
        /// </summary>
        private static void ChangeProfileDetails(string ProfileLegalName, string ProfileTradingName, string ProfileOfficePhone, string ProfileOfficeEmail, string ProfileEndpointName, string ContactFirstName, string ContactLastName, string ContactEmail, string ContactPhone)
        {
            using (var dbContext = new DatabaseContext.DataContextFactory(null).CreateDbContext(null))
            {
                // Exactly one profile must have IsMyProfile set, or Single throws.
                var myProfile = dbContext.Profiles.Single(m => m.IsMyProfile);

                myProfile.LegalName = ProfileLegalName;
                myProfile.TradingName = ProfileTradingName;
                myProfile.PhoneOffice = ProfileOfficePhone;
                myProfile.EmailOffice = ProfileOfficeEmail;
                myProfile.Description = ProfileEndpointName;

                myProfile.MainContactFirstName = ContactFirstName;
                myProfile.MainContactLastName = ContactLastName;
                myProfile.MainContactEmailAddress = ContactEmail;
                myProfile.MainContactMobileNumber = ContactPhone;

                Serilog.Log.Information("Profile Updated To: " + JsonConvert.SerializeObject(myProfile));
                dbContext.SaveChanges();
            }
        }
    }
}
