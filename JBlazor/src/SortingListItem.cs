namespace JBlazor
{
    /// <summary>
    /// Item of sorting params for SortableList
    /// </summary>
    public class SortingListItem
    {
        /// <summary>
        /// Value is active
        /// </summary>
        public bool Active { get; set; }
        /// <summary>
        /// Name of field
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Sort direction. True - Descending, False - Ascending
        /// </summary>
        public bool Descending { get; set; }

        /// <summary>
        /// Create instance
        /// </summary>
        public SortingListItem()
        {
            // Only this constructor sets Name to an empty string. The one-argument constructor
            // keeps whatever is passed, including null.
            Name = "";
        }

        /// <summary>
        /// Create instance and set merta
        /// </summary>
        /// <param name="name"></param>
        public SortingListItem(string name)
        {
            // Active and Descending stay false here, which means inactive and ascending.
            Name = name;
        }

        /// <summary>
        /// Create instance and set meta
        /// </summary>
        /// <param name="name"></param>
        /// <param name="active"></param>
        /// <param name="descending"></param>
        public SortingListItem(bool active, string name, bool descending)
        {
            Active = active;
            Name = name;
            Descending = descending;
        }
    }
}
