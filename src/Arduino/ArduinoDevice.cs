/*
 * Reads the "name" and "fqbn" strings from a JSON node; either property is null when its key is
 * missing.
 */
using System.Text.Json.Nodes;

namespace MelroFen.Arduino {
    public class ArduinoDevice {
        public ArduinoDevice(JsonNode node) {
            Name = node["name"]?.ToString();
            Fqbn = node["fqbn"]?.ToString();
        }

        public string Fqbn { get; }

        public string Name { get; }
    }
}
