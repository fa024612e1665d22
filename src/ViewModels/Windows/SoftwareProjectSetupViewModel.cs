/*
 * Backs a dialog that creates a NIOS software project inside the active project from a name, an
 * SOPC info file path and a NiosDuino flag. The constructor proposes a path, SelectSopcPathAsync
 * lets the user replace it, and Create passes the values to NiosDuinoCreateProject.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using ReactiveUI;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models.ProjectFiles;
using MelroFen.NIOS;

namespace MelroFen.ViewModels.Windows
{
    public class SoftwareProjectSetupViewModel : ViewModelBase
    {
        private bool _niosDuino;
        private string _sopcPath;
        private string _name = "NewNIOS";

        public SoftwareProjectSetupViewModel()
        {
            var project = MainDock.ProjectFiles.ActiveProject;
            // With no active project, SopcPath stays null.
            if (project == null) return;

            try
            {
                // The first file whose extension is exactly ".sopcinfo" is used; the comparison is
                // ordinal, so the case must match. If none is found, NIOS.sopcinfo in the project
                // folder is proposed. A failure in listing the folder is reported and leaves
                // SopcPath unset.
                var sopcFile = Directory.GetFiles(project.FolderPath).FirstOrDefault(x=> Path.GetExtension(x) == ".sopcinfo");
                SopcPath = sopcFile ?? Path.Combine(project.FolderPath, "NIOS.sopcinfo");
            }
            catch(Exception e)
            {
                Tools.ThrowError(e.Message, e);
            }
        }

        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        public string SopcPath
        {
            get => _sopcPath;
            set => this.RaiseAndSetIfChanged(ref _sopcPath, value);
        }

        public bool NiosDuino
        {
            get => _niosDuino;
            set => this.RaiseAndSetIfChanged(ref _niosDuino, value);
        }


        public async Task SelectSopcPathAsync(Window window)
        {
            var file = await Tools.SelectFileAsync(window, "Select SOPCInfo File", MainDock.ProjectFiles.ActiveProject.FolderPath, 
                new[] { Global.SopcInfoFile});
            // Null means the dialog was cancelled, so the previous path is kept.
            if (file != null) SopcPath = file;
        }

        public void Create(Window window)
        {
            var creator = new NiosDuinoCreateProject();
            if(MainDock.ProjectFiles.ActiveProject == null) return;
            // Creation is not awaited, so the window closes while it runs. Without an active
            // project, the window stays open.
            creator.CreateAsync(MainDock.ProjectFiles.ActiveProject, Name, SopcPath, NiosDuino);
            Close(window);
        }
    }
}
