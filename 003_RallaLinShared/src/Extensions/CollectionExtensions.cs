/*
 * Copies a sequence into a new ObservableCollection for WPF binding. Later changes to the source
 * are not reflected, and a null source throws ArgumentNullException from the collection
 * constructor.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RallaLin.Shared.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Converts an IEnumerable to an ObservableCollection.
        /// </summary>
        /// <typeparam name="T">Type of collection items</typeparam>
        /// <param name="source">The source enumerable</param>
        /// <returns>New ObservableCollection containing all source items</returns>
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source)
        {
            return new ObservableCollection<T>(source);
        }
    }
}
