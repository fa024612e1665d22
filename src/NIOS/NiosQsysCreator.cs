/*
 * Generates a named NIOS core for the active project from board templates in Assets/NIOS/Hardware.
 * CreateAll first loads the board's .qsys XML into _doc. It strips the modules, interfaces and
 * connections of each unselected peripheral and sets the width or baud of each selected one. It
 * then saves the result and the PWM support files under Libraries/<name>. If that succeeds, it
 * filters the matching .vhdp template line by line and opens the resulting <name>_Core.vhdp in a
 * tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MelroFen.Data;
using MelroFen.Dock;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;

namespace MelroFen.NIOS
{
    internal class NiosQsysCreator
    {
        /// <summary>
        /// These two arrays are indexed together with selectedHardware: entry i in each refers to
        /// the same peripheral. The ADC's signal name is empty because no port line is matched for
        /// it.
        /// </summary>
        private readonly string[] _hardwareModules = ["pio_0", "pio_1", "pio_2", "pwm_0", "modular_adc_0", "uart_0", "uart_1", "uart_2", "uart_3", "spi_0", "i2c_0", "spi_flash"];
        private readonly string[] _signalNames = ["pio_export", "pi_export", "po_export", "pwm_out", "", "uart_", "uart1_", "uart2_", "uart3_", "spi_", "i2c_", "flash_"];
        /// <summary>
        /// Loaded by LoadDefaultQsys, then edited in place by NiosDuinoCoreCreator before it is
        /// saved.
        /// </summary>
        private XmlDocument? _doc;

        public void CreateAll(bool[] selectedHardware, int[] ioNumber, string name, string board)
        {
            // The .vhdp and the tab are produced only when the .qsys was written; a name clash or
            // a missing project stops the process here.
            if (!NiosDuinoCoreCreator(selectedHardware, ioNumber, name, board)) return;
            VhdpInterfaceCreator(selectedHardware, ioNumber, name, board);
            // The result of Search is cast and null-forgiven, so the .vhdp just written must be
            // found in the active project.
            _ = MainDock.AddTabAsync((ProjectFile)MainDock.ProjectFiles.ActiveProject.Search(name + "_Core.vhdp", true)!);
        }

        public bool NiosDuinoCoreCreator(bool[] selectedHardware, int[] ioNumber, string name, string board)
        {
            // An existing <name>_Core.qsys is never overwritten: an error is reported and false is
            // returned.
            if (File.Exists(Path.Combine(MainDock.ProjectFiles.ActiveProject.FolderPath, "Libraries", name, name + "_Core.qsys")))
            {
                Tools.ThrowError("Processor with that name already exists");
                return false;
            }
            List<string> hardwareModules = _hardwareModules.ToList();

            // For CYC1000 boards the ADC and SPI flash entries are removed, which shifts later
            // entries down by one. For such a board, selectedHardware is indexed against this
            // shorter list.
            if (board.Contains("CYC1000"))
            {
                _ = hardwareModules.Remove("modular_adc_0");
                _ = hardwareModules.Remove("spi_flash");
            }

            LoadDefaultQsys(board);
            // selectedHardware must not be longer than hardwareModules, or hardwareModules[i]
            // throws.
            for (int i = 0; i < selectedHardware.Length; i++)
            {
                if (!selectedHardware[i]) //Remove
                {
                    // Interfaces and connections are matched by prefix on the module name, so
                    // anything whose internal or end attribute starts with, say, "uart_0" is
                    // removed together with that module.
                    foreach (XmlNode node in _doc!.SelectNodes("//interface")!)
                    {
                        if (node.Attributes!["internal"]!.Value.StartsWith(hardwareModules[i]))
                        {
                            _ = node.ParentNode!.RemoveChild(node);
                        }
                    }
                    foreach (XmlNode node in _doc.SelectNodes("//module[@name='" + hardwareModules[i] + "']")!)
                    {
                        _ = node.ParentNode!.RemoveChild(node);
                    }
                    foreach (XmlNode node in _doc.SelectNodes("//connection")!)
                    {
                        if (node.Attributes!["end"]!.Value.StartsWith(hardwareModules[i]))
                        {
                            _ = node.ParentNode!.RemoveChild(node);
                        }
                    }

                    // Without modular_adc_0, the PLL locked output is marked unused.
                    if (hardwareModules[i] == "modular_adc_0")
                    {
                        foreach (XmlNode node in _doc.SelectNodes("//module[@name='pll']")!)
                        {
                            foreach (var node2 in node.SelectNodes("//parameter[@name='PORT_LOCKED']")!)
                            {
                                ((XmlNode)node2).Attributes!["value"]!.Value = "PORT_UNUSED";
                            }
                            foreach (XmlNode node2 in node.SelectNodes("//parameter[@name='HIDDEN_CONSTANTS']")!)
                            {
                                node2.InnerText = node2.InnerText.Replace("PORT_LOCKED PORT_USED", "PORT_LOCKED PORT_UNUSED");
                            }
                        }
                    }
                }
                else //Set width or baud parameter
                {
                    // Indices 0 to 3 (the three PIOs and PWM) get their module's width parameter
                    // set to the requested I/O count.
                    if (i < 4)
                    {
                        foreach (var node in _doc.SelectNodes("//module[@name='" + hardwareModules[i] + "']//parameter[@name='width']")!)
                        {
                            ((XmlNode)node).Attributes!["value"]!.Value = ioNumber[i].ToString();
                        }
                    }
                    else if (hardwareModules[i].StartsWith("uart_"))
                    {
                        // ioNumber has no ADC slot, so uart_0..uart_3 read ioNumber[4..7] whether or
                        // not the board has the ADC. spi, i2c and flash get no parameter.
                        foreach (var node in _doc.SelectNodes("//module[@name='" + hardwareModules[i] + "']//parameter[@name='baud']")!)
                        {
                            ((XmlNode)node).Attributes!["value"]!.Value = ioNumber[4 + hardwareModules[i][^1] - '0'].ToString();
                        }
                    }
                }
            }

            if (MainDock.ProjectFiles.ActiveProject != null)
            {
                var coresPath = Path.Combine(MainDock.ProjectFiles.ActiveProject.FolderPath, "Libraries", name);

                _ = Directory.CreateDirectory(coresPath);
                // The core is written as UTF-8 without a byte-order mark, replacing any file of
                // the same name.
                using (TextWriter writer = new StreamWriter(Path.Combine(coresPath, name + "_Core.qsys"), false, new UTF8Encoding(false)))
                {
                    _doc.Save(writer);
                }
                // The .qsys is registered in the project, then the PWM Verilog source and its two
                // Tcl scripts are imported into the same Libraries/<name> folder.
                _ = MainDock.ProjectFiles.ActiveProject.AddFile(Path.Combine("Libraries", name, name + "_Core.qsys"), false);
                _ = MainDock.ProjectFiles.ImportFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "NIOS", "Hardware", "avalon_pwm.v"), MainDock.ProjectFiles.ActiveProject.AddFolder(Path.Combine("Libraries", name), false), true);
                _ = MainDock.ProjectFiles.ImportFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "NIOS", "Hardware", "avalon_pwm_hw.tcl"), MainDock.ProjectFiles.ActiveProject.AddFolder(Path.Combine("Libraries", name), false), true);
                _ = MainDock.ProjectFiles.ImportFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "NIOS", "Hardware", "avalon_pwm_sw.tcl"), MainDock.ProjectFiles.ActiveProject.AddFolder(Path.Combine("Libraries", name), false), true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces _doc with a fresh parse of the board template, so edits from an earlier call
        /// never carry over.
        /// </summary>
        private void LoadDefaultQsys(string boardFile)
        {
            _doc = new XmlDocument();
            _doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "NIOS", "Hardware", boardFile));
        }

        /// <summary>
        /// Builds &lt;name&gt;_Core.vhdp from the board template whose name is the board file name
        /// with .vhdp as its extension. A template line is dropped if it contains the signal name
        /// of an unselected peripheral. In each kept line, "NIOSDuino" is replaced by the core
        /// name.
        /// </summary>
        public void VhdpInterfaceCreator(bool[] selectedHardware, int[] ioNumber, string name, string board)
        {
            var content = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "NIOS", "Hardware", Path.GetFileNameWithoutExtension(board) + ".vhdp")).ToList();
            List<string> newContent = [];
            bool isInsideComponent = false;
            List<string> signalNames = _signalNames.ToList();
            // Removing the empty ADC name keeps signalNames aligned with the shorter CYC1000
            // selection. The false entry appended below fills the flash slot, so lines containing
            // "flash_" are always dropped for these boards.
            if (board.Contains("CYC1000"))
            {
                _ = signalNames.Remove("");
            }
            List<bool> selectedHardware2 = selectedHardware.ToList();
            if (board.Contains("CYC1000"))
            {
                selectedHardware2.Add(false); //Add flash dummy variable
            }
            foreach (var line in content)
            {
                var activeLine = true;
                // Empty signal names are skipped, because every line contains the empty string.
                for (var i = 0; i < selectedHardware2.Count && activeLine; i++)
                {
                    if (selectedHardware2[i] == false && signalNames[i] != "" && line.Contains(signalNames[i]))
                    {
                        activeLine = false;
                    }
                }
                if (activeLine)
                {
                    if (line.Contains("u1: NIOSDuino_Core port map"))
                    {
                        isInsideComponent = true;
                    }
                    // The current line has not been added yet, so ^2 edits the line two before
                    // "end component;", where a dropped port can leave a trailing ";". This needs
                    // at least two kept lines.
                    if (line.Contains("end component;"))
                    {
                        newContent[^2] = newContent[^2].Replace(";", ""); //Remove last added ";"
                    }
                    // The closing ");" of the port map instance clears a trailing comma that
                    // dropped mappings may have left on the last kept line.
                    if (line.Contains(");") && isInsideComponent)
                    {
                        isInsideComponent = false;
                        newContent[^1] = newContent[^1].Replace(",", ""); //Remove last added ","
                    }
                    // For each selected PIO or PWM, the template's 32-bit vector is narrowed to
                    // the chosen width; for example, ioNumber 8 turns "(31 downto 0)" into "(7
                    // downto 0)". The rewritten line replaces the original.
                    for (var i = 0; i < 4; i++)
                    {
                        if (selectedHardware2[i] && line.Contains(signalNames[i]))
                        {
                            //reformat to (n downto 0)
                            newContent.Add(line.Replace("(31 downto 0)", "(" + (ioNumber[i] - 1) + " downto 0)"));
                            activeLine = false;
                        }
                    }
                    if (activeLine)
                    {
                        newContent.Add(line);
                    }
                    // The rename applies to the line just added, whether it was kept as is or
                    // rewritten above.
                    newContent[^1] = newContent[^1].Replace("NIOSDuino", name);
                }
            }
            // The generated file is written into the Libraries/<name> project folder and then
            // registered with that folder.
            var folder = MainDock.ProjectFiles.ActiveProject.AddFolder(Path.Combine("Libraries", name), false);
            File.WriteAllLines(Path.Combine(folder.FolderPath, name + "_Core.vhdp"), newContent);
            _ = folder.AddFile(name + "_Core.vhdp", false);
        }
    }
}
