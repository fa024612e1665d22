/*
 * Builds the hover tooltip text for an identifier in a VHDP editor. GetTypeInfo first locates the
 * sections around the mouse offset, mapping section indexes to editor offsets through
 * EditViewModel.Analyze, and reads the name at the caret section from QuickCheck. It then tries
 * functions, components, signals visible in the enclosing section and types, in that order, and
 * returns the first match formatted as a declaration. HasContent keeps comments made only of
 * symbols or spaces out of the tooltip.
 */
using System;
using AvaloniaEdit;
using MelroFen.Analyze;
using MelroFen.Create.Sections;
using MelroFen.Data;
using MelroFen.Models.ProjectFiles;
using MelroFen.ViewModels.DockViews;

namespace MelroFen.LanguageService.VHDP.Hover;

internal class VhdpHover
{
    public VhdpHover(TextEditor codeBox, ProjectFile currentFile, EditViewModel editViewModel)
    {
        CodeBox = codeBox;
        CurrentFile = currentFile;
        EditViewModel = editViewModel;
    }

    public TextEditor CodeBox { get; }
    public ProjectFile CurrentFile { get; }
    public EditViewModel EditViewModel { get; }

    /// <summary>
    ///     This function is called on mouse hover. It searches for the type and returns it.
    /// </summary>
    public string GetTypeInfo(string name, int mouseIndex)
    {
        // Only files with a parsed root are handled; anything else, or any exception below, yields
        // an empty tooltip.
        if (CurrentFile is not ProjectFileHdp vhdpFile || !vhdpFile.HasRoot)
            return "";
        try
        {
            // Functions and components come from the whole file, not just the section under the
            // mouse.
            var functions = new SectionListFilter(CurrentFile).GetFunctionList();
            var components = new SectionListFilter(CurrentFile).GetComponentList();
            var sectionToAnalyze = -1;
            var componentName = "";
            var portMapName = "";
            // Scans every section and keeps the last one containing the mouse for each id. Id 6
            // gives the section whose signals are in scope, id 1 a name matched later against
            // functions, and id 2 a name matched against components.
            for (var n = 0; n < vhdpFile.SectionList.Count; n++)
            {
                // RealIndex converts stored section indexes so they compare with the editor offset
                // mouseIndex.
                var start = EditViewModel.Analyze.RealIndex(vhdpFile.SectionList[n].Index);
                var end = EditViewModel.Analyze.RealIndex(vhdpFile.SectionList[n].EndIndex);
                if (vhdpFile.SectionList[n].SectionId == 6 && start <= mouseIndex && end >= mouseIndex)
                    sectionToAnalyze = vhdpFile.SectionList[n].Id;
                if (vhdpFile.SectionList[n].SectionId == 1 && start <= mouseIndex && end >= mouseIndex)
                    componentName = vhdpFile.SectionList[n].InstanceName;
                if (vhdpFile.SectionList[n].SectionId == 2 && start <= mouseIndex && end >= mouseIndex)
                    portMapName = vhdpFile.SectionList[n].InstanceName;
            }

            var qc = new QuickCheck(CodeBox.Text);
            // From the offset Prev_section returns, the second identifier is taken: the first word
            // and the symbols after it are skipped, so text "NewComponent Foo" gives "Foo".
            var caretSection = qc.Prev_section(mouseIndex);
            var caretName = "";
            if (caretSection[1] > -1)
            {
                var t = caretSection[1];
                for (; t < CodeBox.Text.Length && (char.IsLetterOrDigit(CodeBox.Text[t]) || CodeBox.Text[t] == '_'); t++)
                {
                }

                for (;
                     t < CodeBox.Text.Length && !char.IsLetterOrDigit(CodeBox.Text[t]) && CodeBox.Text[t] != '_';
                     t++)
                {
                }

                var i = t;
                for (; t < CodeBox.Text.Length && (char.IsLetterOrDigit(CodeBox.Text[t]) || CodeBox.Text[t] == '_'); t++)
                {
                }

                caretName = CodeBox.Text[i..t];
            }

            // Names found from sections count only when the caret section is of the same kind, and
            // a name read at the caret replaces them.
            if (caretSection[0] != 1 && componentName != "")
                componentName = "";
            if (caretSection[0] != 2 && portMapName != "")
                portMapName = "";

            if (caretSection[0] == 1 && caretName != "")
                componentName = caretName;
            if (caretSection[0] == 2 && caretName != "")
                portMapName = caretName;

            var inSignals = vhdpFile.GetSignalList(sectionToAnalyze);
            var inVars = new SectionListFilter(CurrentFile).GetTypeList(sectionToAnalyze);
            // A function's own name lists all its parameters; a name inside componentName shows
            // that one parameter, prefixed by the function name.
            foreach (var func in functions)
            {
                if (func.InstanceName == name)
                {
                    var toolTipFunc = "Functions with parameters:";
                    foreach (var attrFunc in func.SignalList)
                    {
                        toolTipFunc += "\n" + attrFunc.Name + " : " + attrFunc.Type + " " + attrFunc.Range;
                        toolTipFunc += attrFunc.Default != "" ? " := " + attrFunc.Default : "";
                        toolTipFunc += HasContent(attrFunc.Comment) ? " - " + attrFunc.Comment : "";
                    }

                    return toolTipFunc;
                }

                if (func.InstanceName == componentName)
                    foreach (var attrFunc in func.SignalList)
                        if (attrFunc.Name == name)
                        {
                            var toolTipFunc = "";
                            toolTipFunc = func.InstanceName + ": " + attrFunc.Name + " : " + attrFunc.Type + " " +
                                          attrFunc.Range;
                            toolTipFunc += attrFunc.Default != "" ? " := " + attrFunc.Default : "";
                            toolTipFunc += HasContent(attrFunc.Comment) ? "\n" + attrFunc.Comment : "";
                            return toolTipFunc;
                        }
            }

            // Components work the same way: the component name lists its IOs, and a name within
            // portMapName shows that IO.
            foreach (var comp in components)
            {
                if (comp.InstanceName == name)
                {
                    var toolTipFunc = "Components with IOs:";
                    foreach (var attrFunc in comp.SignalList)
                    {
                        toolTipFunc += "\n" + attrFunc.Io + " " + attrFunc.Name + " : " + attrFunc.Type + " " +
                                       attrFunc.Range;
                        toolTipFunc += attrFunc.Default != "" ? " := " + attrFunc.Default : "";
                        toolTipFunc += HasContent(attrFunc.Comment) ? " - " + attrFunc.Comment : "";
                    }

                    return toolTipFunc;
                }

                if (comp.InstanceName == portMapName)
                    foreach (var attrFunc in comp.SignalList)
                        if (attrFunc.Name == name)
                        {
                            var toolTipFunc = "";
                            toolTipFunc = comp.InstanceName + ": " + attrFunc.Io + " " + attrFunc.Name + " : " +
                                          attrFunc.Type + " " + attrFunc.Range;
                            toolTipFunc += attrFunc.Default != "" ? " := " + attrFunc.Default : "";
                            toolTipFunc += HasContent(attrFunc.Comment) ? "\n" + attrFunc.Comment : "";
                            return toolTipFunc;
                        }
            }

            // A signal with an Io is shown as a port; otherwise Prefix 1, 2 or 3 becomes Signal,
            // Variable or Constant, and any other prefix gets none.
            foreach (var sig in inSignals.SignalList)
            {
                if (sig.Name == name)
                {
                    if (sig.Io != "")
                    {
                        var toolTipIo = sig.Io + " " + sig.Name + " : " + sig.Type + " " + sig.Range;
                        toolTipIo += sig.Default != "" ? " := " + sig.Default : "";
                        toolTipIo += HasContent(sig.Comment) ? "\n" + sig.Comment : "";
                        return toolTipIo;
                    }

                    var prefix = "";
                    if (sig.Prefix == 1) prefix = "Signal ";
                    else if (sig.Prefix == 2) prefix = "Variable ";
                    else if (sig.Prefix == 3) prefix = "Constant ";
                    var toolTipSig = prefix + sig.Name + " : " + sig.Type + " " + sig.Range;
                    toolTipSig += sig.Default != "" ? " := " + sig.Default : "";
                    toolTipSig += HasContent(sig.Comment) ? "\n" + sig.Comment : "";
                    return toolTipSig;
                }
            }

            // Types are the last resort and show name and type joined with no separator.
            foreach (var typ in inVars.SignalList)
                if (typ.Name == name)
                    return typ.Name + typ.Type;
        }
        catch (Exception ex)
        {
            Tools.WriteLine(ex.ToString(), ConsoleColor.White);
        }

        return "";
    }

    /// <summary>
    /// True only if the text holds a letter or digit, so "--" or " " give false.
    /// </summary>
    private bool HasContent(string text)
    {
        if (text != null && text != "")
            foreach (var t in text)
                if (char.IsLetterOrDigit(t))
                    return true;
        return false;
    }
}
