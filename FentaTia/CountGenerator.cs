/*
 * Produces the inclusive run of integers from Min to Max. For example, Min 2 and Max 4 give 2, 3,
 * 4, and a Min above Max gives an empty array.
 */
using System.Collections.Generic;
using System.Linq;

namespace FentaTia
{
    class CountGenerator
    {
        public CountGenerator() { }
        public int Min { get; set; }
        public int Max { get; set; }
        /// <summary>
        /// The array is rebuilt on each read, so later changes to Min or Max show up on the next
        /// read.
        /// </summary>
        public int[] Values
        {
            get
            {
                List<int> intList = new List<int>();
                for (int i = Min; i <= Max; i++)
                {
                    intList.Add(i);
                }
                return intList.ToArray();
            }
        }
    }
}
