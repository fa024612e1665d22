using System.Collections.Generic;

namespace MelroFen.EditorExtensions
{
    /// <summary>
    /// A class that holds the results of a word search
    /// </summary>
    public class WordSearchResult
    {
        ///<param name="wordOffset">The text editors offset from the start.</param>
        ///<param name="wordLength">A list of all the same Words.</param>
        public WordSearchResult(List<int> wordOffset, List<int> wordLength)
        {
            // Both lists are read by the same index, so entry i of WordOffset pairs with entry i
            // of WordLength. They must be the same length.
            WordLength = wordLength;
            WordOffset = wordOffset;
        }

        /// <summary>
        /// The offset of all the same words
        /// </summary>
        public List<int> WordOffset { get; }

        /// <summary>
        /// All the words and their length
        /// </summary>
        public List<int> WordLength { get; }
    }
}
