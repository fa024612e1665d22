/*
 * Rewrites a just-typed shorthand declaration in an AvaloniaEdit editor, where the type word comes
 * before the name (for example "std_logic x = '0'"), into VHDL declaration text such as "SIGNAL x
 * : std_logic := '0'". SignalDeclarationReplacer walks back from the caret to the start of the
 * statement, using SkipBracket to jump over parenthesised groups. It then asks NextType, which is
 * built on the whole-word search NextWord, whether the statement opens with a built-in type word
 * or a name from SectionListFilter for the current file. It reads the type text, any "[n]" sizes,
 * the name and an optional value, builds the replacement and swaps it into the document in one
 * Replace call. No state is kept between calls: each call reads the editor text again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelroFen.Analyze;

namespace MelroFen.LanguageService.VHDP.Autocorrect
{
    /// <summary>
    /// Holds no fields; every member is static and works only on the text or editor it is given.
    /// </summary>
    class VhdpAutocorrection
    {
        /// <summary>
        /// Skips whitespace to the left of startIndex. If it then lands on ')', it returns the
        /// index just before the '(' that matches it, counting nested pairs; otherwise it returns
        /// -1. Example for "a(b(c))" from index 6: the inner ')' at 5 raises the depth to 2, then
        /// the '(' at 3 and the '(' at 1 each lower it by one, so 0 is returned.
        /// </summary>
        static private int SkipBracket(int startIndex, AvaloniaEdit.TextEditor codeBox)
        {
            // Any character below '!' (space, tab, newline and other control characters) counts as
            // whitespace here and everywhere else in this file.
            while (codeBox.Text[startIndex] < '!')
                startIndex--;
            if (codeBox.Text[startIndex] == ')')
            {
                // start is the nearest '(' at or before the ')'; without one, -1 is returned.
                int start = codeBox.Text.LastIndexOf('(', startIndex);
                if(startIndex> -1 && start > -1)
                {
                    // end and tmp are the next ')' and '(' further to the left; count is the open
                    // depth, which starts at 1 for the ')' found above.
                    int end = codeBox.Text.LastIndexOf(')', startIndex - 1);
                    int tmp = codeBox.Text.LastIndexOf('(', startIndex - 1);
                    int count = 1;
                    while (tmp > -1 && count > 0)
                    {
                        // A ')' nearer than the next '(' opens one more nested level. Otherwise
                        // that '(' closes a level and becomes the candidate match.
                        if (end > -1 && end > tmp)
                        {
                            end = codeBox.Text.LastIndexOf(')', end - 1);
                            count++;
                        }
                        else
                        {
                            start = tmp;
                            tmp = codeBox.Text.LastIndexOf('(', tmp - 1);
                            count--;
                        }
                    }
                    // Stepping one position before the matching '(' lets the caller's next
                    // backward search start outside the group.
                    start--;
                    return start;
                }
            }           
            return -1;
        }

        /// <summary>
        /// Type 3 is handled like a port. With type 1, sectionId 4 gives a CONSTANT instead of a
        /// SIGNAL. The method returns without touching the text whenever the text around the caret
        /// does not fit the expected shape.
        /// </summary>
        static public void SignalDeclarationReplacer(int type,int sectionId, AvaloniaEdit.TextEditor codeBox,Models.ProjectFiles.ProjectFileHdp currentFile)
        {
            try
            {
                //type == -1: nothing; type == 0: Variable; type == 1: Signal; type == 2: Port
                bool intrruptVariable = false;
                int process = -1;
                if (type > -1)
                {
                    // Starts from the character just before the caret.
                    int startIndex = codeBox.CaretOffset - 1;
                    if (intrruptVariable)
                        startIndex = codeBox.Text.LastIndexOf(')', startIndex);
                    if (startIndex == -1)
                        startIndex = codeBox.CaretOffset - 1;
                    // Finds the nearest ')', '}', '(' and '{' before that point. The opener
                    // positions are stored one past the bracket, so they point at the first
                    // character inside it.
                    int endParameter = codeBox.Text.LastIndexOf(')', startIndex);
                    int endReg = codeBox.Text.LastIndexOf('}', startIndex);
                    int startParameter = codeBox.Text.LastIndexOf('(', startIndex)+1;
                    int startReg = codeBox.Text.LastIndexOf('{', startIndex) + 1;
                    // By default the statement starts at the last newline before the caret.
                    startIndex = codeBox.Text.LastIndexOf('\n', startIndex);
                    bool used = false;
                    // While a ')' or '}' lies between that newline and the caret, the line holds a
                    // bracketed group that may belong to a statement begun on an earlier line. The
                    // search then moves to just before that group's opener and tests again.
                    while (codeBox.Text.LastIndexOf('\n', startIndex) < endParameter || codeBox.Text.LastIndexOf('\n', startIndex) < endReg)
                    {
                        // The skip starts from whichever closer is nearer the caret.
                        if (endParameter < endReg)
                            startIndex = SkipBracket(endReg, codeBox);
                        else
                            startIndex = SkipBracket(endParameter, codeBox);
                        if(startIndex>-1)
                        {
                            endParameter = codeBox.Text.LastIndexOf(')', startIndex);
                            endReg = codeBox.Text.LastIndexOf('}', startIndex);
                        }
                        used = true;                       
                    }
                    
                    // After a skip, the openers and the newline are searched again from the new
                    // position.
                    if (used)
                    {
                        startParameter = codeBox.Text.LastIndexOf('(', startIndex) + 1;
                        startReg = codeBox.Text.LastIndexOf('{', startIndex) + 1;
                        startIndex = codeBox.Text.LastIndexOf('\n', startIndex);
                    }
                        
                    // The statement start is whichever comes last: the newline, the first
                    // character after an open '(' or the first character after an open '{'. A
                    // declaration inside a parameter list or a block therefore starts just after
                    // its bracket.
                    if (startParameter>startIndex)
                        startIndex = startParameter;
                    if (startReg > startIndex)
                        startIndex = startReg;
                    if (startIndex == -1)
                        return;
                    int startIndexBack = startIndex;
                    // After this loop, startIndex points at the statement's first non-whitespace
                    // character.
                    while (codeBox.Text.Length > startIndex && codeBox.Text[startIndex] < '!')
                        startIndex++;
                    // NextType gives the position and kind of the first type word at or after the
                    // statement start. The rewrite goes on only when that word is the statement's
                    // first token.
                    int[] nextType = NextType(codeBox.Text, startIndexBack,process,currentFile);
                    if (nextType[0] == -1 || nextType[0]!=startIndex)
                        return;

                    // The text between the statement start and the type word is its indentation.
                    // It is reused in front of each extra line that an array declaration adds.
                    string startGen = "";
                    if (nextType[0] > startIndexBack)
                        startGen = codeBox.Text.Substring(startIndexBack + 1, nextType[0] - startIndexBack - 1);

                    startIndex = nextType[0];

                    // startIndexT marks where the replaced text begins.
                    int startIndexT = startIndex;

                    // The type word has to lie before the caret.
                    if (startIndex > -1 && startIndex < codeBox.CaretOffset)
                    {
                        int endIndex = startIndex;
                        // Moves endIndex past the type word itself.
                        while (endIndex < codeBox.Text.Length && (Char.IsLetterOrDigit(codeBox.Text.ElementAt(endIndex)) || codeBox.Text.ElementAt(endIndex) == '_'))
                            endIndex++;
                        startIndex = endIndex;

                        // A direction word (in, out, inout, buffer) is accepted only when type is
                        // 2. The next token must then be another type word before the caret. That
                        // word is added to the type text and supplies the kind used below, so "in
                        // std_logic" becomes one type string.
                        if(nextType[1]==2)
                        {
                            if (intrruptVariable)
                                return;
                            if (type != 2)
                                return;

                            int[] genType = NextType(codeBox.Text, endIndex, process,currentFile);
                            if (genType[0] > -1 && genType[0] < codeBox.CaretOffset)
                            {
                                while (endIndex < codeBox.Text.Length && codeBox.Text.ElementAt(endIndex) < '!')
                                    endIndex++;
                                if (genType[0] == endIndex)
                                {
                                    while (endIndex < codeBox.Text.Length && (Char.IsLetterOrDigit(codeBox.Text.ElementAt(endIndex)) || codeBox.Text.ElementAt(endIndex) == '_'))
                                        endIndex++;
                                    nextType[1] = genType[1];
                                    startIndex = endIndex;
                                }
                                else
                                    return;
                            }
                            else
                                return;
                        }                            

                        // Skips whitespace to the token after the type.
                        while ((endIndex < codeBox.Text.Length && codeBox.Text.ElementAt(endIndex) < '!'))
                            endIndex++;

                        // dimensions collects the sizes from "[n]" suffixes. array records that a
                        // bracket was read, and in that case endIndex ends up past the last ']'.
                        List<int> dimensions = new List<int>();
                        bool array = false;
                        //Variable or port or Constant
                        if (nextType[1] == 0)
                        {
                            //(1 to 8) or [7:0] or [3]
                            if (codeBox.Text.ElementAt(endIndex) == '(' || codeBox.Text.ElementAt(endIndex) == '[' || Char.IsLetterOrDigit(codeBox.Text.ElementAt(endIndex)) || codeBox.Text.ElementAt(endIndex) == '_')
                            {
                                //(1 to 8)
                                if(codeBox.Text.ElementAt(endIndex) == '(')
                                {          
                                    //Check if function
                                    int end = codeBox.Text.LastIndexOf('=', codeBox.CaretOffset);
                                    // The type text keeps a range such as "(7 downto 0)". That
                                    // range ends at the last ')' before the last '=' ahead of the
                                    // caret, or before the caret when that '=' comes before the
                                    // type. Without such a ')' the rewrite stops. So
                                    // "std_logic_vector(7 downto 0) v = x" keeps "(7 downto 0)" in
                                    // the type.
                                    if (end < endIndex)
                                        end = codeBox.CaretOffset;
                                    end = codeBox.Text.LastIndexOf(')', end);
                                    if (end > -1 && end > endIndex)
                                    {
                                        // startIndex now marks the end of the type text.
                                        endIndex = end + 1;
                                        startIndex = endIndex;
                                    }
                                    else
                                        return;
                                }

                                // Skips the whitespace before an optional bracket suffix.
                                while (endIndex < codeBox.Text.Length && codeBox.Text.ElementAt(endIndex) < '!')
                                    endIndex++;
                                
                                //[7:0] or [3]
                                while (endIndex > -1 && endIndex < codeBox.Text.Length && codeBox.Text.ElementAt(endIndex) == '[')
                                {
                                    int dim = -1;
                                    int end = codeBox.Text.IndexOf(']', endIndex);
                                    // A bracket that does not hold a plain integer, such as
                                    // "[7:0]", stops the rewrite. A missing ']' makes end -1
                                    // and Substring throws; the outer catch only logs.
                                    if (!int.TryParse(codeBox.Text.Substring(endIndex+1, end - endIndex-1), out dim))
                                        return;
                                    // A negative size is parsed but not added. array is still set,
                                    // so the name is read after the brackets.
                                    if (dim > -1)
                                        dimensions.Add(dim);
                                    
                                    // Reading goes on after ']', so "[8][4]" gives the sizes 8 and
                                    // 4.
                                    endIndex = end + 1;
                                    while (endIndex < codeBox.Text.Length && codeBox.Text.ElementAt(endIndex) < '!')
                                        endIndex++;                                    

                                    array = true;
                                }
                            }
                            else
                                return;
                        }
                        //Signal
                        else if (nextType[1] == 1)
                        {
                            //(1 to 8) or [7:0] or [3]
                            if (Char.IsLetterOrDigit(codeBox.Text.ElementAt(endIndex)) ||codeBox.Text.ElementAt(endIndex) == '_' || codeBox.Text.ElementAt(endIndex) == '[')
                            {
                                // For integer, natural and positive, a "range" word that directly
                                // follows extends the type text to the end of the range
                                // expression.
                                int rangeID = NextWord(codeBox.Text, "range", endIndex);
                                //Detect if )range( is set
                                if (endIndex == rangeID)
                                {
                                    // Whichever of "to" and "downto" comes first after "range" is
                                    // used.
                                    int id = NextWord(codeBox.Text, "to", endIndex);
                                    int id2 = NextWord(codeBox.Text, "downto", endIndex);

                                    if (id2 < id && id2 != -1)
                                        id = id2;

                                    if (id > -1)
                                    {
                                        endIndex = id;
                                        // The declaration ends at the earliest of '=', ":=", "<="
                                        // and ';' after that word. Walking back from there over
                                        // whitespace, the name and whitespace again leaves
                                        // endIndex just after the range bound. Example: in
                                        // "integer range 0 to 7 cnt = 3;" the type text becomes
                                        // "integer range 0 to 7".
                                        int otherTemp = codeBox.Text.IndexOf('=', endIndex);
                                        int tmp = codeBox.Text.IndexOf(":=", endIndex);
                                        int tmp2 = codeBox.Text.IndexOf("<=", endIndex);
                                        int endWord2 = codeBox.Text.IndexOf(';', endIndex);
                                        if (tmp2 < tmp && tmp2 > -1)
                                            tmp = tmp2;
                                        if (tmp < otherTemp && tmp > -1)
                                            otherTemp = tmp;
                                        if (otherTemp < endWord2 && otherTemp > -1)
                                            endWord2 = otherTemp;
                                        if (endWord2 > -1)
                                        {
                                            endIndex = endWord2 - 1;
                                            while (endIndex > -1 && codeBox.Text.ElementAt(endIndex) < '!') endIndex--;
                                            while (endIndex > -1 && (Char.IsLetterOrDigit(codeBox.Text.ElementAt(endIndex)) || codeBox.Text.ElementAt(endIndex) == '_')) endIndex--;
                                            while (endIndex > -1 && codeBox.Text.ElementAt(endIndex) < '!') endIndex--;
                                            endIndex++;
                                            startIndex = endIndex;
                                        }
                                    }
                                }
                                
                                while (endIndex < codeBox.Text.Length && codeBox.Text.ElementAt(endIndex) < '!')
                                    endIndex++;                              

                                //[7:0] or [3]
                                while (endIndex > -1 && endIndex < codeBox.Text.Length && codeBox.Text.ElementAt(endIndex) == '[')
                                {
                                    // Parses dimensions the same way as for the other kinds; a
                                    // bracket that is not a plain integer stops the rewrite.
                                    int dim = -1;
                                    int end = codeBox.Text.IndexOf(']', endIndex);
                                    if (!int.TryParse(codeBox.Text.Substring(endIndex + 1, end - endIndex - 1), out dim))
                                        return;
                                    if (dim > -1)
                                        dimensions.Add(dim);

                                    endIndex = end + 1;
                                    while (endIndex < codeBox.Text.Length && codeBox.Text.ElementAt(endIndex) < '!')
                                        endIndex++;

                                    array = true;
                                }
                            }
                            else
                                return;
                        }
                        else
                            return;
                        

                        // The type text must not be empty, so its end has to lie after the type
                        // word's start.
                        if (startIndexT == -1 || startIndex == -1 || startIndexT >= startIndex)
                            return;
                        // type2 is the full type text, for example "std_logic_vector(7 downto 0)"
                        // or "in std_logic".
                        string type2 = codeBox.Text.Substring(startIndexT, startIndex - startIndexT);
                        // With brackets, the name follows the last ']' rather than the type text.
                        if (array == true)
                            startIndex = endIndex;

                        while (startIndex<codeBox.Text.Length && codeBox.Text.ElementAt(startIndex) < '!')
                            startIndex++;

                        endIndex = startIndex;
                        while (endIndex < codeBox.Text.Length && (Char.IsLetterOrDigit(codeBox.Text.ElementAt(endIndex)) || codeBox.Text.ElementAt(endIndex) == '_'))
                            endIndex++;

                        // name is the identifier after the type. It is empty when no identifier
                        // follows, and then the call ends below.
                        string name = codeBox.Text.Substring(startIndex, endIndex - startIndex);

                        string value = "";
                        startIndex = endIndex;
                        while (startIndex < codeBox.Text.Length && codeBox.Text.ElementAt(startIndex) < '!')
                            startIndex++;

                        // After the name comes ';' (no value), '=', ":=", "<=", or '(' with an
                        // argument list.
                        if (codeBox.Text.ElementAt(startIndex) == ';' || codeBox.Text.ElementAt(startIndex) == '=' || codeBox.Text.ElementAt(startIndex) == ':' || codeBox.Text.ElementAt(startIndex) == '<')
                        {
                            if (intrruptVariable)
                                return;
                            if (codeBox.Text.ElementAt(startIndex) == ':')
                                startIndex++;
                            if (codeBox.Text.ElementAt(startIndex) == '<')
                                startIndex++;
                            // The value runs from the first non-space character after '=' up to,
                            // but not including, the character just before the caret.
                            if (codeBox.Text.ElementAt(startIndex) == '=')
                            {
                                startIndex++;
                                while (startIndex < codeBox.Text.Length && codeBox.Text.ElementAt(startIndex) < '!')
                                    startIndex++;
                                endIndex = codeBox.CaretOffset-1;
                                value = codeBox.Text.Substring(startIndex, endIndex - startIndex);
                            }
                        }
                        else if (codeBox.Text.ElementAt(startIndex) == '(')
                        {
                            // For "name(args)", the text between '(' and the character before the
                            // caret becomes the value, with each ',' turned into ';'.
                            startIndex++;
                            while (startIndex < codeBox.Text.Length && codeBox.Text.ElementAt(startIndex) < '!')
                                startIndex++;
                            
                            //caretOffset-1 ")"
                            endIndex = codeBox.CaretOffset - 1;
                            value = codeBox.Text.Substring(startIndex, endIndex - startIndex).Replace(',', ';');
                        }
                        else
                            return;
                        
                        if (name == "")
                            return;

                        string newString = "";
                        // A declaration without sizes becomes a single line.
                        if(dimensions.Count==0)
                        {
                            switch (type)
                            {
                                case 0:
                                    if (intrruptVariable)
                                        return;
                                    //Variable
                                    newString = "VARIABLE " + name + " : " + type2;
                                    break;
                                case 1:
                                    //Signal,Constant,Parameter
                                    if (intrruptVariable)
                                    {
                                        if (value.LastIndexOf(')') < 2)
                                            newString = "Function " + name + " (return " + type2 + value;
                                        else
                                        {
                                            value = FixFunctionParameter(value);
                                            newString = "Function " + name + " (return " + type2 + "; " + value;
                                        }
                                    }
                                    else
                                    {
                                        // sectionId 4 gives CONSTANT; any other section gives
                                        // SIGNAL.
                                        if (sectionId == 4) //Constant
                                            newString = "CONSTANT " + name + " : " + type2;
                                        else //Signal
                                            newString = "SIGNAL " + name + " : " + type2;
                                    }
                                    break;
                                case 2:
                                case 3:
                                    if (intrruptVariable)
                                        return;
                                    //Ports
                                    newString = name + " : " + type2;
                                    break;
                            }

                            // A value from '=', "<=" or ":=" is always written as " := value".
                            if (value != "" && !intrruptVariable)
                                newString += " := " + value;

                            //Array
                        }
                        else
                        {
                            if (intrruptVariable)
                                return;
                            // For type 2, the first word of the type text (the direction) is split
                            // off into resetType, so it can be placed before the generated array
                            // type name.
                            string resetType = "";
                            if (type == 2)
                            {
                                int a = 0;
                                while (a < type2.Length && type2.ElementAt(a) > ' ')
                                    a++;
                                resetType = type2.Substring(0, a);
                                while (a < type2.Length && type2.ElementAt(a) < '!')
                                    a++;
                                type2 = type2.Substring(a);
                            }

                            // Types 2 and 3 wrap the TYPE line in a Package block and use the kept
                            // indentation on each new line.
                            if(type>1)
                                newString += "Package " + name + "_package\n" + startGen + "(\n" + startGen + "    ";
                            newString += "TYPE " + name + "_type IS ARRAY (";
                            // Each size n becomes the range "0 to n-1", so "[8][4]" gives "(0 to
                            // 7, 0 to 3)".
                            newString += "0 to " + (dimensions[0] - 1);
                            for (int a = 1; a < dimensions.Count; a++)
                                newString += ", 0 to " + (dimensions[a]-1);
                            newString += ") OF " + type2;
                            newString += ";\n" + startGen;
                            if (type > 1)
                                newString += ");\n" + startGen;

                            // Example with type 1 and "std_logic x[8]": the result is "TYPE x_type
                            // IS ARRAY (0 to 7) OF std_logic;", a newline and the indentation,
                            // then "SIGNAL x : x_type". With type 2 and "in std_logic p[4]" it
                            // ends "p : in p_type".
                            switch (type)
                            {
                                case 0:
                                    //Variable
                                    newString += "VARIABLE " + name + " : " + name + "_type";
                                    break;
                                case 1:
                                    //Signal
                                    newString += "SIGNAL " + name + " : " + name + "_type";
                                    break;
                                case 2:
                                case 3:
                                    //Ports
                                    newString += name + " : " + resetType + " " +name + "_type";
                                    break;
                            }
                            if (value != "")
                                newString += " := " + value;
                        }

                        // The replaced span runs from the type word up to the character before the
                        // caret, which stays after the new text. When a ';' directly follows the
                        // caret, the span grows by one: that character is replaced too and the
                        // following ';' is kept.
                        var caret = codeBox.CaretOffset - 1;
                        if(codeBox.Text.Length> caret+1&& codeBox.Text[caret+1]==';')
                            caret++;
                        codeBox.Document.Replace(startIndexT, caret - startIndexT, newString);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is only written to the console. Because Replace is the last step,
                // an exception thrown before it leaves the document unchanged.
                Data.Tools.WriteLine(e.ToString(), ConsoleColor.White);
            }
        }

        /// <summary>
        /// Rewrites "type name" items in a ';'-separated list ending in ')' into "name : type".
        /// Items that already contain ':' are left as they are, and so is everything from the last
        /// ')' on. Example: "integer a; std_logic b)" becomes "a : integer; b : std_logic)".
        /// Without a ')' the input is returned unchanged.
        /// </summary>
        static private string FixFunctionParameter(string parameter)
        {
            if(parameter.LastIndexOf(')') > -1)
            {
                // right holds the text before the last ')', and left holds that ')' and what
                // follows. Only right is edited.
                string right = parameter.Substring(0, parameter.LastIndexOf(')'));
                string left = parameter.Substring(parameter.LastIndexOf(')'));
                int start = 0;
                // start moves to the first identifier character of the first item. end is set to
                // the index before that item's ';', or to the last index.
                while (start < parameter.Length && !Char.IsLetterOrDigit(right[start]) && right[start] != '_')
                    start++;
                int end = right.IndexOf(';')-1;
                if (end == -1)
                    end = right.Length-1;
                while (start > -1 && start < right.Length)
                {
                    // An item without ':' is split at its last word. That word is the name, and
                    // the text from start up to the whitespace before it is the type.
                    if (right.IndexOf(':', start, end - start) < 0)
                    {
                        while (end > -1 && !Char.IsLetterOrDigit(right[end]) && right[end] != '_')
                            end--;
                        int oldEnd = end;
                        while (end > -1 && (Char.IsLetterOrDigit(right[end]) || right[end] == '_'))
                            end--;
                        string name = "";
                        string type = "";
                        if (oldEnd > -1)
                        {
                            name = right.Substring(end + 1, oldEnd - end);
                            while (end > -1 && right[end] < '!') end--;
                            if (end > start)
                                type = right.Substring(start, end - start + 1);
                        }

                        // Replaces the item text with "name : type"; the ';' after it stays in
                        // place.
                        right = right.Remove(start, oldEnd - start + 1);
                        right = right.Insert(start, name + " : " + type);
                        end = oldEnd;
                    }

                    if (end > -1)
                    {
                        // The next item begins after the next ';' found from the current item's
                        // start in the edited text. When no ';' is left, start becomes -1 and the
                        // loop ends.
                        start = right.IndexOf(';', start);
                        if (start > -1)
                        {
                            start++;
                            while (start < parameter.Length && !Char.IsLetterOrDigit(right[start]) && right[start] != '_')
                                start++;
                            end = right.IndexOf(';', start) - 1;
                            if (end < 0)
                                end = right.Length - 1;
                        }
                    }
                    else
                        start = -1;
                }
                parameter = right + left;
            }           
            return parameter;
        }

        /// <summary>
        /// Returns {position, kind} for the earliest whole-word type word at or after startIndex,
        /// or {-1, -1} when there is none. Kind 0 covers the logic, bit, boolean and signed types
        /// and the filter names, kind 1 covers integer, natural and positive, and kind 2 covers the
        /// direction words. Each call builds new arrays, so the caller may change the one it gets
        /// back.
        /// </summary>
        static public int[] NextType(string content,int startIndex, int processId,Models.ProjectFiles.ProjectFileHdp currentFile)
        {
            List<int[]> list = new List<int[]>
            {
                new int[] {NextWord(content, "std_logic", startIndex),0 },
                new int[] {NextWord(content, "std_logic_vector", startIndex),0 },
                new int[] {NextWord(content, "bit", startIndex),0 },
                new int[] {NextWord(content, "bit_vector", startIndex),0 },
                new int[] {NextWord(content, "boolean", startIndex),0 },
                new int[] {NextWord(content, "unsigned", startIndex),0 },
                new int[] {NextWord(content, "signed", startIndex),0 },
                new int[] {NextWord(content, "integer", startIndex),1 },
                new int[] {NextWord(content, "natural", startIndex),1 },
                new int[] {NextWord(content, "positive", startIndex),1 },
                new int[] {NextWord(content, "out", startIndex),2 },
                new int[] {NextWord(content, "in", startIndex),2 },
                new int[] {NextWord(content, "inout", startIndex),2 },
                new int[] {NextWord(content, "buffer", startIndex),2 },
            };
            // Names from the filter's SignalList for processId are searched too and count as kind
            // 0.
            SectionListFilter test =new SectionListFilter(currentFile);
            var filter = test.GetTypeList(processId).SignalList;
            foreach (MelroFen.Analyze.Attribute att in filter)
                list.Add(new int[] { NextWord(content, att.Name, startIndex), 0 });
            
            // Entries not found (-1) sort first and are skipped. Because OrderBy is stable, when
            // two entries share a position the one earlier in the list wins.
            list = list.OrderBy(a => a[0]).ToList();


            foreach (var at in list)
            {
                if (at[0] > -1)
                    return at;
            }
            return new int[] { -1, -1 };
        }

        /// <summary>
        /// Searches for word as a whole identifier, ignoring case. It returns -1 when startIndex is
        /// outside the text or there is no match. Example: "signed" is not found inside "unsigned"
        /// because 'n' comes before it, and "std_logic" is not found inside "std_logic_vector"
        /// because '_' comes after it.
        /// </summary>
        static private int NextWord(string content, string word, int startIndex)
        {
            if (startIndex >= content.Length || startIndex < 0)
                return -1;
            int index = content.IndexOf(word, startIndex, StringComparison.OrdinalIgnoreCase);
            // A match next to a letter, digit or '_' on either side is part of a longer
            // identifier, so the search starts again one position further on.
            while (index!=-1 && ((index > 0 && (Char.IsLetterOrDigit(content.ElementAt(index - 1)) || content.ElementAt(index - 1) == '_')) || (index + word.Length < content.Length && (Char.IsLetterOrDigit(content.ElementAt(index + word.Length)) || content.ElementAt(index + word.Length) == '_'))))
            {
                if (index + 1 < content.Length)
                    index = content.IndexOf(word, index + 1, StringComparison.OrdinalIgnoreCase);
                else
                    return -1;
            }
            return index;
        }
    }
}
