/*
 * One entry in a recent-projects list. Header is marked XmlIgnore and derived from Path, so only
 * Path goes to XML.
 */
using ReactiveUI;
using System.IO;
using System.Xml.Serialization;

namespace MelroFen.Models
{
    public class LastProjectModel : ReactiveObject
    {
        [XmlIgnore]
        public string Header
        {
            get
            {
                return System.IO.Path.GetFileNameWithoutExtension(Path);
            }
        }

        private string _path = "";
        public string Path
        {
            get => _path;
            set
            {
                // Header has no setter, so its change notification is raised here whenever Path is
                // assigned.
                this.RaiseAndSetIfChanged(ref _path, value);
                this.RaisePropertyChanged(nameof(Header));
            }
        }
    }
}
