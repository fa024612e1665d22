/*
 * Generates and edits the text of a GHDP testbench. InitialCode builds a `<name>_tb` component
 * from the first section of an analyzed file. It holds a finished flag raised after the simulation
 * time, a period_time constant in ps, a port map to NewComponent, one SIGNAL per port and an empty
 * Sim_ process per requested signal. SetSignal and RepeatSignal then edit that text: each finds
 * the Sim_<name> process, its brace block via QuickCheck and the last statement before the closing
 * brace. Both return the code unchanged when any lookup fails.
 */
using System.Collections.Generic;
using MelroFen.Analyze;

namespace MelroFen.LanguageService.VHDP.GHDP;

internal class GhdpCodeCreator
{
    /// <summary>
    /// Returns "" unless the first section has id 3, which takes the name from the root header, or
    /// id 8, which takes its instance name. Attributes[0] must exist and supplies the ports.
    /// </summary>
    public string InitialCode(IAnalyzable componentToAnalyze, List<MelroFen.Analyze.Attribute> signalsToCreate, long periodTime, long simulationTime)
    {
        string name;
        if (componentToAnalyze.SectionList.Count > 0)
        {
            if (componentToAnalyze.SectionList[0].SectionId == 3)
                name = componentToAnalyze.Root.Header;
            else if (componentToAnalyze.SectionList[0].SectionId == 8)
                name = componentToAnalyze.SectionList[0].InstanceName;
            else return "";
        }
        else return "";
        
        // Picks the coarsest unit with integer division, so results truncate: 2,500,000 gives "2
        // us", and exactly 1,000,000,000,000 falls to the us branch as "1000000 us".
        var simTimeString = "";
        if (simulationTime > 1000000000000)
        {
            var temp = simulationTime / 1000000000000;
            simTimeString = temp + " sec";
        }
        else if (simulationTime > 1000000)
        {
            var temp = simulationTime / 1000000;
            simTimeString = temp + " us";
        }
        else
            simTimeString = simulationTime + " ps";


        var clkExists = false;
        var signals = "";
        var sim = "\n";
        var mapping = "\n    NewComponent " + name + "\n    (";
        foreach (var port in componentToAnalyze.Attributes[0].SignalList)
        {
            // A port named CLK suppresses the generated clock below.
            if (port.Name == "CLK") clkExists = true;
            mapping += "\n        " + port.Name + " => " + port.Name + ",";
            signals += "\n    SIGNAL " + port.Name + " : " + port.Type + " " + port.Range;
            if (port.Default != "") signals += " := " + port.Default;
            signals += ";";
        }

        foreach (var signal in signalsToCreate)
            sim += "\n\n    Process Sim_" + signal.Name + "()" +
                   "\n    {" +
                   "\n        While(finished /= '1')" +
                   "\n        {" +
                   "\n            wait;" +
                   "\n        }" +
                   "\n        wait;" +
                   "\n    }";


        // The added clock toggles every period_time/2, so one full cycle lasts period_time.
        if (!componentToAnalyze.SectionList[0].Qsys && !clkExists)
        {
            mapping += "\n        CLK => CLK,";
            signals += "\n    SIGNAL CLK : STD_LOGIC := '0';";
            sim += "\n\n    Process Sim_CLK()\n" +
                   "    {\n" +
                   "        While(finished /= '1')\n" +
                   "        {\n" +
                   "            CLK <= '0';\n" +
                   "            wait for period_time/2;\n" +
                   "            CLK <= '1';\n" +
                   "            wait for period_time/2;\n" +
                   "        }\n" +
                   "        wait;\n" +
                   "    }";
        }

        mapping += "\n    );\n";

        return "Component " + name + "_tb()" +
               "\n{" +
               "\n    SIGNAL finished : STD_LOGIC:= '0';" +
               "\n    CONSTANT period_time : TIME := " + periodTime + " ps;" +
               "\n" +
               "\n    Process Sim_finished()" +
               "\n    {" +
               "\n        wait for " + simTimeString + ";" +
               "\n        finished <= '1';" +
               "\n        wait;" +
               "\n    }\n" + mapping + signals + sim +
               "\n}";
    }

    /// <summary>
    /// Inserts "name &lt;= data;" and a wait before a trailing "wait;" in the Sim_&lt;name&gt;
    /// process, or just after the last semicolon if that statement is something else. A digits-only
    /// periodes counts periods, e.g. "4" gives "wait for 4 * period_time;", while other text such
    /// as "20 ns" is used as the duration verbatim.
    /// </summary>
    public string SetSignal(string code, string name, string data, string periodes)
    {
        var index = code.IndexOf("Sim_" + name, System.StringComparison.OrdinalIgnoreCase);
        if (index == -1)
            return code;
        index = code.IndexOf('{', index);
        if (index == -1)
            return code;
        var qc = new QuickCheck(code);
        var indexes = qc.BracketIndex(index + 1, true, true);
        if (indexes[1] == -1)
            return code;
        index = indexes[1] - 1;
        index = code.LastIndexOf(';', index);
        if (index == -1)
            return code;
        // LastIndexOf scans back from the semicolon, so this holds only when "wait" sits directly
        // before it, as in the generated "wait;".
        if (code.LastIndexOf("wait", index, System.StringComparison.OrdinalIgnoreCase) == index - "wait".Length)
            index = index - "wait".Length;
        else
            index++;
        if (index < 0 || index >= code.Length)
            return code;

        var digit = true;
        // The non-short-circuit & and the update order stop the loop at the first non-digit: "5
        // ns" clears digit at the space, while an empty string leaves it true.
        for (var i = 0; i < periodes.Length & digit; digit = char.IsDigit(periodes[i]), i++)
        {
        }

        if (digit)
            code = code.Insert(index, name + " <= " + data + ";\n            wait for " + periodes +
                                      " * period_time;\n            ");
        else
            code = code.Insert(index, name + " <= " + data + ";\n            wait for " + periodes + ";\n            ");
        return code;
    }
    /// <summary>
    /// Deletes the trailing "wait;" of the Sim_&lt;name&gt; process, from its 'w' through the
    /// semicolon; any other last statement leaves the code unchanged.
    /// </summary>
    public string RepeatSignal(string code, string name)
    {
        var index = code.IndexOf("Sim_" + name, System.StringComparison.OrdinalIgnoreCase);
        if (index == -1)
            return code;
        index = code.IndexOf('{', index);
        if (index == -1)
            return code;
        var qc = new QuickCheck(code);
        var indexes = qc.BracketIndex(index + 1, true, true);
        if (indexes[1] == -1)
            return code;
        index = indexes[1] - 1;
        index = code.LastIndexOf(';', index);
        if (index == -1)
            return code;
        if (code.LastIndexOf("wait", index, System.StringComparison.OrdinalIgnoreCase) == index - "wait".Length)
            index = index - "wait".Length;
        else return code;
        var startWaitFor = code.IndexOf(';', index);
        if (startWaitFor == -1)
            return code;
        code = code.Remove(index, (startWaitFor - index) + 1);
        return code;
        
    }
}
