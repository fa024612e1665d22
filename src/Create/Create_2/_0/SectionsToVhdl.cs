using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using MelroFen.Create.Sections;

namespace MelroFen.Create.Create_2._0;

/// <summary>
/// Turns one non-procedural section into VHDL by filling its template from
/// Assets/xml/SectionDefinition.xml and splicing it into the text at its parent's marker.
/// Markers are numbered with the section's position in SectionList.
/// </summary>
public class SectionsToVhdl
{
    public int CurrentIndex { get; set; }
    public int LastLayer { get; set; }
    public List<Section> SectionList { get; set; } = new();

    public bool IsProcedureSection(int sectionId) => sectionId is 0 or 15 or 16 or 18 or 19 or 20 or 21 or 22;

    public string GetSectionString(int id) => throw new NotImplementedException("area C");

    public string InsertSectionNumber(List<Section> sectionList, int currentSection, string text) => throw new NotImplementedException("area C");

    public string InsertVhdlSection(string text, List<Section> sectionList, int currentSection, int relativeLayer) => throw new NotImplementedException("area C");

    public string InsertPart(string text, string input, VhdlInputType type, bool all) =>
        all ? text.Replace("[%$" + type + "$%]", input) : ReplaceFirst(text, "[%$" + type + "$%]", input);

    public string InsertPartNextWithId(string text, string input, VhdlInputType type, int number, int layer) => throw new NotImplementedException("area C");

    public string InsertPartInNext(string text, string input, Section mySection) => throw new NotImplementedException("area C");

    public string ReplaceFirst(string text, string search, string replace)
    {
        var pos = text.IndexOf(search, StringComparison.Ordinal);
        return pos < 0 ? text : text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
    }

    public string AddIndent(string text, int layer) => throw new NotImplementedException("area C");
}
