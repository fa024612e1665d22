/*
 * Builds a package record from a JSON object. Each listed key becomes a string property that is
 * null when the key is absent, and each entry of the "boards" array becomes an ArduinoDevice.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace MelroFen.Arduino {
    public class ArduinoDevicePackage {
        public ArduinoDevicePackage(JsonNode obj) {
            Id = obj["id"]?.ToString();
            Installed = obj["installed"]?.ToString();
            Latest = obj["latest"]?.ToString();
            Name = obj["name"]?.ToString();
            Maintainer = obj["maintainer"]?.ToString();
            Website = obj["website"]?.ToString();
            Email = obj["email"]?.ToString();
            // A package without "boards" has no devices.
            Devices = obj["boards"]?.AsArray().Select(x => new ArduinoDevice(x)).ToArray() ?? new ArduinoDevice[0];
            // A package counts as installable only when no installed version is reported, that is,
            // when "installed" is missing or empty.
            Installable = string.IsNullOrEmpty(Installed);
        }

        public bool Installable { get; }

        /// <summary>
        /// Set from outside; the constructor never assigns it, so it starts false.
        /// </summary>
        public bool Installing { get; set; }

        public string Id { get; }

        public string Installed { get; }

        public string Latest { get; }

        public string Name { get; }

        public string Maintainer { get; }

        public string Website { get; }

        public string Email { get; }

        public ArduinoDevice[] Devices { get; }
    }
}
