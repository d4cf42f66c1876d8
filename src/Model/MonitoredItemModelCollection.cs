using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.OpcClient.Model
{
    /// <summary>
    /// Represents an enumerable collection of monitored items.
    /// </summary>
    public class MonitoredItemModelCollection : ICollection<MonitoredItemModel>
    {
        /// <summary>
        /// This list is also used as the lock object, so every access to it goes through
        /// lock(_monitoredItems). The field must never be reassigned, or callers would lock
        /// different objects.
        /// </summary>
        List<MonitoredItemModel> _monitoredItems;

        /// <summary>
        /// Initializes a new instance of the <see cref="MonitoredItemModelCollection"/> class.
        /// </summary>
        public MonitoredItemModelCollection()
        {
            _monitoredItems = new List<MonitoredItemModel>();
        }

        /// <summary>
        /// Gets the total number of MonitoredItems in the collection.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_monitoredItems)
                {
                    return _monitoredItems.Count;
                }
            }
        }

        /// <summary>
        /// Gets a flag indicating the collection is read only.
        /// </summary>
        public bool IsReadOnly { get { return false; } }

        /// <summary>
        /// Gets a monitored item at a given index.
        /// </summary>
        /// <param name="index">integer value indicating the location of the monitored item.</param>
        /// <returns></returns>
        public MonitoredItemModel this[int index]
        {
            get
            {
                // The list indexer runs inside the lock and throws ArgumentOutOfRangeException for
                // an index outside 0..Count-1. Index and Count are read under separate locks, so a
                // concurrent Remove can invalidate an index between the two calls.
                lock (_monitoredItems)
                {
                    return _monitoredItems[index];
                }
            }
        }

        /// <summary>
        /// This function is used to search the collection for specific monitored items using LINQ.
        /// </summary>
        /// <param name="queryFunction"></param>
        /// <returns>List of found MonitoredItems</returns>
        public List<MonitoredItemModel> Find(Func<MonitoredItemModel, bool> queryFunction)
        {
            lock (_monitoredItems)
            {
                // queryFunction runs while the lock is held. A predicate that blocks, or that
                // waits on another thread that needs this collection, stalls every other caller.
                return _monitoredItems.Where(x => queryFunction(x)).ToList();
            }
        }

        /// <summary>
        /// Adds an monitored item to the collection.
        /// </summary>
        /// <param name="item">item to add to the collection.</param>
        public void Add(MonitoredItemModel item)
        {
            lock (_monitoredItems)
            {
                // Duplicates are not checked, so the same item can be added twice; callers must
                // check Contains first if they need uniqueness.
                _monitoredItems.Add(item);
            }
        }

        /// <summary>
        /// Removes an monitored item to the collection.
        /// </summary>
        /// <param name="item">item to get removed from the collection.</param>
        /// <returns>true if the item is removed from the collection. false if the item is not removed.</returns>
        public bool Remove(MonitoredItemModel item)
        {
            lock (_monitoredItems)
            {
                // Remove and Contains compare with the model's default equality, which is
                // reference equality unless the model overrides it. An equal-looking copy loaded
                // separately will not match.
                return _monitoredItems.Remove(item);
            }
        }

        /// <summary>
        /// Remove all monitored item from the collection.
        /// </summary>
        public void Clear()
        {
            lock (_monitoredItems)
            {
                _monitoredItems.Clear();
            }
        }

        /// <summary>
        /// Does the monitored item collection already has a specific monitored item.
        /// </summary>
        /// <param name="item">monitored item to check if it already exists in the collection.</param>
        /// <returns>true if the monitoired item already exist in the collection. false if it doesn't.</returns>
        public bool Contains(MonitoredItemModel item)
        {
            lock (_monitoredItems)
            {
                return _monitoredItems.Contains(item);
            }
        }

        /// <summary>
        /// Copy all monitored items in the collection to an array.
        /// </summary>
        /// <param name="array">array to copy items into.</param>
        /// <param name="arrayIndex">locatoin in the array to copy the items into.</param>
        public void CopyTo(MonitoredItemModel[] array, int arrayIndex)
        {
            lock (_monitoredItems)
            {
                // Throws if the array is too small for Count items from arrayIndex onward. In that
                // case nothing has been copied.
                _monitoredItems.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// function to return an IEnumerator interface to this collection.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<MonitoredItemModel> GetEnumerator()
        {
            List<MonitoredItemModel> snapshot;
            lock (_monitoredItems)
            {
                // Enumeration works over a copy taken under the lock, so callers can iterate while
                // other threads add or remove items. Changes made after the copy are not seen.
                snapshot = _monitoredItems.ToList();
            }

            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
