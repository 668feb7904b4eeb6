using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ZALRELIN.Serialization
{
    /// <summary>
    /// A plist array of plain .NET values.
    /// </summary>
    public class NSArray : List<object>
    {
        /// <summary>
        /// A new empty array.
        /// </summary>
        public static NSArray Empty
        {
            get
            {
                return new NSArray();
            }
        }

        public object SyncRoot
        {
            get
            {
                return ((ICollection)this).SyncRoot;
            }
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            NSPropertyList.Describe(this, text);
            return text.ToString();
        }
    }
}
