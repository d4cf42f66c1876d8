/*
 * Pairs one MessageBus Error with a growing list of the items that failed, so a batch operation
 * can report its overall outcome and which items it could not handle.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.OpcClient
{
    /// <summary>
    /// Result of an operation that may fail for some of its items
    /// </summary>
    public class PartialErrorResult
    {
        private List<string> _failed;
        private Error _error;

        /// <summary>
        /// Items that failed
        /// </summary>
        public List<string> Failed
        {
            get
            {
                return _failed;
            }
        }

        /// <summary>
        /// MessageBus <see cref="Error"/> of the operation
        /// </summary>
        public Error Error
        {
            get
            {
                return _error;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="error">MessageBus <see cref="Error"/> </param>
        public PartialErrorResult(Error error)
        {
            _error = error;
            // The list starts empty and is never replaced. Failed returns this same list, so
            // changes callers make through it are seen here.
            _failed = new List<string>();
        }

        /// <summary>
        /// Adds a failed item
        /// </summary>
        /// <param name="failed">Failed item</param>
        public void AddFailed(string failed)
        {
            _failed.Add(failed);
        }

        /// <summary>
        /// Adds failed items
        /// </summary>
        /// <param name="failed">Failed items</param>
        public void AddFailed(List<string> failed)
        {
            // Items are appended in order, and duplicates are kept.
            _failed.AddRange(failed);
        }
    }
}
