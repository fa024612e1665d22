/*
 * Builds a nested SectionModel tree from a file's flat, layer-tagged section list, patches an
 * existing tree in place, and moves the editor to a section when it is selected. Convert builds
 * the tree. CompareAndChange merges a new tree into the bound one. The SelectedItem setter finds
 * the current file's editor in the shared OpenDocuments map.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dock.Model.ReactiveUI.Controls;
using ReactiveUI;
using MelroFen.Create.Sections;
using MelroFen.Models;
using MelroFen.Models.ProjectFiles;
using static MelroFen.Dock.MainDock;
namespace MelroFen.ViewModels.DockViews;

public class SectionsViewModel : Tool
{
    private ProjectFileVhdp? _currentFile;

    public ProjectFileVhdp? CurrentFile
    {
        get => _currentFile;
        set => this.RaiseAndSetIfChanged(ref _currentFile, value);
    }

    private SectionModel? _selectedItem;

    public SectionModel? SelectedItem
    {
        get => _selectedItem;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedItem, value);
            // Nothing moves when the selection is cleared, the file has no open editor, or that
            // editor is not an EditViewModel; without an analyzer the raw index is used.
            if (value != null && OpenDocuments.ContainsKey(CurrentFile))
                if (OpenDocuments[(ProjectFile)CurrentFile] is EditViewModel model)
                {
                    // Section indices count in the text without comments; RealIndex maps them back.
                    model.Analyze?.ReadFile(model.CurrentDocument.Text);
                    model.Select(model.Analyze?.RealIndex(value.Index) ?? value.Index, 0);
                }
        }
    }
    public override void OnSelected()
    {
        base.OnSelected();
    }
    public  static ObservableCollection<SectionModel> Convert(List<Section> fileSections)
    {
        var conv = new ObservableCollection<SectionModel>();
        if (fileSections != null)
            if (fileSections.Count > 0)
            {
                // cS holds the latest section seen at each layer, so a section at layer n becomes
                // a child of cS[n-1]. Example: layers 0,1,1,0 give A at the root, B and C under A,
                // then D at the root.
                List<SectionModel> cS = new();

                foreach (var section in fileSections)
                {
                    var sm = new SectionModel(section.Name, section.Index);
                    if (section.Layer == 0)
                        conv.Add(sm);
                    else
                        cS[section.Layer - 1].Sections.Add(sm);

                    // An existing entry for this depth is replaced, so later deeper sections
                    // attach to this one.
                    if (section.Layer <= cS.Count - 1)
                    {
                        cS[section.Layer] = sm;
                    }
                    else
                    {
                        cS.Add(sm);
                        if (section.Layer > cS.Count - 1)
                            break;
                    }
                }
            }

        return conv;
    }

    public static void CompareAndChange(ProjectFileHdp file, ObservableCollection<SectionModel> list1, ObservableCollection<SectionModel> list2, SectionModel parent = null)
    {
        var diff = list1.Count - list2.Count;
        switch (diff)
        {
            case > 0:
            {
                for (var i = 0; i < diff; i++)
                {
                    // Surplus items come off the front: with 5 existing and 3 new, the first two
                    // go and the last three are relabelled.
                    list1.RemoveAt(0);
                }
                break;
            }
            case < 0:
            {
                for (var i = diff; i < 0; i++)
                {
                    // With 3 existing and 5 new, i runs -2 then -1, appending list2[3] and
                    // list2[4].
                    list1.Add(list2[list2.Count + i]);
                }
                break;
            }
        }

        for (var i = 0; i < list1.Count; i++)
        {
            list1[i].Header = list2[i].Header;
            list1[i].Index = list2[i].Index;
            // Recursion aligns each child list the same way, so bound collections are updated
            // rather than replaced.
            CompareAndChange(file, list1[i].Sections, list2[i].Sections, list1[i]);
        }
    }
}
