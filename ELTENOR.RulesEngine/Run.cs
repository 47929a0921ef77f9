/*
 * Compiles C# rule source stored on rule records into a DLL at run time, loads it into its own
 * plugin load context, and either calls its EntryPoint method or runs its test methods. Each run
 * is recorded as a rule execution row. RunAllRules and RunSingleRule choose the rules, and every
 * RunRule call they make shares one batch id and a sequence number that rises by one per rule.
 * RunRule adds the execution row first, then fills in input data, results, errors and timing,
 * committing through the unit of work at several points. The values given to the constructor
 * become the six arguments passed to each rule's EntryPoint.
 */
using McMaster.NETCore.Plugins;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using ELTENOR.DAL.Client.Interface;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Collections.Immutable;

namespace ELTENOR.RulesEngine
{
    /// <summary>
    /// Holds the context of one message transfer, so every rule run through an instance sees the
    /// same file, parties and stage, and writes its execution against the same transacted message
    /// id.
    /// </summary>
    public class Run
    {
        /// <summary>
        /// Shared by every method here; each Complete call commits the changes made since the
        /// previous one, including changes to the execution object after AddRuleExecution.
        /// </summary>
        private IUnitOfWork _unitOfWork;
        private string _filePath;
        private string _sender;
        private string _recipient;
        private string _alias;
        /// <summary>
        /// Compared without regard to case against six stage names in RunAllRules to choose rules,
        /// stored on each execution, and passed as the first EntryPoint argument.
        /// </summary>
        private string _runTime;
        private string _fileHash;
        private int _transactedMessageId;
        /// <summary>
        /// Chooses between the CustomRule.Rule and CustomRule.Test classes and between calling
        /// EntryPoint or running tests; it is also stored as IsTest.
        /// </summary>
        private bool _testMode;

        public Run(IUnitOfWork unitOfWork, bool testMode, int transactedMessageId, string runTime, string filePath, string fileHash, string sender, string recipient, string alias)
        {
            this._filePath = filePath;
            this._sender = sender;
            this._recipient = recipient;
            this._alias = alias;
            this._unitOfWork = unitOfWork;
            this._runTime = runTime;
            this._fileHash = fileHash;
            this._transactedMessageId = transactedMessageId;
            this._testMode = testMode;
        }

        /// <summary>
        /// Returns null when the engine is switched off, otherwise the upper-case batch id. The id
        /// is returned even when no rule matches, in which case no execution rows are written.
        /// </summary>
        public string RunAllRules()
        {

            // Convert.ToBoolean on a string accepts "true" or "false" in any case, returns false
            // for a null string, and throws FormatException for any other text.
            if (!Convert.ToBoolean(_unitOfWork.SettingRepository.GetSetting("EnableRulesEngine").Value))
            {
                Serilog.Log.Debug("Rules enging disabled by system setting. Exiting.");
                return null;
            }

            Log.Information("Running all rules");

            // Starts at 1 and goes up once per rule, so SequenceNumber records the order of runs
            // within the batch.
            int currentRuleSequence = 1;

            string batchId = Guid.NewGuid().ToString().ToUpper();

            Log.Information("Batch Id For Rule Execution > {0} <", batchId);

            // A rule qualifies only if it is enabled and has the flag for the current stage set.
            // For example, a run time of "inboundend" selects rules with RunOnInboundEnd, and a
            // run time matching none of the six names selects nothing. Matches run in rule name
            // order.
            foreach (var rule in _unitOfWork.RuleRepository.Get().Where(m => m.Enabled &&
                 (
                (m.RunOnLiteAccountInboundStart && _runTime.Equals("LiteAccountInboundStart", StringComparison.OrdinalIgnoreCase)) ||
                (m.RunOnLiteAccountInboundEnd && _runTime.Equals("LiteAccountInboundEnd", StringComparison.OrdinalIgnoreCase)) ||
                (m.RunOnInboundStart && _runTime.Equals("InboundStart", StringComparison.OrdinalIgnoreCase)) ||
                (m.RunOnInboundEnd && _runTime.Equals("InboundEnd", StringComparison.OrdinalIgnoreCase)) ||
                (m.RunOnOutboundStart && _runTime.Equals("OutboundStart", StringComparison.OrdinalIgnoreCase)) ||
                (m.RunOnOutboundEnd && _runTime.Equals("OutboundEnd", StringComparison.OrdinalIgnoreCase))
                 )
                ).OrderBy(m => m.RuleName))
            {
                // Compile and run errors are caught inside RunRule and stored on the execution, so
                // one failing rule does not stop the rules after it.
                RunRule(rule, currentRuleSequence, batchId);
                currentRuleSequence += 1;
            }

            return batchId;
        }

        /// <summary>
        /// Looks up by id alone and ignores the Enabled flag and the stage flags. An unknown id
        /// runs nothing but still returns a fresh batch id.
        /// </summary>
        public string RunSingleRule(int ruleId)
        {

            if (!Convert.ToBoolean(_unitOfWork.SettingRepository.GetSetting("EnableRulesEngine").Value))
            {
                Serilog.Log.Debug("Rules enging disabled by system setting. Exiting.");
                return null;
            }

            Log.Information("Running single rule > {0} <", ruleId);

            int currentRuleSequence = 1;

            string batchId = Guid.NewGuid().ToString().ToUpper();

            Log.Information("Batch Id For Rule Execution > {0} <", batchId);

            foreach (var rule in _unitOfWork.RuleRepository.Get().Where(m => m.Id == ruleId))
            {
                RunRule(rule, currentRuleSequence, batchId);
                currentRuleSequence += 1;
            }

            return batchId;
        }

        /// <summary>
        /// Checks the engine setting again for every rule, so turning it off partway through a
        /// batch makes the remaining rules return without writing an execution row. With no batch
        /// id given, the rule gets one of its own.
        /// </summary>
        private void RunRule(Database.Client.Entities.Rule rule, int sequenceNumber = 0, string batchId = null)
        {

            if (!Convert.ToBoolean(_unitOfWork.SettingRepository.GetSetting("EnableRulesEngine").Value))
            {
                Serilog.Log.Debug("Rules enging disabled by system setting. Exiting.");
                return;
            }

            Log.Information("Running rule > {0} - {1} < ", rule.Id, rule.RuleName);

            if (batchId == null)
            {
                batchId = Guid.NewGuid().ToString().ToUpper();
                Log.Information("No Batch Id Passed - New Batch Id For Rule Execution > {0} <", batchId);
            }

            Log.Information("Running Rule With Id " + rule.Id + " and name " + rule.RuleName);

            Log.Debug("Preparing rule execution object and storing in database");
            // The row is saved before compiling so that a record exists even when compilation or
            // loading fails; the later fields are filled in on this same object.
            Database.Client.Entities.RuleExecution ruleExecution = new Database.Client.Entities.RuleExecution()
            {
                TransactedMessageId = this._transactedMessageId,
                SequenceNumber = sequenceNumber,
                StartedAt = DateTime.UtcNow,
                RuleId = rule.Id,
                BatchId = batchId,
                Runtime = _runTime,
                IsTest = _testMode
            };
            _unitOfWork.RuleRepository.AddRuleExecution(ruleExecution);
            _unitOfWork.Complete();

            // Collects compile errors, SDK load failures and exception text. At the end, an empty
            // value is the only thing that marks the execution as successful.
            string fullError = "";

            Log.Debug("Starting stopwatch");
            // Timing starts before compilation, so Duration includes compile and load time. In
            // rule mode the watch stops after EntryPoint; in test mode and after an error it keeps
            // running until Duration is read.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            PluginLoader loader = null;
            try
            {

                Log.Debug("Constructing the rule code");
                // Using lines from the rule follow the fixed using. GlobalVariables and RuleCode
                // become members of CustomRule.Rule, and TestCode becomes members of
                // CustomRule.Test. Because both classes sit in one compilation unit, a compile
                // error in the test code also fails normal runs. Null fields concatenate as empty
                // text.
                string code =
                    "using ELTENOR.RulesEngine;" + Environment.NewLine +
                    rule.Using + Environment.NewLine +
                    "namespace CustomRule {" + Environment.NewLine +
                    "	class Rule" + Environment.NewLine +
                    "	{" + Environment.NewLine +
                            rule.GlobalVariables + Environment.NewLine + Environment.NewLine +
                            rule.RuleCode + Environment.NewLine + Environment.NewLine +
                    "	}" + Environment.NewLine +
                            Environment.NewLine +
                    "	class Test" + Environment.NewLine +
                    "	{" + Environment.NewLine + Environment.NewLine +
                            rule.TestCode + Environment.NewLine + Environment.NewLine +
                    "	}" + Environment.NewLine +
                    "}";


                Log.Debug("Parsing rule code into the SyntaxTree");
                var st = CSharpSyntaxTree.ParseText(code);

                Log.Debug("Preparing to compile");

                // Used only as the assembly's identity name; the file written to disk is named
                // separately below.
                string assemblyName = Path.GetRandomFileName();

                string myAssemblyLocation = AppDomain.CurrentDomain.BaseDirectory;

                // The folder holding the core library assembly, which is where the framework DLLs
                // named below are looked for. CreateFromFile throws if one of them is absent, and
                // the catch records this as a runtime error.
                string coreAssemblyDirectory = Path.GetDirectoryName(typeof(Object).Assembly.Location);

                Log.Debug("Gathering references");
                List<MetadataReference> references = new List<MetadataReference>() {
                MetadataReference.CreateFromFile(typeof(Object).GetTypeInfo().Assembly.Location),
                MetadataReference.CreateFromFile(typeof(Enumerable).GetTypeInfo().Assembly.Location),

                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "netstandard.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.Private.CoreLib.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "mscorlib.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.Linq.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.Drawing.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.Data.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.Xml.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.IO.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.IO.FileSystem.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.Core.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.Collections.dll")),
                    MetadataReference.CreateFromFile(Path.Combine(coreAssemblyDirectory, "System.Runtime.dll")),

                    MetadataReference.CreateFromFile(Path.Combine(myAssemblyLocation, "ELTENOR.RulesEngine.dll")),
            };

                Assembly entryAssembly = Assembly.GetEntryAssembly();

                // Adds a reference for each assembly the host's entry assembly references, loading
                // each to find its path. The null check skips this when there is no managed entry
                // assembly.
                entryAssembly?.GetReferencedAssemblies().ToList().ForEach(a => references.Add(MetadataReference.CreateFromFile(Assembly.Load(a).Location)));


                // The folder is emptied before every compile, so only the newest DLL is kept.
                // Files that cannot be deleted are logged and left in place.
                string codeBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RuleCompilation");
                Log.Debug("Preparing output path > {0} <", codeBasePath);
                if (!System.IO.Directory.Exists(codeBasePath))
                {
                    System.IO.Directory.CreateDirectory(codeBasePath);
                }
                ClearFolder(codeBasePath);


                // A new GUID name on each run keeps the output from clashing with a leftover file
                // that ClearFolder could not remove.
                string outputDLL = Guid.NewGuid().ToString().ToLower() + ".dll";
                Log.Information("Output DLL > {0} <", outputDLL);

                string sdkPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SDKs");
                Log.Information("Loading SDKs from > {0} <", sdkPath);
                if (!System.IO.Directory.Exists(sdkPath))
                {
                    System.IO.Directory.CreateDirectory(sdkPath);
                }

                List<string> loadedAssemblies = new List<string>();
                loadedAssemblies.Add(Path.Combine(myAssemblyLocation, "ELTENOR.RulesEngine.dll"));
                // Only files one level down, inside subfolders of SDKs, are picked up; files
                // placed directly in SDKs are ignored. A file is skipped when an existing
                // reference's display text contains its file name. For example, Foo.dll is skipped
                // if a reference path ends in MyFoo.dll, because the check uses Contains.
                foreach (string sdkFolder in System.IO.Directory.GetDirectories(sdkPath))
                {
                    foreach (var sdkFile in System.IO.Directory.GetFiles(sdkFolder))
                    {
                        if (new string[] { ".dll", ".exe" }.Contains(Path.GetExtension(sdkFile.ToLower())) && !references.Any(m => m.Display.Contains(Path.GetFileName(sdkFile))))
                        {
                            PortableExecutableReference reference = MetadataReference.CreateFromFile(sdkFile);
                            references.Add(reference);
                            // Everything in this list, starting with the engine's own DLL, is
                            // loaded into the plugin context before the rule assembly.
                            loadedAssemblies.Add(sdkFile);
                        }
                    }
                }

                Log.Information("Compiling code");
                // Arguments are positional and follow the constructor's parameter order, so adding
                // or removing one shifts the meaning of every value after it.
                CSharpCompilationOptions options = new CSharpCompilationOptions(
                    OutputKind.DynamicallyLinkedLibrary,
                    false,                      // bool reportSuppressedDiagnostics
                    null,                       // string moduleName
                    null,                       // string mainTypeName
                    null,                       // string scriptClassName
                    null,                       // IEnumerable<string> usings
                    OptimizationLevel.Debug,    // OptimizationLevel optimizationLevel
                    false,                      // bool checkOverflow
                    true,                       // bool allowUnsafe
                    null,                       // string cryptoKeyContainer
                    null,                       // string cryptoKeyFile
                    default(ImmutableArray<byte>),                       // ImmutableArray<byte> cryptoPublicKey
                    null,                       // bool? delaySign
                    Platform.AnyCpu,            // Platform platform
                    ReportDiagnostic.Default,   // ReportDiagnostic generalDiagnosticOption
                    4,                          // int warningLevel
                    null,                       // IEnumerable<KeyValuePair<string, ReportDiagnostic>> specificDiagnosticOptions
                    true,                       // bool concurrentBuild
                    false,                      // bool deterministic
                    null,                       // XmlReferenceResolver xmlReferenceResolver
                    null,                       // SourceReferenceResolver sourceReferenceResolver
                    null,                       // MetadataReferenceResolver metadataReferenceResolver
                    null,                       // AssemblyIdentityComparer assemblyIdentityComparer
                    null,                       // StrongNameProvider strongNameProvider
                    false,                      // bool publicSign
                    MetadataImportOptions.Public, // MetadataImportOptions metadataImportOptions
                    NullableContextOptions.Disable         // NullableContextOptions nullableContextOptions
                );

                CSharpCompilation compilation = CSharpCompilation.Create(
                    assemblyName,
                    syntaxTrees: new[] { st },
                    references: references,
                    options: options);

                Log.Information("Storing Output DLL");
                EmitResult result = compilation.Emit(Path.Combine(codeBasePath, outputDLL));

                if (!result.Success)
                {
                    Log.Error("Error compiling rule");
                    // Only errors, and warnings promoted to errors, fail the build. Each one
                    // becomes "Compile Error CS0103: message". The catch below appends the
                    // exception message, so the stored text lists these errors a second time after
                    // a Runtime Error prefix.
                    IEnumerable<Diagnostic> failures = result.Diagnostics.Where(diagnostic => diagnostic.IsWarningAsError || diagnostic.Severity == DiagnosticSeverity.Error);
                    foreach (Diagnostic diagnostic in failures)
                    {
                        fullError += string.Format("Compile Error {0}: {1}"
                            , diagnostic.Id
                            , diagnostic.GetMessage() + Environment.NewLine);
                    }
                    throw new Exception(fullError);
                }



                Log.Information("Setting up loader");
                // The rule assembly gets its own load context. It is disposed at the end of the try
                // block, or in the catch when the rule fails.
                loader = PluginLoader.CreateFromAssemblyFile(Path.Combine(codeBasePath, outputDLL));

                Log.Information("Loading SDK files into loader");
                // A path that fails to load is recorded but does not stop the run. Because
                // fullError is then non-empty, the execution ends as unsuccessful even if the rule
                // itself returns normally.
                foreach (var assemblyPath in loadedAssemblies)
                {
                    try
                    {
                        loader.LoadAssemblyFromPath(assemblyPath);
                    }
                    catch (Exception ex)
                    {
                        fullError = fullError + ex.Message + " (" + assemblyPath + ")" + Environment.NewLine + ex.StackTrace + Environment.NewLine;
                    }
                }

                // Loads the compiled rule DLL written above through the plugin context.
                var assembly = loader.LoadDefaultAssembly();

                string targetMode = _testMode ? "Test" : "Rule";

                // This is a prefix test, so a type such as CustomRule.RuleHelper, or a type nested
                // in Rule, also matches, and whichever GetTypes returns first is used. First
                // throws when nothing matches.
                string FullTypeName = assembly.GetTypes().First(m => m.FullName.StartsWith("CustomRule." + targetMode)).FullName;
                var myType = assembly.GetType(FullTypeName);
                Log.Debug("Creating instance");
                var instance = assembly.CreateInstance(FullTypeName);
                // The order here must match EntryPoint's parameters: run time, file path, file
                // hash, sender, recipient, alias. A different parameter count makes Invoke throw
                // TargetParameterCountException.
                object[] runParameters = new object[] { _runTime, _filePath, _fileHash, _sender, _recipient, _alias };

                // Saved before the rule runs, so the inputs are kept even if the rule throws.
                ruleExecution.InputData = JsonConvert.SerializeObject(runParameters);
                _unitOfWork.Complete();

                if (!_testMode)
                {
                    Log.Information("Running rule code");
                    // If no member is named EntryPoint, First throws. If that member is not a
                    // method, the cast yields null and the call throws. Exceptions raised inside
                    // the rule arrive wrapped in TargetInvocationException, which is why the catch
                    // also records InnerException.
                    dynamic response = (myType.GetMember("EntryPoint").First() as MethodInfo)
                         .Invoke(instance, runParameters);

                    if (response != null)
                    {
                        Log.Information("Return data received - processing & storing");

                        // The response is read by property name through reflection. A missing or
                        // null Success or AbortTransfer counts as true. For example, a response
                        // with only Success = false stores Success false and AbortTransfer true. A
                        // null response leaves all four fields unset.
                        ruleExecution.Success = Convert.ToBoolean(TryGetPropertyValue(response, "Success", "true"));
                        ruleExecution.ErrorMessage = TryGetPropertyValue(response, "ErrorMessage", null);
                        ruleExecution.AbortTransfer = Convert.ToBoolean(TryGetPropertyValue(response, "AbortTransfer", "true"));
                        ruleExecution.Details = TryGetPropertyValue(response, "Details", null);
                    }

                    sw.Stop();
                    Log.Information("Rule completed in {0}ms", sw.ElapsedMilliseconds);
                }
                else
                {
                    Log.Information("Running rule tests");
                    // GetMembers returns public members, including ones inherited from Object. The
                    // filter below keeps only public methods declared on Test, and the "." check
                    // drops constructors such as .ctor.
                    MemberInfo[] members = myType.GetMembers();


                    List<string> failed = new List<string>();
                    List<string> passed = new List<string>();

                    Log.Information("Searching for tests");
                    foreach (var member in members)
                    {
                        if (!member.Name.StartsWith("."))
                        {
                            try
                            {
                                // For an overloaded name, GetMember returns all overloads and the
                                // first is used.
                                MethodInfo method = myType.GetMember(member.Name).First() as MethodInfo;

                                if (!method.IsPublic || !method.DeclaringType.Name.Equals("Test") || method.Name.Contains(".") || method.IsConstructor)
                                {
                                    continue;
                                }
                                Log.Information("Executing > {0} <", member.Name);

                                // Tests are called with no arguments and their result is cast to
                                // bool. A test that needs parameters, or returns anything other
                                // than bool, throws and is listed as failed. The Success log line
                                // below is written for false results too.
                                if (!(bool)method.Invoke(instance, null))
                                {
                                    failed.Add(member.Name + " - Test Indicated Error");
                                }
                                else
                                {
                                    passed.Add(member.Name);
                                }
                                Log.Information("    > Success");
                            }
                            catch (Exception e)
                            {
                                // A failure with an inner exception adds two entries: the
                                // reflection wrapper message and the test's own message.
                                failed.Add(member.Name + " - " + e.Message);
                                if (e.InnerException != null)
                                {
                                    failed.Add(member.Name + " - " + e.InnerException.Message);
                                }
                                Log.Information(e, "    > Failed");
                            }
                        }
                    }

                    Log.Information("Storing test results");
                    // Success is true even when tests fail; the outcome lives in the lists. For
                    // example, passed tests A and B are stored as "A|B".
                    ruleExecution.Success = true;
                    ruleExecution.TestsPassed = String.Join("|", passed);
                    ruleExecution.TestsFailed = String.Join("|", failed);

                    _unitOfWork.Complete();
                }

                Log.Debug("Disposing of instance");
                loader.Dispose();
            }
            catch (Exception ex)
            {
                // Both the outer and inner messages and stack traces are kept, because reflection
                // and compile failures carry the useful detail at different levels.
                fullError = fullError + string.Format("Runtime Error {0}", ex.Message) + Environment.NewLine;
                fullError = fullError + ex.StackTrace + Environment.NewLine;
                if (ex.InnerException != null)
                {
                    fullError = fullError + string.Format("Runtime Inner Error {0}", ex.InnerException.Message) + Environment.NewLine;
                    fullError = fullError + ex.InnerException.StackTrace + Environment.NewLine;
                }
                Log.Error(fullError);
                Log.Warning("Rule execution error: " + fullError);
                loader?.Dispose();
            }

            ruleExecution.FinishedAt = DateTime.UtcNow;
            // Convert.ToInt32 throws OverflowException if the elapsed time exceeds int.MaxValue
            // milliseconds, about 24.8 days.
            ruleExecution.Duration = Convert.ToInt32(sw.ElapsedMilliseconds);
            ruleExecution.ExecutionError = fullError;
            // Depends only on collected errors, so a rule that returns Success = false still
            // counts as an execution that ran successfully.
            ruleExecution.ExecutionSuccessful = String.IsNullOrEmpty(fullError);
            _unitOfWork.Complete();

            Log.Information("Finished processing rule");
        }

        /// <summary>
        /// Looks up a public instance property by name and returns its ToString text, or the
        /// default when the property is missing or null. For example, a bool false gives "False",
        /// which Convert.ToBoolean accepts. A null object throws from GetType.
        /// </summary>
        public static string TryGetPropertyValue(object objectToCheck, string propertyName, string defaultValue)
        {
            var objectType = objectToCheck.GetType();
            if (objectType.GetProperty(propertyName) == null)
            {
                return defaultValue;
            }
            var value = objectType.GetProperty(propertyName).GetValue(objectToCheck, null);
            return value == null ? defaultValue : value.ToString();
        }

        /// <summary>
        /// Works depth first: each subfolder is emptied recursively before it is deleted. Read-only
        /// flags are cleared before files are deleted. A failure on one entry is logged and the
        /// loop continues, and a subfolder that still holds files makes its Delete throw, which is
        /// also logged.
        /// </summary>
        private void ClearFolder(string folderPath)
        {
            Log.Information("Clearing directory > {0} <", folderPath);
            System.IO.DirectoryInfo DirInfo = new System.IO.DirectoryInfo(folderPath);
            foreach (FileInfo file in DirInfo.GetFiles())
            {
                try
                {
                    file.IsReadOnly = false;
                    file.Delete();
                }
                catch (Exception e)
                {
                    Log.Warning("Unable to delete file > {0} < - {1}", file.FullName, e.Message);
                }
            }
            foreach (DirectoryInfo subFolder in DirInfo.GetDirectories())
            {
                try
                {
                    ClearFolder(subFolder.FullName);
                    subFolder.Delete();
                }
                catch (Exception e)
                {
                    Log.Warning("Unable to delete directory contents > {0} < - {1}", subFolder.FullName, e.Message);
                }
            }
        }

        private static Action<string> Write = Console.WriteLine;
    }
}
