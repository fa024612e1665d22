/*
 * Saves a board model as an XML fragment rooted at an FPGA element and reads such a file back into
 * a new model. Saving writes the header properties first, then a PINS list, then a CRUVI block
 * with one Interface element per low-speed or high-speed interface. Loading makes one forward pass
 * over the reader. Each start tag records its name and attributes, and the text node that follows
 * is dispatched by that name. Interface pins are looked up by name among the board pins already
 * loaded, so PINS must come before CRUVI in the file, and the writer emits them in that order.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MelroFen.Data;
using MelroFen.Models;
using MelroFen.Models.CruviExtensions;

namespace MelroFen.Create;

/// <summary>
/// Writes and reads board definitions as an XML fragment.
/// </summary>
public static class FpgaModelSerializer
{
    public static async Task SaveFpgaAsync(string path, FpgaModel model)
    {
        // Async must be true or the XmlWriter *Async calls below throw. Fragment conformance lets
        // the writer emit a bare FPGA element without document-level checks.
        var settings = new XmlWriterSettings
        {
            Async = true,
            Indent = true,
            OmitXmlDeclaration = false,
            ConformanceLevel = ConformanceLevel.Fragment
        };

        // Creates the target folder and any missing parents first, because File.Create fails when
        // the folder does not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? "");
        
        // The two await-using declarations are disposed in reverse order, so the writer flushes
        // into the stream before the stream closes.
        await using var stream = File.Create(path);
        await using var writer = XmlWriter.Create(stream, settings);
        
        await writer.WriteStartElementAsync(null, "FPGA", null);
        
        // Null or default values are skipped by the helper. A false CanSetIoVoltage therefore
        // writes no element, and loading leaves that property as a new model holds it.
        await writer.WriteSimplePropertyAsync("NAME", model.Header);
        await writer.WriteSimplePropertyAsync("FAMILY", model.BoardFamily);
        await writer.WriteSimplePropertyAsync("MODEL", model.BoardModel);
        await writer.WriteSimplePropertyAsync("CanSetIOVoltage", model.CanSetIoVoltage);
        
        await writer.WriteStartElementAsync(null, "PINS", null);
        foreach (var pin in model.AvailableFpgaPins)
        {
            // Pins with blank keys are dropped. A DESCRIPTION attribute is added only when the
            // description has visible text, so a pin is written either as <PIN>A1</PIN> or as <PIN
            // DESCRIPTION="...">A1</PIN>.
            if(string.IsNullOrWhiteSpace(pin.Key))
                continue;
            if(string.IsNullOrWhiteSpace(pin.Value.Description))
                await writer.WriteSimplePropertyAsync("PIN", pin.Key);
            else
                await writer.WriteArgsPropertyAsync("PIN", pin.Key, "DESCRIPTION", pin.Value.Description);
        }
        await writer.WriteEndElementAsync();

        // The whole CRUVI element is omitted when both interface lists are empty.
        if (model.CruviLsInterfaces.Any() || model.CruviHsInterfaces.Any())
        {
            await writer.WriteStartElementAsync(null, "CRUVI", null);

            foreach (var cItem in model.CruviLsInterfaces)
            {
                await writer.WriteStartElementAsync(null, "Interface", null);
                // The NAME attribute value CRUVILS or CRUVIHS is what the loader uses to rebuild
                // the matching interface type.
                await writer.WriteAttributeStringAsync(null, "NAME", null, "CRUVILS");

                foreach (var pin in cItem.AvailablePins)
                {
                    // The element text is the board pin's Name and the NAME attribute is the
                    // interface's own pin key. LoadFpgaAsync reads the attribute back as the key
                    // and uses the text to look up the board pin.
                    await writer.WriteArgsPropertyAsync("InterfacePIN", pin.Value.Name, "NAME", pin.Key); //The name has to be turned around!
                }
                await writer.WriteEndElementAsync();
            }

            foreach (var cItem in model.CruviHsInterfaces)
            {
                await writer.WriteStartElementAsync(null, "Interface", null);
                await writer.WriteAttributeStringAsync(null, "NAME", null, "CRUVIHS");

                foreach (var pin in cItem.AvailablePins)
                {
                    await writer.WriteArgsPropertyAsync("InterfacePIN", pin.Value.Name, "NAME", pin.Key);
                }
                await writer.WriteEndElementAsync();
            }

            await writer.WriteEndElementAsync();
        }

        await writer.WriteEndElementAsync();
    }
    
    /// <summary>
    /// Returns the model built so far. Element state is tracked in locals because XmlReader
    /// delivers a start tag and its text as separate nodes.
    /// </summary>
    public static async Task<FpgaModel> LoadFpgaAsync(string path)
    {
        var settings = new XmlReaderSettings
        {
            Async = true,
            ConformanceLevel = ConformanceLevel.Fragment
        };

        await using var stream = File.OpenRead(path);
        using var reader = XmlReader.Create(stream, settings);
        
        var fpgaModel = new FpgaModel();

        // currentElement is never cleared at end tags, so it always names the last start tag seen.
        // The description and interface-pin variables hold the attributes of the most recent PIN
        // or InterfacePIN start tag for use by the following text node.
        string? currentElement = null;
        FpgaInterfaceModel? currentInterface = null;
        string? currentDescription = null;
        string? currentInterfacePinName = null;
        
        try
        {
            while (await reader.ReadAsync())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        currentElement = reader.Name;
                        switch (reader.Name)
                        {
                            case "PIN":
                                // GetAttribute returns null when the attribute is absent, so each
                                // PIN start tag resets the description and no description carries
                                // over from the previous pin.
                                currentDescription = reader.GetAttribute("DESCRIPTION");
                                break;
                            case "InterfacePIN":
                                currentInterfacePinName = reader.GetAttribute("NAME");
                                break;
                            // A generic interface is created first and replaced by a CRUVI model
                            // when the name matches. For NAME="CRUVIHS", a CruviHsModel goes into
                            // CruviHsInterfaces and into Interfaces. Any other name goes only into
                            // Interfaces.
                            case "Interface":
                                var interfaceName = reader.GetAttribute("NAME");
                                FpgaInterfaceModel tmpInterface = new FpgaInterfaceModel(interfaceName);
                                if (interfaceName == "CRUVILS")
                                {
                                    CruviLsModel tmpCruvi = new CruviLsModel(fpgaModel);
                                    fpgaModel.CruviLsInterfaces.Add(tmpCruvi);
                                    tmpInterface = tmpCruvi;
                                }
                                else if (interfaceName == "CRUVIHS")
                                {
                                    CruviHsModel tmpCruvi = new CruviHsModel(fpgaModel);
                                    fpgaModel.CruviHsInterfaces.Add(tmpCruvi);
                                    tmpInterface = tmpCruvi;
                                } 
                                fpgaModel.Interfaces.Add(tmpInterface);
                                currentInterface = tmpInterface;
                                break;
                        }
                        break;
                    case XmlNodeType.Text:
                        switch (currentElement)
                        {
                            case "NAME":
                                fpgaModel.Header = await reader.GetValueAsync();
                                break;
                            case "FAMILY":
                                fpgaModel.BoardFamily = await reader.GetValueAsync();
                                break;
                            case "MODEL":
                                fpgaModel.BoardModel = await reader.GetValueAsync();
                                break;
                            case "CanSetIOVoltage":
                                // On an unparsable value, continue moves on to the next node of
                                // the outer while loop, leaving CanSetIoVoltage unchanged.
                                if (!bool.TryParse(await reader.GetValueAsync(), out var val))
                                    continue;
                                fpgaModel.CanSetIoVoltage = val;
                                break;
                            case "PIN":
                                var pinNameValue = await reader.GetValueAsync();
                                // The pin takes the description captured from its start tag and is
                                // registered twice: keyed by name in AvailableFpgaPins for later
                                // interface lookups, and in the FpgaPins list.
                                var pinModel = new CompilePinModel(pinNameValue, currentDescription, fpgaModel);
                                fpgaModel.AvailableFpgaPins.Add(pinNameValue, pinModel);
                                fpgaModel.FpgaPins.Add(pinModel);
                                break;
                            case "InterfacePIN":
                                var interfacePinNameValue = await reader.GetValueAsync();
                                // Interface pins are ignored when no Interface start tag or no
                                // NAME attribute has been seen yet.
                                if (currentInterface is null || currentInterfacePinName is null)
                                    break;
                                // The key is upper-cased, so NAME="a1" is stored as "A1". The text
                                // must name a pin already read from PINS.
                                currentInterface.AvailablePins.Add(currentInterfacePinName.ToUpper(), fpgaModel.AvailableFpgaPins[interfacePinNameValue]);
                                break;
                        }
                        break;
                }
            }
        }
        catch (Exception e)
        {
            // The report adds the board header, the interface pin name and the interface being
            // read when the failure happened, to help locate the failing entry.
            Tools.ThrowError(e.Message + "\n" + fpgaModel.Header + " " + currentInterfacePinName + " " + currentInterface, e);
        }

        return fpgaModel;
    }

    /// <summary>
    /// The default(T) check treats false, 0 and null alike as absent. An empty string is not
    /// default, so it is still written as an empty element.
    /// </summary>
    private static async Task WriteSimplePropertyAsync<T>(this XmlWriter writer, string name, T? value)
    {
        if (value == null || EqualityComparer<T>.Default.Equals(value, default))
            return;
        await writer.WriteStartElementAsync(null, name, null);
        await writer.WriteStringAsync(value.ToString());
        await writer.WriteEndElementAsync();
    }

    /// <summary>
    /// Forwards its single attribute as a one-element tuple array to the params overload.
    /// </summary>
    private static Task WriteArgsPropertyAsync<T>(this XmlWriter writer, string name, T? value, string argName,
        string argValue)
    {
        return writer.WriteArgsPropertyAsync(name, value, (argName, argValue));
    }

    /// <summary>
    /// Applies the same null/default skip as WriteSimplePropertyAsync. Attributes are written
    /// before the text because XmlWriter rejects attributes once element content has started.
    /// </summary>
    private static async Task WriteArgsPropertyAsync<T>(this XmlWriter writer, string name, T? value, params (string argName, string argValue)[] args)
    {
        if (value == null || EqualityComparer<T>.Default.Equals(value, default))
            return;
        
        await writer.WriteStartElementAsync(null, name, null);
        
        foreach (var (argName, argValue) in args)
            await writer.WriteAttributeStringAsync(null, argName, null, argValue);
        
        await writer.WriteStringAsync(value.ToString());
        await writer.WriteEndElementAsync();
    }
    
    
}
