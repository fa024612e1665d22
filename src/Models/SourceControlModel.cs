/*
 * Wraps one Git change for the source control view. It derives the file type from the changed path
 * and can link the matching project file.
 */
using LibGit2Sharp;
using ReactiveUI;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.Models
{
    public class SourceControlModel : ReactiveObject
    {
        /// <summary>
        /// This form keeps no StatusEntry, so Status stays null.
        /// </summary>
        public SourceControlModel(TreeEntryChanges change, ProjectFile file = null)
        {
            Type = ProjectEntry.GetFileTypeFromPath(change.Path);
            ProjectFile = file;
        }

        public SourceControlModel(StatusEntry change, ProjectFile file = null)
        {
            Status = change;
            Type = ProjectEntry.GetFileTypeFromPath(change.FilePath);
            ProjectFile = file;
        }

        public StatusEntry Status { get; }
        public FileType Type { get; }

        public ProjectFile ProjectFile { get; }
    }
}
