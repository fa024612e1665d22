using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using MelroFen.Analyze;
using MelroFen.Create.Sections;

namespace MelroFen.Create.Create_2._0;

/// <summary>
/// Turns one non-procedural section into VHDL by filling its template from
/// Assets/xml/SectionDefinition.xml and splicing it into the text at its parent's marker.
/// Markers are numbered with the section's position in SectionList ("[%$InnerNext7$%]").
/// Statements go into the next InnerNext slot of their parent, processes and instances into
/// "[%$Process$%]", declarations into "[%$Signals$%]" and process variables into "[%$Variables$%]".
/// </summary>
public class SectionsToVhdl
{
    private static XPathDocument? _definitions;

    public int CurrentIndex { get; set; }
    public int LastLayer { get; set; }
    public List<Section> SectionList { get; set; } = new();

    /// <summary>The section lists of all files, to find the ports of placed components.</summary>
    public List<List<Section>> SectionLists { get; set; } = new();

    public List<string> ErrorList { get; set; } = new();

    /// <summary>The entity name of a Main file.</summary>
    public string FileName { get; set; } = "";

    /// <summary>
    /// A GHDP testbench: its entity has no ports, its processes run on their own waits, and it
    /// places the project's Main (named MainName) like a component.
    /// </summary>
    public bool Testbench { get; set; }

    public string MainName { get; set; } = "";

    public bool IsProcedureSection(int sectionId) => sectionId is 0 or 15 or 16 or 18 or 19 or 20 or 21 or 22 or 26;

    public string GetSectionString(int id)
    {
        _definitions ??= new XPathDocument(Path.Combine(AppContext.BaseDirectory, "Assets", "xml", "SectionDefinition.xml"));
        return _definitions.CreateNavigator().SelectSingleNode("//Sections/Section" + id)?.Value ?? "";
    }

    /// <summary>
    /// Numbers the markers of a template (and the InnerNext slots of the section's content) with
    /// the section's position, so that its children and later steps find them.
    /// </summary>
    public string InsertSectionNumber(List<Section> sectionList, int currentSection, string text)
    {
        foreach (var type in new[] { VhdlInputType.InnerNext, VhdlInputType.Skip, VhdlInputType.TrySkip, VhdlInputType.NextStep, VhdlInputType.InnerProcess })
            text = text.Replace("[%$" + type + "$%]", "[%$" + type + currentSection + "$%]");
        text = text.Replace("[%$SectionStart$%]", "[%$SectionStart" + currentSection + "$%]");
        sectionList[currentSection].Content = sectionList[currentSection].Content.Replace("[%$InnerNext$%]", "[%$InnerNext" + currentSection + "$%]");
        return text;
    }

    public string InsertVhdlSection(string text, List<Section> sectionList, int currentSection, int relativeLayer)
    {
        SectionList = sectionList;
        CurrentIndex = currentSection;
        var s = sectionList[currentSection];
        var id = s.SectionId == 10 && s.Parameter.Trim() == "null" ? 101 : Testbench && s.SectionId == 8 ? 81 : s.SectionId;
        var template = InsertSectionNumber(sectionList, currentSection, GetSectionString(id));
        var parent = Parent(currentSection);
        switch (s.SectionId)
        {
            case 3 or 8: // Main, Component
                text += template;
                text = InsertPart(text, s.SectionId == 3 ? FileName : s.InstanceName, s.SectionId == 3 ? VhdlInputType.Dokument : VhdlInputType.Name, true);
                text = InsertList(text, s.Parameter, s.SectionId == 3 ? VhdlInputType.Pins : VhdlInputType.Ports, false);
                return Splice(text, "[%$Process$%]", s.Content, true);
            case 4: // Package, in its own file or declared in place
                var name = s.InstanceName.StartsWith("Body_") ? "body " + s.InstanceName.Substring(5) : s.InstanceName;
                template = Splice(template, "[%$Content$%]", currentSection == 0 ? s.Content + "\n[%$Signals$%]" : s.Parameter, false);
                if (currentSection == 0 && sectionList.Any(x => x.SectionId == 27 || x.Content.TrimStart().StartsWith("#Body")))
                    template += "\n" + GetSectionString(41);
                template = InsertPart(template, name, VhdlInputType.Name, true);
                return text.Contains("[%$Package$%]") ? Splice(text, "[%$Package$%]", template, false) : template + "\n" + text;
            case 25: // Generic of a component
                text = Splice(text, "[%$Generic$%]", template, false);
                return InsertList(text, s.Parameter, VhdlInputType.Pins, false);
            case 5: // Declarations: architecture at layer 1, else the variables of the enclosing function or process
                if (s.Layer <= 1)
                    return Splice(text, "[%$Signals$%]", s.Content, true);
                return Splice(text, parent > -1 && sectionList[parent].SectionId == 27 ? "[%$Variables" + parent + "$%]" : "[%$Variables$%]", s.Content, true);
            case 6: // Process
                text = text.Replace("[%$Variables$%]", "");
                template = ProcessTemplate(sectionList, currentSection, template);
                template = InsertPart(template, s.InstanceName != "" ? s.InstanceName + " : " : "", VhdlInputType.Name, true);
                template = Splice(template, "[%$Variables$%]", s.Parameter, true);
                return PlaceConcurrent(text, s, Splice(template, "[%$Content$%]", s.Content, false));
            case 2: // NewComponent
                return InsertComponent(text, sectionList, currentSection);
            case 24: // VHDL, taken as it is
                var content = s.Content.TrimStart();
                if (content.StartsWith("#Body"))
                    return Splice(text, "[%$Process$%]", content.Substring("#Body".Length), true);
                if (s.Layer > 1 || sectionList[0].SectionId == 4)
                    return Splice(text, "[%$Signals$%]", s.Content, true);
                return PlaceConcurrent(text, s, s.Content);
            case 27: // Function
                return InsertFunction(text, sectionList, currentSection, template);
            case 30: // Include
                var uses = "";
                foreach (var item in s.Parameter.Split(',').Select(x => x.Trim()).Where(x => x != ""))
                    uses += (item.StartsWith("IEEE.", StringComparison.OrdinalIgnoreCase) ? "use " : "use work.") + item + ".all;\n";
                return Splice(text, "[%$Include$%]", uses, true);
            case 31: // Generate
                template = InsertPart(template, sectionList.Take(currentSection + 1).Count(x => x.SectionId == 31) + "", VhdlInputType.Rev, true);
                template = InsertPart(template, s.Parameter, VhdlInputType.Parameter, false);
                return PlaceConcurrent(text, s, Splice(template, "[%$Content$%]", s.Content, false));
            case 10 or 13 or 16 or 23 or 32 or 33 or 34: // If, Case, loops
                template = template.Replace("[%$NextIf$%]", "[%$NextIf" + currentSection + "$%]").Replace("[%$NextCase$%]", "[%$NextCase" + currentSection + "$%]");
                template = InsertPart(template, s.Parameter, VhdlInputType.Parameter, false);
                return InsertPartInNext(text, Splice(template, "[%$Content$%]", s.Content, false), s);
            case 11 or 12 or 14: // Else, Elsif: after the If's last branch; When: in its Case
                var owner = currentSection - 1;
                while (owner > 0 && (sectionList[owner].Layer > s.Layer || sectionList[owner].Layer == s.Layer && sectionList[owner].SectionId is 11 or 12))
                    owner--;
                if (s.SectionId == 14)
                    owner = parent;
                template = InsertPart(template, s.Parameter, VhdlInputType.Parameter, false);
                template = Splice(template, "[%$Content$%]", s.Content, false);
                return Splice(text, "[%$" + (s.SectionId == 14 ? "NextCase" : "NextIf") + owner + "$%]", template, true);
            case 15: // a Step outside a thread is its content
                return InsertPartInNext(text, s.Content, s);
        }

        return text;
    }

    private int Parent(int index)
    {
        var layer = SectionList[index].Layer;
        while (index > -1 && SectionList[index].Layer >= layer)
            index--;
        return index;
    }

    /// <summary>
    /// A process holding its own clock edge (If(rising_edge(x)) or If(null)) gets template 61 with
    /// that clock; others run on the clock of the entity. A testbench's processes have no
    /// sensitivity list (template 62), so their waits are legal.
    /// </summary>
    private string ProcessTemplate(List<Section> sectionList, int currentSection, string template)
    {
        if (Testbench)
            return InsertSectionNumber(sectionList, currentSection, GetSectionString(62));
        for (var i = currentSection + 1; i < sectionList.Count && sectionList[i].Layer > sectionList[currentSection].Layer; i++)
        {
            var word = sectionList[i].Parameter;
            if (sectionList[i].Layer != sectionList[currentSection].Layer + 1)
                continue;
            var edge = Math.Max(AnalyzerTools.NextWord(word, "rising_edge", 0), AnalyzerTools.NextWord(word, "falling_edge", 0));
            if (word.Trim() == "null" || edge > -1)
            {
                var clock = "";
                if (edge > -1)
                {
                    var start = word.IndexOf('(', edge) + 1;
                    clock = new string(word.Substring(start).TrimStart().TakeWhile(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
                }
                return InsertSectionNumber(sectionList, currentSection, GetSectionString(61)).Replace("CLK", clock);
            }
        }

        return template;
    }

    /// <summary>Processes, instances and generates go after the others of their level.</summary>
    private string PlaceConcurrent(string text, Section s, string template)
    {
        var parent = Parent(CurrentIndex);
        var marker = s.Layer > 1 && parent > -1 ? "[%$InnerProcess" + parent + "$%]" : "[%$Process$%]";
        return Splice(text, marker, template, true);
    }

    private string InsertComponent(string text, List<Section> sectionList, int currentSection)
    {
        var s = sectionList[currentSection];
        var ports = GetComponentPorts(s.InstanceName, out var qsys);
        var generics = CreateVhdl.SeparateGeneric(s.Parameter, ports[1]);
        var instance = GetSectionString(qsys || AnalyzerTools.NextWord(generics[0], "CLK", 0) > -1 ? 211 : 2);
        var count = sectionList.Take(currentSection + 1).Count(x => x.SectionId == 2 && x.InstanceName == s.InstanceName);
        instance = InsertPart(InsertPart(instance, s.InstanceName, VhdlInputType.Name, true), count + "", VhdlInputType.Rev, true);
        if (CreateVhdl.HasContent(generics[1]))
            instance = InsertList(Splice(instance, "[%$Generic$%]", GetSectionString(251), false), generics[1], VhdlInputType.Pins, true);
        text = PlaceConcurrent(text, s, InsertList(instance, generics[0], VhdlInputType.Connection, true));
        if (count > 1)
            return text;

        var declaration = InsertPart(GetSectionString(qsys ? 281 : 28), s.InstanceName, VhdlInputType.Name, true);
        if (CreateVhdl.HasContent(ports[1]))
            declaration = InsertList(Splice(declaration, "[%$Generic$%]", GetSectionString(25), false), ports[1], VhdlInputType.Pins, false);
        return Splice(text, "[%$Signals$%]", InsertList(declaration, ports[0], VhdlInputType.Ports, false), true);
    }

    /// <summary>Returns {ports, generics} of the component file named name.</summary>
    private string[] GetComponentPorts(string name, out bool qsys)
    {
        qsys = false;
        var files = SectionLists.Where(x => x.Count > 0 && (x[0].SectionId == 8 ? x[0].InstanceName : Testbench && x[0].SectionId == 3 ? MainName : null) == name).ToList();
        if (files.Count != 1)
        {
            var error = (files.Count == 0 ? "Couldn't find Component " : "Found multiple definitions of ") + name + " - " + FileName;
            if (!ErrorList.Contains(error))
                ErrorList.Add(error);
            if (files.Count == 0)
                return new[] { "", "" };
        }

        qsys = files[0][0].Qsys;
        return new[] { files[0][0].Parameter, files[0].FirstOrDefault(x => x.SectionId == 25)?.Parameter ?? "" };
    }

    private string InsertFunction(string text, List<Section> sectionList, int currentSection, string template)
    {
        var s = sectionList[currentSection];
        var returnIndex = AnalyzerTools.NextWord(s.Parameter, "return", 0);
        var end = returnIndex > -1 ? s.Parameter.IndexOf(';', returnIndex) : -1;
        if (returnIndex == -1)
            ErrorList.Add("Found no return value for function " + s.InstanceName + " - " + FileName);
        var returnType = returnIndex == -1 ? "" : (end == -1 ? s.Parameter.Substring(returnIndex + 6) : s.Parameter.Substring(returnIndex + 6, end - returnIndex - 6)).Trim();
        var parameter = end == -1 ? "" : s.Parameter.Substring(end + 1);
        var inPackage = sectionList[0].SectionId == 4;
        if (inPackage)
            template = GetSectionString(271) + "\n" + template;
        for (var i = 0; i < (inPackage ? 2 : 1); i++)
        {
            template = CreateVhdl.HasContent(parameter) ? InsertPart(template, CreateVhdl.AddLineEndParameter(parameter, false), VhdlInputType.Parameter, false)
                : template.Replace(" ([%$Parameter$%])", "");
            template = InsertPart(template, returnType, VhdlInputType.Parameter, false);
        }

        template = InsertPart(template, s.InstanceName, VhdlInputType.Name, true).Replace("[%$Variables$%]", "[%$Variables" + currentSection + "$%]");
        template = Splice(template, "[%$Content$%]", s.Content, false);
        if (!inPackage)
            return Splice(text, "[%$Signals$%]", template, true);
        var split = template.IndexOf('\n');
        return Splice(Splice(text, "[%$Signals$%]", template.Substring(0, split), true), "[%$Process$%]", template.Substring(split + 1), true);
    }

    /// <summary>
    /// Fills a port, generic or map list; each item ends with ';' (',' for maps) but the last. With
    /// no items the separator in front of the marker (after an implicit CLK) is dropped.
    /// </summary>
    private string InsertList(string text, string list, VhdlInputType type, bool map)
    {
        var marker = "[%$" + type + "$%]";
        if (CreateVhdl.HasContent(list))
            return Splice(text, marker, CreateVhdl.AddLineEndParameter(list.Trim(), map), false);
        var index = text.IndexOf(marker, StringComparison.Ordinal);
        if (index < 0)
            return text;
        var before = text.LastIndexOfAny(new[] { ';', ',', '(' }, index);
        if (before > -1 && text[before] != '(')
            text = text.Remove(before, 1);
        return InsertPart(text, "", type, false);
    }

    public string InsertPart(string text, string input, VhdlInputType type, bool all) =>
        all ? text.Replace("[%$" + type + "$%]", input) : Splice(text, "[%$" + type + "$%]", input, false);

    public string InsertPartNextWithId(string text, string input, VhdlInputType type, int number, int layer) =>
        Splice(text, "[%$" + type + number + "$%]", input, layer > -1);

    /// <summary>Puts input into the next free InnerNext slot of mySection's parent.</summary>
    public string InsertPartInNext(string text, string input, Section mySection)
    {
        var parent = CurrentIndex;
        while (parent > -1 && SectionList[parent].Layer >= mySection.Layer)
            parent--;
        return Splice(text, "[%$InnerNext" + parent + "$%]", input, false);
    }

    public string ReplaceFirst(string text, string search, string replace) => Splice(text, search, replace, false);

    /// <summary>Insertions here are indented at their marker, so the text stays as it is.</summary>
    public string AddIndent(string text, int layer) => text;

    /// <summary>
    /// Replaces the first marker with input, its lines indented like the marker's line; keep puts
    /// the marker back on a new line after it.
    /// </summary>
    private string Splice(string text, string marker, string input, bool keep)
    {
        var pos = text.IndexOf(marker, StringComparison.Ordinal);
        if (pos < 0)
            return text;
        var lineStart = text.LastIndexOf('\n', Math.Max(pos - 1, 0)) + 1;
        var indent = new string(text.Skip(lineStart).TakeWhile(c => c == ' ' || c == '\t').ToArray());
        var lines = input.Trim('\n', '\r').Split('\n').Select(x => x.TrimEnd('\r')).ToList();
        var common = lines.Where(x => x.Trim() != "" && x.Trim() != marker).Select(x => x.Length - x.TrimStart().Length).DefaultIfEmpty(0).Min();
        var body = lines[0].TrimStart() + string.Concat(lines.Skip(1).Select(x => "\n" + (x.Trim() == "" ? "" : indent + (x.Trim() == marker ? marker : x.Substring(common)))));
        if (keep)
            body = body.Trim() == "" ? marker : body + "\n" + indent + marker;
        return text.Substring(0, pos) + body + text.Substring(pos + marker.Length);
    }
}
