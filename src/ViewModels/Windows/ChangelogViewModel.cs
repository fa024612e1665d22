/*
 * Downloads the changelog from the URL in the global options as soon as the view model is
 * constructed, raising IsLoading while the request runs and keeping only the last "---"-separated
 * section in ChangeLog.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ReactiveUI;

namespace MelroFen.ViewModels.Windows
{
    public class ChangelogViewModel : ViewModelBase
    {
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }
        
        private string _changeLog;
        public string ChangeLog
        {
            get => _changeLog;
            set => this.RaiseAndSetIfChanged(ref _changeLog, value);
        }
        private readonly string _changelogUrl = Data.Global.Options.ChangelogUrl;

        public ChangelogViewModel()
        {
            LoadAsync();
        }

        private async Task LoadAsync()
        {
            IsLoading = true;
            
            using var client = new HttpClient();
            using var response = await client.GetAsync(_changelogUrl);
            using var content = response.Content;
            var log = await content.ReadAsStringAsync();
            // For example, "a---b---c" shows "c", and text without the separator is shown whole.
            var split = log.Split("---");
            if (split.Length != 0)
            {
                ChangeLog = split.Last();
            }

            IsLoading = false;
        }
    }
}
