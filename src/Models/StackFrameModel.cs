/*
 * Describes one debugger stack frame. The constructor builds the display text and picks the icon
 * from the raw frame values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MelroFen.Models
{
    public class StackFrameModel
    {
        public StackFrameModel(int level, string fullName, string address, string function, int line, string file)
        {
            Level = level;
            FullName = fullName;
            Address = address;
            Function = function;
            Line = line;
            File = file;

            Header = Function + "():" + Line.ToString();
            OptionalInfo = "(" + file + ", " + address + ")";
            ToolTip = Header + "\n" + OptionalInfo + "\n" + address;

            // The frame at level 0 gets the breakpoint image and deeper frames get the method
            // image. A resource that is not an image leaves Icon null.
            if (level == 0) Icon = Application.Current.FindResource("Breakpoint") as IImage;
            else Icon = Application.Current.FindResource("Method") as IImage;
        }


        /// <summary>
        /// Because these are init properties, an object initializer can replace the prepared text
        /// and icon after the constructor runs.
        /// </summary>
        public string Header { get; init; }
        public string OptionalInfo { get; init; }
        public string ToolTip { get; init; }
        public int Level { get; }
        public string FullName { get; }
        public string File { get; }
        public string Address { get; }
        public string Function { get; }
        public int Line { get; }
        public IImage Icon { get; init; }
    }
}
