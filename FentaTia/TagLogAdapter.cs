/*
 * Holds an observable list of TagLog entries, so that bound views update when entries are added or
 * removed.
 */
using System.Collections.ObjectModel;

namespace FentaTia
{
    class TagLogAdapter
    {
        public ObservableCollection<TagLog> TagLogList { get; private set; }

        public TagLogAdapter()
        {
            TagLogList = new ObservableCollection<TagLog>();
        }
    }
}
