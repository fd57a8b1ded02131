using System;

namespace DifferenceEngine
{
    /// <summary>
    /// implement this interface, using just Count() and GetByIndex(int index) functions.
    /// You can set up index based access any way you want. 
    /// </summary>
    public interface IDiffList
    {
        /// <summary>
        /// return the number of items in the list...
        /// this will effect the number of comparisions 
        /// you do with this list. The comparision happen
        /// using the GetByIndex function.
        /// </summary>
        /// <returns>
        /// Return 0 if the list is empty
        /// </returns>
        int Count();

        /// <summary>
        /// This function lets us get an item at a given index.
        /// </summary>
        /// <param name="index">zero based index into the list
        /// of items you are comparing</param>
        /// <returns>
        /// Your must return an valid object of anytype... Must not return null !!!!!
        /// 
        /// you just need to be able to compare two
        /// objects returned from this function.
        /// </returns>
        IComparable GetByIndex(int index);
    }
}
