/*
 * Holds logging settings that round-trip through YAML, and turns them into an NLog configuration.
 * FromFile and ToFile map the public properties to YAML with YamlDotNet's default naming, so keys
 * absent from the file keep the constructor's values. ConfigureNLog builds targets for the
 * console, an in-memory buffer, two log files and four mail recipient lists, then adds rules per
 * level. The fixed file and memory targets always receive their levels, while the dated file,
 * console and mail targets receive only levels at or above LogLevel. The result is installed as
 * the global LogManager configuration, so calling ConfigureNLog again replaces every earlier rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using YamlDotNet.Serialization;
using NLog;
using NLog.Config;
using NLog.Targets;
using MailKit.Security;

namespace JBlazor
{
    /// <summary>
    /// Nastavení pro error logování.
    /// </summary>
    public class NlogConfig
    {
        /// <summary>
        /// Jméno aplikace (odesilatel pro email).
        /// </summary>
        public string AppName { get; set; }
        /// <summary>
        /// Složka pro ukládání logů.
        /// </summary>
        public string Folder { get; set; }
        /// <summary>
        /// Úroveň logdování pro uložení do logu.
        /// </summary>
        public string LogLevel { get; set; }
        /// <summary>
        /// Maximální počet dní pro dobu uložení logů.
        /// </summary>
        public int MaxDays { get; set; }
        /// <summary>
        /// Maximální povolená velikost logu.
        /// </summary>
        public int MaxSize { get; set; }
        /// <summary>
        /// Zobrazení logu v konzoli se vypisuje.
        /// </summary>
        public bool ShowInConsole { get; set; }
        /// <summary>
        /// Smtp server.
        /// </summary>
        public string SmtpServer { get; set; }
        /// <summary>
        /// Smtp odesílatel.
        /// </summary>
        public string SmtpSender { get; set; }
        /// <summary>
        /// Smtp uživatelské jméno.
        /// </summary>
        public string SmtpUserName { get; set; }
        /// <summary>
        /// Smtp heslo.
        /// </summary>
        public string SmtpPassword { get; set; }
        /// <summary>
        /// Smtp port.
        /// </summary>
        public int SmtpPort { get; set; }
        /// <summary>
        /// Smtp požadavek na SSL spojení.
        /// </summary>
        public bool SmtpSSL { get; set; }
        /// <summary>
        /// Odeslat maily o informacích.
        /// </summary>
        public bool SendMailInfo { get; set; }
        /// <summary>
        /// Seznam příjemců info mailů.
        /// </summary>
        public List<string> InfoMailRecipients { get; set; }
        /// <summary>
        /// Odeslat maily o varování.
        /// </summary>
        public bool SendMailWarn { get; set; }
        /// <summary>
        /// Seznam příjemců warn mailů.
        /// </summary>
        public List<string> WarnMailRecipients { get; set; }
        /// <summary>
        /// Odeslat mail o chybách.
        /// </summary>
        public bool SendMailError { get; set; }
        /// <summary>
        /// Seznam příjemců error mailů.
        /// </summary>
        public List<string> ErrorMailRecipients { get; set; }
        /// <summary>
        /// Odeslat mail o fatálních chybách.
        /// </summary>
        public bool SendMailFatal { get; set; }
        /// <summary>
        /// Seznam příjemců fatal mailů.
        /// </summary>
        public List<string> FatalMailRecipients { get; set; }

        /// <summary>
        /// Konstruktor třídy nastavení. Inicializace hodnotami.
        /// </summary>
        public NlogConfig()
        {
            // These defaults apply both to direct construction and to keys missing from the YAML.
            // With Trace, every level is written to the dated file and, when ShowInConsole is set,
            // to the console. All four Send flags start false with empty recipient lists, so no
            // mail target gets a rule until a flag is switched on.
            AppName = "DefaultName";
            Folder = "Log";
            LogLevel = "Trace";
            MaxDays = 1;
            // MaxSize is handed to ArchiveAboveSize, which counts bytes. With the default, the
            // dated file is archived once it grows past about 1 MB.
            MaxSize = 1000000;
            ShowInConsole = true;
            SmtpServer = "";                       
            SmtpSender = "";
            SmtpUserName = "";
            SmtpPassword = "";
            SmtpPort = 0;
            SmtpSSL = false;
            SendMailInfo = false;
            InfoMailRecipients = new List<string>();
            SendMailWarn = false;
            WarnMailRecipients = new List<string>();
            SendMailError = false;
            ErrorMailRecipients = new List<string>();
            SendMailFatal = false;
            FatalMailRecipients = new List<string>();
        }

        /// <summary>
        /// Načíst konfiguraci z yaml souboru.
        /// </summary>
        /// <param name="filePath">Cesta k yaml souboru.</param>
        /// <returns>Vrátí nastavené konfigurace.</returns>
        public static NlogConfig FromFile(string filePath)
        {
            var deserializer = new DeserializerBuilder()
                .Build();
            NlogConfig config;
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing. A missing file makes the FileStream constructor throw, and that exception
            // reaches the caller unwrapped.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(fs))
            {
                config = deserializer.Deserialize<NlogConfig>(r);
            }
            return config;
        }

        /// <summary>
        /// Uložit konfiguraci do yaml souboru.
        /// </summary>
        /// <param name="filePath">Cesta k yaml souboru.</param>
        public void ToFile(string filePath)
        {
            var serializer = new SerializerBuilder()
                .Build();
            // The YAML is built in memory first, so File.WriteAllText runs only with the complete
            // text. A failure in either step is rethrown wrapped with the file path, and the
            // original exception is kept as InnerException.
            var stringWriter = new StringWriter();            
            try
            {
                serializer.Serialize(stringWriter, this);
                File.WriteAllText(filePath, stringWriter.ToString());
            }
            catch(Exception e)
            {
                throw new Exception("Chyba uložení nastavení logu do souboru (" + filePath + ")", e);
            }
        }

        /// <summary>
        /// Vytvoří  a nastaví konfiguraci logování.
        /// </summary>
        /// <returns>Vrátí nastavený logger.</returns>
        public Logger ConfigureNLog()
        {            
            // Two GetParent calls climb from the executable file to its folder, then to that
            // folder's parent, and "log" is appended there. Example: an executable at
            // /srv/app/bin/app.exe gives /srv/app/log. The folder is created if it is missing,
            // because the file targets below write into it.
            string logFolder = Path.Combine(Directory.GetParent(Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName).FullName).FullName,"log");
            if(!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }
            //Vytvoření loggeru
            LoggingConfiguration config = new LoggingConfiguration();
            //Layouts
            string simpleLayout = @"${date:format=yyyyMMdd-HH\:mm\:ss.fff}|${uppercase:${level}}|${logger}|${message} ${exception:format=tostring}";
            string detailedLayout = @"${date:format=yyyyMMdd-HH\:mm\:ss.fff}|${uppercase:${level}}|${logger}|${message} ${exception:format=tostring}";
            // Mail bodies put each field on its own line. The four mail targets share the same
            // SMTP settings and differ only in their recipient list. SmtpSSL selects STARTTLS, and
            // authentication is skipped only when both the user name and the password are empty
            // strings.
            string mailLayout = @"${date:format=yyyyMMdd-HH\:mm\:ss.fff}${newline}${uppercase:${level}}${newline}${logger}${newline}${message}${newline}${exception:format=tostring}";
            // A negative MaxDays means "wipe the old logs" rather than a retention count. It is
            // turned into 1 here so the dated file target still gets a positive archive limit.
            // Example: MaxDays -5 gives maxDays 1 and triggers the deletion below.
            int maxDays = MaxDays < 0 ? 1 : MaxDays;
            int maxSize = MaxSize;
            //MaxDays manual handle
            if (MaxDays < 0)
            {
                // Deletes every .log file under the log folder, subfolders included. This runs
                // before any target exists, so nothing this configuration writes is affected. A
                // file held open elsewhere can make File.Delete throw out of ConfigureNLog.
                var filePaths = Directory.EnumerateFiles(logFolder, "*.log", SearchOption.AllDirectories);
                foreach (string filePath in filePaths)
                {
                    File.Delete(filePath);
                }
            }
            //Create console target
            var cTarget = new ConsoleTarget("console")
            {                
                Layout = simpleLayout
            };
            //Memory target (For zabix logs)
            var mTarget = new MemoryTarget("memory")
            {
                Layout = simpleLayout,
                MaxLogsCount = 1000,
            };
            //Actual log file, archived daily
            var fTargetA = new FileTarget("zabixLogFile")
            {
                FileName = Path.Combine(logFolder,"log-actual.log"),
                Layout = detailedLayout,
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveFileName = Path.Combine(logFolder,"log-old.log"),
                MaxArchiveFiles = 1
            };
            //Standard log with parameters from setting file
            var fTarget = new FileTarget("souborLogu")
            {
                FileName = Path.Combine(logFolder,"log-${date:format=yyyyMMdd}.log"),
                Layout = detailedLayout,                
                MaxArchiveFiles = maxDays,
                ArchiveAboveSize = maxSize
            };            
            //Email INFO log
            var mTargetI = new NLog.MailKit.MailTarget("infoMailLog")
            {
                SmtpServer = SmtpServer,
                SmtpPort = SmtpPort,                
                SecureSocketOption = SmtpSSL ? SecureSocketOptions.StartTls : SecureSocketOptions.None,
                SmtpUserName = SmtpUserName,
                SmtpPassword = SmtpPassword,
                SmtpAuthentication = SmtpUserName == "" && SmtpPassword == "" ? NLog.MailKit.SmtpAuthenticationMode.None : NLog.MailKit.SmtpAuthenticationMode.Basic,
                Subject = AppName + " - ${uppercase:${level}}",
                Body = mailLayout,
                From = AppName + " <" + SmtpSender + ">",
                To = string.Join(";", InfoMailRecipients),
                Layout = mailLayout
            };
            //Email WARN log
            var mTargetW = new NLog.MailKit.MailTarget("warnMailLog")
            {
                SmtpServer = SmtpServer,
                SmtpPort = SmtpPort,                
                SecureSocketOption = SmtpSSL ? SecureSocketOptions.StartTls : SecureSocketOptions.None,
                SmtpUserName = SmtpUserName,
                SmtpPassword = SmtpPassword,
                SmtpAuthentication = SmtpUserName == "" && SmtpPassword == "" ? NLog.MailKit.SmtpAuthenticationMode.None : NLog.MailKit.SmtpAuthenticationMode.Basic,
                Subject = AppName + " - ${uppercase:${level}}",
                Body = mailLayout,
                From = AppName + " <" + SmtpSender + ">",
                To = string.Join(";", WarnMailRecipients),
                Layout = mailLayout
            };
            //Email ERROR log
            var mTargetE = new NLog.MailKit.MailTarget("errorMailLog")
            {
                SmtpServer = SmtpServer,
                SmtpPort = SmtpPort,                
                SecureSocketOption = SmtpSSL ? SecureSocketOptions.StartTls : SecureSocketOptions.None,
                SmtpUserName = SmtpUserName,
                SmtpPassword = SmtpPassword,
                SmtpAuthentication = SmtpUserName == "" && SmtpPassword == "" ? NLog.MailKit.SmtpAuthenticationMode.None : NLog.MailKit.SmtpAuthenticationMode.Basic,
                Subject = AppName + " - ${uppercase:${level}}",
                Body = mailLayout,
                From = AppName + " <" + SmtpSender + ">",
                To = string.Join(";", ErrorMailRecipients),
                Layout = mailLayout
            };
            //Email FATAL log
            var mTargetF = new NLog.MailKit.MailTarget("fatalMailLog")
            {
                SmtpServer = SmtpServer,
                SmtpPort = SmtpPort,                
                SecureSocketOption = SmtpSSL ? SecureSocketOptions.StartTls : SecureSocketOptions.None,
                SmtpUserName = SmtpUserName,
                SmtpPassword = SmtpPassword,
                SmtpAuthentication = SmtpUserName == "" && SmtpPassword == "" ? NLog.MailKit.SmtpAuthenticationMode.None : NLog.MailKit.SmtpAuthenticationMode.Basic,
                Subject = AppName + " - ${uppercase:${level}}",
                Body = mailLayout,
                From = AppName + " <" + SmtpSender + ">",
                To = string.Join(";", FatalMailRecipients),
                Layout = mailLayout
            };
            //Vydat vždy nejdůležitější do aktuálního logu
            config.AddRuleForOneLevel(NLog.LogLevel.Fatal, fTargetA);
            // log-actual.log gets Info, Warn, Error and Fatal whatever LogLevel says, and never
            // Debug or Trace. It rolls daily into a single log-old.log. The memory target added
            // next takes every level, Trace included, and keeps only the last 1000 messages.
            config.AddRuleForOneLevel(NLog.LogLevel.Error, fTargetA);
            config.AddRuleForOneLevel(NLog.LogLevel.Warn, fTargetA);
            config.AddRuleForOneLevel(NLog.LogLevel.Info, fTargetA);
            //Všechny hlášky do paměti pro web
            config.AddRuleForAllLevels(mTarget);
            //Vydávat jen to co je v setting logLevel a vyšší
            int logLevelNumeric = NLog.LogLevel.FromString(LogLevel).Ordinal;
            // NLog ordinals run Trace 0, Debug 1, Info 2, Warn 3, Error 4, Fatal 5, Off 6, so each
            // block runs when the configured level is at or below its own. Example: LogLevel Warn
            // gives 3, so only the Fatal, Error and Warn blocks add rules, and Info, Debug and
            // Trace reach only the memory and actual-log targets. Off gives 6 and skips every
            // block. A string NLog does not recognise makes FromString throw.
            if (logLevelNumeric <= NLog.LogLevel.Fatal.Ordinal)
            {
                config.AddRuleForOneLevel(NLog.LogLevel.Fatal, fTarget);

                // Each mail list receives its own level and every higher one. Info recipients are
                // wired in the Fatal, Error, Warn and Info blocks, warn recipients in Fatal, Error
                // and Warn, and error recipients in Fatal and Error. Example: SendMailInfo with
                // LogLevel Error sends only Error and Fatal mail to the info recipients.
                if (SendMailInfo)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Fatal, mTargetI);
                }
                if (SendMailWarn)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Fatal, mTargetW);
                }
                if (SendMailError)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Fatal, mTargetE);
                }
                if (SendMailFatal)
                {
                    // Fatal recipients are wired only in this block, so they never receive lower
                    // levels.
                    config.AddRuleForOneLevel(NLog.LogLevel.Fatal, mTargetF);
                }
                
                if (ShowInConsole)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Fatal, cTarget);
                }
            }
            if (logLevelNumeric <= NLog.LogLevel.Error.Ordinal)
            {
                config.AddRuleForOneLevel(NLog.LogLevel.Error, fTarget);
                if (SendMailInfo)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Error, mTargetI);
                }
                if (SendMailWarn)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Error, mTargetW);
                }
                // This is the last block that wires the error recipients, so they get Error and
                // Fatal only.
                if (SendMailError)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Error, mTargetE);
                }               
                if (ShowInConsole)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Error, cTarget);
                }
            }
            if (logLevelNumeric <= NLog.LogLevel.Warn.Ordinal)
            {
                config.AddRuleForOneLevel(NLog.LogLevel.Warn, fTarget);
                if (SendMailInfo)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Warn, mTargetI);
                }
                if (SendMailWarn)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Warn, mTargetW);
                }
                if (ShowInConsole)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Warn, cTarget);
                }
            }
            if (logLevelNumeric <= NLog.LogLevel.Info.Ordinal)
            {
                config.AddRuleForOneLevel(NLog.LogLevel.Info, fTarget);
                if (SendMailInfo)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Info, mTargetI);
                }
                if (ShowInConsole)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Info, cTarget);
                }
            }
            // Debug and Trace never go to mail. They reach only the dated file, the memory buffer
            // and, with ShowInConsole, the console.
            if (logLevelNumeric <= NLog.LogLevel.Debug.Ordinal)
            {
                config.AddRuleForOneLevel(NLog.LogLevel.Debug, fTarget);                
                if (ShowInConsole)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Debug, cTarget);
                }
            }
            if (logLevelNumeric <= NLog.LogLevel.Trace.Ordinal)
            {
                config.AddRuleForOneLevel(NLog.LogLevel.Trace, fTarget);                
                if (ShowInConsole)
                {
                    config.AddRuleForOneLevel(NLog.LogLevel.Trace, cTarget);
                }
            }
            // Assigning Configuration replaces whatever LogManager held before and applies the new
            // rules to all loggers, including ones already created.
            LogManager.Configuration = config;
            // The returned logger is named after the class that contains this call, not after the
            // caller of ConfigureNLog.
            Logger logger = LogManager.GetCurrentClassLogger();
            return logger;
        }        
    }
}
