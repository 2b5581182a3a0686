/*
 * Describes a stored file by Id, GUID and type, with a name and description whose changes raise
 * FileChanged. RalrorexFileSetting pairs a file with a display size and writes it in the "Id:x"
 * form that UserExtension.RemoveFile matches.
 */
using Ralrorex.HAL;
using System;
using System.Drawing;
using System.Linq;
using static System.Net.WebRequestMethods;

namespace Ralrorex.Core
{
    public class RalrorexFile
    {
        public int Id { get; set; }
        public string GUID { get; set; }
        public string Type { get; set; }

        private string name = "";
        public string Name
        {
            get => name;
            set
            {
                // Raised only on an actual change; assigning the same text is silent.
                if (name != value)
                {
                    this.name = value;
                    FileChanged?.Invoke();
                }
            }
        }


        private string description = "";
        public string Description
        {
            get => description;
            set
            {
                if (description != value)
                {
                    this.description = value;
                    FileChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// GUID "abc" with Type "png" gives "abc.png"; Type is used as given, without adding or
        /// stripping dots.
        /// </summary>
        public string FileName => GUID + "." + Type;

        public event System.Action FileChanged;

        public RalrorexFile(int id, string gUID, string type, string name, string description)
        {
            this.Id = id;
            this.GUID = gUID;
            this.Type = type;
            // Backing fields are written directly, so construction never raises FileChanged.
            this.name = name;
            this.description = description;
        }

        /// <summary>
        /// Id is left at 0.
        /// </summary>
        public RalrorexFile(string gUID, string type, string name, string description)
        {
            this.GUID = gUID;
            this.Type = type;
            this.name = name;
            this.description = description;
        }

    }

    /// <summary>
    /// Per-use display setting of a file; it is compared with a RalrorexFile by Id only.
    /// </summary>
    public class RalrorexFileSetting : IEquatable<RalrorexFile>
    {
        public RalrorexFile RalrorexFile { get; set; }
        public string Size { get; set; }
        /// <summary>
        /// Dereferences both files, so a null argument or an unset RalrorexFile throws.
        /// </summary>
        public bool Equals(RalrorexFile other) => RalrorexFile.Id == other.Id;
        public RalrorexFileSetting(RalrorexFile ralrorexFile)
        {
            this.RalrorexFile = ralrorexFile;
            this.Size = "center";
        }

        /// <summary>
        /// Id 5 with Size "center" gives "5:c"; an empty Size throws, because First is called on an
        /// empty string.
        /// </summary>
        public override string ToString() => $"{RalrorexFile.Id}:{Size.First()}";

    }
}
