/*
 * Immutable pairing of a board number with a display name, both fixed at construction.
 */
using Avalonia;
using Avalonia.Media;
using ReactiveUI;

namespace MelroFen.Models
{
    public class BoardExtensionModel
    {
        public BoardExtensionModel(int boardNum, string name)
        {
            BoardNum = boardNum;
            Name = name;
        }

        public int BoardNum { get; }

        public string Name { get; }
    }
}
