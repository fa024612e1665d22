using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Dock.Model.ReactiveUI.Controls;
using ReactiveUI;
using System;
using System.Threading.Tasks;
using MelroFen.Data;
using MelroFen.ImageViewer;

namespace MelroFen.ViewModels.DockViews
{
    public class ImageViewerViewModel : Document
    {
        private Bitmap _image;
        private bool _isLoading;
        private bool _isWaiting;
        private int _width = 640;
        private int _height = 480;
        /// <summary>
        /// Static, so it is shared by every viewer instance, and cancelling the activity ends all
        /// their loops.
        /// </summary>
        public static bool Running;

        public Bitmap Image
        {
            get => _image;
            set => this.RaiseAndSetIfChanged(ref _image, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        public int Width
        {
            get => _width;
            set => this.RaiseAndSetIfChanged(ref _width, value);
        }

        public int Height
        {
            get => _height;
            set => this.RaiseAndSetIfChanged(ref _height, value);
        }

        public async Task RunAsync()
        {
            IsLoading = true;
            Running = true;
            // Add new application state
            var state = ApplicationStateManager.Active.AddState("Running Image Viewer", AppState.Loading, null, () =>
            {
                IsLoading = false;
                Running = false;
                ImageReceiver.ReceiveEnable = false;
            });

            // Each pass requests one frame, then polls every 50 ms until UpdateImage clears
            // _isWaiting or the run is cancelled.
            while (Running)
            {
                _isWaiting = true;
                await PhotoAsync();
                while (_isWaiting && Running) await Task.Delay(50);
            }

            ApplicationStateManager.Active.RemoveState(state, "Done");
        }

        public async Task PhotoAsync()
        {
            // Set on every request, so size changes apply from the next frame.
            ImageReceiver.SetResolution(Width, Height);
            await ImageReceiver.RunAsync();
        }

        public async Task SaveAsync(Window window)
        {
            var fileName = await Tools.SelectSaveFileAsync(window, "Select Save Location", Global.DocumentsDirectory, ".jpg", new FilePickerFileType[] { Global.JpgFile });
            if (fileName != null)
            {
                ImageReceiver.Save(fileName);
            }
        }

        /// <summary>
        /// Releases the wait in RunAsync.
        /// </summary>
        public void UpdateImage(Bitmap bitmap)
        {
            Image = bitmap;
            _isWaiting = false;
        }
    }
}
