/*
 * Holds one section of a diff: a header text and the lines shown on the left and right sides.
 */
using System.Collections.Generic;
using MelroFen.Models;

namespace MelroFen.ViewModels.DockViews
{
    public class DiffSectionViewModel
    {
        public string DiffSectionHeader { get; set; }
        public List<DiffLineModel> LeftDiff { get; set; }
        public List<DiffLineModel> RightDiff { get; set; }
    }
}
