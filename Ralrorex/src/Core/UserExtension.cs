/*
 * Holds one user's interface preferences: startup page and object, timeouts, screen saver files,
 * language and push button grid layout. PushButtonColumnsCount clamps what it stores and reports
 * changes through a callback. Equality uses UserName and Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.Core
{
    public class UserExtension : IEquatable<UserExtension>
    {
        /// <summary>
        /// A value of 0 means unset; the getter then reports 5.
        /// </summary>
        private int pushButtonColumnsCount;
        public Action<int> PushButtonColumnsCountChanged;

        public int Id { get; set; }

        public string UserName { get; set; }
        public string UserRole { get; set; }
        public string StartupPage { get; set; }
        public string StartupObj { get; set; }
        public int DefaultTimeout { get; set; }
        public int ScreenTimeout { get; set; }
        public bool ScreenON { get; set; }
        public string ScreenFiles { get; set; }
        public int ScreenImageTimeout { get; set; }
        public string Language { get; set; }
        public int PushButtonColumnsCount
        {
            // Only a backing value of 0 or less falls back to 5; anything stored through the
            // setter is at least 1 unless the setter was skipped.
            get => pushButtonColumnsCount > 0 ? pushButtonColumnsCount : 5;
            set
            {
                // The comparison uses the raw field, not the getter. On a fresh object, setting 0
                // changes nothing and the count still reads 5. Setting 5 stores 5 and raises the
                // callback, and setting -3 stores 1.
                if (value != pushButtonColumnsCount)
                {
                    pushButtonColumnsCount = Math.Max(1, value);
                    // Passes the stored, clamped value rather than the requested one.
                    PushButtonColumnsCountChanged?.Invoke(pushButtonColumnsCount);
                }
            }
        }

        public bool PushButtonVerticalCenter { get; set; }
        public bool PushButtonHorizontalCenter { get; set; }

        /// <summary>
        /// Guest defaults with Id 0; the timeouts, language and column count are the same as in the
        /// two-argument constructor.
        /// </summary>
        public UserExtension()
        {
            this.Id = 0;
            this.UserName = "Guest";
            this.UserRole = "";
            this.StartupPage = "";
            this.StartupObj = "";
            this.DefaultTimeout = 40;
            this.ScreenTimeout = 0; // in sec
            this.ScreenImageTimeout = 0; // in sec
            this.ScreenON = false;
            this.ScreenFiles = "";
            this.Language = "CZ";
            // Goes through the setter, but no callback can be attached yet, so nothing is raised.
            this.PushButtonColumnsCount = 6;
            this.PushButtonVerticalCenter = false;
            this.PushButtonHorizontalCenter = false;
        }

        public UserExtension(int userId, string userName, string userRole)
        {
            this.Id = userId;
            this.UserName = userName;
            this.UserRole = userRole;
            this.StartupPage = "";
            this.StartupObj = "";
            this.DefaultTimeout = 40;
            this.ScreenTimeout = 0; // in sec
            this.ScreenImageTimeout = 0; // in sec
            this.ScreenON = false;
            this.ScreenFiles = "";
            this.Language = "CZ";
            this.PushButtonColumnsCount = 6;
            this.PushButtonVerticalCenter = false;
            this.PushButtonHorizontalCenter = false;

        }

        public UserExtension(int id, string userName, string userRole, string startupPage, string startupObj, int defaultTimeout, int screenTimeout, int screenImageTimeout, bool screenON, string screenFiles, string language, int pushButtonColumnsCount, bool pushButtonVerticalCenter, bool pushButtonHorizontalCenter)
        {
            this.Id = id;
            this.UserName = userName;
            this.UserRole = userRole;
            this.StartupPage = startupPage;
            this.StartupObj = startupObj;
            this.DefaultTimeout = defaultTimeout;
            this.ScreenTimeout = screenTimeout;
            this.ScreenImageTimeout = screenImageTimeout;
            this.ScreenON = screenON;
            this.ScreenFiles = screenFiles;
            this.Language = language;
            // The setter applies here too: 0 keeps the field unset, so the count reads 5, and a
            // negative value is stored as 1.
            this.PushButtonColumnsCount = pushButtonColumnsCount;
            this.PushButtonVerticalCenter = pushButtonVerticalCenter;
            this.PushButtonHorizontalCenter = pushButtonHorizontalCenter;

        }
        /// <summary>
        /// ScreenFiles holds "|"-separated entries. Entries starting with the file Id followed by ":"
        /// are dropped (so removing file 1 keeps "11:c"). An empty ScreenFiles splits to one empty entry and stays empty.
        /// </summary>
        public void RemoveFile(RalrorexFile file)
        {
            // An entry that contains no "|" gives a single element, so one entry is handled like
            // many.
            string[] files = ScreenFiles.Split("|");
            List<string> fs = new List<string>();

            foreach (var f in files)
            {
                if (!f.StartsWith(file.Id.ToString() + ":"))
                    fs.Add(f);
            }

            // Surviving entries keep their original order.
            ScreenFiles = string.Join("|", fs);
        }

        /// <summary>
        /// Only UserName and Id take part; two records that differ in any preference still compare
        /// equal.
        /// </summary>
        public bool Equals(UserExtension other)
        {
            if (other is null)
            {
                return false;
            }

            // Check properties that this class declares.
            if (UserName == other.UserName && Id == other.Id)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
