using System.IO;
using System.Threading.Tasks;
using MelroFen.Dock;

namespace MelroFen.Models.ProjectFiles
{
    // This is a class used to represent Arduino projects in the project tree.
    // Arduino projects do not have a projectroot file, but are identified by the path of the sketch.
    public class ProjectRootArduino : ProjectRoot
    {
        public override string ProjectPath => ProjectFilePath;
        public override string FullPath => ProjectFilePath;
        public override string Header => Path.GetFileName(ProjectFilePath);
        public override FileType Type => FileType.Arduinoproj;
        public override string FileName => string.Empty;

        public ProjectRootArduino(string path) : base(path, true)
        {
        }

        /// <summary>
        /// Runs synchronously; the returned task is already complete.
        /// </summary>
        public static Task<ProjectRootArduino> LoadSketchAsync(string path)
        {
            ProjectRootArduino root = new(path);
            // Skips "build" and ".gitignore" entries, keeping build output and the ignore file out
            // of the tree.
            MainDock.ProjectFiles.ImportFolderRecursive(path, root, new string[] { "build", ".gitignore" });
            root.IsExpanded = true;
            root.SetupFileWatcher();

            return Task.FromResult(root);
        }

        public override Task SaveProjectAsync()
        {
            // No project file exists to write.
            return Task.CompletedTask;
        }
    }
}
