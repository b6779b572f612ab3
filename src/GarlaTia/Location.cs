using System;

namespace GarlaTia
{
    /// <summary>
    /// Name-ordered record with a tab-separated text form.
    /// </summary>
    public class Location : IComparable
    {
        /// <summary>
        /// Gets or sets the kind.
        /// </summary>
        /// <value>The kind.</value>
        public LocationKind Kind { get; set; }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="Location"/> class.
        /// </summary>
        public Location()
        {
            // A new record is a folder with empty strings, not nulls, so Serialize and CompareTo
            // work before anything is set.
            this.Kind = LocationKind.folder;
            this.Name = string.Empty;
            this.Path = string.Empty;
        }
        /// <summary>
        /// Clone this instance.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Shallow copy. The fields are an enum and immutable strings, so the copy is
            // independent.
            return this.MemberwiseClone();
        }
        /// <summary>
        /// Compares to.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns></returns>
        public int CompareTo(Location other)
        {
            // Culture-sensitive name comparison. A null Name on this instance throws, while a null
            // other.Name sorts first.
            return this.Name.CompareTo(other.Name);
        }
        /// <summary>
        /// Serializes this instance.
        /// </summary>
        /// <returns></returns>
        public string Serialize()
        {
            // Kind is written by its enum name. A tab inside Name or Path adds fields and breaks
            // Deserialize.
            return this.Kind + "\t" + this.Name + "\t" + this.Path;
        }
        /// <summary>
        /// Deserializes the specified in string.
        /// </summary>
        /// <param name="inString">In string.</param>
        public void Deserialize(string inString)
        {
            // Anything other than exactly three fields is ignored and leaves the record unchanged.
            string[] fields = inString.Split(new string[] { "\t" }, StringSplitOptions.None);
            if (fields.Length == 3)
            {
                // Case-insensitive, so "Folder" and "folder" both parse. An unknown name throws
                // ArgumentException.
                this.Kind = (LocationKind)Enum.Parse(typeof(LocationKind), fields[0], true);
                this.Name = fields[1];
                this.Path = fields[2];
            }
        }

        #region IComparable Members
        /// <summary>
        /// Compares to.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // Throws InvalidCastException for an object that is not a Location.
            return this.Name.CompareTo(((Location)obj).Name);
        }
        #endregion
    }
}
