using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace JBlazor
{
    /// <summary>
    /// Konfigurace cest.
    /// </summary>
    public class PathConfig
    {
        /// <summary>
        /// Cesta k aplikační složce.
        /// </summary>
        public string AppFolder { get; set; }
        /// <summary>
        /// Cesta k složce se zálohami.
        /// </summary>
        public string BackupFolder { get; set; }
        /// <summary>
        /// Cest k složce s konfigurací.
        /// </summary>
        public string ConfigFolder { get; set; }
        /// <summary>
        /// Cesta k datové složce.
        /// </summary>
        public string DataFolder { get; set; }
        /// <summary>
        /// Cesta k databázové složkce.
        /// </summary>
        public string DatabaseFolder { get; set; }
        /// <summary>
        /// Cesta k souborům.
        /// </summary>
        public string FilesFolder { get; set; }
        /// <summary>
        /// Cesta ke skriptům.
        /// </summary>
        public string ScriptsFolder { get; set; }
        /// <summary>
        /// Cesta k aktualizacím.
        /// </summary>
        public string UpdateFolder { get; set; }
        /// <summary>
        /// Cesta k web root, kde je index.html a css, js pro web
        /// </summary>
        public string WebRootFolder { get; set; }
        /// <summary>
        /// Cesta k logům
        /// </summary>
        public string LogFolder { get; set; }

        /// <summary>
        /// Create paths config from app path.
        /// </summary>
        /// <param name="appRoot"></param>
        /// <param name="webRoot"></param>
        public PathConfig(string appRoot,string webRoot)
        {
            //Výstupní složka programu
            AppFolder = Path.Combine(appRoot, "app");
            // Every folder comes from appRoot except WebRootFolder. DatabaseFolder and FilesFolder
            // sit under DataFolder.
            BackupFolder = Path.Combine(appRoot, "backup");
            ConfigFolder = Path.Combine(appRoot, "config");
            DataFolder = Path.Combine(appRoot, "data");
            DatabaseFolder = Path.Combine(DataFolder, "database");
            FilesFolder = Path.Combine(DataFolder, "files");
            ScriptsFolder = Path.Combine(appRoot, "scripts");            
            UpdateFolder = Path.Combine(appRoot, "update");
            LogFolder = Path.Combine(appRoot, "log");
            WebRootFolder = webRoot;
            // The folders are created as soon as the object is constructed, so building a
            // PathConfig has file system side effects.
            CheckFolders();
        }

        private void CheckFolders()
        {
            try
            {
                if(!Directory.Exists(AppFolder))
                {
                    Directory.CreateDirectory(AppFolder);
                }
                if (!Directory.Exists(BackupFolder))
                {
                    Directory.CreateDirectory(BackupFolder);
                }
                if (!Directory.Exists(ConfigFolder))
                {
                    Directory.CreateDirectory(ConfigFolder);
                }
                // DataFolder is created before its subfolders; CreateDirectory would also create
                // the parents anyway.
                if (!Directory.Exists(DataFolder))
                {
                    Directory.CreateDirectory(DataFolder);
                }
                if (!Directory.Exists(DatabaseFolder))
                {
                    Directory.CreateDirectory(DatabaseFolder);
                }
                if (!Directory.Exists(FilesFolder))
                {
                    Directory.CreateDirectory(FilesFolder);
                }
                if (!Directory.Exists(ScriptsFolder))
                {
                    Directory.CreateDirectory(ScriptsFolder);
                }
                if (!Directory.Exists(UpdateFolder))
                {
                    Directory.CreateDirectory(UpdateFolder);
                }
                if (!Directory.Exists(LogFolder))
                {
                    Directory.CreateDirectory(LogFolder);
                }
                // Creates "data/plans" under the web root, so WebRootFolder must not be null.
                string planFolder = Path.Combine(WebRootFolder, "data", "plans");
                if (!Directory.Exists(planFolder))
                {
                    Directory.CreateDirectory(planFolder);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error loading SqliteConfig ...");
                Console.WriteLine("Error:");
                Console.WriteLine(e.Message);
                var process = Process.GetCurrentProcess();
                // Any failure while creating the folders ends the process immediately, and only
                // the message is written to the console.
                process.Kill();
            }
        }
    }
}
