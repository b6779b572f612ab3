using System.Collections.Generic;

namespace GarlaTia
{
    /// <summary>
    /// Keeps each string once, so repeated adds of the same device id count one.
    /// </summary>
    public class UniqueStringList
    {
        private HashSet<string> strings = new HashSet<string>();

        public void Add(string value)
        {
            strings.Add(value);
        }

        public int Count()
        {
            return strings.Count;
        }

        public void Clear()
        {
            strings.Clear();
        }
    }
}
