using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Norrinix.Configuration;

namespace Norrinix.Managers.Personal
{
    class Emp
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int PhotoTs { get; set; }

        public Emp(int id) { Id = id; }

        public Emp(int id, string name, int photoTs)
        {
            Id = id;
            Name = name;
            PhotoTs = photoTs;
        }
    }

    /// <summary>
    /// List of Emp entries, at most one per Id when filled only through Update; every method
    /// touches the list only while holding _lock.
    /// </summary>
    class EmpCache
    {
        private readonly object _lock = new object();
        private readonly List<Emp> _cachedData;

        public EmpCache()
        {
            _cachedData = new List<Emp>();
        }

        public EmpCache(IEnumerable<Emp> cachedData)
        {
            _cachedData = cachedData.ToList();
        }

        public ReadOnlyCollection<Emp> Entries
        {
            get
            {
                lock (_lock)
                {
                    // A copy taken under the lock, so later changes cannot disturb a reader.
                    return _cachedData.ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Updates the cache with a credential holder.
        /// </summary>
        /// <param name="entry">The credential holder to update in the cache.</param>
        /// <returns>True if the entry was updated.</returns>
        public bool Update(Emp entry)
        {
            lock (_lock)
            {
                var existingEntry = _cachedData.Find(e => e.Id == entry.Id);
                if (existingEntry != null)
                {
                    // Compared by value, so an entry equal to the cached one reports no change.
                    if (existingEntry.Name != entry.Name || existingEntry.PhotoTs != entry.PhotoTs)
                    {
                        _cachedData[_cachedData.IndexOf(existingEntry)] = entry;
                        return true;
                    }
                    return false;
                }

                // A new Id is appended, but the method still reports false.
                _cachedData.Add(entry);
                return false;
            }
        }

        /// <summary>
        /// Removes a credential holder from the cache.
        /// </summary>
        /// <returns>True if the credential holder existed in the cache and was removed.</returns>
        public bool Remove(int empId)
        {
            lock (_lock)
            {
                var idx = _cachedData.FindIndex(ch => ch.Id == empId);
                if (idx >= 0)
                {
                    _cachedData.RemoveAt(idx);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Checks if the photo has changed.
        /// </summary>
        /// <param name="entry">The credential holder to check.</param>
        /// <returns>True if the photo has changed.</returns>
        public bool HasPhotoChanged(Emp entry)
        {
            lock (_lock)
            {
                // An Id not in the cache counts as unchanged; only a differing PhotoTs for a
                // cached Id reports a change.
                var existingEntry = _cachedData.Find(e => e.Id == entry.Id);
                if (existingEntry == null)
                    return false;
                if (existingEntry.PhotoTs != entry.PhotoTs)
                    return true;
                return false;
            }
        }
    }
}
